/*
 * Staggers Idle animations across objects. Each enable adds 0.7 to a static offset shared by every
 * instance, even when no Animator is found, and plays the child Animator's Idle state from that
 * normalized time; the first three enables use 0.7, 1.4 and 2.1.
 */
using UnityEngine;

namespace TheAwakening
{
    public class AnimatorOffset : MonoBehaviour
    {
        private static float offset = 0;

        // Use this for initialization
        void OnEnable()
        {
            Animator anim = GetComponentInChildren<Animator>();
            offset += 0.7f;
            if (anim != null)
            {
                try
                {
                    anim.Play("Idle", -1, offset);
                }
                catch (System.Exception e)
                {
                    Debug.LogWarning("object " + gameObject.name + " does not have animation Idle " + e);
                }
            }
        }
    }
}
