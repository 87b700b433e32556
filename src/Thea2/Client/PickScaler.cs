using UnityEngine;

namespace Thea2.Client
{
    /// <summary>
    /// Sits on the UI root and swaps which pickers take the clicks: the world map's while no card
    /// game runs, the card game's while one does.
    /// </summary>
    public class PickScaler : MonoBehaviour
    {
        /// <summary>
        /// Raycasters and click catchers of the world map view.
        /// </summary>
        public Behaviour[] worldPickers;
        /// <summary>
        /// Raycasters and click catchers of the card game view.
        /// </summary>
        public Behaviour[] cardGamePickers;

        public void SwitchToCardGameMode()
        {
            SetPickers(true);
        }

        public void SwitchToNoneCardGameMode()
        {
            SetPickers(false);
        }

        void SetPickers(bool cardGame)
        {
            if (worldPickers != null)
            {
                foreach (Behaviour b in worldPickers)
                {
                    if (b != null)
                    {
                        b.enabled = !cardGame;
                    }
                }
            }
            if (cardGamePickers != null)
            {
                foreach (Behaviour b in cardGamePickers)
                {
                    if (b != null)
                    {
                        b.enabled = cardGame;
                    }
                }
            }
        }
    }
}
