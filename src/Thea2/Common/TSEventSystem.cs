/*
 * Keeps two per-receiver FIFO queues of TSEvent, one per Direction, so the main thread and a
 * worker thread can pass events to each other. A receiver must be registered with RegisterReciver
 * before SendMessage or GetMessage use its queues; sending to an unknown channel logs a warning
 * and returns false. One single-slot semaphore guards both dictionaries: the instance methods give
 * up after two seconds, while the static registration methods wait indefinitely.
 */
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace Thea2.Common
{
    public class TSEventSystem
    {
        /// <summary>
        /// Each constructor call overwrites this, so the most recently built instance is the one
        /// Get returns and the static methods use.
        /// </summary>
        public static TSEventSystem instance = null;

        System.Threading.Semaphore semaphore;

        public enum Direction
        {
            ToSubThread,
            ToMainThread
        }

        public TSEventSystem()
        {
            instance = this;
            // An initial and maximum count of 1 makes this a mutual-exclusion lock around both
            // dictionaries.
            semaphore = new System.Threading.Semaphore(1, 1);
        }
        public static TSEventSystem Get()
        {
            if (instance == null)
            {
                new TSEventSystem();
            }
            return instance;
        }

        private Dictionary<object, List<TSEvent>> messagesDirectionMainT = new Dictionary<object, List<TSEvent>>();
        private Dictionary<object, List<TSEvent>> messagesDirectionSubT = new Dictionary<object, List<TSEvent>>();

        public bool SendMessage(object channel, Direction dir, TSEvent messageData)
        {
            bool retVal = false;
            // On a two-second timeout the message is dropped and false is returned, the same as
            // for an unregistered channel.
            if (semaphore.WaitOne(2000))
            {
                Dictionary<object, List<TSEvent>> directionDic = dir == Direction.ToMainThread ? messagesDirectionMainT : messagesDirectionSubT;
                if (directionDic.ContainsKey(channel))
                {
                    directionDic[channel].Add(messageData);
                    retVal = true;
                }
                else
                {
                    Debug.LogWarning("No reciver registered under " + channel);
                }
                semaphore.Release();
            }
            return retVal;
        }

        public TSEvent GetMessage(object reciver, Direction dir)
        {
            TSEvent newUpdateData = null;
            if (semaphore.WaitOne(2000))
            {
                Dictionary<object, List<TSEvent>> directionDic = dir == Direction.ToMainThread ? messagesDirectionMainT : messagesDirectionSubT;
                if (directionDic.ContainsKey(reciver))
                {
                    if (directionDic[reciver].Count > 0)
                    {
                        newUpdateData = directionDic[reciver][0];
                        // Taking index 0 delivers messages in send order; null comes back for an
                        // empty queue, an unknown receiver or a timeout.
                        directionDic[reciver].RemoveAt(0);
                    }
                }
                else
                {
                    Debug.LogWarning("No reciver registered under " + reciver);
                }
                semaphore.Release();
            }

            return newUpdateData;
        }

        //static
        public static void RegisterReciver(object reciver)
        {
            Get().semaphore.WaitOne();
            try
            {
                // Re-registering replaces both lists, discarding any pending messages.
                Get().messagesDirectionMainT[reciver] = new List<TSEvent>();
                Get().messagesDirectionSubT[reciver] = new List<TSEvent>();
            }
            finally
            {
                Get().semaphore.Release();
            }
        }

        //static
        public static void RemoveReciver(object reciver)
        {
            Get().semaphore.WaitOne();
            try
            {
                if (!Get().messagesDirectionMainT.ContainsKey(reciver))
                {
                    Debug.LogError("[ERROR]No reciver registered under " + reciver);
                    // Returning inside try still runs the finally block, so the semaphore is
                    // released.
                    return;
                }
                Get().messagesDirectionMainT.Remove(reciver);
                Get().messagesDirectionSubT.Remove(reciver);
            }
            finally
            {
                Get().semaphore.Release();
            }
        }        
    }
}
