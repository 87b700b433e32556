using UnityEngine;

namespace Thea2.Client
{
    /// <summary>
    /// Marks an image made of a series of pictures (such as the damage type icons of a subskill
    /// row). List items only hold a reference to it.
    /// </summary>
    public class MHImageSeries : MonoBehaviour
    {
    }
}
