// Stands in for MadGoat SSAA's camera component (MadGoat_SSAA.MadGoatSSAA); the game only turns it on and off through Behaviour.enabled.
using UnityEngine;

namespace MadGoat_SSAA
{
    /// <summary>Supersampling for the camera it sits on. Nothing is rendered here, so it holds only the enabled state it inherits.</summary>
    public class MadGoatSSAA : MonoBehaviour { }
}
