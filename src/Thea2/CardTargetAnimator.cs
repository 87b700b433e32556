/*
 * Pulses a UI element's opacity through a CanvasGroup in an endless coroutine, offsetting each
 * instance's phase by its index out of maxCount so several targets blink in a staggered wave.
 * StopAnim pauses the loop and shows the element fully opaque; StartAnim resumes from the same
 * phase.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Thea2

{
  
    public class CardTargetAnimator : MonoBehaviour
    {
        private CanvasGroup cg;
        public int index;
        public int maxCount =1;

        float minAlpha = 0.2f;
        float maxAlpha = 0.9f;

        Coroutine coroutine;

        bool animating;
        void OnEnable()
        {
            if (cg == null)
            {
                cg = gameObject.AddComponent<CanvasGroup>();
            }

            if(coroutine != null)
            {
                StopCoroutine(coroutine);
            }
            animating = true;
            coroutine = StartCoroutine(AnimateMe());
        }

        IEnumerator AnimateMe()
        {

            float fullRange = (maxAlpha - minAlpha);


            cg.alpha = fullRange / 2f;


            float length =1f;

            // With maxCount 2, index 0 starts at 0 and index 1 at 1, half a cycle apart.
            var startPlace = 2 * length * index / maxCount;
            

            float progress = startPlace;
            while (true)
            {
                progress += Time.deltaTime;
                // progress wraps from just above 1 to about -1, so its absolute value rises and
                // falls over a 2-second cycle and alpha follows it between 0 and fullRange.
                if (progress> length)
                {
                    progress -= length * 2;
                }

                cg.alpha = fullRange * Mathf.Abs(progress) / length;
                yield return null;

                // While paused the coroutine idles here without touching alpha, keeping the value
                // StopAnim set.
                while (!animating) { yield return null; }
            }
        }

        public void StopAnim()
        {
            animating = false;
            cg.alpha = 1f;
        }

        public void StartAnim()
        {
            animating = true;
        }

    }
}
