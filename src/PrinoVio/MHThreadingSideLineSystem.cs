using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace PrinoVio
{
    /// <summary>
    /// Runs a list of ITask on worker threads beside the main loop. The main thread polls
    /// IsFinished (typically once a frame in a coroutine) and then reads GetResults, where
    /// result i is what tasks[i].Execute returned.
    /// Life cycle: Create() gives an idle system on its own GameObject; Initialize starts the
    /// work; Destroy ends it. Create(threads, tasks) does both steps at once.
    /// - IsFinished is false until Initialize has run and every task has returned, so a caller may
    ///   wait on a system that is still being prepared; after Destroy it is true.
    /// - Each worker takes the next task not yet taken, so tasks run in list order, up to
    ///   "threads" at a time. A task that throws is logged and its result is null.
    /// - Destroy lets running tasks end on their own (it does not block) and starts no new ones.
    ///   It removes the GameObject made by Create, or only this component when it was added to
    ///   another object.
    /// </summary>
    public class MHThreadingSideLineSystem : MonoBehaviour
    {
        private readonly object sync = new object();

        private List<ITask> tasks;
        private object[] results;
        private Thread[] workers;
        /// <summary>
        /// Counts the workers still alive: each sets isRunning true when it starts and false when
        /// it ends (always under sync, since the counter is not atomic).
        /// </summary>
        private MHThread runningWorkers = new MHThread();

        private int nextTask;
        private int finishedTasks;
        private volatile bool initialized;
        private volatile bool stopped;
        private bool ownsGameObject;

        /// <summary>
        /// A new idle system on a GameObject of its own, kept when the scene that was active at its
        /// creation unloads (the boot unloads the loader scene while item threads still run).
        /// </summary>
        public static MHThreadingSideLineSystem Create()
        {
            GameObject go = new GameObject("MHThreadingSideLineSystem");
            DontDestroyOnLoad(go);
            MHThreadingSideLineSystem system = go.AddComponent<MHThreadingSideLineSystem>();
            system.ownsGameObject = true;
            return system;
        }

        /// <summary>
        /// A new system already running tasks on up to threads workers.
        /// </summary>
        public static MHThreadingSideLineSystem Create(int threads, List<ITask> tasks)
        {
            MHThreadingSideLineSystem system = Create();
            system.Initialize(threads, tasks);
            return system;
        }

        /// <summary>
        /// Starts the tasks on up to threads workers (at least one, never more than there are
        /// tasks). A system runs one list only: a second call is logged and ignored. A null or
        /// empty list finishes at once with no results.
        /// </summary>
        public void Initialize(int threads, List<ITask> tasks)
        {
            lock (sync)
            {
                if (initialized)
                {
                    Debug.LogError("[ERROR]MHThreadingSideLineSystem is already initialized");
                    return;
                }
                this.tasks = tasks != null ? new List<ITask>(tasks) : new List<ITask>();
                results = new object[this.tasks.Count];
                nextTask = 0;
                finishedTasks = 0;

                int count = Mathf.Clamp(threads, 1, Mathf.Max(1, this.tasks.Count));
                if (this.tasks.Count == 0 || stopped)
                {
                    count = 0;
                }
                workers = new Thread[count];
                for (int i = 0; i < count; i++)
                {
                    Thread t = new Thread(WorkerLoop);
                    t.IsBackground = true;
                    t.Name = "MHThreadingSideLineSystem " + i;
                    workers[i] = t;
                    runningWorkers.isRunning = true;
                }
                initialized = true;
                for (int i = 0; i < count; i++)
                {
                    workers[i].Start();
                }
            }
        }

        private void WorkerLoop()
        {
            try
            {
                while (!stopped)
                {
                    int index;
                    lock (sync)
                    {
                        if (nextTask >= tasks.Count)
                        {
                            break;
                        }
                        index = nextTask++;
                    }

                    object result = null;
                    try
                    {
                        result = tasks[index].Execute();
                    }
                    catch (Exception e)
                    {
                        Debug.LogError("[ERROR]Task " + index + " failed: " + e);
                    }

                    lock (sync)
                    {
                        results[index] = result;
                        finishedTasks++;
                    }
                }
            }
            finally
            {
                lock (sync)
                {
                    runningWorkers.isRunning = false;
                }
            }
        }

        /// <summary>
        /// True once every task has returned and every worker has left (or after Destroy); false
        /// before Initialize.
        /// </summary>
        public bool IsFinished()
        {
            if (stopped)
            {
                return true;
            }
            if (!initialized)
            {
                return false;
            }
            lock (sync)
            {
                return finishedTasks >= tasks.Count && !runningWorkers.isRunning;
            }
        }

        /// <summary>
        /// One slot per task, in task order; slots of tasks not yet finished are null. Empty before
        /// Initialize.
        /// </summary>
        public object[] GetResults()
        {
            lock (sync)
            {
                if (results == null)
                {
                    return new object[0];
                }
                return (object[])results.Clone();
            }
        }

        /// <summary>
        /// Number of tasks that have returned.
        /// </summary>
        public int GetProgress()
        {
            lock (sync)
            {
                return finishedTasks;
            }
        }

        /// <summary>
        /// Number of tasks given to Initialize; 0 before it.
        /// </summary>
        public int GetProgressTotal()
        {
            lock (sync)
            {
                return tasks != null ? tasks.Count : 0;
            }
        }

        /// <summary>
        /// The tasks themselves, in order, so the main thread can read progress fields they keep
        /// while running. Empty before Initialize.
        /// </summary>
        public List<ITask> GetThreadTasks()
        {
            lock (sync)
            {
                return tasks != null ? new List<ITask>(tasks) : new List<ITask>();
            }
        }

        /// <summary>
        /// Stops handing out tasks and removes this system from the scene.
        /// </summary>
        public void Destroy()
        {
            stopped = true;
            if (ownsGameObject)
            {
                Destroy(gameObject);
            }
            else
            {
                Destroy(this);
            }
        }

        private void OnDestroy()
        {
            // Also covers the GameObject being destroyed by someone else, e.g. a scene unload.
            stopped = true;
        }
    }
}
