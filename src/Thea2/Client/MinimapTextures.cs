/*
 * Holds minimap icon textures and colors assigned in the inspector.
 */
using Thea2.Common;
using UnityEngine;

namespace Thea2.Client
{
    public class MinimapTextures : MonoBehaviour
    {
        public Texture2D[] minimapIcons;
        public Color[] minimapColors;
    }
}
