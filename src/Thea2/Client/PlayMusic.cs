/*
 * On Start, hands this component, carrying libraryName, to AudioLibrary.RequestMusic.
 */
using Thea2.General;
using UnityEngine;

namespace Thea2.Client
{
    public class PlayMusic : MonoBehaviour
    {
        public string libraryName;

        public void Start()
        {
            AudioLibrary.RequestMusic(this);
        }
    }
}
