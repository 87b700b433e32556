/*
 * Cycles localized text that holds several '|'-separated variants through one TextMeshPro field,
 * fading out before each swap and back in after. SmartLocalization is the entry point: it
 * registers multi-variant fields in tweaners and unregisters fields whose new text has a single
 * variant. Update then drives alpha and swaps from a clock shared by all fields, so every
 * registered field changes at the same moment. Destroyed fields are pruned from the dictionary as
 * they are found.
 */
using System.Collections.Generic;
using Thea2.Common;
using Thea2.General;
using PrinoVio;
using TMPro;
using UnityEngine;


namespace Thea2.Client
{
    public class TweanTextManager : MonoBehaviour
    {
        /// <summary>
        /// Static singleton set by the last instance to wake; SmartLocalization falls back to plain
        /// text while it is null.
        /// </summary>
        static TweanTextManager instance;
        const char splitter = '|';
        const string sSplitter = "|";
        float sDistPrev;

        /// <summary>
        /// Maps each cycling field to its variants; a field appears at most once, and
        /// re-registering replaces its array.
        /// </summary>
        Dictionary<TextMeshProUGUI, string[]> tweaners = new Dictionary<TextMeshProUGUI, string[]>();

        float timeDelay = 0.4f;
        void Awake()
        {
            instance = this;
        }
        void Start()
        {
            // Also set in Awake, so the manager is ready before other scripts' Start; with no
            // instance in the scene, SmartLocalization assigns the text directly.
            instance = this;
        }
        public static TweanTextManager Get()
        {
            return instance;
        }
        public static void SmartLocalization(TextMeshProUGUI targetField, string sourceText,object localizationData = null)
        {
            if (targetField == null)
                return;
            // Without a manager, only the first variant is shown and nothing cycles.
            string tmp = Localization.Get(sourceText, true, localizationData);
            if (Get() == null)
            {
                targetField.text = tmp.Split(splitter)[0];
                return;
            }
            // The variant for the current time is written at once; alpha 0 hides it until Update
            // sets the fade alpha.
            if (tmp.Contains(sSplitter))
            {                
                string[] c = tmp.Split(splitter);
                Get().tweaners[targetField] = c;
                Get().UpdateTextInField(targetField, c);
                targetField.alpha = 0f;
            }
            else
            {
                // A field that used to cycle is removed and made fully opaque again, because
                // Update no longer sets its alpha.
                if (Get().tweaners.ContainsKey(targetField))
                {
                    Get().tweaners.Remove(targetField);
                    targetField.alpha = 1f;
                }
                targetField.text = tmp;
            }
        }
        void Update()
        {
            if (tweaners.Count == 0)
                return;
            // d advances 0.4 per real second, so each variant lasts 2.5 s. dist = round(d) - d
            // lies in [-0.5, 0.5], and the fade is zero until |dist| passes 0.4. Example: d = 2.45
            // gives t = 2, dist = -0.45 and exittingAlpha = 0.05 * 10 = 0.5, so text is half
            // visible. That is a 0.25 s fade each side of the swap.
            float d = Time.realtimeSinceStartup * timeDelay;
            
            int t = Mathf.RoundToInt(d);
            float dist = t - d;
            float AdvDist = Mathf.Abs(dist);
            float exittingAlpha = Mathf.Clamp01(AdvDist - 0.4f) * 10f;
            bool somethingIsNull = false;
            foreach (KeyValuePair<TextMeshProUGUI, string[]> k in tweaners)
            {
                if (k.Key == null)
                {
                    somethingIsNull = true;
                    continue;
                }
                k.Key.alpha = 1f - exittingAlpha;
                // The swap fires only when dist jumps from negative to positive, which happens
                // when d crosses a half-integer and t rises by one. The new t then picks the next
                // variant. sDistPrev starts at 0, so the first frame never swaps.
                if (sDistPrev < 0f)
                {
                    if (dist * sDistPrev < 0f)
                    {
                        UpdateTextInField(k.Key, k.Value,t);
                    }
                }
            }
            // Null keys are destroyed fields. The dictionary is rebuilt rather than edited inside
            // the foreach, because changing it during enumeration throws.
            if (somethingIsNull)
            {
                if (tweaners.Count == 1)
                {
                    tweaners.Clear();
                }
                else
                {
                    Dictionary<TextMeshProUGUI, string[]> cleanDictionary = new Dictionary<TextMeshProUGUI, string[]>();
                    foreach (KeyValuePair<TextMeshProUGUI, string[]> k in tweaners)
                    {
                        if (k.Key != null)
                        {
                            cleanDictionary[k.Key] = k.Value;
                        }
                    }
                    tweaners = cleanDictionary;
                }
            }
            // Kept for the sign-change test on the next frame.
            sDistPrev = dist;
        }
        public void UpdateTextInField(TextMeshProUGUI tf, string[] c)
        {
            // HoneyDebug's debugValue is added to the clock here, whereas Update passes a t
            // computed without it.
            float d = HoneyDebug.Get().debugValue + Time.realtimeSinceStartup * timeDelay;

            int t = Mathf.RoundToInt(d);

            UpdateTextInField(tf, c, t);
        }
        public void UpdateTextInField(TextMeshProUGUI tf, string[] c, int timeIndex)
        {
            // The index wraps with modulo: three variants and t = 7 give index 1.
            tf.text = c[timeIndex % c.Length];
        }
    }
}
