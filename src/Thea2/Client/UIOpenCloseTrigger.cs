/*
 * Opens or closes one screen by prefab name from UI events. reopenIfNeeded decides whether an
 * instance that is already open is closed and replaced or kept. The as-child variant passes the
 * nearest enclosing ScreenBase as the parent state. Because IsOpen ignores the layer, an open
 * instance on any layer counts.
 */
using UnityEngine;
using UnityEngine.UI;
using Thea2.Client;

namespace Thea2.Client
{
    public class UIOpenCloseTrigger : MonoBehaviour
    {
        public string screenSceneName;
        public bool reopenIfNeeded;
        public UIManager.Layer layer;

        public void OpenTargetScreen()
        {
            // An open instance of this screen is closed and opened fresh when reopenIfNeeded is set;
            // otherwise it is left as is.
            if(UIManager.IsOpen(screenSceneName, layer))            
            {
                if (!reopenIfNeeded) return;
                UIManager.Close(screenSceneName);
            }
            UIManager.Open<ScreenBase>(screenSceneName, layer);
        }

        public void OpenTargetScreenAsChild()
        {
            if (UIManager.IsOpen(screenSceneName, layer))
            {
                if (!reopenIfNeeded) return;
                UIManager.Close(screenSceneName);
            }

            var me = gameObject.GetComponentInParent<ScreenBase>();

            UIManager.Open<ScreenBase>(screenSceneName, layer, me);
        }

        /// <summary>
        /// Closes only the first open instance of that screen.
        /// </summary>
        public void CloseTargetScreen()
        {
            UIManager.Close(screenSceneName);
        }
    }
}
