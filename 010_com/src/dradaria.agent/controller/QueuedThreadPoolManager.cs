/*
 * Keeps one QueuedThreadPool per pool name, creates it on first use, and routes AddTask and
 * AddList calls to the pool whose Name matches. New pools receive this manager's Logger,
 * EnableQueue and UseFlexibleThreadpoolSize values at creation only, so later changes affect only
 * pools made afterwards. A periodic timer collects each pool's ReportStats lines and logs them at
 * info level. One lock serialises lookup, creation, statistics and shutdown, and each pool call
 * made under it then takes that pool's own lock.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using dradaria.agent.framework;

namespace dradaria.agent.controller
{
    public class QueuedThreadPoolManager
    {
        /// <summary>
        /// Read without a null check in the timer callback and when pools are created, so it needs
        /// a value before the first request or tick.
        /// </summary>
        public AgentLog Logger { get; set; }
        /// <summary>
        /// Passed to each new pool, whose constructor raises anything below 50 to 50.
        /// </summary>
        public int DefaultNumThreads { get; set; }

        public bool EnableQueue { get; set; }

        public bool UseFlexibleThreadpoolSize { get; set; }


        // Manager
        private List<QueuedThreadPool> m_VMWarePool = new List<QueuedThreadPool>();
        private object lockManager = new Object();

        // statistics timer
        public int m_statisticsTimerTickms = 300 * 1000; // default 5 mins in mseconds
        private System.Threading.Timer m_statisticsTimer;
        private System.Threading.TimerCallback m_statisticsTimerCallback;
        




        /// <summary>
        /// The interval is given in seconds; for example, 60 gives a 60000 ms period, with the
        /// first report after one full period. Zero or a negative value leaves the timer off, so no
        /// statistics are logged. The timer starts inside the constructor, before any property such
        /// as Logger can be assigned.
        /// </summary>
        public QueuedThreadPoolManager(int reportStatsIntervalInSecs)
        {
            DefaultNumThreads = 10;
            if (reportStatsIntervalInSecs < 0)
                reportStatsIntervalInSecs = 0;

                // This always overwrites the five-minute default set on the field.
                m_statisticsTimerTickms = reportStatsIntervalInSecs * 1000;
            if (m_statisticsTimerTickms > 0)
            {
                m_statisticsTimerCallback = new TimerCallback(OnStatisticsTimer);
                m_statisticsTimer = new Timer(m_statisticsTimerCallback, null, m_statisticsTimerTickms, m_statisticsTimerTickms);
            }
        }

        /// <summary>
        /// Pools are asked in creation order. Because ReportStats resets each pool's counters, each
        /// logged block covers only the period since the previous tick.
        /// </summary>
        public void OnStatisticsTimer(object stateObject)
        {
            lock (lockManager)
            {
                List<String> vmwareResponse = new List<String>();
                IEnumerable<String> response;
                foreach (QueuedThreadPool vmware in m_VMWarePool)
                {
                    response = vmware.ReportStats(m_statisticsTimerTickms);
                    foreach (String s in response)
                    {
                        vmwareResponse.Add(s);
                    }
                }
                if (Logger.IsInfoEnabled) Logger.InfoFormat("*** VMWARE POOL STATS : last {0} seconds *******************************************", m_statisticsTimerTickms / 1000);
                foreach (String s in vmwareResponse)
                {
                    if (Logger.IsInfoEnabled) Logger.InfoFormat("stats: {0} ", s);
                }
                if (Logger.IsInfoEnabled) Logger.Info("*************************************************************************************");
            }
        }

        /// <summary>At the service's stop: no more statistics, and every pool's workers told to leave.</summary>
        public void Stop()
        {
            lock (lockManager)
            {
                // Disposing the timer stops future statistics ticks before the pools are closed.
                if (m_statisticsTimer != null) m_statisticsTimer.Dispose();
                foreach (QueuedThreadPool vmware in m_VMWarePool) vmware.Close();
            }
        }

        /// <summary>
        /// Searches the list for an exact Name match, and the first match gets the items. For a new
        /// name, the pool is made and added to the list before it receives the items, and true is
        /// returned whatever the new pool's AddList result. Any exception, including one from an
        /// existing pool, is logged and reported as false.
        /// </summary>
        public bool AddList(String poolID, List<Collector.Item> items )
        {
            lock (lockManager)
            {
                try
                {
                    foreach (QueuedThreadPool vmware in m_VMWarePool)
                    {
                        if (vmware.Name == poolID)
                        {
                            return vmware.AddList(items);
                        }
                    }
                    // New vmware
                    if (Logger.IsDebugEnabled) Logger.DebugFormat("VMWarePoolManager.AddList: New vmware pool alloced. poolID:{0}" , poolID);
                    QueuedThreadPool vmw = new QueuedThreadPool(DefaultNumThreads , poolID);
                    vmw.EnableQueue = this.EnableQueue;
                    vmw.UseFlexibleThreadpoolSize = UseFlexibleThreadpoolSize;
                    vmw.Logger = Logger;
                    m_VMWarePool.Add(vmw);
                    vmw.AddList(items);
                }
                catch (Exception e)
                {
                    if(Logger.IsErrorEnabled) Logger.ErrorFormat("VMWarePoolManager.AddList: poolID:{0} exception:{1} ",poolID, e.Message);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Uses the same lookup as AddList, but the call on an existing pool sits outside the try,
        /// so its exceptions reach the caller. Only creation and the first AddTask on a new pool
        /// are caught; for a new pool, true is returned whatever that pool's AddTask result.
        /// </summary>
        public bool AddTask(String vmWareID , DTORequest task)
        {
            lock(lockManager)
            {
                foreach (QueuedThreadPool vmware in m_VMWarePool)
                {
                    if (vmware.Name == vmWareID)
                    {
                        return vmware.AddTask(task);
                    }
                }
                try
                {
                    // New vmware
                    if (Logger.IsDebugEnabled) Logger.DebugFormat("VMWarePoolManager: New vmware pool alloced. poolID:{0}" , vmWareID);
                    QueuedThreadPool vmw = new QueuedThreadPool(DefaultNumThreads, vmWareID);
                    vmw.EnableQueue = this.EnableQueue;
                    vmw.UseFlexibleThreadpoolSize = UseFlexibleThreadpoolSize;
                    vmw.Logger = Logger;
                    m_VMWarePool.Add(vmw);
                    vmw.AddTask(task);
                }
                catch( Exception e )
                {
                    if(Logger.IsDebugEnabled) Logger.DebugFormat("VMWarePoolManager: AddTask poolID:{0} exception:{1} " , vmWareID , e.Message);
                    return false;
                }
                return true;
            }
        }

    }
}
