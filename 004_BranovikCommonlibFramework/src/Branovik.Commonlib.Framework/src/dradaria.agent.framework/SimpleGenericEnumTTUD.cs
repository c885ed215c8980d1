using System.Collections.Generic;
using System.Threading;

namespace dradaria.agent.framework
{
    /// <summary>A named worker thread that runs ExecuteTask for queued enum values one at a time; a value queued
    /// while an equal or mergeable one still waits is merged into it instead of queued again.</summary>
    public class SimpleGenericEnumTTUD<T> where T : struct
    {
        public delegate void ExecuteTaskHandler(T item);
        public delegate bool EnqueueMergeDelegate(T newItem, T queuedItem, out T replacementItem);

        private readonly string name;
        private readonly List<T> queue = new List<T>();
        private Thread thread;
        private bool stopping;

        public event ExecuteTaskHandler ExecuteTask;
        public event EnqueueMergeDelegate EnqueueMergeHandler;

        public IAgentLog Logger { get; set; }

        public SimpleGenericEnumTTUD(string name)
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

        public void EnqueueMerge(T item)
        {
            lock (queue)
            {
                for (int i = 0; i < queue.Count; i++)
                {
                    if (EqualityComparer<T>.Default.Equals(queue[i], item)) return;
                    T replacement;
                    if (EnqueueMergeHandler != null && EnqueueMergeHandler(item, queue[i], out replacement))
                    {
                        queue[i] = replacement;
                        return;
                    }
                }
                queue.Add(item);
                Monitor.Pulse(queue);
            }
        }

        private void Run()
        {
            while (true)
            {
                T item;
                lock (queue)
                {
                    while (queue.Count == 0 && !stopping) Monitor.Wait(queue);
                    if (stopping) return;
                    item = queue[0];
                    queue.RemoveAt(0);
                }
                try
                {
                    ExecuteTask?.Invoke(item);
                }
                catch (System.Exception e)
                {
                    if (Logger != null && Logger.IsErrorEnabled) Logger.Error(name + ": exception in task", e);
                }
            }
        }
    }

    /// <summary>Lets a worker wait a while for another part to say that its work is complete.</summary>
    public class DelegateWait
    {
        private readonly ManualResetEvent completed = new ManualResetEvent(false);

        public void Reset() { completed.Reset(); }

        public bool Wait(int millisecondsTimeout) { return completed.WaitOne(millisecondsTimeout); }

        public void Completed() { completed.Set(); }
    }
}
