using System.Collections;
using System.Collections.Generic;
using DBDef;
using PrinoVio;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Thea2.Client
{
    /// <summary>
    /// A short-lived notice of what a recycle gave back, shown over the screen that recycled (not a
    /// UIManager screen). The prefab holds one entry template named "Resource" with an "Icon"
    /// RawImage and a "Quantity" label; it is copied once per resource. The notice destroys itself
    /// after lifeTime seconds.
    /// </summary>
    public class RecycleOutcomePopup : MonoBehaviour
    {
        public float lifeTime = 3f;

        /// <summary>
        /// Puts a copy of prefab under parent listing the resources; null entries (materials that
        /// matched no resource) are left out.
        /// </summary>
        public static RecycleOutcomePopup Show(GameObject parent, GameObject prefab, List<CountedResource> resources)
        {
            if (parent == null || prefab == null)
            {
                Debug.LogWarning("RecycleOutcomePopup: nothing to show it with (parent " + parent + ", prefab " + prefab + ")");
                return null;
            }

            GameObject go = GameObjectUtils.Instantiate(prefab, parent.transform);
            go.SetActive(true);
            go.transform.SetAsLastSibling();
            RecycleOutcomePopup popup = go.GetOrAddComponent<RecycleOutcomePopup>();
            popup.Fill(resources);
            popup.StartCoroutine(popup.ExpireAfter(popup.lifeTime));
            return popup;
        }

        private void Fill(List<CountedResource> resources)
        {
            GameObject template = GameObjectUtils.FindByName(gameObject, "Resource");
            if (template == null)
            {
                return;
            }

            bool first = true;
            if (resources != null)
            {
                foreach (CountedResource r in resources)
                {
                    if (r == null)
                    {
                        continue;
                    }

                    GameObject entry = first ? template : GameObjectUtils.Instantiate(template, template.transform.parent);
                    first = false;
                    entry.SetActive(true);

                    RawImage icon = GameObjectUtils.FindByNameGetComponentInChildren<RawImage>(entry, "Icon");
                    if (icon != null)
                    {
                        icon.texture = AssetManager.GetTexture(r.resourceName);
                    }
                    TextMeshProUGUI quantity = GameObjectUtils.FindByNameGetComponentInChildren<TextMeshProUGUI>(entry, "Quantity");
                    if (quantity != null)
                    {
                        quantity.text = "x" + r.resourceCount;
                    }
                }
            }

            // Nothing came back: the template stays hidden.
            if (first)
            {
                template.SetActive(false);
            }
        }

        private IEnumerator ExpireAfter(float seconds)
        {
            yield return new WaitForSeconds(seconds);
            Destroy(gameObject);
        }
    }
}
