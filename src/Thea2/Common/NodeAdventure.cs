/*
 * Adventure phase node whose story text and use-once flag are edited through controls on its
 * display object, after the base class has done the shared setup. Its outputs must carry non-empty
 * text.
 */
using System.Xml.Serialization;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Thea2.EventEditor;
using Thea2.Client;

namespace Thea2.Common
{
    [System.Serializable]
    public class NodeAdventure : EditorNode
    {
        /// <summary>
        /// Serialized as the element's text content rather than as an attribute or child element.
        /// </summary>
        [XmlText] public string story;

        public NodeAdventure() { }

        public override void UpdateEditorObject(GameObject source, EventEditorGraph screenParent)
        {
            base.UpdateEditorObject(source, screenParent);

            TMP_InputField input = PrinoVio.GameObjectUtils.FindByNameGetComponent<TMP_InputField>(source, "InputPhaseText", false);
            // Listeners are removed before the text is set, so loading the stored story fires no
            // earlier handler. The handler added afterwards writes every edit back to story.
            input.onValueChanged.RemoveAllListeners();
            if (string.IsNullOrEmpty(story))
            {
                input.text = string.Empty;
            }
            else
            {
                input.text = story;
            }
            input.onValueChanged.AddListener((s) =>
            {
                story = s;
            });

            Toggle toggle = PrinoVio.GameObjectUtils.FindByNameGetComponent<Toggle>(source, "ToggleUsableOnce", false);
            // Same order for the toggle: clear, load allowOnce, then bind.
            toggle.onValueChanged.RemoveAllListeners();
            toggle.isOn = allowOnce;
            toggle.onValueChanged.AddListener((c) =>
            {
                allowOnce = c;
            });
        }

        public override string ToString()
        {
            // Also serves as the localization key for the header text.
            return this.ID + ": UI_ADVENTURE_NODE";
        }

        public override bool RequiresOutputText()
        {
            return true;
        }

        public override bool ValidateOutputText(string s)
        {
            return !string.IsNullOrEmpty(s);
        }
    }
}
