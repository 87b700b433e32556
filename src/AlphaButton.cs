/*
 * On Start, makes the attached UI Image ignore clicks where its alpha is below AlphaThreshold.
 */
using UnityEngine;


public class AlphaButton : MonoBehaviour
{
    public float AlphaThreshold = 0.1f;

    // Use this for initialization
    void Start()
    {
        GetComponent<UnityEngine.UI.Image>().alphaHitTestMinimumThreshold = AlphaThreshold;
    }
}
