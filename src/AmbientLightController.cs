/*
 * Each LateUpdate, sets the scene's ambient light to ambientColor whenever that color differs from
 * the ambient light read at Start.
 */
using UnityEngine;

public class AmbientLightController : MonoBehaviour
{
    public Color ambientColor;
    Color prevAmbientColor;

    void Start()
    {
        prevAmbientColor = RenderSettings.ambientLight;
    }

    public void LateUpdate()
    {
        if(prevAmbientColor != ambientColor)
        {
            ChangeAmbientColor();
        }
    }

    void ChangeAmbientColor()
    {
        RenderSettings.ambientLight = ambientColor;
    }
}
