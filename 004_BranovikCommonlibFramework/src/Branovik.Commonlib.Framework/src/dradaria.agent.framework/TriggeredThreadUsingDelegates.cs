using System;
using System.Collections.Generic;
using System.Threading;

namespace dradaria.agent.framework
{
    public delegate void ExecuteTaskDelegate(object arg);

    /// <summary>Lets a caller wait until a piece of queued work has been done.</summary>
    public class Notification
    {
        private readonly ManualResetEvent done = new ManualResetEvent(false);

        public void Notify() { done.Set(); }

        public bool Wait(int millisecondsTimeout) { return done.WaitOne(millisecondsTimeout); }
    }

    /// <summary>A named worker thread that runs ExecuteTask for each queued argument, one at a time.</summary>
    public class TriggeredThreadUsingDelegates
    {
        private class WorkItem
        {
            public object Arg;
            public List<Notification> Notifications = new List<Notification>();
        }

        private readonly string name;
        private readonly Queue<WorkItem> queue = new Queue<WorkItem>();
        private Thread thread;
        private bool stopping;

        public event ExecuteTaskDelegate ExecuteTask;

        public IAgentLog Logger { get; set; }

        /// <summary>Most items that may wait; older ones are dropped beyond it (their waiters are told when the newer item is done). 0 means no limit.</summary>
        public int MaxQueueSize { get; set; }

        public TriggeredThreadUsingDelegates(string name)
        {
            this.name = name;
        }

        public void Start()
        {
            lock (queue)
            {
                if (thread != null) return;
                stopping = false;
                thread = new Thread(Run) { Name = name, IsBackground = true };
                thread.Start();
            }
        }

        public void Stop()
        {
            Thread t;
            lock (queue)
            {
                stopping = true;
                t = thread;
                thread = null;
                Monitor.PulseAll(queue);
            }
            if (t != null && t != Thread.CurrentThread) t.Join(10000);
        }

        public void Enqueue(object arg) { Enqueue(arg, null); }

        public void Enqueue(object arg, Notification notification)
        {
            lock (queue)
            {
                WorkItem item = new WorkItem { Arg = arg };
                if (notification != null) item.Notifications.Add(notification);
                if (MaxQueueSize > 0)
                {
                    while (queue.Count >= MaxQueueSize)
                    {
                        item.Notifications.AddRange(queue.Dequeue().Notifications);
                        if (Logger != null && Logger.IsDebugEnabled) Logger.DebugFormat("{0}: queue full, dropped an older item", name);
                    }
                }
                queue.Enqueue(item);
                Monitor.Pulse(queue);
            }
        }

        private void Run()
        {
            while (true)
            {
                WorkItem item;
                lock (queue)
                {
                    while (queue.Count == 0 && !stopping) Monitor.Wait(queue);
                    if (stopping) return;
                    item = queue.Dequeue();
                }
                try
                {
                    ExecuteTask?.Invoke(item.Arg);
                }
                catch (Exception e)
                {
                    if (Logger != null && Logger.IsErrorEnabled) Logger.Error(name + ": exception in task", e);
                }
                finally
                {
                    foreach (Notification notification in item.Notifications) notification.Notify();
                }
            }
        }
    }

    /// <summary>A periodic tick on its own thread: the callback runs, then waits the interval again.</summary>
    public partial class TimerReplacement
    {
        private static readonly AgentLog logger = new AgentLog(log4net.LogManager.GetLogger(typeof(TimerReplacement)));
        private readonly Action callback;
        private readonly ManualResetEvent stop = new ManualResetEvent(false);
        private Thread thread;

        public TimeSpan Interval { get; set; }

        public TimerReplacement(TimeSpan interval, Action callback)
        {
            Interval = interval;
            this.callback = callback;
        }

        public void Start()
        {
            stop.Reset();
            thread = new Thread(Run) { Name = "TimerReplacement", IsBackground = true };
            thread.Start();
        }

        public void Stop()
        {
            stop.Set();
            if (thread != null && thread != Thread.CurrentThread) thread.Join(30000);
            thread = null;
        }

        private void Run()
        {
            while (!stop.WaitOne(Interval))
            {
                try
                {
                    callback();
                }
                catch (Exception e)
                {
                    if (logger.IsErrorEnabled) logger.Error("Exception in work scheduler tick", e);
                }
            }
        }
    }
}
