// Stands in for UnityEngine.Events (UnityEvent, UnityEvent<T0>, UnityEventBase, UnityAction): runtime listener lists only, no serialized (persistent) calls.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    /// <summary>
    /// Holds the listeners added from code. As in Unity, Invoke calls a snapshot of the list, so
    /// listeners added or removed by a listener take effect from the next Invoke, and an exception
    /// thrown by a listener leaves Invoke. The list is locked, so several threads may add, remove
    /// and invoke.
    /// </summary>
    [Serializable]
    public abstract class UnityEventBase
    {
        private readonly List<Delegate> m_Calls = new List<Delegate>();

        public void RemoveAllListeners()
        {
            lock (m_Calls)
            {
                m_Calls.Clear();
            }
        }

        protected void AddCall(Delegate call)
        {
            if (call == null)
            {
                return;
            }
            lock (m_Calls)
            {
                m_Calls.Add(call);
            }
        }

        /// <summary>Removes every registration of the same method on the same target, as Unity does.</summary>
        protected void RemoveCall(Delegate call)
        {
            if (call == null)
            {
                return;
            }
            lock (m_Calls)
            {
                m_Calls.RemoveAll(c => c.Equals(call));
            }
        }

        protected Delegate[] GetCalls()
        {
            lock (m_Calls)
            {
                return m_Calls.ToArray();
            }
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) { AddCall(call); }

        public void RemoveListener(UnityAction call) { RemoveCall(call); }

        public void Invoke()
        {
            foreach (Delegate call in GetCalls())
            {
                ((UnityAction)call)();
            }
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) { AddCall(call); }

        public void RemoveListener(UnityAction<T0> call) { RemoveCall(call); }

        public void Invoke(T0 arg0)
        {
            foreach (Delegate call in GetCalls())
            {
                ((UnityAction<T0>)call)(arg0);
            }
        }
    }
}
