/*
 * Moves the scrollbar value toward 0 over one second. Calling ScrollDown again stops the running
 * animation first.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Thea2
{
    public class ScrollbarAutoScroll : MonoBehaviour
    {
        public Scrollbar scrollbar;
        private Coroutine anim;

        public void ScrollDown()
        {

            if (anim != null){ StopCoroutine(anim);}
            anim = StartCoroutine(AnimScrollDown());
        }

        private IEnumerator AnimScrollDown()
        {
            float maxTime = 1f;
            float time = maxTime;
            while (time > 0f)
            {
                time -= Time.deltaTime;
                time = Mathf.Max(0f, time);
                // The blend factor grows from 0 to 1 with elapsed time and is applied to the
                // current value each frame: at 0.5 s it halves what remains, and the last frame
                // sets exactly 0.
                scrollbar.value = Mathf.Lerp(scrollbar.value, 0, 1f - (time / maxTime));
                yield return null;
            }
            anim = null;
        }
    }
}
