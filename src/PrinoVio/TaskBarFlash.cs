using UnityEngine;

namespace PrinoVio
{
    /// <summary>
    /// Draws the player's attention when something needs them (an event invitation, the other
    /// player's turn ending), as flashing the game's taskbar button would. This build has no window
    /// or taskbar: the console the game runs in is its window, so initializing always succeeds and
    /// a flash is a line in the log.
    /// </summary>
    public static class TaskBarFlash
    {
        private static bool initialized;

        public static bool IsInitialized()
        {
            return initialized;
        }

        /// <summary>MainMenu calls this once per frame until IsInitialized.</summary>
        public static void TryToInitialize()
        {
            initialized = true;
        }

        public static void FlashOn()
        {
            if (!initialized)
            {
                return;
            }
            Debug.Log("[TaskBar] attention requested");
        }
    }
}
