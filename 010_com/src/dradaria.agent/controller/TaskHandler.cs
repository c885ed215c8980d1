/*
 * Keeps four in-memory task tables in step with the server and sends due tasks off to run: scan
 * (monitoring and topology), action, asset discovery and interface discovery. Config-change
 * notifications are queued onto a dedicated GetConfig thread. That thread fetches each config
 * type, applies appliance and topology data, raises ConfigUpdated, and then refreshes the task
 * lists from the server. ProcessTasks walks each table under that table's own lock and hands due
 * requests to the worker thread pool, a VMware pool or the collector. It also removes tasks that
 * DoWork reports as invalid. Session-id and status events start new config checks or retry the
 * Appliance config, while Start and Stop control the threads that do the queued work.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Threading;
using System.Xml.Serialization;
using dradaria.agent.factory;
using dradaria.agent.framework;
using dradaria.agent.framework.rpc;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;
using Collector = dradaria.agent.controller.Collector;
using dradaria.agent.topologydelivery;
using dradaria.agent.TopologyCommon;
using Quartz;
using dradaria.agent.TopologyCommon.Contracts;

namespace dradaria.agent.controller
{
    // A Singleton that handles all the operations related to Task Handling
    public class TaskHandler
    {
        private bool mStarted                = false;    // task list is retrieved from server
        private bool mScanTaskStarted        = false;    // scan task has been scheduled
        /// <summary>
        /// Set once UpdateActionTask has succeeded. After that, ExecuteUpdateTasks refreshes action
        /// tasks only when an ActionTask or ActionModule config type arrives, and it passes true so
        /// that only changes are requested.
        /// </summary>
        private bool mActionTaskStarted      = false;
        private bool mAssetTaskStarted       = false;    // asset disco job has been scheduled
        private bool mInterfaceTaskStarted   = false;    // interface disco job has been scheduled
        /// <summary>
        /// Recomputed on every ExecuteUpdateTasks pass as whether ScanModule is in the batch. When
        /// true it forces a module map reload and, after the first pass, a module upgrade check.
        /// </summary>
        private bool mScanmoduleUpdate       = false;
        private bool mActiontaskUpdate       = false;
        private bool mModuleDllsUpdate       = false;

        /// <summary>
        /// Signature for ConfigUpdated subscribers. They receive the type that was just fetched, or
        /// ApplianceConfig once more after a whole batch has been handled.
        /// </summary>
        internal delegate void ConfigUpdatedEventHandler(CheckConfigAdapter.ConfigType configType);

        /// <summary>
        /// Worker pool supplied by the creator. DoWork asks it for one thread per due task, and
        /// CheckVMWareConnectivity reads its VMware monitor for test times.
        /// </summary>
        private NThreadPool mThreadPool = null;
        private static AgentLog logger = new AgentLog(log4net.LogManager.GetLogger(typeof(TaskHandler)));
        /// <summary>
        /// Separate logger named after TimerReplacement. It carries the per-cycle dispatch messages
        /// of ProcessTasks and DoWork under a different logger name than the rest of this class.
        /// </summary>
        private static AgentLog workSchedulerLogger = new AgentLog(log4net.LogManager.GetLogger(typeof(TimerReplacement)));

        /// <summary>
        /// Service ids that DoWork keeps out of the ordinary scanNow test. Requests with these ids
        /// reach the dispatch branch only through AdditionalScanNow, and there they may reset the
        /// patch sync flags.
        /// </summary>
        private static readonly int[] PatchStatusServiceIds = 
        { 
            219, 
            220 
        };
        private bool mInitAppsUpdateDiscovery = true;
        /// <summary>
        /// Scan tasks keyed by a composite of task id and TaskTypes: Monitoring entries come from
        /// UpdateTaskList, and the table is also handed to TopologyConfigReader. Each table here is
        /// locked on itself, so code that gets one through the Get...TaskTable methods must lock
        /// the same object.
        /// </summary>
        private Hashtable mTaskTable = new Hashtable();
        /// <summary>
        /// Action tasks keyed by the TaskID string of the request built from each server action.
        /// </summary>
        private Hashtable mActionTable = new Hashtable();
        /// <summary>
        /// Asset discovery tasks keyed by the server's asset job id, plus the fixed keys
        /// "1_ProbeTag" and "Asset_SmallTag" for the built-in jobs.
        /// </summary>
        private Hashtable mAssetTaskTable = new Hashtable();
        /// <summary>
        /// Interface discovery tasks. ProcessTasks dispatches and prunes them exactly like the
        /// asset table.
        /// </summary>
        private Hashtable mInterfaceTaskTable = new Hashtable();

        /// <summary>
        /// Refreshed from ApplianceConfig.CollectorType on every InitCollector call. GetPoolID
        /// compares it, ignoring case, with "all", "snmp_vmware", "snmp" and "off"; any other value
        /// yields no pool id.
        /// </summary>
        private string m_applianceConfig_collectorType = "off";

        private int scanInterval = -1;
        
        /// <summary>
        /// Outcome of the first Appliance GetConfig. It stays NeverTried until the first attempt,
        /// then becomes Failed or Succeeded. Once Succeeded it never changes again, and
        /// OnStatusBackToNormal retries only in the Failed state.
        /// </summary>
        private enum InitialApplianceGetConfigStatus
        {
            NeverTried,
            Failed,
            Succeeded
        }
        private InitialApplianceGetConfigStatus initialApplianceGetConfigStatus = InitialApplianceGetConfigStatus.NeverTried;

        /// <summary>
        /// Read once in the constructor. When false, no VMware pool manager exists and DoWork sends
        /// every due task to mThreadPool.
        /// </summary>
        private bool m_VMwarePoolsEnabled = false;

        /// <summary>
        /// Created only when VMware pools are enabled. Otherwise it stays null, and Stop skips it.
        /// </summary>
        private QueuedThreadPoolManager         mVMwarePoolManager = null;
        /// <summary>
        /// Built lazily by InitCollector the first time the collector type is not "off". It hands
        /// batches back through EmitTargetCallback.
        /// </summary>
        private Collector m_collector;

        /// <summary>
        /// Wires everything up but starts no threads. It sets up the VMware pools and collector
        /// from appliance config, the lookup delegate used by TaskRequestTableAdapter, the two
        /// triggered threads, and handlers for session, check-config and status events. The
        /// triggered threads only run after Start.
        /// </summary>
        public TaskHandler(NThreadPool pThreadPool)
        {
            mThreadPool = pThreadPool;

            
            // setup Collector enabled vmware threadpools if appropriate
            m_VMwarePoolsEnabled = ApplianceConfig.Instance.VMwareThreadPool_Enabled;
            if (m_VMwarePoolsEnabled)
            {
                // A stored thread count per pool below 100 is raised to 300 and saved back to
                // config, so the raise persists. For example, 50 becomes 300, while 100 or more is
                // kept unchanged.
                int poolCount = ApplianceConfig.Instance.VMwareThreadPool_MaxThreadsPerPool;
                if (poolCount < 100)
                {
                    if (logger.IsInfoEnabled)
                    {
                        logger.InfoFormat("APR16 TaskHandler: Collector enabled - threadPool increased to 300");
                    }
                    poolCount = 300;
                    ApplianceConfig.Instance.VMwareThreadPool_MaxThreadsPerPool = poolCount;
                    ApplianceConfig.Instance.Save();
                }
                int reportInterval = ApplianceConfig.Instance.VMwareThreadPool_ReportStatsIntervalInSecs;
                if (logger.IsInfoEnabled)
                {
                    logger.InfoFormat("TaskHandler: vmware thread pools enabled: thrdsPerPool:{0} Stats reporting interval:{1}secs", poolCount, reportInterval);
                }
                // The pool manager gets a stats reporting interval in seconds from config,
                // queueing switched off, flexible pool sizing and poolCount threads per pool by
                // default. It logs through its own "vmwarepoolscheduler" logger.
                mVMwarePoolManager = new QueuedThreadPoolManager(reportInterval);
                mVMwarePoolManager.EnableQueue = false;
                mVMwarePoolManager.UseFlexibleThreadpoolSize = true;
                mVMwarePoolManager.DefaultNumThreads = poolCount;

                AgentLog poolSchedLogger = new AgentLog(log4net.LogManager.GetLogger("vmwarepoolscheduler"));
                mVMwarePoolManager.Logger = poolSchedLogger;
            }
            // Creates the collector now if config already selects a type other than "off".
            // UpdateTaskList calls InitCollector again later, so a type enabled afterwards still
            // takes effect.
            InitCollector(0);

            // Lets TaskRequestTableAdapter find a monitoring scan task by id through
            // GetDTORequest, which takes the scan table lock.
            TaskRequestTableAdapter.Instance.GetDTORequestDelegateTarget = new TaskRequestTableAdapter.GetDTORequestDelegate(GetDTORequest);

            updateTasksThread = new TriggeredThreadUsingDelegates("TH Update Tasks");
            updateTasksThread.Logger = TaskHandler.logger;
            
            // getConfigThread is fed by OnNewCheckConfigDataReceived. Its ExecuteTask handler,
            // ExecuteGetConfig, receives each enqueued argument and does the fetching and task
            // refresh on this thread.
            getConfigThread = new TriggeredThreadUsingDelegates("GetConfig");
            getConfigThread.Logger = TaskHandler.logger;
            getConfigThread.ExecuteTask += ExecuteGetConfig;
            
            // A new session id can trigger a fresh config check, new check-config data is queued
            // for ExecuteGetConfig, and a return to normal status may retry the Appliance config.
            StatusMachine.Instance.NewSessionIdReceived += OnNewSessionIdReceived;
            CheckConfigAdapter.Instance.NewCheckConfigDataReceived += OnNewCheckConfigDataReceived;
            StatusMachine.Instance.StatusBackToNormal += OnStatusBackToNormal;

            try 
            {
                // This is for testing/debugging only
                string pathToTextFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TraceComponent.txt");
                // The first line of TraceComponent.txt beside the executable becomes
                // ApplianceConfig.TraceComponent and is saved. DoWork uses it to switch on task
                // data dumping: "*" turns it on for all tasks, any other value for tasks whose
                // DLLName matches it ignoring case. An empty file stores an empty string.
                if (File.Exists(pathToTextFile))
                {
                    string line = "";
                    using (StreamReader sr = File.OpenText(pathToTextFile))
                    {
                        line = sr.ReadLine();
                        if (line == null)
                            line = "";

                        ApplianceConfig.Instance.TraceComponent = line;
                        ApplianceConfig.Instance.Save();
                        if (logger.IsDebugEnabled)
                        {
                            logger.Debug("TraceComponent set to: " + line);
                        }
                    }
                }
                else
                {
                    // Without the file, any stored setting is cleared and saved, so tracing does
                    // not carry over from an earlier run.
                    if (!string.IsNullOrEmpty(ApplianceConfig.Instance.TraceComponent))
                    {
                        ApplianceConfig.Instance.TraceComponent = "";
                        ApplianceConfig.Instance.Save();
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Read or save failures only reach the debug log, and construction carries on.
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Error reading TraceComponent: " + ex.Message);
                }
            }
        }
        /// <summary>
        /// Collector callback that forwards one pool's batch of items to the VMware pool manager. A
        /// false result from AddList is only logged as all threads being busy; this method does not
        /// retry the batch itself.
        /// </summary>
        public void EmitTargetCallback(string poolID, List<Collector.Item> items)
        {
            logger.DebugFormat("Collector: EmitTargetCallback numItems:{0}", items.Count);
            if (!mVMwarePoolManager.AddList(poolID, items))
            {
                if (logger.IsWarnEnabled)
                {
                    logger.WarnFormat("All threads are busy. Will try next on next callback");
                }
            }
        }
        ~TaskHandler()
        {
            // Removes the StatusMachine handlers added in the constructor.
            StatusMachine.Instance.NewSessionIdReceived -= OnNewSessionIdReceived;
            StatusMachine.Instance.StatusBackToNormal -= OnStatusBackToNormal;
        }

        /// <summary>
        /// Refreshes the collector type from config on every call, but builds and starts the
        /// collector only once: the first time the type is not "off", compared ignoring case.
        /// Settings that are too large fall back to fixed values rather than to the maximum.
        /// Exceptions are logged and not rethrown.
        /// </summary>
        public void InitCollector(int numTasks)
        {
            try
            {
                m_applianceConfig_collectorType = ApplianceConfig.Instance.CollectorType;

                if (string.Compare(m_applianceConfig_collectorType,"off", true) != 0 && m_collector == null)
                {
                    m_collector = new Collector();
                    m_collector.SetLogger(logger);
                    // set default emit time
                    m_collector.EmitIntervalInSecs = ApplianceConfig.Instance.CollectorInterval;
                    // An emit interval above 120 seconds falls back to 30, not to 120. For
                    // example, 150 becomes 30, and 120 stays 120.
                    if (m_collector.EmitIntervalInSecs > 120)
                    {
                        if (logger.IsWarnEnabled)
                        {
                            logger.WarnFormat("InitCollector: EmitIntervalInSecs value of {0} too large. Max is 120. Resetting to 30", m_collector.EmitIntervalInSecs);
                        }
                        m_collector.EmitIntervalInSecs = 30;
                    }
                    // set default queue size
                    m_collector.MaxScore = ApplianceConfig.Instance.CollectorMaxItems;
                    // A MaxScore above 30, read from CollectorMaxItems, falls back to 10. For
                    // example, 45 becomes 10, and 30 stays 30.
                    if (m_collector.MaxScore > 30)
                    {
                        if (logger.IsWarnEnabled)
                        {
                            logger.WarnFormat("InitCollector: MaxScore value of {0} too large. Max is 30. Resetting to 10", m_collector.MaxScore);
                        }
                        m_collector.MaxScore = 10;
                    }
                    if (logger.IsInfoEnabled)
                    {
                        logger.InfoFormat("InitCollector: using EmitIntervalInSecs:{0} MaxScore:{1}", m_collector.EmitIntervalInSecs, m_collector.MaxScore);
                    }
                    //   set delegate and start collector
                    Collector.EmitTargetDelegate        EmitTarget = new Collector.EmitTargetDelegate(EmitTargetCallback);
                    m_collector.SetEmitDelegate(EmitTarget);
                    m_collector.Start();
                }

            }   
            catch (System.Exception e)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat("InitCollector: Exception caught: {0}", e.Message);
                }
            }
        }


        #region "CheckConfig"
        /// <summary>
        /// Runs on the caller's thread and only queues the types for getConfigThread; the actual
        /// fetching happens later in ExecuteGetConfig. OnStatusBackToNormal also calls it directly
        /// to queue a retry.
        /// </summary>
        private void OnNewCheckConfigDataReceived(CheckConfigAdapter.ConfigType[] configTypes, bool isXMPP)
        {
            // Push this into the queue.
            if(logger.IsDebugEnabled)
            {
                StringBuilder sb = new StringBuilder();

                foreach(CheckConfigAdapter.ConfigType nextConfigType in configTypes)
                {
                    sb.AppendFormat("{0}, ", nextConfigType.ToString());
                }
                // Trims the trailing ", " that the loop leaves. For [Patch, Topology], the text
                // "Patch, Topology, " becomes "Patch, Topology". An empty array leaves the builder
                // empty and skips the trim.
                if (sb.Length > 1)
                    sb.Remove(sb.Length - 2, 2);

                logger.DebugFormat("OnNewCheckConfigDataReceived - begin. {0} config type(s) to process: {1}", configTypes.Length, sb.ToString());
            }
            
            // The array itself is queued as the argument, which is why ExecuteGetConfig casts its
            // argument back to ConfigType[].
            getConfigThread.Enqueue(configTypes);

            if (logger.IsDebugEnabled)
            {
                logger.Debug("OnNewCheckConfigDataReceived - end");
            }
        }
#endregion

        #region ConfigUpdatedEvent
        /// <summary>
        /// Raised on the GetConfig thread: once per successfully fetched type in ProcessConfigType,
        /// and once more with ApplianceConfig after every batch.
        /// </summary>
        internal event ConfigUpdatedEventHandler ConfigUpdated;
        #endregion

        #region Config Updated Event Raising Thread
        /// <summary>
        /// Triggered thread that the obsolete UpdateTasks enqueues onto. It is started and stopped
        /// together with getConfigThread.
        /// </summary>
        private TriggeredThreadUsingDelegates updateTasksThread;

        /// <summary>
        /// Runs ExecuteGetConfig for each batch queued by OnNewCheckConfigDataReceived.
        /// </summary>
        private TriggeredThreadUsingDelegates getConfigThread;

        private void ExecuteGetConfig(object arg)
        {
            // Handler for getConfigThread. It reorders the batch so Appliance config comes first
            // and Patch last, and fetches every type not on the do-not-call list. It records the
            // result of the first Appliance fetch, raises ConfigUpdated, then refreshes the task
            // lists through ExecuteUpdateTasks. All of this runs on the same thread.
            if (logger.IsDebugEnabled)
            {
                logger.Debug("ExecuteGetConfig - begin");
            }

            try
            {
                CheckConfigAdapter.ConfigType[] configTypes = (CheckConfigAdapter.ConfigType[])arg;

                // A null argument is logged and ends the call. No ConfigUpdated is raised and no
                // tasks are refreshed.
                if (configTypes == null)
                {
                    if (logger.IsErrorEnabled)
                    {
                        logger.Error("arg is null - should be a non-null CheckConfigAdapter.ConfigType[].");
                    }
                    return;
                }

                logger.Trace("Handling the NewCheckConfigDataReceived event with the following config types. Config list before reordering.");
                foreach (object nextConfigType in configTypes)
                {
                    logger.Trace(" - " + nextConfigType.ToString());
                }

                CheckConfigAdapter.ConfigType[] newConfigList = null;
                {
                    //
                    // Start: Patching patch sorting
                    //
                    try
                    {
                        List<CheckConfigAdapter.ConfigType> newList = new List<CheckConfigAdapter.ConfigType>();

                        if (configTypes != null && configTypes.Length > 0)
                        {
                            bool hasPatch = false;
                            // Each ApplianceConfig entry is moved to the front, Patch entries are
                            // dropped and one Patch is added back at the end, and all other types
                            // keep their order. For example, [Patch, Topology, ApplianceConfig,
                            // Patch] becomes [ApplianceConfig, Topology, Patch].
                            foreach (CheckConfigAdapter.ConfigType configType in configTypes)
                            {
                                if (CheckConfigAdapter.ConfigType.ApplianceConfig == configType)
                                {
                                    // Insert at index 0 rather than Add keeps ApplianceConfig
                                    // ahead of everything already collected, even when it arrived
                                    // last in the batch.
                                    newList.Insert(0, configType);
                                }
                                else if (CheckConfigAdapter.ConfigType.Patch == configType)
                                {
                                    hasPatch = true;
                                }
                                else
                                {
                                    newList.Add(configType);
                                }
                            }

                            if (hasPatch)
                            {
                                newList.Add(CheckConfigAdapter.ConfigType.Patch);
                            }
                        }

                        newConfigList = newList.ToArray();

                        logger.Trace("Handling the NewCheckConfigDataReceived event with the following config types. Config list after reordering.");
                        foreach (CheckConfigAdapter.ConfigType nextConfigType in newConfigList)
                        {
                            logger.Trace(" - " + nextConfigType.ToString());
                        }
                    }
                    catch (Exception e)
                    {
                        if (logger != null && logger.IsErrorEnabled)
                        {
                            logger.ErrorFormat(" *** ERROR *** Failed to reorder config types. Error: {0}", e.Message);
                        }

                        // If reordering throws, the batch is processed in its original order
                        // instead of being lost.
                        newConfigList = configTypes;
                    }
                    //
                    // End: Patching patch sorting
                    //

                    foreach (CheckConfigAdapter.ConfigType nextConfigType in newConfigList)
                    {
                        // Types on DoNotCallGetConfigType are not fetched here, but they still
                        // reach ExecuteUpdateTasks in newConfigList. There, ScanModule, ActionTask
                        // and ActionModule entries still decide which lists are refreshed.
                        if (configTypeSupportsGet(nextConfigType))
                        {
                            //If config for the nextConfigType fails, we do continue on other type of config 
                            bool was_successful = ProcessConfigType(nextConfigType);

                            // NOTE: initial load of 'Appliance' config determines whether OnStatusBackToNormal should retry the 'Appliance' config check if it failed.
                            if (nextConfigType == CheckConfigAdapter.ConfigType.ApplianceConfig && initialApplianceGetConfigStatus != InitialApplianceGetConfigStatus.Succeeded)
                            {
                                if (was_successful)
                                {
                                    if (logger.IsDebugEnabled)
                                    {
                                        logger.Debug("ExecuteGetConfig - successfully obtained config of type 'Appliance'.");
                                    }
                                    initialApplianceGetConfigStatus = InitialApplianceGetConfigStatus.Succeeded;
                                }
                                else
                                {
                                    if (logger.IsDebugEnabled)
                                    {
                                        logger.Debug("ExecuteGetConfig - obtained config of type 'Appliance' with null data.");
                                    }
                                    initialApplianceGetConfigStatus = InitialApplianceGetConfigStatus.Failed;
                                }
                            }
                        }
                        else
                        {
                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("ExecuteGetConfig - skipped ApplianceGetConfig for type {0} - it's in the DoNotCall list", nextConfigType.ToString());
                            }
                        }
                    }

                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("ExecuteGetConfig - now raising the ConfigUpdated event.");
                    }
                    // This extra ApplianceConfig raise happens after every batch, even when every
                    // fetch in it failed or was skipped.
                    ConfigUpdated(CheckConfigAdapter.ConfigType.ApplianceConfig);

                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("ExecuteGetConfig - now calling ExecuteUpdateTasks.");
                    }
                    // ExecuteUpdateTasks receives the reordered list and checks it for ScanModule,
                    // ActionTask and ActionModule to decide what to reload.
                    ExecuteUpdateTasks(newConfigList);
                }
            }
            finally
            {
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("ExecuteGetConfig - end");
                }
            }
        }
        
        /// <returns>true if successfully procssed the requested config type, or false if we failed.</returns>
        private bool ProcessConfigType(CheckConfigAdapter.ConfigType nextConfigType)
        {
            try
            {
                // Requests one config type by its enum name. A null reply returns false before any
                // data is applied and before ConfigUpdated is raised for that type.
                T_Config[] configs = ServerProxy.Instance.GetConfig(new string[] { nextConfigType.ToString() });
                // Test for an empty return. Should be the only place that can issue a get for CONFIGTYPE.ApplianceConfig
                if (configs == null)
                {
                    if (logger.IsWarnEnabled)
                    {
                        logger.WarnFormat("Null config data received for config type {0}.", nextConfigType);
                    }
                    return false;
                }

                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("T_Config is for {0}", nextConfigType.ToString());
                }
               
                // Appliance and Topology replies are applied locally, the listed types need no
                // local work, and any other type only raises ConfigUpdated below.
                if (nextConfigType == CheckConfigAdapter.ConfigType.ApplianceConfig)
                {
                    DealWithApplianceData(configs);
                }
                // Tell the system that the x block of config has been updated.
                else if (nextConfigType == CheckConfigAdapter.ConfigType.MSPARemoteControlConfig
                            || (nextConfigType == CheckConfigAdapter.ConfigType.PatchApproval)
                            || (nextConfigType == CheckConfigAdapter.ConfigType.Patch)
                            || (nextConfigType == CheckConfigAdapter.ConfigType.BackupManager)
                            || (nextConfigType == CheckConfigAdapter.ConfigType.AVDefender)
                            || (nextConfigType == CheckConfigAdapter.ConfigType.MSPBackupManager)
                            || (nextConfigType == CheckConfigAdapter.ConfigType.MaintenanceWindows)
                            || (nextConfigType == CheckConfigAdapter.ConfigType.Branding)
                            || (nextConfigType == CheckConfigAdapter.ConfigType.NetPath)
                            || (nextConfigType == CheckConfigAdapter.ConfigType.DeviceExecute)
                            || (nextConfigType == CheckConfigAdapter.ConfigType.ECO_AGENT_CFG)
                            || (nextConfigType == CheckConfigAdapter.ConfigType.MSP_LWT_S1))
                {
                    // Do Nothing. (These are old 'skipped' types which are now handled by the server side code.)
                }
                else if (nextConfigType == CheckConfigAdapter.ConfigType.Topology)
                {
                    DealWithTheTopologyData(configs);
                }

                if (logger.IsDebugEnabled)
                {
                    logger.Debug("ExecuteGetConfig - now raising the ConfigUpdated event.");
                }
                // Raised after the local processing, so subscribers see the applied state. An
                // exception thrown by a subscriber is caught below and makes the result false.
                ConfigUpdated(nextConfigType);
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat(" **** ERROR: Failed to process config type: "+nextConfigType.ToString() + "  ERROR: {0}", e.Message);
                }
                // Any exception counts as a failure for this type only; ExecuteGetConfig moves on
                // to the next type.
                return false;
            }

            return true;
        }
        #endregion

        #region AppliancenConfig
        /// <summary>
        /// Applies the Appliance config reply. Only applianceConfigData[0] is read, and its
        /// ComplexValues form a flat list of keyed entries. A ProbeList entry updates probe
        /// repository endpoints and versions directly. Every other keyed entry becomes a key with
        /// its first value, and the collected pairs go to AgentConfigManager.UpdateApplianceConfig
        /// in a single call. Null or empty input does nothing.
        /// </summary>
        private void DealWithApplianceData(T_Config[] applianceConfigData)
        {
            if (logger.IsInfoEnabled)
            {
                logger.Info("DealWithApplianceData - begin");
            }

            try
            {
                if (applianceConfigData != null && applianceConfigData.Length > 0)
                {
                    List<T_ConfigValue> applianceConfigValues = new List<T_ConfigValue>();
                    try
                    {
                        // configdata[0] is the key subjectID/aid
                        // configdata[1] is the Complex value containing all keys from the appliance config from the server 
                        foreach (T_Config config in applianceConfigData[0].ComplexValues)
                        {
                            // ProbeList is handled entirely here and is never part of the pairs
                            // passed to UpdateApplianceConfig.
                            if (null != config.Key1 && config.Key1 == "ProbeList")
                            {
                                try
                                {
                                    List<ProbeRepositoryEndpoint> probeRepositoryEndpoints = new List<ProbeRepositoryEndpoint>();
                                    //our versionList, dummy list, will be populated by over loaded Set
                                    ProbeVersionList vl = new ProbeVersionList();

                                    //Get list of probes available
                                    if (config.ComplexValues != null && config.ComplexValues.Length > 0 && config.ComplexValues[0].Key1 == "probe")
                                    {
                                        foreach (T_Config probe in config.ComplexValues)
                                        {
                                            string uri = null;
                                            // Port is fixed at 10004 for every endpoint because
                                            // the reply carries no port. priority_int is
                                            // overwritten whenever a priority is parsed.
                                            int port = 10004;
                                            string token = null;
                                            string version = null;
                                            string priority = null;
                                            int priority_int = 1;
                                            // Children are matched by position and name: index 0
                                            // uri, 1 token, 2 probeVersion, 3 priority. Index 1 is
                                            // read without a length check, so a probe with one
                                            // child throws. The ProbeList catch below then
                                            // abandons the whole list, including the save.
                                            if (probe.ComplexValues[0].Key1 == "uri")
                                            {
                                                uri = probe.ComplexValues[0].Values[0];
                                            }
                                            if (probe.ComplexValues[1].Key1 == "token")
                                            {
                                                token = probe.ComplexValues[1].Values[0];
                                            }
                                            if (probe.ComplexValues.Length > 2 && probe.ComplexValues[2].Key1 == "probeVersion")
                                            {
                                                version = probe.ComplexValues[2].Values[0];
                                            }
                                            if (probe.ComplexValues.Length > 3 && probe.ComplexValues[3].Key1 == "priority")
                                            {
                                                priority = probe.ComplexValues[3].Values[0];
                                            }
                                            // Probes without a uri are dropped. A probe with a uri
                                            // always yields an endpoint, even when its version or
                                            // priority cannot be used.
                                            if (null != uri)
                                            {
                                                ProbeRepositoryEndpoint repositoryEndpoint = new ProbeRepositoryEndpoint();
                                                repositoryEndpoint.Host = uri;
                                                repositoryEndpoint.Port = port;
                                                if (null != token)
                                                {
                                                    repositoryEndpoint.AuthenticationKey = token;
                                                }
                                                probeRepositoryEndpoints.Add(repositoryEndpoint);

                                                // Only probes with both a version and a priority
                                                // join the version list. A bad value, such as
                                                // priority "high" or version "1.x", throws from
                                                // int.Parse or Version and is logged, but the
                                                // endpoint added above stays.
                                                if (!String.IsNullOrEmpty(version) && !String.IsNullOrEmpty(priority))
                                                {
                                                    try
                                                    {
                                                        if (logger.IsInfoEnabled)
                                                        {
                                                            logger.InfoFormat("DealWithApplianceData:probe Version [{0}] Endpoint [{1}] Priority [{2}]", version, uri, priority);
                                                        }
                                                        priority_int = int.Parse(priority);
                                                        vl.Add(uri, new Version(version), priority_int);
                                                    }
                                                    catch (Exception)
                                                    {
                                                        if (logger.IsErrorEnabled)
                                                        {
                                                            logger.ErrorFormat("DealWithApplianceData - Failed {0} to add probe version or priority because format is bad.", version);
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    if (logger.IsInfoEnabled)
                                                    {
                                                        logger.Info("DealWithApplianceData - Failed to add probe version because it was null or empty.");
                                                    }
                                                }
                                            }
                                        }
                                    }

                                    //insure not null
                                    if (null == ApplianceConfig.Instance.ProbeRepositoryEndpoints)
                                    {
                                        ApplianceConfig.Instance.ProbeRepositoryEndpoints = new ProbeRepositoryEndpointList();
                                    }

                                    // Update probe version list with new objects version list
                                    vl.UpdateConfig();
                                    // SetRange reports whether the endpoint set changed. Config is
                                    // saved either way, but listeners are told through
                                    // NotifyConfigValue("ProbeList") only when it changed.
                                    bool DidItChange = ApplianceConfig.Instance.ProbeRepositoryEndpoints.SetRange(probeRepositoryEndpoints);
                                    ApplianceConfig.Instance.Save();
                                    if (DidItChange)
                                    {
                                        AgentConfigManager.NotifyConfigValue("ProbeList", null, null);
                                    }

                                    if (logger.IsInfoEnabled)
                                    {
                                        logger.Info("Succesfully set the ProbeRepositoriesConfig.");
                                    }
                                }
                                catch (Exception e)
                                {
                                    if (logger.IsErrorEnabled)
                                    {
                                        logger.Error("Exception caught trying to get/set the ProbeRepositoriesConfig: ", e);
                                    }
                                }
                            }
                            else if (null != config.Key1)
                            {
                                try
                                {
                                    // An entry whose Values are null or empty throws on Values[0].
                                    // It is logged and skipped while the remaining keys still go
                                    // through.
                                    T_ConfigValue confValue = new T_ConfigValue();
                                    confValue.PKey = config.Key1;
                                    confValue.PValue = config.Values[0];
                                    applianceConfigValues.Add(confValue);
                                }
                                catch (Exception)
                                {
                                    if (logger.IsErrorEnabled)
                                    {
                                        logger.ErrorFormat(" *** ERROR *** Failed to add value for key: {0}", config.Key1);
                                    }
                                }
                            }
                            else
                            {
                                // Entries without a key are logged and left out of the update.
                                if (logger.IsErrorEnabled)
                                {
                                    logger.Error(" *** ERROR *** Null key is received in GetConfig(appliance).");
                                }
                            }
                        }

                        // Reached only when the loop completes. An exception that escapes the
                        // loop, for example when ComplexValues is null, skips this update
                        // entirely.
                        AgentConfigManager.UpdateApplianceConfig(applianceConfigValues.ToArray());
                    }
                    catch (Exception e)
                    {
                        if (logger.IsErrorEnabled)
                        {
                            logger.Error("Exception caught dealing with Appliance config data: ", e);
                        }
                    }
                }
            }
            finally
            {
                if (logger.IsInfoEnabled)
                {
                    logger.Info("DealWithApplianceData - end");
                }
            }
        }
        #endregion
        
        #region Topology
        private void DealWithTheTopologyData(T_Config[] topologyConfigData)
        {
            // Turns the Topology config reply into topology jobs. A null or empty reply is logged
            // as an error and ignored. Otherwise a fresh scheduler, topology task handler and
            // request builder are created on each call. They are passed, together with mTaskTable
            // and this appliance's id, to TopologyConfigReader, which processes the whole array.
            // Exceptions are logged with full detail.
            try
            {
                // Topology configuration is passed in using the job parameter of "ConfigArray".
                // and are not returnd as part of the 'regular' approached used for configuration - by design.
                if (topologyConfigData != null && topologyConfigData.Length > 0)
                {
                    // expected there is only ONE TConfig object.
                    if (topologyConfigData[0].ComplexValues != null && topologyConfigData[0].ComplexValues.Length > 0)
                    {
                        logger.DebugFormat("Topology, number of jobs [{0}]", topologyConfigData[0].ComplexValues.Length);
                    }
                    else
                    {
                        logger.DebugFormat("No topology jobs Configured ,ComplexValues = null.");
                    }
                }
                else
                {
                    logger.ErrorFormat("Expecting TConfig for topology jobs");
                    return; // do nothing - no config
                }

                // build new TP Sched(Quartz wrapper),Handler, and builder 
                ITopologyScheduler ijob_scheduler = new TopologyCommon.TopologyScheduler();
                ITopologyTaskHandler taskHandler = new TopologyCommon.TopologyTaskHandler(ijob_scheduler, null);
                ITopologyRequestBuilder requestBuilder = new TopologyCommon.TopologyRequestBuilder(null);
                int m_AgentID = ApplianceConfig.Instance.ApplianceID;

                // pass the top T_Config of topologyConfigData and the task table to be processed
                TopologyConfigReader.Instance.ProcessTopologyTConfigs(topologyConfigData, mTaskTable, m_AgentID, requestBuilder, taskHandler, null);
            }
            catch (Exception exp)
            {
                logger.ErrorFormat("Error DealWithTheTopologyData {0}",exp);
            }
        }

        private static string T_ConfigArray_ToString(T_Config[] configData)
        {
            // Builds a multi-line text dump of a config tree for logging. Each T_Config becomes
            // one line listing its non-null fields and values, and nested ComplexValues are
            // rendered recursively and appended to the parent's text. Values under a key equal to
            // "password", in any letter case, are masked with ReplaceWithStars. Errors are written
            // into the text rather than thrown, so a partial dump is still returned.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("");
            try
            {
                string tempStr;
                foreach (T_Config config in configData)
                {
                    tempStr = string.Empty;
                    if (config.Key1 != null)
                        tempStr += "[key1: " + config.Key1 + "]";
                    if (config.Key2 != null)
                        tempStr += " [key2: " + config.Key2 + "]";
                    if (config.Itemtype != null)
                        tempStr += " [itemtype: " + config.Itemtype + "]";
                    if (config.Valuetype != null)
                        tempStr += " [valuetype: " + config.Valuetype + "]";
                    if (config.Agenttype != null)
                        tempStr += " [agenttype: " + config.Agenttype + "]";
                    if (config.Values != null)
                    {
                        foreach (string value in config.Values)
                        {
                            if (config.Key1 != null && config.Key1.ToLower().Equals("password"))
                            {
                                tempStr += " [value: " + StringUtilities.ReplaceWithStars(value) + "]";
                            }
                            else
                            {
                                tempStr += " [value: " + value + "]";
                            }
                        }
                    }
                    if (config.ComplexValues != null)
                    {
                        // The recursive result starts with a line break, so the children appear on
                        // lines below the parent's fields.
                        tempStr += T_ConfigArray_ToString(config.ComplexValues);
                    }
                    sb.AppendLine(tempStr);
                }
            }
            catch (Exception ex)
            {
                sb.AppendLine("Exception Caught in T_ConfigArray_ToString(...): " + ex.Message);
                sb.AppendLine(ex.StackTrace);
            }

            return sb.ToString();
        }

        #endregion

        public void Start()
        {
            if (logger.IsDebugEnabled)
            {
                logger.Debug("TaskHandler.Start() begin");
            }

            try
            {
                // getConfigThread is started before updateTasksThread. A failure from either is
                // logged and rethrown to the caller.
                getConfigThread.Start();
                updateTasksThread.Start();
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.Error("Failed starting the TaskHandler's ThriggeredThreadUsingDelegates: " + e);
                }

                // Don't continue - if we can't start the TriggeredThreads, we won't do any work.
                // Leave to our callers to resolve.
                throw;
            }

            if (logger.IsDebugEnabled)
            {
                logger.Debug("TaskHandler.Start() end");
            }
        }

        public void Stop()
        {
            if (logger.IsWarnEnabled)
            {
                logger.Warn("TaskHandler.Stop() begin");
            }

            // Stops both triggered threads and, when VMware pools exist, the pool manager.
            getConfigThread.Stop();
            updateTasksThread.Stop();
            if (mVMwarePoolManager != null) mVMwarePoolManager.Stop();

            if (logger.IsWarnEnabled)
            {
                logger.Warn("TaskHandler.Stop() end");
            }
        }

        private void OnNewSessionIdReceived(object sender, ServerProxyType ProxyType)
        {
            if (logger.IsInfoEnabled)
            {
                logger.InfoFormat("NewSessionIdRecieved: StatusMachine.Instance.Status={0}, ProxyType={1}", StatusMachine.Instance.Status, ProxyType);
            }
            // On a new session id while status is Normal or ConnectionFailure, asks
            // CheckConfigAdapter for a fresh check with a null argument. This happens for every
            // proxy type; the type only selects the warning text. In any other status nothing
            // happens.
            if (StatusMachine.Instance.Status == AgentStatus.Normal || StatusMachine.Instance.Status == AgentStatus.ConnectionFailure)
            {
                if (ProxyType == ServerProxyType.AssestDisco)
                {
                    if (logger.IsWarnEnabled)
                    {
                        logger.Warn("NewSessionIdReceived: AssestDisco");
                    }
                }
                else if (ProxyType == ServerProxyType.InterfaceDisco)
                {
                    if (logger.IsWarnEnabled)
                    {
                        logger.Warn("NewSessionIdReceived: InterfaceDisco");
                    }
                }
                else if (ProxyType == ServerProxyType.ScanTask)
                {
                    if (logger.IsWarnEnabled)
                    {
                        logger.Warn("NewSessionIdReceived: ScanTask");
                    }
                }
                 
                CheckConfigAdapter.Instance.CheckConfig(null);
            }
        }

        private void OnStatusBackToNormal()
        {
            // Check to see if the final Appliance GetConfig is successful
            if (initialApplianceGetConfigStatus == InitialApplianceGetConfigStatus.Succeeded)
            {
                if (logger.IsInfoEnabled)
                {
                    logger.Info("OnStatusBackToNormal - Config 'Appliance' already received, nothing to do. Leaving.");
                }
                return;
            }
            else if(initialApplianceGetConfigStatus == InitialApplianceGetConfigStatus.Failed)
            {
                if (logger.IsInfoEnabled)
                {
                    logger.InfoFormat("OnStatusBackToNormal - begin. Config 'Appliance' was failed, adding to retry.");
                }

                // Start by getting the Appliance Config, the most critical config
                CheckConfigAdapter.ConfigType[] strArray = new CheckConfigAdapter.ConfigType[1];

                OnNewCheckConfigDataReceived(strArray, false);
                if (logger.IsInfoEnabled)
                {
                    logger.Info("OnStatusBackToNormal - end.");
                }
            }
        }

        public void ProcessTasks()
        {
            // One dispatch cycle over the four tables, in the order asset, interface, action,
            // scan. Each table stays locked while DoWork dispatches its due tasks and the invalid
            // ids it returns are removed and cleaned up, so the Update methods wait for that
            // table. An agent Stop status is checked between sections and inside most cleanup
            // loops, and it ends the cycle at once.
            if (workSchedulerLogger.IsDebugEnabled)
            {
                workSchedulerLogger.Debug("TaskHandler.processTasks() : Begin");
            }

            #region Check for Agent Stopping
            // Checked before any lock is taken, so a stopping agent does no dispatch work at all.
            if (StatusMachine.Instance.Status == AgentStatus.Stop)
            {
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("TaskHandler.processTasks() : Agent Stopping...");
                }

                return;
            }
            #endregion

            #region Process Asset Disco DTO Requests
            lock (mAssetTaskTable)
            {
                if (mAssetTaskTable.Count > 0)
                {
                    if (workSchedulerLogger.IsDebugEnabled)
                    {
                        workSchedulerLogger.DebugFormat("There are {0} tasks in Asset Disco task table.", this.mAssetTaskTable.Count);
                    }

                    // DoWork returns ids built as TaskID plus getSufStr(); for this table they are
                    // used directly as keys.
                    ArrayList invalidTaskID_disco = DoWork(mAssetTaskTable.Values);

                    foreach (string key in invalidTaskID_disco)
                    {
                        if (StatusMachine.Instance.Status == AgentStatus.Stop)
                        {
                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("DoWork: AgentStatus.Stop detected.");
                            }
                            // Returning in the middle of the loop leaves the remaining invalid
                            // tasks in the table until a later cycle.
                            return;
                        }

                        #region clean up invalid tasks
                        //Remove invalid tasks from list
                        if (workSchedulerLogger.IsDebugEnabled)
                        {
                            workSchedulerLogger.Debug("Deleting invalid task from lists: " + key);
                        }

                        try
                        {
                            // The request is read before it is removed, so its module can still
                            // clean up after it.
                            DTORequest taskRequest = (DTORequest)mAssetTaskTable[key];

                            mAssetTaskTable.Remove(key);
                            TaskCleanUp(taskRequest);
                        }
                        catch (Exception e)
                        {
                            if (logger != null && logger.IsErrorEnabled)
                            {
                                logger.Error(e);
                            }

                            if (logger != null && logger.IsErrorEnabled)
                            {
                                logger.Error("Failed to delete invalid task: " + key);
                            }
                        }

                        #endregion
                    }
                    invalidTaskID_disco = null;//help in GC
                }
            }
            #endregion

            // Rechecked after the asset section, because DoWork may have waited on worker threads
            // there.
            if (StatusMachine.Instance.Status == AgentStatus.Stop)
            {
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("TaskHandler.processTasks() : Agent Stopping...");
                }
                return;
            }

            #region Process Interface Disco DTO Requests

            lock (mInterfaceTaskTable)
            {
                if (mInterfaceTaskTable.Count > 0)
                {
                    if (workSchedulerLogger.IsDebugEnabled)
                    {
                        workSchedulerLogger.DebugFormat("There are {0} tasks in Interface Disco task table.", this.mInterfaceTaskTable.Count);
                    }
                    ArrayList invalidTaskID_if = DoWork(mInterfaceTaskTable.Values);

                    foreach (string key in invalidTaskID_if)
                    {
                        if (StatusMachine.Instance.Status == AgentStatus.Stop)
                        {
                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("DoWork: AgentStatus.Stop detected.");
                            }
                            return;
                        }

                        #region clean up invalid tasks
                        //Remove invalid tasks from list
                        if (workSchedulerLogger.IsDebugEnabled)
                        {
                            workSchedulerLogger.Debug("Deleting invalid task from lists: " + key);
                        }

                        try
                        {
                            DTORequest taskRequest = (DTORequest)mInterfaceTaskTable[key];

                            mInterfaceTaskTable.Remove(key);
                            TaskCleanUp(taskRequest);
                        }
                        catch (Exception e)
                        {
                            if (logger != null && logger.IsErrorEnabled)
                            {
                                logger.Error(e);
                            }

                            if (logger != null && logger.IsErrorEnabled)
                            {
                                logger.Error("Failed to delete invalid task: " + key);
                            }
                        }

                        #endregion
                    }
                    invalidTaskID_if = null; //help in GC
                }
            }
            #endregion

            #region Process Action DTO Requests

            lock (mActionTable)
            {
                if (mActionTable.Count > 0)
                {
                    if (workSchedulerLogger.IsDebugEnabled)
                    {
                        workSchedulerLogger.DebugFormat("There are {0} tasks in Action task table.", this.mActionTable.Count);
                    }

                    ArrayList invalidTaskID_action = DoWork(mActionTable.Values);

                    foreach (string key in invalidTaskID_action)
                    {
                        #region clean up invalid tasks

                        if (workSchedulerLogger.IsDebugEnabled)
                        {
                            workSchedulerLogger.Debug("Deleting invalid task from lists: " + key);
                        }

                        try
                        {
                            DTORequest taskRequest = (DTORequest)mActionTable[key];

                            mActionTable.Remove(key);
                            TaskCleanUp(taskRequest);
                        }
                        catch (Exception e)
                        {
                            if (logger != null && logger.IsErrorEnabled)
                            {
                                logger.Error(e);
                            }

                            if (logger != null && logger.IsErrorEnabled)
                            {
                                logger.Error("Failed to delete invalid task: " + key);
                            }
                        }

                        #endregion
                    }
                    invalidTaskID_action = null; //help in GC
                }
            }
            #endregion

            #region Check for Agent Stopping
            if (StatusMachine.Instance.Status == AgentStatus.Stop)
            {
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("TaskHandler.processTasks() : Agent Stopping...");
                }
                return;
            }
            #endregion

            #region Process Scan DTO Requests
            lock (mTaskTable)
            {
                // PerfMon receives the scan table size on every cycle, including when the table is
                // empty.
                PerfMon.Instance.SetScanTaskTableCount(mTaskTable.Count);

                if (mTaskTable.Count > 0)
                {
                    if (workSchedulerLogger.IsDebugEnabled)
                    {
                        workSchedulerLogger.DebugFormat("There are {0} tasks in Scan task table.", this.mTaskTable.Count);
                    }

                    ArrayList invalidTaskID = DoWork(mTaskTable.Values);

                    // The ids from DoWork are plain TaskID plus suffix, but scan keys are
                    // composite, so the Monitoring key is tried first and then the Topology key.
                    foreach (string key in invalidTaskID)
                    {
                        if (StatusMachine.Instance.Status == AgentStatus.Stop)
                        {
                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("TaskHandler.processTasks() : Agent Stopping...");
                            }
                            return;
                        }

                        #region clean up invalid tasks

                        //Remove invalid tasks from list
                        try
                        {
                            string keyToRemove = "";
                            if (mTaskTable[DtoRequestExtensionMethods.GetCompositeKey(key, TaskTypes.Monitoring)] != null)
                            {
                                keyToRemove = DtoRequestExtensionMethods.GetCompositeKey(key, TaskTypes.Monitoring);
                                logger.DebugFormat("Invalid scan task is a monitoring task {0}", keyToRemove);
                            }
                            else if (mTaskTable[DtoRequestExtensionMethods.GetCompositeKey(key, TaskTypes.Topology)] != null)
                            {
                                keyToRemove = DtoRequestExtensionMethods.GetCompositeKey(key, TaskTypes.Topology);
                                logger.DebugFormat("Invalid scan task is a topology task {0}", keyToRemove);
                            }
                            else
                            {
                                // When neither key matches, keyToRemove stays empty. The lookups
                                // below then find nothing and TaskCleanUp receives null, so
                                // nothing is removed.
                                logger.ErrorFormat("Unable to find invalid ScanTask!! {0}", key);
                            }

                            DTORequest taskRequest = (DTORequest)mTaskTable[keyToRemove];
                            mTaskTable.Remove(keyToRemove);

                            if (workSchedulerLogger.IsDebugEnabled)
                            {
                                workSchedulerLogger.DebugFormat("Deleting invalid task {0} from lists.", keyToRemove);
                            }

                            TaskCleanUp(taskRequest);
                        }
                        catch (Exception e)
                        {
                            if (logger != null && logger.IsErrorEnabled)
                            {
                                logger.Error(e);
                            }

                            if (logger != null && logger.IsErrorEnabled)
                            {
                                logger.Error("Failed to delete invalid task: " + key);
                            }
                        }
                        #endregion

                    } // foreach
                    invalidTaskID = null; //help in GC
                }
                // ReactiveManagementUtil receives this same Hashtable instance, not a copy, so it
                // also sees later changes.
                ReactiveManagementUtil.TaskTable = mTaskTable;

            }

            #endregion

            #region Check for Agent Stopping
            if (StatusMachine.Instance.Status == AgentStatus.Stop)
            {
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("TaskHandler.processTasks() : Agent Stopping...");
                }
                return;
            }
            #endregion
        }

        // wrapper around UpdateTaskList etc
        private void ExecuteUpdateTasks(CheckConfigAdapter.ConfigType[] configTypes)
        {
            // Runs on getConfigThread after each config batch. While mStarted is false, it also
            // announces the restart and loads state priorities. Work continues only while status
            // is Normal or ConnectionFailure. Each list method is called with its own started
            // flag, so it requests the full list until one call has succeeded and only changes
            // after that.
            if (workSchedulerLogger.IsDebugEnabled)
            {
                workSchedulerLogger.Debug("ExecuteUpdateTasks: Begin");
            }

            List<CheckConfigAdapter.ConfigType> list = new List<CheckConfigAdapter.ConfigType>();
            list.AddRange(configTypes);

            #region Continue Update Tasks
            // send the appliance restarted message first
            ServerProxy Proxy = ServerProxy.Instance;

            // Both first-run steps repeat on every call until mStarted is set, including calls
            // that return early because of status. Their failures are logged inside and do not
            // stop this method.
            if (!mStarted)
            {
                SendApplianceRestartedMsg();
            }

            if (!mStarted)
            {
                UpdateStatepriority();
            }

            // Any other status ends the pass before modules or tasks are touched, and mStarted
            // stays false.
            if (StatusMachine.Instance.Status != AgentStatus.Normal && StatusMachine.Instance.Status != AgentStatus.ConnectionFailure)
            {
                if (logger.IsInfoEnabled)
                {
                    logger.InfoFormat("The current Agent status is {0}. Skip updating tasks.", StatusMachine.Instance.Status);
                }

                return;
            }

            if (logger.IsInfoEnabled)
            {
                logger.InfoFormat("ExecuteUpdateTasks: mStarted:{0} ServiceToDllMap.Instance.IsUpdated:{1} mScanmoduleUpdate:{2}", mStarted, ServiceToDllMap.Instance.IsUpdated, mScanmoduleUpdate);
            }

            T_MMS_Module[] modules = null;
            // Set before the module check, so a ScanModule entry in this batch forces the map
            // reload.
            mScanmoduleUpdate = ConfigArrayContains(configTypes, CheckConfigAdapter.ConfigType.ScanModule);

            // The module map is reloaded on the first pass, whenever ServiceToDllMap reports it is
            // not up to date, or when a ScanModule config has arrived.
            if (!mStarted || !(ServiceToDllMap.Instance.IsUpdated) || mScanmoduleUpdate)
            {
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("ExecuteUpdateTasks: UpdateModuleMap");
                }

                modules = Proxy.ListModules();

                LogModuleList(modules);
                ServiceToDllMap.Instance.UpdateModuleMap(modules);
                // Module upgrades are checked only after the first pass, only for a ScanModule
                // change, and only with a non-null module list. It gets the cache folder and the
                // modules folder beside the binaries as paths.
                if (mStarted && mScanmoduleUpdate && modules != null)
                {
                    new ModuleUpgrade().UpdateModuleUpgradeTask(modules, mTaskTable, Utility.GetCacheFolder(), Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..\\modules\\"));
                }
            }

            // Always refresh the task list to ensure
            // Device Access credentials are in the latest state
            if (UpdateTaskList(mScanTaskStarted))
            {
                // mScanTaskStarted becomes true after the first successful refresh. A failed
                // refresh before then means the next pass asks for the full list again.
                mScanTaskStarted = true;
            }

            // Do NOT do get these',UpdateAssetDiscoTaskList(),UpdateInterfaceDiscoTaskList(), UpdateActionTask() 
            // if the appliance is not being managed
            if (!(ApplianceConfig.Instance.IsManaged))
            {
                // Unmanaged agents stop after the scan list. mStarted is still set, so the
                // first-run steps are not repeated.
                mStarted = true;

                if (logger.IsInfoEnabled)
                {
                    logger.InfoFormat("The agent/probe is not managed. Skip updating Assetdisco & InterfaceDisco & UpdateActionTask Lists");
                }

                return;
            }

            // Only call if the Action task, or change has made a change to them.
            if (!mActionTaskStarted || ConfigArrayContains(configTypes, CheckConfigAdapter.ConfigType.ActionTask) || ConfigArrayContains(configTypes, CheckConfigAdapter.ConfigType.ActionModule))
            {
                // Action tasks are refreshed on every pass until one refresh succeeds, and
                // afterwards only when ActionTask or ActionModule config has arrived.
                if (UpdateActionTask(mActionTaskStarted))
                {
                    mActionTaskStarted = true;
                }
            }

            // Asset discovery tasks are refreshed on every managed pass.
            if (UpdateAssetDiscoTaskList(mAssetTaskStarted))
            {
                mAssetTaskStarted = true;
            }

            mStarted = true;

            if (workSchedulerLogger.IsDebugEnabled)
            {
                workSchedulerLogger.Debug("ExecuteUpdateTasks: End");
            }
            #endregion
        }

        private bool ConfigArrayContains(CheckConfigAdapter.ConfigType[] configTypeArray, CheckConfigAdapter.ConfigType typeToCheckFor)
        {
            // Linear search that returns true on the first match and false for an empty array.
            foreach (CheckConfigAdapter.ConfigType nextType in configTypeArray)
            {
                if (nextType == typeToCheckFor)
                {
                    return true;
                }
            }

            return false;
        }

        private bool configTypeSupportsGet(CheckConfigAdapter.ConfigType typeToCheck)
        {
            // Enum.Parse by name against DoNotCallGetConfigType: a match means "do not call" and
            // returns false. A name that is not defined there throws ArgumentException, which
            // means the type is supported. A ConfigType value without a name formats as a number,
            // which Enum.Parse accepts, so such a value returns false.
            try
            {
                CheckConfigAdapter.DoNotCallGetConfigType configTypeParsed = (CheckConfigAdapter.DoNotCallGetConfigType)Enum.Parse(typeof(CheckConfigAdapter.DoNotCallGetConfigType), typeToCheck.ToString());
                // We found it in the DoNotCallGetConfigType , so we should "not call" for it.
                return false;
            }
            catch (ArgumentException)
            {
                // didn't find it in the DoNotCallGetConfigType list, so it does support the GetConfig call.
                return true;
            }
        }

        /// <summary>
        /// Marked obsolete with the error flag set, so any call to it fails to compile. Config
        /// changes now arrive through OnNewCheckConfigDataReceived.
        /// </summary>
        [Obsolete("Use CheckConfig stuff now", true)]
        public void UpdateTasks(Notification notification)
        {
            if (logger.IsInfoEnabled)
            {
                logger.Info("updateTasks() begin");
            }

            //Let the thread worry about the threading...
            updateTasksThread.Enqueue(null, notification);

            if (logger.IsInfoEnabled)
            {
                logger.Info("updateTasks() end");
            }
        }

        // Process workitems in task list by order of priority.
        private ArrayList DoWork(ICollection values)
        {
            //NB: if this code is executed, loops through many dtoRequest objects and send them to 
            //NThreadPool.getWorkerThread() which contain a mutex that can take up to 60 seconds to wait.
            //When this happens, the sessionMap is blocked since it waits for this values then collector
            //cannot run until sessionMap gets unblocked, so the call on CollectorEmitTarget is blocked and reports NPE.
            if (workSchedulerLogger.IsDebugEnabled)
            {
                workSchedulerLogger.DebugFormat("TaskHandler.doWork: numTasks:{0}", values.Count);
            }
            // Sorts a copy of the table's requests using DTORequest's own ordering, then walks
            // them once. Requests flagged one-time or for deletion, marked invalid by DataSender,
            // or disabled are collected as invalid ids for the caller to remove. Due requests go
            // to the collector, a VMware pool or a worker thread. The walk stops on agent Stop,
            // after more than maxTasksPerCycle dispatches, or when no worker thread takes a task.
            DTORequest[] dtoRequest_al = new DTORequest[values.Count];
            new ArrayList(values);
            values.CopyTo(dtoRequest_al, 0);
            List<DTORequest> req_list = new List<DTORequest>(dtoRequest_al);
            req_list.Sort();
            ArrayList invalidTaks = new ArrayList();

            // More than 300 requests in this table makes scanNow receive true. For example, 301
            // requests pass true and 300 pass false.
            bool isDC = req_list.Count > 300;

            // The limit is checked before each request, and the walk breaks once taskCount exceeds
            // 100, so up to 101 requests are dispatched per cycle. Invalid, skipped and not-due
            // requests are not counted.
            const int maxTasksPerCycle = 100;
            int taskCount = 0;
            foreach (DTORequest dtoRequest in req_list)
            {
                try
                {
                    if (StatusMachine.Instance.Status == AgentStatus.Stop)
                    {
                        if (logger.IsDebugEnabled)
                        {
                            logger.DebugFormat("DoWork: AgentStatus.Stop detected.");
                        }
                        break;
                    }
                    if (taskCount > maxTasksPerCycle)
                    {
                        if (logger.IsInfoEnabled)
                        {
                            logger.InfoFormat("DoWork: maxTasksPerCycle:{0} reached", maxTasksPerCycle);
                        }
                        break;
                    }
                    // An empty TraceComponent changes nothing here. Dumping is only switched on
                    // here, never off.
                    if (!string.IsNullOrEmpty(ApplianceConfig.Instance.TraceComponent))
                    {
                        if (string.Compare(ApplianceConfig.Instance.TraceComponent, "*", true) == 0)
                        {
                            ServerProxy.Instance.TaskDataDumper.DumpAll = true;
                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("traceComponent: tracing all tasks");
                            }
                        }
                        else if (!String.IsNullOrEmpty(dtoRequest.DLLName) && string.Compare(ApplianceConfig.Instance.TraceComponent, dtoRequest.DLLName, true) == 0)
                        {
                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("traceComponent: tracing Task {0}.", dtoRequest.TaskID.ToString());
                            }
                            ServerProxy.Instance.TaskDataDumper.UpdateTaskID(dtoRequest.TaskID.ToString(), true);
                        }
                    }

                    int taskID = dtoRequest.TaskID;
                    // strTaskID, the task id plus getSufStr(), is what the caller receives as an
                    // invalid id and the name under which a worker thread is requested.
                    string strTaskID = taskID.ToString() + dtoRequest.getSufStr();

                    if (dtoRequest.IsFlaggedForOneTime()
                            || dtoRequest.isFlaggedForDeletion()
                            || DataSender.getInstance().isInvalidTask(taskID)
                            || TaskWasDeletedOrDisabled(dtoRequest))
                    {
                        if (workSchedulerLogger.IsDebugEnabled)
                        {
                            workSchedulerLogger.DebugFormat("Added invalid task {0} into invalidTaskList.", strTaskID);
                        }
                        invalidTaks.Add(strTaskID);
                        // DataSender's invalid mark is cleared once the id has been collected, so
                        // the same task is not reported invalid again.
                        if (DataSender.getInstance().isInvalidTask(taskID))
                        {
                            DataSender.getInstance().removeInvalidTask(taskID);
                        }
                    }
                    else if ((!PatchStatusServiceIds.Contains(dtoRequest.ServiceID) && dtoRequest.scanNow(isDC))
                            || (AdditionalScanNow(dtoRequest)))
                    {
                        // A patch status request that reaches this point without ScanImmediately
                        // turns off the patch sync flags. Requests with those ids skip scanNow
                        // above and can only get here through AdditionalScanNow.
                        if (PatchStatusServiceIds.Contains(dtoRequest.ServiceID)
                            && !dtoRequest.ScanImmediately)
                        {
                            DiscoveryConfig.Instance.TurnoffPatchSynFlags();
                            logger.Info("Reset PatchMonitoring service scanning flag");
                        }
                        if (m_VMwarePoolsEnabled)
                        {
                            // A request whose previous scan is still running is skipped without
                            // being counted. GetPoolID then picks the collector, a VMware host
                            // pool or nothing, and any VMware host address is added to
                            // ServerProxy's exclusions. An empty pool id falls through to the
                            // regular thread pool below.
                            if (dtoRequest.ScanInProgress())
                            {
                                continue; // prior iteration is still running - skip it. This will trigger a SNMP timeout exception if it is a snmp task.
                            }
                            bool bHostDetected = false;
                            string vmHostIP = string.Empty;
                            string poolID = GetPoolID(dtoRequest,m_applianceConfig_collectorType, ref bHostDetected, ref vmHostIP);
                            if (bHostDetected)
                            {
                                ServerProxy.Instance.AddExclusion(vmHostIP);
                            }

                            if (!String.IsNullOrEmpty(poolID))
                            {
                                if (string.Compare(poolID, "collector") == 0)
                                {
                                    Collector.Item colItem = new Collector.Item();
                                    colItem.TheItem = dtoRequest;
                                    colItem.Score = dtoRequest.Score; // this can be zero.
                                    colItem.TaskID = dtoRequest.TaskID.ToString();
                                    // Marked as scanning before it is handed to the collector, so
                                    // the ScanInProgress check above skips it on later cycles
                                    // until its scan status changes.
                                    dtoRequest.setScanStatus(true);
                                    m_collector.Collect(poolID, colItem);
                                }
                                else
                                {
                                    // A task rejected by a VMware pool is only logged. Unlike the
                                    // thread pool path, this does not end the walk, and the
                                    // request is counted either way.
                                    if (!mVMwarePoolManager.AddTask(poolID, dtoRequest))
                                    {
                                        if (workSchedulerLogger.IsWarnEnabled)
                                        {
                                            workSchedulerLogger.WarnFormat("All VMware threads are busy, failed to scan task {0}, will retry in {1} seconds.", strTaskID, ApplianceConfig.Instance.WorkScheduler / 1000);
                                        }
                                    }
                                }
                                taskCount++;
                                continue;
                            }
                        }

                        taskCount++;
                        if (workSchedulerLogger.IsDebugEnabled)
                        {
                            workSchedulerLogger.Debug("Requesting a thread to scan task: " + strTaskID);
                        }
                        // A null thread or a false ProcessRequest means no capacity. The walk then
                        // stops, and the rest of the sorted list waits for the next cycle.
                        NWorkerThread thread = mThreadPool.getWorkerThread(strTaskID);
                        bool process_cmpltd = false;
                        if (thread != null)
                        {
                            if (workSchedulerLogger.IsDebugEnabled)
                            {
                                workSchedulerLogger.Debug("Retrieved a work thread to process task: " + strTaskID);
                            }
                            process_cmpltd = thread.ProcessRequest(dtoRequest);
                        }

                        if (!process_cmpltd)
                        {
                            if (workSchedulerLogger.IsWarnEnabled)
                            {
                                workSchedulerLogger.WarnFormat("All threads are busy, failed to scan task {0}, will retry in {1} seconds.", strTaskID, ApplianceConfig.Instance.WorkScheduler / 1000);
                            }
                            break;
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any exception clears the request's scan status so a later cycle can try it
                    // again, and the walk moves on to the next request.
                    dtoRequest.setScanStatus(false);
                    if (workSchedulerLogger.IsErrorEnabled)
                    {
                        workSchedulerLogger.Error(e, e);
                    }
                }
            }

            return invalidTaks;
        }
             
        /// <summary>
        /// Only LastStatus DISABLED counts as deleted or disabled. A null request, any other
        /// status, or an exception while checking gives false. The status text is looked up only
        /// for the debug log.
        /// </summary>
        private bool TaskWasDeletedOrDisabled(DTORequest mDTORequest)
        {
            try
            {
                if (null != mDTORequest)
                {
                    if (mDTORequest.LastStatus == (int) DTORequest.LastStatusType.DISABLED)
                    {
                        if (null != workSchedulerLogger && workSchedulerLogger.IsDebugEnabled)
                        {
                            DTORequest.LastStatusType lastStatusEnum = (DTORequest.LastStatusType)mDTORequest.LastStatus;
                            string lastStatusString = StringValueUtil.GetEnumStringValue(lastStatusEnum, workSchedulerLogger);
                            
                            workSchedulerLogger.DebugFormat("TaskID: {0} *** NOTE *** Task was in [{1}] state. Removing it from the task list.", mDTORequest.TaskID, lastStatusString);
                        }
                        return true;
                    }
                }
            }
            catch (Exception exception)
            {
                if (null != workSchedulerLogger && workSchedulerLogger.IsErrorEnabled)
                {
                    workSchedulerLogger.ErrorFormat(" *** ERROR *** Failed to check if task was deleted or disabled. Error: {0}", exception.StackTrace);
                }
            }
 
            return false;
        }

        // centralised method to update queue name - would be better if it was configourable.
        public string GetPoolID(DTORequest request, string applianceConfig_collectorType, ref bool bVmwareHostDetected, ref string vmHostIP)
        {
            //VMWareModule : VMWare service module
            //SNMPModule : Other SNMP devices
            string poolID = string.Empty;
            // Resets both out values, then maps collector type and module to a pool, ignoring
            // case. "all" sends every request to "collector". "snmp_vmware" does the same for
            // SNMPModule.dll and VMwareServiceModule.dll. "snmp" sends SNMPModule.dll to
            // "collector" and VMware requests to the pool named by their VMware_URI. "off" uses
            // only the VMware_URI pool. Everything else gets an empty id, meaning the regular
            // thread pool.
            vmHostIP = string.Empty;
            bVmwareHostDetected = false;
            if (workSchedulerLogger.IsDebugEnabled)
            {
                workSchedulerLogger.DebugFormat("GetPoolID: taskID:{0} ctype:{1}", request.TaskID, applianceConfig_collectorType);
            }
            if (string.Compare(applianceConfig_collectorType,"all",true) == 0)
            {
                poolID = "collector"; // this means use the collector.
            }
            else if (string.Compare(applianceConfig_collectorType, "snmp_vmware", true) == 0)
            {
                if ((string.Compare(request.DLLName, "VMwareServiceModule.dll", true) == 0) ||
                   (string.Compare(request.DLLName, "SNMPModule.dll", true) == 0))
                {
                    poolID = "collector"; // this means use the collector.
                }
            }
            else if (string.Compare(applianceConfig_collectorType, "snmp", true) == 0)
            {
                if (string.Compare(request.DLLName, "SNMPModule.dll", true) == 0)
                {
                    poolID = "collector"; // this means use the collector.
                }
                else if (string.Compare(request.DLLName, "VMwareServiceModule.dll", true) == 0)
                {
                    Hashtable requestHashtable = request.getTaskParameter();
                    if (requestHashtable != null)
                    {
                        if (requestHashtable.ContainsKey(Keys.VMware_URI))
                        {
                            // for VMWareModule types we do NOT send to collector.
                            poolID = (string)requestHashtable[Keys.VMware_URI];
                        }
                    }
                }
            }
            else if (string.Compare(applianceConfig_collectorType, "off", true) == 0)
            {
                if (string.Compare(request.DLLName, "VMwareServiceModule.dll", true) == 0)
                {
                    Hashtable requestHashtable = request.getTaskParameter();
                    if (requestHashtable != null)
                    {
                        if (requestHashtable.ContainsKey(Keys.VMware_URI))
                        {
                            // for VMWareModule types we do NOT send to collector.
                            poolID = (string)requestHashtable[Keys.VMware_URI];
                        }
                    }
                }
            }
            
            // Independent of the collector type, every VMware module request is flagged as a host
            // and its VMware_URI returned in vmHostIP. With type "all", for example, the pool is
            // "collector" but the URI is still reported for exclusion.
            if(string.Compare(request.DLLName,"VMwareServiceModule.dll",true) == 0)
            {
                Hashtable requestHashtable = request.getTaskParameter();
                bVmwareHostDetected = true;
                vmHostIP = (string)requestHashtable[Keys.VMware_URI];
            }
            if (workSchedulerLogger.IsDebugEnabled)
            {
                workSchedulerLogger.DebugFormat("GetPoolID: taskID:{0} poolID:{1}, vmwareHost:{2} vmHostIP:{3}", request.TaskID, poolID, bVmwareHostDetected, vmHostIP);
            }
            return poolID;
        }

        /// <summary>
        /// Starts a VMware connectivity test for one connection at most once per
        /// ConnectivityTestTimeGap minutes. A missing TargetURI or WEBPort returns early. The test
        /// time is stored under VMwareMonitor.PadLock before the check starts, so a caller arriving
        /// after that point sees the new time and returns. A failure to launch the check is logged
        /// as a warning.
        /// </summary>
        private void CheckVMWareConnectivity(VMwareMonitor.ConnectionParams connectionParams)
        {
            if (logger.IsDebugEnabled)
            {
                logger.Debug("BEGIN CheckVMWareConnectivity");

            }

            try
            {

                if(string.IsNullOrEmpty(connectionParams.TargetURI) ||string.IsNullOrEmpty(connectionParams.WEBPort))
                {
                    if (logger.IsWarnEnabled)
                    {
                        logger.WarnFormat("Invalid parameters cannot perform connectivity check.");
                    }
                    return;

                }

                
                 DateTime dateTimeNow = DateTime.Now;
                 DateTime lastTestTime = mThreadPool.VMwareMonitor.GetLastConnectionTestTime(connectionParams.ConnectionKey);
                DateTime nextTestTime = lastTestTime.AddMinutes(mThreadPool.VMwareMonitor.ConnectivityTestTimeGap);
                // With a gap of 4 minutes and a last test at 10:00, any call before 10:04 returns
                // without testing.
                if(dateTimeNow < nextTestTime)
                {
                    if (logger.IsDebugEnabled)
                    {
                        logger.DebugFormat("VMware:Not time(4 minutes) for connectivity test: now ({0} < {1}", dateTimeNow, nextTestTime);
                    }
                    return ;
                }
                
                

                //Sets the last connection test time before starting the connectivity thread
                lock (VMwareMonitor.PadLock)
                {
                    //Added or updated the last connection test time
                    mThreadPool.VMwareMonitor.AddorUpdateConnectionTestTime(connectionParams.ConnectionKey, DateTime.Now);
                }

                VMwareMonitor.Instance.StartConnectivityCheck(logger,connectionParams,mThreadPool.VMwareMonitor);

                

            }

            catch (Exception e)
            {
                if (logger.IsWarnEnabled)
                {
                    logger.WarnFormat("TcpClient Connectivity thread launch failed -{0}",e.Message);
                }
            }


            if (logger.IsDebugEnabled)
            {
                logger.Debug("END CheckVMWareConnectivity");

            }

        }

        /// <summary>
        /// Returns false while any asset request with ServiceID 8000 whose suffix lacks "Simple" is
        /// still scanning. It returns true otherwise, including for an empty table or when an
        /// exception occurs.
        /// </summary>
        private bool IsPatchMonitoringServiceAllowedNow()
        {
            bool allowedNow = true;
            try
            {
                if (mAssetTaskTable.Count > 0)
                {
                    DTORequest[] dtoRequest_al = new DTORequest[mAssetTaskTable.Values.Count];
                    mAssetTaskTable.Values.CopyTo(dtoRequest_al, 0);

                    List<DTORequest> req_list = new List<DTORequest>(dtoRequest_al);
                    req_list.Sort();

                    foreach (DTORequest dtoRequest in req_list)
                    {
                        //if serviceId is 8000, then make sure wsua_compare is complete, before starting, wsua_scan
                        if (dtoRequest.ServiceID == 8000 && dtoRequest.getSufStr().Contains("Simple") == false)
                        {
                            if (dtoRequest.ScanInProgress())
                            {
                                allowedNow = false;
                                break;
                            }
                        }
                    }

                    dtoRequest_al = null;
                    req_list = null;
                }
            }
            catch (Exception exception)
            {
                logger.ErrorFormat("IsPatchMonitoringServiceAllowedNow(): Exception: {0}", exception);
            }
            return allowedNow;
        }

        /// <summary>
        /// Returns false for every request, so in DoWork only scanNow decides whether a request is
        /// due.
        /// </summary>
        private bool AdditionalScanNow(DTORequest r)
        {            
            return false;
        }

        /// <summary>
        /// Delegate target given to TaskRequestTableAdapter. It looks up only the Monitoring
        /// composite key under the scan table lock, so topology tasks and unknown ids give null.
        /// </summary>
        private DTORequest GetDTORequest(int taskID)
        {
            // finds the ID of a DTORequest.
            lock (mTaskTable)
            {
                if (mTaskTable.ContainsKey(DtoRequestExtensionMethods.GetCompositeKey(taskID.ToString(), TaskTypes.Monitoring)))
                {
                    return (DTORequest)mTaskTable[DtoRequestExtensionMethods.GetCompositeKey(taskID.ToString(), TaskTypes.Monitoring)];
                }
                else
                {
                    // shouldn't happen
                    return null;
                }
            }
        }

        /// <summary>
        /// Spreads the start times of interval-based tasks. The next start is set 1 to
        /// maxIntervalInSecs-1 seconds from now, because Random.Next excludes its upper bound; with
        /// 30, starts fall 1 to 29 seconds ahead. A range of 0 or a different scheduler type leaves
        /// the start time alone.
        /// </summary>
        private void UpdateLastScanTime(DTORequest dtoRequest, int maxIntervalInSecs)
        {
            //Only set for Interval based scheduling.
            if (maxIntervalInSecs > 0 && dtoRequest.GetSchdulerType().CompareTo(Keys.SCHEDULER_INTERVAL_BASED) == 0)
            {
                Random r = new Random();
                int rand = r.Next(1, maxIntervalInSecs);

                // Here is the problem.  There are times when the Service Level interval and the Task Level
                // inerval do not match.  This causes the second thread to fire and start another instance
                // of the plugin.
                dtoRequest.UpdateNextStartTime_Specific(DateTime.UtcNow.AddSeconds(rand));
                if(logger.IsDebugEnabled)
                {
                    logger.DebugFormat("taskID:{0} UpdateLastScanTime: "
                        +" nextScannedTime_UTC(local):{1}"
                        +" Rand:{2} secs  range:{3} secs interval:{4} secs."
                        ,dtoRequest.TaskID,dtoRequest.NextUTCScanTime.ToLocalTime(),rand,maxIntervalInSecs,dtoRequest.getScanInterval()); 
                }
            }
        }

        /// <summary>
        /// Chooses the start-time spread from the number of tasks in the server reply. Above 100
        /// gives 30 seconds, 31 to 100 gives 20, 6 to 30 gives 10, and 5 or fewer gives 0, which
        /// turns the spreading off. For example, 50 tasks give 20.
        /// </summary>
        private static int DetermineMaxIntervalInSecs(int numTasks)
        {
            // Reduce the thundering herd.
            int maxIntervalInSecs = 0;
            if (numTasks > 100)
            {
                maxIntervalInSecs = 30;
            }
            else if (numTasks > 30)
            {
                maxIntervalInSecs = 20; // was 45 - too conscervative
            }
            else if (numTasks > 5)
            {
                maxIntervalInSecs = 10; // was 20 - too conscervative
            }
            if (logger.IsDebugEnabled)
            {
                logger.DebugFormat("DetermineMaxIntervalInSecs: numTasks:{0} maxIntervalInSecs:{1}", numTasks, maxIntervalInSecs);
            }
            return maxIntervalInSecs;
        }

        /// <summary>
        /// Reloads the module map from the server when a service id has no DLL file name. It
        /// returns true only when a reload happened, and UpdateTaskList then stops validating for
        /// the rest of that list. Errors are logged and give false.
        /// </summary>
        private bool ValidateServiceId(int serviceId)
        {
            bool mapUpdated = false;
            try
            {
                string filename = ServiceToDllMap.Instance.getFileName(serviceId);
                if (filename == null)
                {
                    if (logger.IsWarnEnabled)
                    {
                        logger.WarnFormat("ValidateServiceId: ServiceToDllMap failed for serviceId:{0}. Getting new module map", serviceId);
                    }
                    T_MMS_Module[] modules = null;
                    ServerProxy serverProxy = ServerProxy.Instance;
                    modules = serverProxy.ListModules();
                    LogModuleList(modules);
                    ServiceToDllMap.Instance.UpdateModuleMap(modules);
                    mapUpdated = true;
                    if (logger.IsWarnEnabled)
                    {
                        logger.Warn("ValidateServiceId: module map updated");
                    }
                }
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat("ValidateServiceId: exception caught: {0}", e.Message);
                }
            }

            return mapUpdated;
        }

        /// <summary>
        /// Pulls scan tasks from the server, either all or only changes, and rebuilds their entries
        /// in mTaskTable under its lock. A disabled task is removed, and also taken out of Quartz
        /// when Quartz schedules it. Any other task replaces its old entry and gets a fresh start
        /// time. A failure on one task makes the result false while the rest continue.
        /// </summary>
        private bool UpdateTaskList(bool changedOnly)
        {
            bool bSucceed = true;
            bool bUpdateMap = false;
            try
            {
                logger.TraceFormat("UpdateTaskList: ChangedOnly:{0}  Begin", changedOnly);
                ServerProxy serverProxy = ServerProxy.Instance;
                TaskListResult taskListResult = serverProxy.getTaskList(changedOnly);

                // A null cfgArray leaves the table untouched. The error flag checked further down
                // still decides whether the refresh counts as a success.
                if (taskListResult.cfgArray != null)
                {
                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("UpdateTaskList: got task list");
                    }
                    lock (mTaskTable)
                    {
                        // numTasks holds the spread in seconds from DetermineMaxIntervalInSecs,
                        // not a count, and is passed on to UpdateLastScanTime for every task in
                        // the list.
                        int numTasks = DetermineMaxIntervalInSecs(taskListResult.cfgArray.Length);
                        foreach (T_TaskConfig config in taskListResult.cfgArray)
                        {
                            // The 10 ms pause per task runs while mTaskTable is locked. For
                            // example, 200 tasks add about 2 seconds during which ProcessTasks
                            // cannot dispatch scan tasks.
                            Thread.Sleep(10);
                            string taskId = config.TaskID.ToString();
                            try
                            {
                                // Validation stops after the first map reload, so one reload
                                // covers the rest of the list.
                                if (!bUpdateMap)
                                {
                                    bUpdateMap = ValidateServiceId(config.ServiceID.Value);
                                }
                                if (logger.IsDebugEnabled)
                                {
                                    logger.DebugFormat("UpdateTaskList:Updating taskID:{0}", taskId);
                                }
                                DTORequest request = null;

                                // Build DTORequest object based on config data received
                                request = DTORequestBuilder.BuildRequest(config);

                                // Disabled tasks are removed under their Monitoring key and are
                                // not added back.
                                if (TaskWasDeletedOrDisabled(request))
                                {
                                    // delete from task table and remove from quartz
                                    if (mTaskTable.ContainsKey(DtoRequestExtensionMethods.GetCompositeKey(taskId, TaskTypes.Monitoring)))
                                    {
                                        DTORequest taskRequest = (DTORequest)mTaskTable[DtoRequestExtensionMethods.GetCompositeKey(taskId, TaskTypes.Monitoring)];
                                        mTaskTable.Remove(DtoRequestExtensionMethods.GetCompositeKey(taskId, TaskTypes.Monitoring));
                                        TaskCleanUp(taskRequest);
                                        if (logger.IsInfoEnabled)
                                        {
                                            logger.InfoFormat("UpdateTaskList: Remove taskID:{0} from queu. Marked as deleted.", taskId);
                                        }
                                    }
                                    if (request.GetSchdulerType() == Keys.SCHEDULER_QUARTZ_BASED)
                                    {
                                        QSchedulerUtil.RemoveTaskFromQSchedule(request, Keys.Q_SERVICE_TASK);
                                        if (logger.IsInfoEnabled)
                                        {
                                            logger.InfoFormat("UpdateTaskList: Removed taskID:{0} from Quartz", taskId);
                                        }
                                    }
                                }
                                else
                                {
                                    // remove it and add it back again.
                                    if (mTaskTable.ContainsKey(DtoRequestExtensionMethods.GetCompositeKey(taskId, TaskTypes.Monitoring)))
                                    {
                                        DTORequest taskRequest = (DTORequest)mTaskTable[DtoRequestExtensionMethods.GetCompositeKey(taskId, TaskTypes.Monitoring)];
                                        mTaskTable.Remove(DtoRequestExtensionMethods.GetCompositeKey(taskId, TaskTypes.Monitoring));

                                        // The old request is cleaned up through its module before
                                        // the new one is added. Removing it first also keeps
                                        // Hashtable.Add in AddOneScanTask from throwing on a
                                        // duplicate key.
                                        TaskCleanUp(taskRequest);
                                        if (logger.IsDebugEnabled)
                                        {
                                            logger.DebugFormat("UpdateTaskList: Remove taskID:{0} from queue. Parameters are changed.",taskId);
                                        }
                                    }

                                    // work out the next scan time based on connection pool etc.
                                    UpdateLastScanTime(request, numTasks);

                                    // Add DTORequest to task table.
                                    if(logger.IsDebugEnabled)
                                    {
                                        logger.DebugFormat("UpdateTaskList: Adding taskID:{0} to queue",taskId);
                                    }
                                    // AddOneScanTask locks mTaskTable again while the lock is
                                    // already held here. Monitor locks are reentrant, so this does
                                    // not block.
                                    AddOneScanTask(DtoRequestExtensionMethods.GetCompositeKey(taskId, TaskTypes.Monitoring), request);
                                }
                            }
                            catch (Exception e)
                            {
                                bSucceed = false;
                                if (logger != null && logger.IsErrorEnabled)
                                    logger.Error("Failed to queue task: " + taskId);
                                if (logger != null && logger.IsErrorEnabled)
                                    logger.Error(e);
                            }
                        }

                        // Re-checks the collector after every list update, so a collector type
                        // switched on later in config takes effect here.
                        InitCollector(mTaskTable.Count);

                        if (logger.IsDebugEnabled)
                        {
                            //Import task list, log it for debug purpose
                            try
                            {
                                StringBuilder taskInfoList = new StringBuilder();

                                logger.Debug("All DTORequest objects in TaskTable:");

                                foreach (DTORequest request in mTaskTable.Values)
                                {
                                    Thread.Sleep(10);
                                    taskInfoList.Append(string.Format("Task ID: {0}, NextScanTime:{1} ServiceID: {2}, Type: {3}, DllName: {4}, ClassName: {5}, Parameters: ", request.TaskID.ToString()+request.getSufStr(), request.NextUTCScanTime.ToLocalTime(), request.ServiceID, request.GetType(), request.DLLName, request.ImplementationClassName));
                                    foreach (DictionaryEntry entry in request.getTaskParameter())
                                    {
                                        taskInfoList.Append(string.Format("({0}/{1}) ", entry.Key, Utility.ParamObfuscator(null, entry.Key, entry.Value)));
                                    }

                                    logger.Debug(taskInfoList.ToString());
                                    taskInfoList.Clear();
                                }
                            }
                            catch (Exception e)
                            {
                                if (logger.IsErrorEnabled)
                                {
                                    logger.Error(e, e);
                                }
                            }
                        }
                    }

                    taskListResult.cfgArray = null;
                }

                // An error flagged in the result makes the refresh count as failed even when tasks
                // were applied. Until one refresh succeeds, ExecuteUpdateTasks keeps asking for
                // the full list.
                if (taskListResult.IsError())
                {
                    bSucceed = false;
                    logger.TraceFormat("UpdateRemoteExecutionTasks=>result is {0}", taskListResult);
                }

                if (logger.IsDebugEnabled)
                {
                    logger.Debug("TaskHandler.UpdateTaskList() : End");
                }
            }
            catch (Exception e)
            {
                bSucceed = false;
                if (logger != null && logger.IsErrorEnabled)
                    logger.Error("Failed to update task list.", e);
            }

            return bSucceed;
        }

        /// <summary>
        /// Adds under the asset table lock. Hashtable.Add throws on an existing key, so callers
        /// remove any old entry first.
        /// </summary>
        public void AddOneAssetTask(string taskID, DTORequest request)
        {
            lock (mAssetTaskTable)
            {
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("TaskHandler.AddOneAssetTask: taskID:{0}", taskID);
                }
                mAssetTaskTable.Add(taskID, request);
            }
        }

        /// <summary>
        /// Same rule for the scan table: the key must not already be present.
        /// </summary>
        public void AddOneScanTask(string taskID, DTORequest request)
        {
            lock (mTaskTable)
            {
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("TaskHandler.AddOneScanTask: taskID:{0}", taskID);
                }
                mTaskTable.Add(taskID, request);
            }
        }

        /// <summary>
        /// Keeps the built-in asset jobs present, then syncs the server's asset discovery jobs. The
        /// probe tag job is added once under "1_ProbeTag". Server jobs are fetched only when
        /// AssetDiscoApplianceID is positive: deleted job ids are removed and cleaned up, then each
        /// returned job replaces its old entry. A missing id returns false, so later passes keep
        /// asking for the full list.
        /// </summary>
        private bool UpdateAssetDiscoTaskList(bool changedOnly)
        {
            bool bSucceed = true;
            try
            {
                // add default job when updated
                lock (mAssetTaskTable)
                {
                    if (!mAssetTaskTable.ContainsKey("1_ProbeTag"))
                    {
                        if (logger.IsDebugEnabled)
                        {
                            logger.DebugFormat("Creating Asset_ProbeTag", DTORequestBuilder.ASSET_DISCO_JOBNAME_PROBE_TAG);
                        }

                        DTORequest request = DTORequestBuilder.BuildAssetDiscoRequestProbeTag("-2", ApplianceConfig.Instance.ApplianceID);
                        if (request != null)
                        {
                            AddOneAssetTask("1_ProbeTag", request);
                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("Added asset task to queue with ID: {0} - 1_ProbeTag", DTORequestBuilder.ASSET_DISCO_JOBNAME_PROBE_TAG);
                            }
                        }
                    }
                }

                // The small asset job is added only while system uptime is under 5 minutes and the
                // job is absent. At 3 minutes it is added; at 7 minutes it is not. Once added it
                // stays until removed.
                TimeSpan uptime = DateTime.Now - Utility.GetSystemStartupTime(logger);
                if (!mAssetTaskTable.ContainsKey("Asset_SmallTag") && uptime.TotalMinutes < 5.0)
                {
                    if (logger.IsDebugEnabled)
                    {
                        logger.DebugFormat("Creating Asset_SmallTag", DTORequestBuilder.ASSET_DISCO_JOBNAME_SMALL_AGENT);
                    }

                    DTORequest request = DTORequestBuilder.BuildSmallAssetDiscoRequest("-3", ApplianceConfig.Instance.ApplianceID);
                    if (request != null)
                    {
                        AddOneAssetTask("Asset_SmallTag", request);
                        if (logger.IsDebugEnabled)
                        {
                            logger.DebugFormat("Added asset task to queue with ID: {0} - Asset_SmallTag", DTORequestBuilder.ASSET_DISCO_JOBNAME_SMALL_AGENT);
                        }
                    }
                }

                if (logger.IsDebugEnabled)
                {
                    logger.Debug("TaskHandler.updateAssetDiscoTaskList() : Begin");
                }

                int uniqueApplianceId = 0;

                // Jobs are requested with the real appliance id only on ManageMonitorSupport
                // deployments; otherwise 0 is sent.
                if (ApplianceConfig.Instance.DeployType == ApplianceConfig.AgentDeployType.ManageMonitorSupport)
                {
                    uniqueApplianceId = ApplianceConfig.Instance.ApplianceID;
                }
                if (DiscoveryConfig.Instance.AssetDiscoApplianceID > 0)
                {
                    ServerProxy proxy = ServerProxy.Instance;

                    int[] deletedJobList = proxy.getAssetDiscoDeletedJobTaskList(uniqueApplianceId);
                    if (null != deletedJobList)
                    {
                        foreach (int assetJobID in deletedJobList)
                        {
                            lock (mAssetTaskTable)
                            {
                                // The Hashtable indexer returns null for a missing key, so deleted
                                // ids that are not in the table are ignored.
                                if (mAssetTaskTable[assetJobID.ToString()] != null)
                                {
                                    DTORequest request = (DTORequest)mAssetTaskTable[assetJobID.ToString()];
                                    mAssetTaskTable.Remove(assetJobID.ToString());

                                    TaskCleanUp(request);
                                }
                            }
                        }
                    }

                    // changedOnly is false until the first successful pass, so the first call
                    // loads every job.
                    T_MMS_AssetJob[] configArray = proxy.getAssetDiscoJobTaskList(changedOnly, uniqueApplianceId);

                    if (configArray != null)
                    {
                        lock (mAssetTaskTable)
                        {
                            foreach (T_MMS_AssetJob config in configArray)
                            {
                                string id = config.AssetJobID.ToString();
                                try
                                {
                                    DTORequest request = DTORequestBuilder.BuildAssetDiscoRequest(config, id, uniqueApplianceId);

                                    // An existing job with the same id is removed and cleaned up
                                    // before the rebuilt request is added under that id.
                                    if (mAssetTaskTable[id] != null)
                                    {
                                        DTORequest taskRequest = (DTORequest)mAssetTaskTable[id];
                                        mAssetTaskTable.Remove(id);

                                        TaskCleanUp(taskRequest);
                                    }


                                    AddOneAssetTask(id, request);

                                    if (logger.IsDebugEnabled)
                                    {
                                        logger.Debug("Added asset task to queue with ID: " + id);
                                    }
                                }
                                catch (Exception e)
                                {
                                    bSucceed = false;
                                    if (logger != null && logger.IsErrorEnabled)
                                        logger.Error("Failed to queue disco task: " + id);
                                    if (logger != null && logger.IsErrorEnabled)
                                        logger.Error(e);
                                }
                            }

                            if (logger.IsDebugEnabled)
                            {
                                //Import task list, log it for debug purpose
                                try
                                {
                                    StringBuilder taskInfoList = new StringBuilder("Retrieved asset disco tasks from central server:" + Environment.NewLine);

                                    //log job information from server
                                    foreach (T_MMS_AssetJob assetJob in configArray)
                                    {
                                        taskInfoList.Append(string.Format("Job ID: {0}, JobName: {1}, IPRange: {2}, Netmask: {3}, ScanTime: {4}, Recurring: {5}, Properties: ",
                                                                            assetJob.AssetJobID, assetJob.JobName,
                                                                            assetJob.IPRange, assetJob.Netmask,
                                                                            assetJob.ScanTime, assetJob.Recurring));
                                        if (assetJob.Properties != null)
                                        {
                                            foreach (T_KeyValuePair props in assetJob.Properties)
                                            {
                                                taskInfoList.Append(string.Format("({0}/{1}) ", props.Key, props.Value));
                                            }
                                        }
                                        taskInfoList.Append(", MIBOIDs: ");

                                        if (assetJob.MIBOIDs != null)
                                        {
                                            foreach (T_MIBOID oid in assetJob.MIBOIDs)
                                            {
                                                taskInfoList.Append(string.Format("({0}/{1}) ", oid.MIBOID, oid.Value));
                                            }
                                        }
                                        taskInfoList.Append(", Ports: ");

                                        if (assetJob.Ports != null)
                                        {
                                            foreach (T_DiscoverService ds in assetJob.Ports)
                                            {
                                                taskInfoList.Append(string.Format("({0}/{1}) ", ds.ServiceName, ds.Port));
                                            }
                                        }

                                        taskInfoList.Append(Environment.NewLine);
                                        taskInfoList.Append(", SNMPVConfigProfile: ");

                                        if (assetJob.SNMPConfigProfiles != null)
                                        {
                                            foreach (T_DiscoveryConfigProfile snmpv in assetJob.SNMPConfigProfiles)
                                            {
                                                taskInfoList.Append(string.Format("({0}/{1}) ", snmpv.ID, snmpv.ID));
                                                taskInfoList.Append(string.Format("({0}/{1}) ", snmpv.Name, snmpv.Name));
                                                taskInfoList.Append(string.Format("({0}/{1}) ", snmpv.Type, snmpv.Type));
                                                taskInfoList.Append(string.Format("({0}/{1}) ", snmpv.Version, snmpv.Version));
                                                taskInfoList.Append(string.Format("({0}/{1}) ", snmpv.Properties, snmpv.Properties));
                                                taskInfoList.Append(Environment.NewLine);
                                            }
                                        }

                                        taskInfoList.Append(Environment.NewLine);


                                    }

                                    logger.Debug(taskInfoList.ToString());

                                    //logger the final asset disco task table
                                    taskInfoList.Clear();
                                    taskInfoList.Append("All DTORequest objects in AssetTaskTable:" + Environment.NewLine);

                                    if (mAssetTaskTable.Values != null)
                                    {
                                        foreach (DTORequest request in mAssetTaskTable.Values)
                                        {
                                            taskInfoList.Append(string.Format("Task ID: {0}, ServiceID: {1}, Type: {2}, DllName: {3}, ClassName: {4}, Parameters: ", request.TaskID.ToString()+request.getSufStr(), request.ServiceID, request.GetType(), request.DLLName, request.ImplementationClassName));
                                            foreach (DictionaryEntry entry in request.getTaskParameter())
                                            {
                                                taskInfoList.Append(string.Format("({0}/{1}) ", entry.Key, Utility.ParamObfuscator(null, entry.Key, entry.Value)));
                                            }

                                            taskInfoList.Append(Environment.NewLine);
                                        }

                                        logger.Debug(taskInfoList.ToString());
                                    }
                                }
                                catch (Exception e)
                                {
                                    if (logger.IsErrorEnabled)
                                    {
                                        logger.Error(e, e);
                                    }
                                }
                            }

                        }
                    }


                }
                else
                {
                    if (logger.IsWarnEnabled)
                    {
                        logger.Warn("AssetDiscoApplianceID not set.");
                    }
                    bSucceed = false;
                }

                if (logger.IsDebugEnabled)
                {
                    logger.Debug("TaskHandler.updateAssetDiscoTaskList() : End");
                }
            }
            catch (Exception e)
            {
                bSucceed = false;
                if (logger != null && logger.IsErrorEnabled)
                    logger.Error("Failed to retrieve Asset Disco Task List.", e);
            }

            return bSucceed;
        }

        /// <summary>
        /// Syncs remediation actions into mActionTable. Each action is rebuilt and keyed by the
        /// built request's TaskID rather than its ActionID; ActionID only appears in log lines. Any
        /// old entry under that key is removed and cleaned up first. A failure on one action makes
        /// the result false while the others continue.
        /// </summary>
        private bool UpdateActionTask(bool changedOnly)
        {
            bool bSucceed = true;

            try
            {
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("TaskHandler.updateActionTask() : Begin");
                }

                ServerProxy serverProxy = ServerProxy.Instance;
                T_Action[] configArray = serverProxy.getRemediationTaskList();

                if (configArray != null)
                {
                    lock (mActionTable)
                    {
                        foreach (T_Action config in configArray)
                        {
                            string id = config.ActionID.ToString();
                            try
                            {
                                DTORequest request = DTORequestBuilder.BuildActionTaskRequest(config);
                                string taskId = request.TaskID.ToString();

                                if (mActionTable[taskId] != null)
                                {
                                    DTORequest taskRequest = (DTORequest)mActionTable[taskId];
                                    mActionTable.Remove(taskId);

                                    TaskCleanUp(taskRequest);
                                }

                                mActionTable.Add(taskId, request);
                                if (logger.IsDebugEnabled)
                                {
                                    logger.Debug("Added action task to queue with ID: " + id);
                                }
                            }
                            catch (Exception e)
                            {
                                bSucceed = false;
                                if (logger != null && logger.IsErrorEnabled)
                                    logger.Error("Failed to action disco task: " + id);
                                if (logger != null && logger.IsErrorEnabled)
                                    logger.Error(e);
                            }
                        }

                        if (logger.IsDebugEnabled)
                        {
                            //Import task list, log it for debug purpose
                            try
                            {
                                StringBuilder taskInfoList = new StringBuilder("Retrieved action tasks from central server:" + Environment.NewLine);

                                //log job information from server
                                foreach (T_Action action in configArray)
                                {
                                    taskInfoList.Append(string.Format("Action ID: {0}, ActionName: {1}, ActionType: {2}, Parameters: ", action.ActionID, action.ActionName, action.ActionType));

                                    foreach (T_Parameter param in action.Parameters)
                                    {
                                        taskInfoList.Append(Environment.NewLine);
                                        taskInfoList.Append(string.Format("({0}/{1}) ", param.PKey, Utility.ParamObfuscator(logger, param.PKey, param.PValue)));
                                    }
                                }

                                logger.Debug(taskInfoList.ToString());

                                taskInfoList.Clear();
                                taskInfoList.Append("All DTORequest objects in ActionTable:" + Environment.NewLine);

                                foreach (DTORequest request in mActionTable.Values)
                                {
                                    taskInfoList.Append(string.Format("Task ID: {0}, ServiceID: {1}, Type: {2}, DllName: {3}, ClassName: {4}, Parameters: ", request.TaskID, request.ServiceID, request.GetType(), request.DLLName, request.ImplementationClassName));
                                    foreach (DictionaryEntry entry in request.getTaskParameter())
                                    {
                                        taskInfoList.Append(Environment.NewLine);
                                        taskInfoList.Append(string.Format("({0}/{1}) ", entry.Key, Utility.ParamObfuscator(null, entry.Key, entry.Value)));
                                    }
                                }

                                logger.Debug(taskInfoList.ToString());
                            }
                            catch (Exception e)
                            {
                                if (logger.IsErrorEnabled)
                                {
                                    logger.Error(e, e);
                                }
                            }
                        }
                    }
                }

                if (logger.IsDebugEnabled)
                {
                    logger.Debug("TaskHandler.updateActionTask() : End");
                }
            }
            catch (Exception e)
            {
                bSucceed = false;
                if (logger != null && logger.IsErrorEnabled)
                    logger.Error("Failed to retrieve Action Task List: " + e.Message);
            }

            return bSucceed;
        }

        /// <summary>
        /// Fetches task state and status priorities through a ref array and stores them through
        /// StatePriority when the server returns one. It returns true only when an update was
        /// applied; errors are logged and give false.
        /// </summary>
        private bool UpdateStatepriority()
        {
            bool bUpdated = false;
            try
            {
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("TaskHandler.updateStatepriority() : Begin");
                }


                T_TasksStateStatusPriority[] statepriorityArray = null;
                ServerProxy serverProxy = ServerProxy.Instance;

                serverProxy.getTaskStateStatusPriority(ref statepriorityArray);

                if (statepriorityArray != null)
                {
                    if (logger.IsInfoEnabled)
                    {
                        logger.Info("Updating statepriority section in config file...");
                    }
                    StatePriority.Instance.UpdateStatepriority(statepriorityArray);
                    statepriorityArray = null;
                    bUpdated = true;
                }

                if (logger.IsDebugEnabled)
                {
                    logger.Debug("TaskHandler.updateStatepriority() : End");
                }
            }
            catch (Exception e)
            {
                if (logger != null && logger.IsErrorEnabled)
                    logger.Error("Failed to update statepriority configuration.", e);
            }

            return bUpdated;
        }

        /// <summary>
        /// Tells the server that this appliance has restarted. Errors are logged and not rethrown,
        /// so ExecuteUpdateTasks carries on.
        /// </summary>
        private void SendApplianceRestartedMsg()
        {
            try
            {
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("TaskHandler.SendApplianceRestartedMsg() : Begin");
                }

                ServerProxy serverProxy = ServerProxy.Instance;

                serverProxy.SendApplianceRestartedMessage();

                if (logger.IsDebugEnabled)
                {
                    logger.Debug("TaskHandler.SendApplianceRestartedMsg() : End");
                }
            }
            catch (Exception e)
            {
                if (logger != null && logger.IsErrorEnabled)
                    logger.Error("Failed to SendApplianceRestartedMsg.", e);
            }
        }

        /// <summary>
        /// Returns the live table, not a copy. Callers must lock the table itself, as this class
        /// does, before reading or changing it.
        /// </summary>
        public Hashtable  GetScanTaskTable()
        {
            return mTaskTable;
        }

        /// <summary>
        /// Live action table; the same locking rule applies.
        /// </summary>
        public Hashtable GetActionTaskTable()
        {
            return mActionTable;
        }

        /// <summary>
        /// Live asset table; the same locking rule applies.
        /// </summary>
        public Hashtable GetAssetTaskTable()
        {
            return mAssetTaskTable;
        }

        /// <summary>
        /// Live interface table; the same locking rule applies.
        /// </summary>
        public Hashtable GetInterfaceTaskTable()
        {
            return mInterfaceTaskTable;
        }

        /// <summary>
        /// Lets the task's own module release whatever it holds. A null request, or one missing its
        /// class or DLL name, is ignored. InstanceFactory builds the module from the DLL and class
        /// names, and a null instance is skipped.
        /// </summary>
        private void TaskCleanUp(DTORequest taskParameter)
        {
            if (null == taskParameter)
            {
                return;
            }
            Hashtable executionHashTable = taskParameter.getTaskParameter();
            int scanTaskId = taskParameter.TaskID;
            if (logger.IsDebugEnabled)
            {
               logger.DebugFormat("TaskCleanup: {0}",scanTaskId);
            }
            string className = taskParameter.ImplementationClassName;

            if (!(string.IsNullOrEmpty(className) || string.IsNullOrEmpty(taskParameter.DLLName)))
            {

                NBaseModule mScanModule = InstanceFactory.GetInstanceOfClass(taskParameter.DLLName, className);

                if (null != mScanModule)
                {
                    mScanModule.CleanUp(taskParameter);
                }

            }
        }

        /// <summary>
        /// Writes module file names and versions to the log, only when debug logging is on. A file
        /// name that appears more than once is logged once, with the version of its first
        /// occurrence.
        /// </summary>
        private void LogModuleList(T_MMS_Module[] moduleArray)
        {
            if (logger.IsDebugEnabled)
            {
                // Load the module table, using 'dll filename' as the key, and avoiding duplicates.
                Hashtable moduleTable = new Hashtable();

                logger.DebugFormat("Module List:");

                if (moduleArray != null)
                {
                    // For each module in the moduleArray, check to see if the filename has already been logged
                    foreach (T_MMS_Module module in moduleArray)
                    {
                        if (!(moduleTable.Contains(module.Filename)))
                        {
                            moduleTable.Add(module.Filename, module.Version);
                        }
                    }
                }

                // Write out the module table
                foreach (string filename in moduleTable.Keys)
                {
                    logger.DebugFormat(filename + " - " + moduleTable[filename]);
                }
            }
        }
    }
}
