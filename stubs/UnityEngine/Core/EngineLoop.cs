// Stand-in only (Unity has no such class): the player loop that a host program or a test drives frame by frame.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Stand-in API. Unity runs the player loop itself; here the host calls it:
    /// <list type="bullet">
    /// <item><c>Tick()</c> runs one frame: time advances; Input.NextFrame() applies the host's input;
    /// the beforeFrame event fires; scene loads/unloads asked for with the
    /// Async calls happen; Start runs on every active, enabled MonoBehaviour that has not started
    /// (a Start returning IEnumerator becomes a coroutine); then Update; then coroutines waiting
    /// for the next frame, for WaitForSeconds, another Coroutine, an AsyncOperation, a WWW or a
    /// CustomYieldInstruction resume; then LateUpdate; then WaitForEndOfFrame coroutines; last,
    /// the objects passed to Destroy are destroyed (OnDisable, OnDestroy, children too).
    /// An exception in one script is logged with Debug.LogException and the frame goes on.</item>
    /// <item><c>RunFrames(n)</c>, <c>RunUntil(condition, maxFrames)</c>: repeated Tick.</item>
    /// <item><c>Quit()</c>: OnApplicationQuit on every live script, Application.isQuitting, then
    /// every object is destroyed as Unity does at exit.</item>
    /// <item><c>SetApplicationFocus(bool)</c>: sends OnApplicationFocus to the running scripts.</item>
    /// <item><c>fixedFrameTime</c>: when above 0, each Tick advances game time by exactly that many
    /// seconds instead of the real time elapsed (deterministic tests, fast-forwarding waits).</item>
    /// <item><c>Reset()</c>: destroys everything and clears scenes, coroutines and time (for tests).</item>
    /// </list>
    /// Call all of these from one thread (the "main" thread); game code may still log and test
    /// objects against null from worker threads.
    /// </summary>
    public static class EngineLoop
    {
        private static bool s_InTick;
        private static readonly List<MonoBehaviour> s_FrameScripts = new List<MonoBehaviour>();
        private static float s_LastRealTime = -1f;

        /// <summary>Seconds of game time per Tick; 0 or less uses the real time elapsed (capped at maximumDeltaTime).</summary>
        public static float fixedFrameTime { get; set; }

        /// <summary>The largest deltaTime one frame may have, as Unity's Time.maximumDeltaTime (default 1/3 s).</summary>
        public static float maximumDeltaTime { get; set; } = 1f / 3f;

        /// <summary>Stand-in API: called at the start of each frame, after time and Input advance and before scene operations and Start/Update (for the host and other stand-ins).</summary>
        public static event Action beforeFrame;

        /// <summary>Runs one frame.</summary>
        public static void Tick()
        {
            if (s_InTick) throw new InvalidOperationException("EngineLoop.Tick called from inside a frame");
            s_InTick = true;
            try
            {
                AdvanceTime();
                Input.NextFrame();
                Action before = beforeFrame;
                if (before != null)
                {
                    try { before(); }
                    catch (Exception e) { Debug.LogException(e); }
                }
                SceneManagement.SceneManager.ProcessPending();
                RunStarts();
                RunMessage("Update");
                CoroutineRunner.ResumeReady(false);
                RunMessage("LateUpdate");
                CoroutineRunner.ResumeReady(true);
                Lifetime.ProcessPendingDestroys();
            }
            finally
            {
                s_InTick = false;
            }
        }

        public static void RunFrames(int frames)
        {
            for (int i = 0; i < frames; i++) Tick();
        }

        /// <summary>Ticks until condition is true (checked before each frame and after the last). Returns whether it became true.</summary>
        public static bool RunUntil(Func<bool> condition, int maxFrames)
        {
            for (int i = 0; i < maxFrames; i++)
            {
                if (condition()) return true;
                Tick();
            }
            return condition();
        }

        /// <summary>Shuts the "application" down: OnApplicationQuit, then all objects are destroyed.</summary>
        public static void Quit()
        {
            foreach (MonoBehaviour mb in Registry.BehavioursSnapshot())
                if (!mb.IsDestroyed && mb.m_Awoken) Messages.Send(mb, "OnApplicationQuit");
            Application.isQuitting = true;
            DestroyAll();
        }

        public static void SetApplicationFocus(bool focus)
        {
            foreach (MonoBehaviour mb in Registry.BehavioursSnapshot())
                if (!mb.IsDestroyed && mb.m_Running) Messages.Send(mb, "OnApplicationFocus", focus);
        }

        /// <summary>For tests: destroys every object, forgets loaded scenes (not the registered builders), coroutines and time.</summary>
        public static void Reset()
        {
            DestroyAll();
            CoroutineRunner.Clear();
            Lifetime.ClearPending();
            Registry.Clear();
            SceneManagement.SceneManager.ResetScenes();
            Time.time = 0f;
            Time.deltaTime = 0f;
            Time.frameCount = 0;
            Time.levelLoadTime = 0f;
            Time.timeScale = 1f;
            s_LastRealTime = -1f;
            Application.quitRequested = false;
            Application.isQuitting = false;
        }

        private static void DestroyAll()
        {
            foreach (GameObject go in Registry.GameObjectsSnapshot())
                if (!go.IsDestroyed && go.m_Transform.m_Parent == null) Lifetime.DestroyNow(go);
            Lifetime.ClearPending();
        }

        private static void AdvanceTime()
        {
            float now = Time.realtimeSinceStartup;
            float dt;
            if (fixedFrameTime > 0f) dt = fixedFrameTime;
            else
            {
                dt = s_LastRealTime < 0f ? 0.02f : now - s_LastRealTime;
                if (dt < 0f) dt = 0f;
                if (dt > maximumDeltaTime) dt = maximumDeltaTime;
            }
            s_LastRealTime = now;
            Time.unscaledDeltaTime = dt;
            Time.deltaTime = dt * Time.timeScale;
            Time.time += Time.deltaTime;
            Time.frameCount++;
        }

        private static void RunStarts()
        {
            // scripts made by a Start get their own Start in the same frame
            for (int pass = 0; pass < 32; pass++)
            {
                bool any = false;
                Registry.BehavioursSnapshot(s_FrameScripts);
                foreach (MonoBehaviour mb in s_FrameScripts)
                {
                    if (mb.IsDestroyed || !mb.m_Running || mb.m_Started) continue;
                    mb.m_Started = true;
                    any = true;
                    object result = Messages.Send(mb, "Start");
                    IEnumerator routine = result as IEnumerator;
                    if (routine != null && !mb.IsDestroyed && mb.m_Running) mb.StartCoroutine(routine);
                }
                if (!any) return;
            }
        }

        private static void RunMessage(string message)
        {
            Registry.BehavioursSnapshot(s_FrameScripts);
            foreach (MonoBehaviour mb in s_FrameScripts)
            {
                if (mb.IsDestroyed || !mb.m_Running || !mb.m_Started) continue;
                Messages.Send(mb, message);
            }
        }
    }
}
