/*
 * Holds a single RawImage icon reference for a list entry.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Thea2
{
    public class ImageListItem : MonoBehaviour
    {
        public RawImage icon;
    }
}
