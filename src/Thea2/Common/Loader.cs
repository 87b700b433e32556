/*
 * Boots the game from the loader scene. Start caps the frame rate at 60 and adds the Splash,
 * TheGame, UIRoot and Networking scenes, loading the last three asynchronously. Update then polls
 * each frame until the database holds data, and then unloads the Thea2Loader scene.
 */
using UnityEngine.SceneManagement;
using UnityEngine;

namespace Thea2.Common
{
    /// <summary>
    /// Class starts the game scenes
    /// </summary>
    public class Loader : MonoBehaviour
    {
        private bool initialized = false;
        private bool closed = false;

        private void Start()
        {
            Application.targetFrameRate = 60;
            initialized = true;
            SceneManager.LoadScene("Splash", LoadSceneMode.Additive);
            SceneManager.LoadSceneAsync("TheGame",LoadSceneMode.Additive);
           
            SceneManager.LoadSceneAsync("UIRoot", LoadSceneMode.Additive);
            SceneManager.LoadSceneAsync("Networking", LoadSceneMode.Additive);
            Debug.Log("Scenes Loaded");
        }

        // Update is called once per frame
        void Update()
        {
            if (initialized && !closed && Globals.IsDataBaseInitialized())
            {
                SceneManager.UnloadSceneAsync("Thea2Loader");
                // Set so that the unload is requested only once.
                closed = true;
                Debug.Log("Loaders Closing");
            }

        }
    }
}
