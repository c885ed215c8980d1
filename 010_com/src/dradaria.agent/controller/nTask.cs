/*
 * Batches scored items and hands them to a delegate in groups. A batch is flushed when the running
 * score exceeds MaxScore, or on a periodic timer, and items with a score of 0 or 9 are delivered
 * alone right away. The item list and CurrentScore are guarded by m_collectorLock, and Emit
 * replaces the list under that lock so the delegate receives a list no longer shared. SetLogger
 * and SetEmitDelegate are expected before Start: without a delegate, flushed items are dropped,
 * and without Start only the score threshold triggers delivery.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using dradaria.agent.framework;

namespace dradaria.agent.controller
{
    public class Collector
    {
        public class Item
        {
            public Object TheItem { get; set; }

            public string TaskID { get; set; }

            public int Score { get; set; }
        }

        /// <summary>
        /// Receives the pool id and the items being flushed; the list passed in is not used again
        /// by the collector.
        /// </summary>
        public delegate void EmitTargetDelegate(string poolID, List<Item> items);

        private IAgentLog m_logger;

        private EmitTargetDelegate m_callback;

        /// <summary>
        /// Guards m_items, CurrentScore and the timer fields; Monitor locks are reentrant, so Emit
        /// can take it again while Collect or the timer callback holds it.
        /// </summary>
        private Object m_collectorLock = new Object();

        private Timer m_timer;

        /// <summary>
        /// A non-null value is the "started" marker checked by Start, Stop, startTimer and
        /// stopTimer.
        /// </summary>
        private TimerCallback m_timerCallback;

        /// <summary>
        /// Replaced rather than cleared on each flush, so the delegate owns the list it was given.
        /// </summary>
        private List<Item> m_items = new List<Item>();
         
        public int EmitIntervalInSecs { get; set; }

        public int MaxScore { get; set; }

        /// <summary>
        /// Sum of scores of the items waiting in m_items; it is reset to 0 only when a flush takes
        /// the list.
        /// </summary>
        public int CurrentScore { get; set; }

        public Collector()
        {
            // Defaults: flush every 30 seconds, or once the summed score passes 10. Changing
            // EmitIntervalInSecs after Start does not affect a timer that is already running.
            this.EmitIntervalInSecs = 30;
            this.MaxScore = 10;
        }

        public void SetLogger(IAgentLog logger)
        {
            m_logger = logger;
        }

        public void SetEmitDelegate(EmitTargetDelegate theDelegate)
        {
            m_callback = theDelegate;
        }

        /// <summary>
        /// fires every EmitIntervalInSecs and emits the collected items
        /// </summary>
        /// <param name="stateObject"></param>
        private void onTimerCallback(Object stateObject)
        {
            lock (m_collectorLock)
            {
                if (m_logger != null)
                {
                    m_logger.DebugFormat(
                        "Collector: onTimerCallback: CurrentScore:{0} MaxScore:{1} ItemCount:{2}",
                        CurrentScore,MaxScore, m_items.Count);
                }

                // Timer flushes always report the pool id "collector", whatever pool ids the items
                // came in with. Emit does nothing if no items are waiting.
                Emit("collector");

                if (m_logger != null)
                {
                    m_logger.DebugFormat("Collector: onTimerCallback: done");
                }
            }
        }

        private void startTimer()
        {
            lock (m_collectorLock)
            {
                // Rechecked under the lock so two concurrent Start calls create only one timer.
                if (m_timerCallback != null)
                {
                    return;
                }

                AutoResetEvent autoResetEvent = new AutoResetEvent(false);
                m_timerCallback = new TimerCallback(onTimerCallback);
                // The due time and the period are both the interval in milliseconds; with the
                // default of 30 the first flush is after 30000 ms and then every 30000 ms.
                m_timer = new Timer(m_timerCallback, autoResetEvent, this.EmitIntervalInSecs * 1000, this.EmitIntervalInSecs * 1000);
                if (m_logger != null)
                {
                    m_logger.DebugFormat("Collector: timer started. EmitIntervalInSecs:{0}", this.EmitIntervalInSecs);
                }
            }
        }

        private void stopTimer()
        {
            lock (m_collectorLock)
            {
                if (m_timerCallback == null)
                {
                    return;
                }

                if (m_timer != null)
                {
                    if (m_logger != null)
                    {
                        m_logger.Debug("Collector: timer stopped");
                    }
                    m_timer.Dispose();
                    m_timer = null;
                    // Clearing the marker lets a later Start create a new timer.
                    m_timerCallback = null;
                }
            }
        }

        public void Start()
        {
            try
            {
                // An unlocked pre-check that skips the locked path when already started;
                // startTimer repeats the check under the lock.
                if (m_timerCallback == null)
                {
                    this.startTimer();
                }
            }
            catch (Exception ex)
            {
                if (m_logger != null)
                {
                    m_logger.ErrorFormat("Collector: Start: exception caught:{0}", ex.Message);
                }
            }
        }

        public void Stop()
        {
            try
            {
                if (m_timerCallback != null)
                {
                    this.stopTimer();
                }
            }
            catch (Exception ex)
            {
                if (m_logger != null)
                {
                    m_logger.ErrorFormat("Collector: Stop: exception caught:{0}", ex.Message);
                }
            }
        }



        ///<summary>
        /// collects the item and sends it to the target if the score is more that the Max Score
        ///</summary>
        public void Collect(String poolID, Item item)
        {
            try
            {
                if (m_logger != null)
                {
                    m_logger.DebugFormat("Collector.Collect taskID:{0} score:{1}", item.TaskID, item.Score);
                }

                lock (m_collectorLock)
                {
                    // Scores 0 and 9 skip batching: the item is delivered alone at once, is not
                    // added to CurrentScore, and leaves the pending batch untouched.
                    if (item.Score == 0 || item.Score == 9)
                    {
                        EmitOne(poolID, item);
                    }
                    else
                    {
                        this.CurrentScore += item.Score;
                        m_items.Add(item);

                        // The comparison is strict. With MaxScore 10, items scoring 4, 4 and 3
                        // bring CurrentScore to 4, 8 and then 11, and the third item triggers a
                        // flush of all three. A total of exactly 10 waits for the next item or the
                        // timer.
                        if (this.CurrentScore > this.MaxScore)
                        {
                            this.Emit(poolID);   // this will clear the info
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (m_logger != null)
                {
                    m_logger.ErrorFormat("Collector.Collect: exception caught:{0}", ex.Message);
                }
            }
        }

        private void Emit(string poolID)
        {
            try
            {
                List<Item> items = null;
            
                lock (m_collectorLock)
                {
                    if (m_items.Count > 0)
                    {
                        // Takes the current list and installs a fresh one with CurrentScore reset,
                        // so items collected during the callback go into a new batch.
                        items = m_items;
                        m_items = new List<Item>();
                        this.CurrentScore = 0;
                    }
                }

                if (items != null)
                {
                    if (m_logger != null)
                    {
                        m_logger.DebugFormat("Collector: Emit: {0} items", items.Count);
                        foreach (Item item in items)
                        {
                            m_logger.DebugFormat(
                                "Collector: Emit: TaskID:{0} score:{1}",
                                item.TaskID, item.Score);
                        }
                    }

                    if (m_callback != null)
                    {
                        // Both callers already hold m_collectorLock, so the delegate runs with
                        // that lock held; a slow delegate delays Collect calls and timer flushes.
                        m_callback(poolID, items);
                    }
                }
            }
            catch (Exception ex)
            {
                if (m_logger != null)
                {
                    m_logger.ErrorFormat("Collector: Emit: exception caught:{0}", ex.Message);
                }
            }
        }

        private void EmitOne(string poolID, Item item)
        {
            try
            {
                List<Item> items = new List<Item>();
                items.Add(item);

                if (m_logger != null)
                {
                    m_logger.DebugFormat("Collector: EmitOne: taskID:{0} score:{1}", item.TaskID, item.Score);
                }

                if (m_callback != null)
                {
                    // Also reached only from Collect while the lock is held; a null delegate means
                    // the single item is dropped after being logged.
                    m_callback(poolID, items);
                }
            }
            catch (Exception ex)
            {
                if (m_logger != null)
                {
                    m_logger.ErrorFormat("Collector: EmitOne: exception caught:{0}", ex.Message);
                }
            }
        }
    }

}//namespace
