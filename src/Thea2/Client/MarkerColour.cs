using UnityEngine;
using UnityEngine.UI;

namespace Thea2.Client
{
    /// <summary>
    /// Tints a world marker in its owner's colour.
    /// </summary>
    public class MarkerColour : MonoBehaviour
    {
        /// <summary>
        /// Graphics that take the colour; when empty, every graphic of the marker does.
        /// </summary>
        public Graphic[] targets;

        Color pColor = Color.white;

        /// <summary>
        /// The player colour; setting it recolours the marker at once.
        /// </summary>
        public Color PColor
        {
            get { return pColor; }
            set
            {
                pColor = value;
                Graphic[] graphics = targets != null && targets.Length > 0 ? targets : GetComponentsInChildren<Graphic>(true);
                foreach (Graphic g in graphics)
                {
                    if (g != null)
                    {
                        g.color = pColor;
                    }
                }
            }
        }
    }
}
