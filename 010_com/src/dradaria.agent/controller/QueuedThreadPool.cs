/*
 * Runs tasks for one named pool on NWorkerThread workers, reusing idle workers and creating new
 * ones until the busy count reaches a maximum. AddTask and AddList ask getWorkerThread for a
 * worker. When none is free, a task is either queued for a 500 ms timer that dispatches one queued
 * task per tick, or, with the flexible setting, the maximum is raised through a fixed table of
 * thresholds, or the call returns false. Workers report back through workCompleteNotification,
 * which moves them from the busy table to the idle queue and feeds the timing statistics that
 * ReportStats prints and resets. One lock object guards every shared collection and counter, and
 * because Monitor locks are reentrant, methods that hold it can call getWorkerThread and the timer
 * helpers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using dradaria.agent.framework.util;
using dradaria.agent.framework;

namespace dradaria.agent.controller
{
    // this class manages the available threads and the mapping of tasks to threads.
    public class QueuedThreadPool : INThreadPool
    {
        /// <summary>
        /// Logger is dereferenced without a null check throughout, so it must be assigned before
        /// the first call that logs.
        /// </summary>
        public AgentLog Logger { get; set; }

        /// <summary>
        /// When true and no worker is free, AddTask (with queuing off) and AddList may step
        /// CurrentThreshold forward and adopt that threshold's thread count as the new maximum.
        /// </summary>
        public bool UseFlexibleThreadpoolSize { get; set; }
        /// <summary>
        /// Index into m_thresholds that starts at 0. The escalation code reads index
        /// CurrentThreshold+1, so a value set from outside must stay between 0 and 2.
        /// </summary>
        public int CurrentThreshold { get; set; }

        /// <summary>
        /// When true, AddTask queues tasks it cannot place instead of refusing them; AddList does
        /// not read this setting.
        /// </summary>
        public bool EnableQueue { get; set; }
        public String Name { get; set; }

        /// <summary>
        /// Single lock for the queues, busy table, failure table, timer fields and statistics; it
        /// is taken by caller threads, the timer thread and workers reporting completion.
        /// </summary>
        private Object m_lock = new Object();
        /// <summary>
        /// Upper bound on busy workers, checked in getWorkerThread; the constructor sets it to at
        /// least 50 and threshold escalation may replace it.
        /// </summary>
        private int m_maxThreads;
        private System.Threading.Timer m_queuedTasksTimer;
        private System.Threading.TimerCallback m_queuedTasksTimerCallback;
        private FlexibleThreadpoolThreshold[] m_thresholds; 

        /// <summary>
        /// Tasks waiting for a worker, dispatched in FIFO order by onQueuedTasksTimer.
        /// </summary>
        private Queue<DTORequest> m_queuedTasks;
        /// <summary>
        /// Idle workers ready for reuse, in the order they finished.
        /// </summary>
        private Queue<NWorkerThread> m_idleThreads;
        /// <summary>
        /// Busy workers keyed by worker ID; its Count is what is compared against m_maxThreads.
        /// </summary>
        private Hashtable m_busyThreads;
        /// <summary>
        /// Maps a task ID string to how many times AddTask failed to place that task. Its entry
        /// count drives threshold escalation, and a task's entry is removed when that task gets a
        /// worker.
        /// </summary>
        private Hashtable m_FailedThreadRequestsByTaskID = new Hashtable();

        public QueuedThreadPool(int maxSize, String name)
        {
            // Floor on pool size: a request for 10 threads, the manager's default, still gives a
            // limit of 50.
            if (maxSize < 50) maxSize = 50;

            m_maxThreads = maxSize;
            Name = name;

            m_queuedTasks = new Queue<DTORequest>();
            m_idleThreads = new Queue<NWorkerThread>(m_maxThreads);
            m_busyThreads = new Hashtable(m_maxThreads);

            // set up flexible threadpool thresholds ie. when to increase pool size
            m_thresholds = new FlexibleThreadpoolThreshold[4];
            // The last entry has zero threads and ends the table: escalation stops when the next
            // entry's NumThreads is 0, so CurrentThreshold never passes 2 this way.
            m_thresholds[0] = new FlexibleThreadpoolThreshold(10,20);
            m_thresholds[1] = new FlexibleThreadpoolThreshold(20, m_maxThreads);
            m_thresholds[2] = new FlexibleThreadpoolThreshold(m_maxThreads, 20);
            m_thresholds[3] = new FlexibleThreadpoolThreshold(0, 0);  //stop
        }

        ~QueuedThreadPool()
        {
            // Disposes the dispatch timer if it is still running when the pool is collected.
            stopQueuedTasksTimer();
        }
        /// <summary>Stops the queued tasks timer and wakes every worker with TimeToDie, so that their threads end.</summary>
        public void Close()
        {
            lock (m_lock)
            {
                stopQueuedTasksTimer();
                foreach (NWorkerThread worker in m_busyThreads.Values) worker.Stop();
                foreach (NWorkerThread worker in m_idleThreads) worker.Stop();
            }
        }

        /// <summary>
        /// Returns a worker already recorded in m_busyThreads, or null. Idle workers are tried
        /// first; for example, an idle queue [A with TimeToDie, B] drops A and returns B. A new
        /// NWorkerThread is made only when no usable idle worker remains and the busy count is
        /// below m_maxThreads. A caller that receives a worker must hand it work, because the
        /// worker counts as busy until workCompleteNotification.
        /// </summary>
        public NWorkerThread getWorkerThread()
        {
            // called from request threads

            NWorkerThread worker = null;
            lock (m_lock)
            {
                if (m_idleThreads.Count > 0)
                {
                    worker = m_idleThreads.Dequeue();

                    // Dying workers dequeued here are not put back, so they leave the pool for
                    // good.
                    while(worker.TimeToDie)
                    {  
                        if(Logger.IsDebugEnabled) Logger.DebugFormat("QueuedThreadPool:getWorkerThread: poolID:{0} got worker:{1}: TimeToDie", Name, worker.getId());
                        if (m_idleThreads.Count > 0)
                        {
                            worker = m_idleThreads.Dequeue();
                        }
                        else
                        {
                            break;
                        }
                    };
                    // The loop can end on a dying worker when the idle queue runs out; that case
                    // falls through to creating a new worker.
                    if (worker.TimeToDie)
                    {
                        worker = null;
                    }
                    else
                    {
                        if (Logger.IsDebugEnabled) Logger.DebugFormat("QueuedThreadPool:getWorkerThread: poolID:{0} got worker:{1}", Name, worker.getId());
                        m_busyThreads.Add(worker.getId(), worker);
                    }
                }

                if (worker == null)
                {
                    // For example, with a maximum of 50 and 50 busy, null is returned even if
                    // dying idle workers were just discarded.
                    if (m_busyThreads.Count < m_maxThreads)
                    {
                        worker = new NWorkerThread(this);
                        if (worker != null)
                        {
                            if (Logger.IsDebugEnabled) Logger.DebugFormat("QueuedThreadPool:getWorkerThread: poolID:{0} create worker:{1}", Name, worker.getId());
                            try
                            {
                                // Hashtable.Add throws on a duplicate key, so a worker whose ID is
                                // already in the busy table is discarded and null is returned.
                                m_busyThreads.Add(worker.getId(), worker);
                            }
                            catch (Exception e)
                            {
                                if (Logger.IsDebugEnabled) Logger.DebugFormat("QueuedThreadPool:getWorkerThread: poolID:{0} id:{1} exception caught:{2}", Name, worker.getId(), e.Message);
                                worker = null;
                            }
                        }
                        else
                        {
                            if (Logger.IsErrorEnabled) Logger.ErrorFormat("QueuedThreadPool:getWorkerThread: poolID:{0} create worker failed:", Name);
                        }

                    } else
                    {
                        if (Logger.IsDebugEnabled) Logger.DebugFormat("QueuedThreadPool:getWorkerThread: poolID:{0} worker unavailable", Name);
                    }
                }
            }
            return worker;
        }

        /// <summary>
        /// Timer callback that dispatches at most one queued task per tick. A backlog of 10 tasks
        /// with free workers therefore takes about 10 ticks (5 seconds at 500 ms) to drain. When no
        /// worker is available, the task stays at the head of the queue for the next tick.
        /// </summary>
        private void onQueuedTasksTimer(Object stateObject)
        {
            // called periodically while tasks are queued
            // called from timer thread

            DTORequest request;
            NWorkerThread worker;

            lock (m_lock)
            {
                // With nothing queued, the tick does nothing.
                if (m_queuedTasks.Count == 0) return;
                worker = getWorkerThread();
                if (worker != null)
                {
                    request = m_queuedTasks.Dequeue();
                    if (Logger.IsDebugEnabled) Logger.DebugFormat("QueuedThreadPool:onQueuedTasksTimer: poolID:{0} taskID:{1,10} got worker:{2} queueSize:{3}", Name, request.TaskID, worker.getId(), m_queuedTasks.Count);
                    if (m_queuedTasks.Count == 0)
                    {
                        // Stopping once the last task leaves the queue lets AddTask restart the
                        // timer on the next enqueue, since AddTask starts it only when the queue
                        // was empty.
                        stopQueuedTasksTimer();
                    }
                    // The worker is handed its task while the pool lock is still held.
                    worker.ProcessRequest(request);
                }
            }
        }

        /// <summary>
        /// The null callback field serves as the "not running" flag, so repeated calls create only
        /// one timer. The first tick comes 500 ms after the start and then every 500 ms.
        /// </summary>
        private void startQueuedTasksTimer()
        {
            // called from request threads

            lock (m_lock)
            {
                if (m_queuedTasksTimerCallback == null)
                {
                    if (Logger.IsDebugEnabled) Logger.DebugFormat("QueuedThreadPool:startQueuedTasksTimer: poolID:{0}", Name);
                    AutoResetEvent autoEvent = new AutoResetEvent(false);
                    m_queuedTasksTimerCallback = new TimerCallback(onQueuedTasksTimer);
                    m_queuedTasksTimer = new System.Threading.Timer(m_queuedTasksTimerCallback, autoEvent, 500, 500);
                }
            }
        }

        private void stopQueuedTasksTimer()
        {

            lock (m_lock)
            {
                if (m_queuedTasksTimerCallback != null)
                {
                    if (Logger.IsDebugEnabled) Logger.DebugFormat("QueuedThreadPool:stopQueuedTasksTimer: poolID:{0}", Name);
                    if (m_queuedTasksTimer != null)
                    {
                        m_queuedTasksTimer.Dispose();
                        m_queuedTasksTimer = null;
                        // Clearing the callback is what lets startQueuedTasksTimer create a new
                        // timer later.
                        m_queuedTasksTimerCallback = null;
                    }
                }
            }
        }

        /// <summary>
        /// Drains the whole idle queue, stopping each worker and dropping it from the pool;
        /// numToRemove starts at the queue length, so the loop ends when the queue is empty.
        /// ReportStats calls it with the lock held. An exception while handling one worker is
        /// swallowed and draining continues.
        /// </summary>
        private void ReduceThreads()
        {
            // called when idle threads exceed max threads by more than 3

            int numToRemove = m_idleThreads.Count;
            if (Logger.IsDebugEnabled) Logger.DebugFormat("ReduceThreads: poolID:{0} Try reduce {1} idle threads", Name, numToRemove);

            while (m_idleThreads.Count > 0)
            {
                NWorkerThread worker = m_idleThreads.Dequeue();
                try
                {
                    if (Logger.IsDebugEnabled) Logger.DebugFormat("poolID:{0} Reducing thread: worker:{1} taskID:{2} inProgress:{3}", Name, worker.getId(),
                        worker.mRequest == null ? "(null)" : worker.mRequest.TaskID.ToString(), ((worker.mRequest != null) && worker.mRequest.ScanInProgress() ? true : false));
                    numToRemove--;
                    worker.Stop();
                    worker = null;
                }
                catch (Exception)
                {

                }
                if (numToRemove <= 0) break;
            }
            if (Logger.IsDebugEnabled) Logger.DebugFormat("ReduceThreads: poolID:{0} idle:{1}", Name, m_idleThreads.Count);
        }

        /// <summary>
        /// Hands a whole list of items to one worker through ProcessList. Returns false for a null
        /// list or when no worker can be found. There is no queue here: without a worker, the
        /// flexible setting may raise the limit one step and retry, and otherwise the list is
        /// refused. Refused lists are not recorded in m_FailedThreadRequestsByTaskID.
        /// </summary>
        public bool AddList(List<Collector.Item> requestList)
        {
            // called from app thread

            lock (m_lock)
            {
                if (requestList == null) return false;
                if (Logger.IsDebugEnabled) Logger.DebugFormat("QueuedThreadPool:AddList numItems:{0}", requestList.Count);
                // This is counted before it is known whether a worker is found, so refused lists
                // still add to the submitted total.
                stats_numSubmittedTasks += requestList.Count;
                NWorkerThread worker = getWorkerThread();

                // no threads or queue
                if (worker == null)
                {
                    if (UseFlexibleThreadpoolSize)
                    {
                        if (Logger.IsDebugEnabled) Logger.DebugFormat("QueuedThreadPool:Addlist: poolID:{0}", Name);
                        // Add increasing tasks to threadpool
                        if ((m_thresholds[CurrentThreshold].NumFailures >= m_FailedThreadRequestsByTaskID.Count) && (m_thresholds[CurrentThreshold + 1].NumThreads != 0))
                        {
                            // Reached only when the failed-task count is at or below the current
                            // threshold's NumFailures and the next entry is not the zero
                            // terminator; the threshold moves at most one step per call.
                            CurrentThreshold++;
                            m_maxThreads = m_thresholds[CurrentThreshold].NumThreads;
                            if (Logger.IsDebugEnabled) Logger.DebugFormat("QueuedThreadPool:AddList: poolID:{0} Increasing threshold: threads:{1} fails:{2} ", Name, m_thresholds[CurrentThreshold].NumThreads, m_thresholds[CurrentThreshold].NumFailures);
                            worker = getWorkerThread();
                        }
                        if (worker == null)
                        {
                            int numFails = 1;

                            if (Logger.IsDebugEnabled) Logger.DebugFormat("QueuedThreadPool:AddTask: no threads available: poolID:{0} failed:{1} numFails:{2} ", Name, m_FailedThreadRequestsByTaskID.Count, numFails);
                            return false;
                        }
                    }
                    else
                    {
                        if (Logger.IsDebugEnabled) Logger.DebugFormat("QueuedThreadPool:AddList: poolID:{0} queuing disabled", Name);
                        return false;
                    }
                }

                if (worker != null)
                {
                    if (Logger.IsDebugEnabled) Logger.DebugFormat("QueuedThreadPool:AddList calling ProcessList: poolID:{0} worker:{1}", Name, worker.getId());
                    // stats_numThreads counts dispatches since the last ReportStats, which resets
                    // it to 0.
                    stats_numThreads++;
                    worker.ProcessList(requestList);
                }
            }
                return true;
        }

        /// <summary>
        /// Returns true when the task was given to a worker or queued, and false when it was
        /// refused; a queued task is not yet running when true comes back. The order is: try a
        /// worker; otherwise queue when EnableQueue is set; otherwise try one escalation step when
        /// UseFlexibleThreadpoolSize is set; otherwise refuse.
        /// </summary>
        public bool AddTask(DTORequest task)
        {
            // called from app thread
            lock (m_lock)
            {
                stats_numSubmittedTasks++;
                NWorkerThread worker = getWorkerThread();

                // no threads or queue
                if (worker == null)
                {
                    if (EnableQueue)
                    {
                        // The timer is started only when the queue goes from empty to non-empty;
                        // onQueuedTasksTimer stops it when the queue drains.
                        bool startTimer = (m_queuedTasks.Count == 0);
                        m_queuedTasks.Enqueue(task);
                        if (Logger.IsDebugEnabled) Logger.DebugFormat("QueuedThreadPool:AddTask:enqueue task: poolID:{0} taskID:{1,10} queueSize:{2}", Name, task.TaskID.ToString(), m_queuedTasks.Count);
                        if (startTimer)
                        {
                            startQueuedTasksTimer();
                        }
                    }
                    else
                    {
                        if (UseFlexibleThreadpoolSize)
                        {
                            if (Logger.IsDebugEnabled) Logger.DebugFormat("QueuedThreadPool:AddTask: poolID:{0} taskID:{1,10} ", Name, task.TaskID.ToString());
                            // Add increasing tasks to threadpool
                            if ((m_thresholds[CurrentThreshold].NumFailures >= m_FailedThreadRequestsByTaskID.Count) && (m_thresholds[CurrentThreshold+1].NumThreads != 0))
                            {
                                CurrentThreshold++;
                                m_maxThreads = m_thresholds[CurrentThreshold].NumThreads;
                                if (Logger.IsDebugEnabled) Logger.DebugFormat("QueuedThreadPool:AddTask: poolID:{0} Increasing threshold: threads:{1} fails:{2} " , Name, m_thresholds[CurrentThreshold].NumThreads, m_thresholds[CurrentThreshold].NumFailures);
                                worker = getWorkerThread();
                            }
                            if (worker == null)
                            {
                                int numFails = 1;
                                // For example, the first refusal of task 7 stores 1 under key "7"
                                // and a second refusal stores 2. Keys use TaskID.ToString(), the
                                // same form used for removal when the task later gets a worker.
                                if (m_FailedThreadRequestsByTaskID.ContainsKey(task.TaskID.ToString()))
                                {
                                    numFails = (int)m_FailedThreadRequestsByTaskID[task.TaskID.ToString()];
                                    numFails++;
                                }
                                m_FailedThreadRequestsByTaskID[task.TaskID.ToString()] = numFails;

                                if (Logger.IsDebugEnabled) Logger.DebugFormat("QueuedThreadPool:AddTask: no threads available: poolID:{0} failed:{1} taskID:{2,10} numFails:{3} ", Name, m_FailedThreadRequestsByTaskID.Count, task.TaskID.ToString(), numFails);
                                return false;
                            }
                        }
                        else
                        {
                            if (Logger.IsDebugEnabled) Logger.DebugFormat("QueuedThreadPool:AddTask: poolID:{0} queuing disabled. taskID:{1,10} ", Name, task.TaskID.ToString());
                            return false;
                        }
                    }
                }

                if (worker != null)
                {
                    if (Logger.IsDebugEnabled) Logger.DebugFormat("QueuedThreadPool:AddTask:ProcessRequest: poolID:{0} taskID:{1,10} worker:{2}", Name, task.TaskID.ToString(), worker.getId());
                    stats_numThreads++;
                    // Success removes this task's failure record, so
                    // m_FailedThreadRequestsByTaskID.Count reflects only tasks still being
                    // refused.
                    if (m_FailedThreadRequestsByTaskID.ContainsKey(task.TaskID.ToString()))
                    {
                        m_FailedThreadRequestsByTaskID.Remove(task.TaskID.ToString());
                    }
                    worker.ProcessRequest(task);
                }
            }
            return true;
        }

        /// <summary>
        /// Builds one summary line and then resets the interval counters, so each call reports only
        /// what happened since the previous call. With debug logging on, it adds one line per
        /// failed task ID and one per busy worker with elapsed seconds. It also trims idle workers
        /// when there are more than 3 above the maximum. Any exception becomes a line in the result
        /// instead of propagating.
        /// </summary>
        public IEnumerable<string> ReportStats(int statisticsTimerTickms)
        {
            // called from timer thread
            List<string> result = new List<string>();

            try
            {
                lock (m_lock)
                {

                    // The completed count restarts at 1, and the average includes that extra 1:
                    // three tasks totalling 6 s report 6 / 4 = 1.5. The 1 also keeps the divisor
                    // from being zero.
                    double avg = stats_totalTime / stats_numCompletedTasks;
                    String rsp = String.Format("poolID:{0,5}   maxthrds:{1,3}   busythrds:{2,3}  idlethrds:{3,3} low:{4,5} high:{5,5} avgtime per task:{6}", Name, m_maxThreads, m_busyThreads.Count, m_idleThreads.Count, stats_lowTime.ToString("000.##"), stats_highTime.ToString("000.##"), avg.ToString("000.##"));

                    // Zero marks low and high as unset; workCompleteNotification replaces a zero
                    // with the next task's time.
                    stats_lowTime = 0.0;
                    stats_highTime = 0.0;
                    stats_numThreads = 0;
                    stats_totalTime = 0.0;
                    stats_numCompletedTasks = 1;
                    stats_numSubmittedTasks = 1;

                    result.Add(rsp);
                    if (Logger.IsDebugEnabled)
                    {
                        int tmpi = 1;
                        result.Add(string.Format("Failed tasks:"));
                        foreach (DictionaryEntry d in m_FailedThreadRequestsByTaskID)
                        {
                            result.Add(string.Format("{0}: taskID:{1} fails:{2}", tmpi++, d.Key, d.Value));
                        }
                        tmpi = 1;
                        result.Add(string.Format("Busy tasks:"));
                        foreach (DictionaryEntry d in m_busyThreads)
                        {
                            double diffInSeconds = 0.0;
                            NWorkerThread worker = (NWorkerThread)m_busyThreads[d.Key];
                            if (worker != null)
                            {
                                // Elapsed time is local DateTime.Now minus the worker's startTime.
                                TimeSpan dif = DateTime.Now - worker.startTime;
                                diffInSeconds = dif.TotalSeconds;
                                String taskId = null;
                                // A worker running a list shows the list's count and
                                // comma-separated task IDs; otherwise the single request's ID is
                                // shown.
                                if (worker.m_requestList != null)
                                {
                                    System.Text.StringBuilder sb = new System.Text.StringBuilder();
                                    sb.AppendFormat("count:{0} ", worker.m_requestList.Count);                                    
                                    foreach(Collector.Item i in worker.m_requestList)                                    
                                    {
                                        sb.AppendFormat("{0},", i.TaskID);                                    
                                    }
                                    taskId = sb.ToString();
                                }
                                else
                                {
                                    taskId = worker.mRequest.TaskID.ToString();
                                }
                                result.Add(string.Format("{0}: worker:{1} taskID:{2} timeElapsed:{3}", tmpi++, worker.getId(), taskId, diffInSeconds));
                            }
                        }
                    }
                    // For example, with a maximum of 50, 54 idle workers (54 - 3 = 51 > 50)
                    // triggers ReduceThreads, which stops all 54, not just the excess.
                    if (m_idleThreads.Count - 3 > m_maxThreads)
                    {
                       ReduceThreads();
                    }
                }
            }
            catch (Exception e)
            {
                result.Add(string.Format("ReportStats: exception caught:{0}:", e.Message));
            }
            
            return result;
        }

        /// <summary>
        /// Interval statistics, guarded by m_lock and reset by ReportStats.
        /// </summary>
        private double stats_totalTime = 0.0;
        private int stats_numThreads = 0;
        private double stats_lowTime = 0.0;
        private double stats_highTime = 0.0;
        private int stats_numCompletedTasks = 1;
        private int stats_numSubmittedTasks = 1;

        /// <summary>
        /// Takes a worker that has finished, moves it from the busy table to the back of the idle
        /// queue, and adds its span to the interval statistics. The request's scan status is set to
        /// false and the worker's mRequest is cleared before the worker becomes reusable.
        /// </summary>
        public void workCompleteNotification(NWorkerThread worker)
        {
            lock (m_lock)
            {
                if (Logger.IsDebugEnabled)
                {
                    if (UseFlexibleThreadpoolSize)
                    {
                        Logger.DebugFormat("QueuedThreadPool:workCompleteNotification: poolID:{0} threads(idle:{1}, busy:{2}, max:{3}, failed:{4} currentThres:{5})  taskID:{6,10} worker:{7} secs:{8}", Name, m_idleThreads.Count, m_busyThreads.Count, m_maxThreads, m_FailedThreadRequestsByTaskID.Count, CurrentThreshold, (worker.mRequest == null ? "(null)" : worker.mRequest.TaskID.ToString()), worker.getId(), worker.span.TotalSeconds);
                    }
                    else
                    {
                        Logger.DebugFormat("QueuedThreadPool:workCompleteNotification: poolID:{0} taskID:{1,10} worker:{2} secs:{3}", Name, (worker.mRequest == null ? "(null)" : worker.mRequest.TaskID.ToString()), worker.getId(), worker.span.TotalSeconds);
                    }
                }
                if (worker.mRequest != null)
                {
                    worker.mRequest.setScanStatus(false);
                    worker.mRequest = null;
                }
                // Hashtable.Remove does nothing for a missing key, so a worker that was never
                // marked busy is still enqueued as idle.
                m_busyThreads.Remove(worker.getId());
                m_idleThreads.Enqueue(worker);

                stats_totalTime += worker.span.TotalSeconds;
                stats_numCompletedTasks++;

                // For example, after a reset low is 0, so a 2.5 s task sets both low and high to
                // 2.5; a later 1.0 s task then lowers low only.
                if ((CompareUtil.RangeEquals(stats_lowTime, 0.0) || (worker.span.TotalSeconds < stats_lowTime))) stats_lowTime = worker.span.TotalSeconds;
                if ((CompareUtil.RangeEquals(stats_highTime, 0.0) || (worker.span.TotalSeconds > stats_highTime))) stats_highTime = worker.span.TotalSeconds;

                if (UseFlexibleThreadpoolSize)
                {
                    // The request may or may not have been successful
                    // This is to remove the records of any previously failed attempts.

                    if (worker.mRequest != null)
                    {
                        if (m_FailedThreadRequestsByTaskID.ContainsKey(worker.mRequest.TaskID.ToString()))
                        {
                            m_FailedThreadRequestsByTaskID.Remove(worker.mRequest.TaskID.ToString());
                        }
                    }
                }
            }
        }
    }
}
