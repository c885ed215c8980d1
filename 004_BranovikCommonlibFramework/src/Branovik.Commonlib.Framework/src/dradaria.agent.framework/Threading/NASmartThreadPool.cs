using System;
using System.Collections.Generic;
using System.Threading;

namespace dradaria.agent.framework.Threading
{
    /// <summary>Work done by a pool thread; state is what the item was queued with.</summary>
    public delegate object WorkItemCallback(object state);

    /// <summary>What the pool tells about a queued item: the name of the thread that runs it.</summary>
    public class NASWorkItemInfo
    {
        public string ThreadName { get; internal set; }
    }

    /// <summary>
    /// A pool of up to maxThreads worker threads for the asset scans. Threads are started as work comes in
    /// and end after idleTimeout milliseconds without work; a hanging item is stopped by aborting the thread
    /// that runs it (StopThreadWithName), and the thread then goes on with the next item.
    /// </summary>
    public class NASmartThreadPool
    {
        private static readonly object sharedLock = new object();
        private static NASmartThreadPool shared;
        private static int poolCount;

        private readonly object sync = new object();
        private readonly Queue<KeyValuePair<NASWorkItemInfo, WorkItemCallback>> queue = new Queue<KeyValuePair<NASWorkItemInfo, WorkItemCallback>>();
        private readonly Dictionary<string, Thread> threads = new Dictionary<string, Thread>();
        private readonly string name;
        private readonly int idleTimeout;
        private readonly int maxThreads;
        private readonly IAgentLog logger;
        private int idleThreads;
        private int threadCount;

        private NASmartThreadPool(int idleTimeout, int maxThreads, IAgentLog logger)
        {
            name = "NASmartThreadPool" + Interlocked.Increment(ref poolCount);
            this.idleTimeout = idleTimeout;
            this.maxThreads = Math.Max(1, maxThreads);
            this.logger = logger;
        }

        /// <summary>The pool the asset scans share when shared is true (made with the first call's limits), else a new pool.</summary>
        public static NASmartThreadPool GetNASThreadPool(bool shared, int idleTimeout, int maxThreads, IAgentLog logger)
        {
            if (!shared)
            {
                return new NASmartThreadPool(idleTimeout, maxThreads, logger);
            }
            lock (sharedLock)
            {
                if (NASmartThreadPool.shared == null)
                {
                    NASmartThreadPool.shared = new NASmartThreadPool(idleTimeout, maxThreads, logger);
                }
                return NASmartThreadPool.shared;
            }
        }

        public void QueueWorkItem(NASWorkItemInfo info, WorkItemCallback callback)
        {
            lock (sync)
            {
                queue.Enqueue(new KeyValuePair<NASWorkItemInfo, WorkItemCallback>(info, callback));
                if (idleThreads > 0)
                {
                    Monitor.Pulse(sync);
                }
                else if (threadCount < maxThreads)
                {
                    threadCount++;
                    Thread thread = new Thread(Work);
                    thread.IsBackground = true;
                    thread.Name = name + "-" + threadCount + "-" + Environment.TickCount;
                    threads[thread.Name] = thread;
                    thread.Start();
                }
            }
        }

        /// <summary>Aborts the item that the named thread runs; the thread itself stays in the pool.</summary>
        public void StopThreadWithName(string threadName)
        {
            Thread thread;
            lock (sync)
            {
                if (threadName == null || !threads.TryGetValue(threadName, out thread))
                {
                    if (logger.IsDebugEnabled) logger.DebugFormat("StopThreadWithName: no thread {0} in {1}", threadName, name);
                    return;
                }
            }
            thread.Abort();
        }

        private void Work()
        {
            while (true)
            {
                KeyValuePair<NASWorkItemInfo, WorkItemCallback> item;
                lock (sync)
                {
                    while (queue.Count == 0)
                    {
                        idleThreads++;
                        bool woken = Monitor.Wait(sync, idleTimeout);
                        idleThreads--;
                        if (!woken && queue.Count == 0)
                        {
                            threads.Remove(Thread.CurrentThread.Name);
                            threadCount--;
                            return;
                        }
                    }
                    item = queue.Dequeue();
                    item.Key.ThreadName = Thread.CurrentThread.Name;
                }
                try
                {
                    item.Value(null);
                }
                catch (ThreadAbortException)
                {
                    Thread.ResetAbort();
                    if (logger.IsWarnEnabled) logger.WarnFormat("{0}: work item aborted", Thread.CurrentThread.Name);
                }
                catch (Exception e)
                {
                    if (logger.IsErrorEnabled) logger.ErrorFormat("{0}: work item failed: {1}", Thread.CurrentThread.Name, e);
                }
            }
        }
    }
}
