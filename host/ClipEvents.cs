using System.Collections;
using System.Reflection;
using UnityEngine;

namespace Host
{
    /// <summary>
    /// Stands in for the animation events of a prefab's clip: once the object is started, after
    /// <see cref="frames"/> frames, it calls the methods named in <see cref="calls"/> (";"
    /// separated, no arguments) on the object's components, in that order, as the clip would at its
    /// keyframes. Set from screens.txt, e.g. <c>ClipEvents calls=TriggerCallback;DestroyMe</c> (the
    /// card destroy effect, whose end the card game waits for).
    /// </summary>
    public class ClipEvents : MonoBehaviour
    {
        public string calls;
        public int frames = 1;

        IEnumerator Start()
        {
            for (int i = 0; i < frames; i++)
            {
                yield return null;
            }
            if (string.IsNullOrEmpty(calls))
            {
                yield break;
            }
            foreach (string name in calls.Split(';'))
            {
                string method = name.Trim();
                foreach (Component c in GetComponents<Component>())
                {
                    MethodInfo m = c == null ? null : c.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public, null, System.Type.EmptyTypes, null);
                    if (m != null)
                    {
                        m.Invoke(c, null);
                        break;
                    }
                }
            }
        }
    }
}
