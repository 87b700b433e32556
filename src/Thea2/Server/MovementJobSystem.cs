/*
 * Runs MovementJob instances on a background thread owned by a lazily created singleton. MoveGroup
 * builds and enqueues a job. The worker dequeues jobs under jobSemaphore, runs them and stores
 * them in returns under retSemaphore. Enqueue raises inProcess, and the worker lowers it after
 * storing each result. GetResults hands results back only once inProcess is 0. Clear frees the job
 * buffers, aborts the thread and drops the instance.
 */
using System;
using System.Collections.Generic;
using PrinoVio;
using System.Threading;
using UnityEngine;
using JalveRa;
using Unity.Collections;

namespace Thea2.Server
{
    public class MovementJobSystem
    {
        /// <summary>
        /// A value of -1 makes WaitOne wait with no limit, so the timed-out branches below run only
        /// if this value is changed.
        /// </summary>
        static int timeout = -1;

        static MovementJobSystem instance;

        Queue<MovementJob> jobs = new Queue<MovementJob>();
        List<MovementJob> returns = new List<MovementJob>();

        Thread[] threads;
        /// <summary>
        /// Both semaphores are created with a count of one, so each acts as a lock: jobSemaphore
        /// guards the queue, and retSemaphore guards returns and the reads of inProcess.
        /// </summary>
        Semaphore jobSemaphore; //Reservation semaphor for job queue.
        Semaphore retSemaphore;

        int inProcess = 0;

        public MovementJobSystem()
        {
            
        }

        /// <summary>
        /// The first call builds the instance and starts its worker threads, one here. After Clear
        /// sets instance to null, the next call builds a fresh instance with new threads.
        /// </summary>
        public static MovementJobSystem Get()
        {
            if(instance == null)
            {
                instance = new MovementJobSystem();
                int numThreads = 1;
                instance.threads = new Thread[numThreads];
                instance.jobSemaphore = new Semaphore(1, 1);
                instance.retSemaphore = new Semaphore(1, 1);
                for (int i = 0; i < numThreads; i++)
                {
                    Thread thread = new Thread(instance.ProcessMovementJobs);
                    instance.threads[i] = thread;
                    thread.Start();
                }
            }
            return instance;
        }

        /// <summary>
        /// The buffer holds the centre tile plus 6 times k tiles for each ring k up to viewRadius;
        /// with viewRadius 4 that is 1 + 6 + 12 + 18 + 24 = 61. It is allocated Persistent and
        /// lives until Clear destroys it. The job is returned at once, before it runs.
        /// </summary>
        public static MovementJob MoveGroup(Vector3i ownerPosition, Vector3i curentGroupPosition, MHJList<Vector3i> playersPositions, int huntingRange)
        {
            // buffer size = summerOfAll(((i+1)*6))
            int bufferSize = 1;
            for (int i = 0; i < MovementJob.viewRadius; i++)
                bufferSize += (i + 1) * 6;
            MHJList<Vector3i> buffer = new MHJList<Vector3i>(bufferSize, Allocator.Persistent, false, NativeArrayOptions.ClearMemory);

            MovementJob job = new MovementJob();
            job.bufferArea = buffer;
            job.huntPlayersRange = huntingRange;
            job.unitPos = curentGroupPosition;
            job.playerPositions = playersPositions;
            job.random = new MHRandom(UnityEngine.Random.Range(1, int.MaxValue));
            job.moveIfNoPlayers = true;
            job.owner = ownerPosition;

            Get().Enqueue(job);
            return job;
        }

        public void Enqueue(MovementJob job)
        {
            if (jobSemaphore.WaitOne(timeout))
            {
                jobs.Enqueue(job);
                Interlocked.Increment(ref inProcess);
                jobSemaphore.Release();
            }
            else
                Debug.LogError("[ERROR]MovementJob semaphore timed out!");
        }

        /// <summary>
        /// Adds the whole list under one lock and raises inProcess by its count. A null or empty
        /// list does nothing.
        /// </summary>
        public void Enqueue(List<MovementJob> jobsSource)
        {
            if (jobsSource != null && jobsSource.Count > 0)
            {
                if (jobSemaphore.WaitOne(timeout))
                {
                    foreach (var item in jobsSource)
                    {
                        jobs.Enqueue(item);
                    }
                    Interlocked.Add(ref inProcess, jobsSource.Count);
                    jobSemaphore.Release();
                }
                else
                    Debug.LogError("[ERROR]MovementJob semaphore timed out!");
            }
            
        }

        public static bool IsWorking()
        {
            bool working = false;
            if (Get().retSemaphore.WaitOne(timeout))
            {
                working = Get().inProcess > 0;
                Get().retSemaphore.Release();
            }
            else
                Debug.LogError("[ERROR]MovementJob IsWorking semaphore timed out!");
            return working;
        }

        /// <summary>
        /// Returns null while inProcess is above 0. Otherwise it returns a copy of returns, so the
        /// caller's list is not changed when Clear empties the original.
        /// </summary>
        public static List<MovementJob> GetResults()
        {
            List<MovementJob> results = null;
            if (Get().retSemaphore.WaitOne(timeout))
            {
                if (Get().inProcess == 0)
                {
                    results = new List<MovementJob>(Get().returns);
                }
                Get().retSemaphore.Release();
            }
            else
                Debug.LogError("[ERROR]MovementJob semaphore timed out!");

            
            return results;
        }

        void ProcessMovementJobs()
        {
             while (true)
            {
                MovementJob job = null;
                if (jobSemaphore.WaitOne(timeout))
                {
                    if (jobs.Count > 0)
                    {
                        job = jobs.Dequeue();
                    }
                    else if (inProcess > 0)
                        inProcess--;
                    jobSemaphore.Release();
                }
                else
                    Debug.LogError("[ERROR]MovementJob semaphore timed out!");

                if (job != null)
                {
                    // Waits up to 10 times 10 ms for the job's buffer to exist. A job whose buffer
                    // never appears is still stored in returns unexecuted, and inProcess still
                    // drops.
                    for (int i = 10; !job.bufferArea.IsCreated && i > 0; i--)
                    {
                        Thread.Sleep(10);
                    }
                    if (job.bufferArea.IsCreated)
                    {
                        job.Execute();
                    }
                    else
                        Debug.LogError("[ERROR]MovementJob is missing bufferArea!");

                    if (retSemaphore.WaitOne(timeout))
                    {
                        Interlocked.Decrement(ref inProcess);
                        returns.Add(job);
                        retSemaphore.Release();
                    }
                    else
                        Debug.LogError("[ERROR]MovementJob semaphore timed out!");
                }
                else
                    Thread.Sleep(25);
            }
        }

        /// <summary>
        /// Buffers are destroyed and returns emptied only when inProcess is 0. The threads are
        /// aborted and the instance is dropped either way.
        /// </summary>
        public static void Clear()
        {
            if (Get().retSemaphore.WaitOne(timeout))
            {
                if (Get().inProcess == 0)
                {
                    foreach (var result in Get().returns)
                    {
                        result.bufferArea.Destroy();
                    }
                    Get().returns.Clear();
                }
                Get().retSemaphore.Release();
            }
            else
                Debug.LogError("[ERROR]MovementJob semaphore timed out!");

            if(instance.threads != null)
                foreach (Thread thread in instance.threads)
                {
                    thread.Abort();
                }
            instance = null;
        }
    }
}
