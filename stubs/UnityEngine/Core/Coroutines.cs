// Stands in for Unity's coroutines and yield instructions (Coroutine, YieldInstruction, WaitForSeconds, WaitForEndOfFrame, CustomYieldInstruction, AsyncOperation).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Runs coroutines and the values they yield, using shared state on each Coroutine: its owner,
    /// its root enumerator, a stack of nested enumerators, and what it is waiting for.
    /// CoroutineRunner.Start adds a coroutine to its owner's list and to a global list, then steps
    /// it at once. Step calls MoveNext on the top of the stack until a yield value sets a wait kind
    /// and a resume frame or time, or until the stack empties and the coroutine stops. The loop
    /// calls ResumeReady twice per frame, first with false and then with true. Each call stops
    /// coroutines whose owner is destroyed or inactive, and steps those whose wait is over. Stop
    /// marks a coroutine done and removes it from both lists.
    /// </summary>
    public class YieldInstruction
    {
    }

    /// <summary>A running coroutine, as returned by MonoBehaviour.StartCoroutine. Yielding it waits until it has finished.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal enum Wait { NextFrame, Seconds, EndOfFrame, Coroutine, Operation }

        internal readonly MonoBehaviour m_Owner;
        internal readonly IEnumerator m_Root;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal volatile bool m_Done;
        internal bool m_Stepping;
        internal Wait m_Wait;
        internal int m_ResumeFrame;
        internal float m_ResumeTime;
        internal Coroutine m_WaitCoroutine;
        internal AsyncOperation m_WaitOperation;

        internal Coroutine(MonoBehaviour owner, IEnumerator root)
        {
            m_Owner = owner;
            m_Root = root;
            m_Stack.Push(root);
        }
    }

    /// <summary>Suspends a coroutine for the given number of seconds of game time (Time.time).</summary>
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;

        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    /// <summary>Resumes the coroutine at the end of the frame, after LateUpdate.</summary>
    public sealed class WaitForEndOfFrame : YieldInstruction
    {
    }

    /// <summary>A yield that waits while keepWaiting is true (checked once per frame).</summary>
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }

        public object Current { get { return null; } }

        public bool MoveNext() { return keepWaiting; }

        public virtual void Reset() { }
    }

    /// <summary>An operation that finishes later (scene loads, web requests). Yielding it waits until isDone.</summary>
    public class AsyncOperation : YieldInstruction
    {
        private volatile bool m_IsDone;
        private float m_Progress;
        private bool m_AllowSceneActivation = true;

        public bool isDone { get { return m_IsDone; } }

        public float progress { get { return m_IsDone ? 1f : m_Progress; } }

        /// <summary>For scene loads: while false, the load stops at progress 0.9 and the scene does not appear.</summary>
        public bool allowSceneActivation
        {
            get { return m_AllowSceneActivation; }
            set { m_AllowSceneActivation = value; }
        }

        internal void SetProgress(float value) { m_Progress = value; }

        internal void Complete()
        {
            m_Progress = 1f;
            m_IsDone = true;
        }
    }

    /// <summary>Steps coroutines: nested IEnumerators run to completion first, and each yield value decides when the coroutine resumes.</summary>
    internal static class CoroutineRunner
    {
        private static readonly List<Coroutine> s_All = new List<Coroutine>();

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine c = new Coroutine(owner, routine);
            lock (owner.m_Coroutines) owner.m_Coroutines.Add(c);
            lock (s_All) s_All.Add(c);
            Step(c);
            return c;
        }

        internal static void Stop(Coroutine c)
        {
            if (c.m_Done) return;
            c.m_Done = true;
            if (c.m_Owner != null)
            {
                lock (c.m_Owner.m_Coroutines) c.m_Owner.m_Coroutines.Remove(c);
            }
            lock (s_All) s_All.Remove(c);
        }

        internal static void Clear()
        {
            Coroutine[] all;
            lock (s_All) all = s_All.ToArray();
            foreach (Coroutine c in all) Stop(c);
        }

        /// <summary>Resumes every coroutine whose wait is over. endOfFrame selects the WaitForEndOfFrame ones.</summary>
        internal static void ResumeReady(bool endOfFrame)
        {
            Coroutine[] all;
            lock (s_All) all = s_All.ToArray();
            foreach (Coroutine c in all)
            {
                if (c.m_Done || c.m_Stepping) continue;
                MonoBehaviour owner = c.m_Owner;
                if (owner == null || owner.IsDestroyed || owner.m_GameObject == null || !owner.m_GameObject.activeInHierarchy)
                {
                    Stop(c);
                    continue;
                }
                if (IsReady(c, endOfFrame)) Step(c);
            }
        }

        private static bool IsReady(Coroutine c, bool endOfFrame)
        {
            int frame = Time.frameCount;
            switch (c.m_Wait)
            {
                case Coroutine.Wait.EndOfFrame:
                    return endOfFrame && frame >= c.m_ResumeFrame;
                case Coroutine.Wait.NextFrame:
                    return !endOfFrame && frame >= c.m_ResumeFrame;
                case Coroutine.Wait.Seconds:
                    return !endOfFrame && frame >= c.m_ResumeFrame && Time.time >= c.m_ResumeTime;
                case Coroutine.Wait.Coroutine:
                    return !endOfFrame && (c.m_WaitCoroutine == null || c.m_WaitCoroutine.m_Done);
                case Coroutine.Wait.Operation:
                    return !endOfFrame && (c.m_WaitOperation == null || c.m_WaitOperation.isDone);
            }
            return false;
        }

        private static void Step(Coroutine c)
        {
            c.m_Stepping = true;
            try
            {
                while (!c.m_Done)
                {
                    IEnumerator top = c.m_Stack.Peek();
                    bool moved;
                    try
                    {
                        moved = top.MoveNext();
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                        Stop(c);
                        return;
                    }
                    if (c.m_Done) return;
                    if (!moved)
                    {
                        c.m_Stack.Pop();
                        if (c.m_Stack.Count == 0)
                        {
                            Stop(c);
                            return;
                        }
                        continue;
                    }
                    object y = top.Current;
                    int frame = Time.frameCount;
                    if (y == null)
                    {
                        c.m_Wait = Coroutine.Wait.NextFrame;
                        c.m_ResumeFrame = frame + 1;
                        return;
                    }
                    WaitForSeconds seconds = y as WaitForSeconds;
                    if (seconds != null)
                    {
                        c.m_Wait = Coroutine.Wait.Seconds;
                        c.m_ResumeFrame = frame + 1;
                        c.m_ResumeTime = Time.time + seconds.m_Seconds;
                        return;
                    }
                    if (y is WaitForEndOfFrame)
                    {
                        c.m_Wait = Coroutine.Wait.EndOfFrame;
                        c.m_ResumeFrame = frame;
                        return;
                    }
                    Coroutine other = y as Coroutine;
                    if (other != null)
                    {
                        if (other.m_Done) continue;
                        c.m_Wait = Coroutine.Wait.Coroutine;
                        c.m_WaitCoroutine = other;
                        return;
                    }
                    AsyncOperation op = y as AsyncOperation;
                    if (op != null)
                    {
                        if (op.isDone) continue;
                        c.m_Wait = Coroutine.Wait.Operation;
                        c.m_WaitOperation = op;
                        return;
                    }
                    IEnumerator nested = y as IEnumerator;
                    if (nested != null)
                    {
                        // runs inside this coroutine until it ends (CustomYieldInstruction and WWW included)
                        c.m_Stack.Push(nested);
                        continue;
                    }
                    // any other value waits one frame, as in Unity
                    c.m_Wait = Coroutine.Wait.NextFrame;
                    c.m_ResumeFrame = frame + 1;
                    return;
                }
            }
            finally
            {
                c.m_Stepping = false;
            }
        }
    }
}
