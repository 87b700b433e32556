/*
 * Sends real time since startup to the _CTime float of the RawImage's material each frame, cached
 * in Start. With no material, nothing is sent.
 */
using Thea2.Client;
using UnityEngine;
using UnityEngine.UI;

namespace Thea2.Client
{
    public class SpriteShaderAnimator : MonoBehaviour
    {
        RawImage ri;
        Material material;

        float timeDelay = 0.4f;
        void Start()
        {
            ri = GetComponent<RawImage>();
            material = ri.material;
        }
        void Update()
        {
            if (material == null)
                return;
            material.SetFloat("_CTime",Time.realtimeSinceStartup);
        }
    }
}
