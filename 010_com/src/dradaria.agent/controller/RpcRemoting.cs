/*
 * Exposes the agent's internal state to remote callers over .NET Remoting as plain text and
 * counts. The data comes from the process-wide SharedObjects.instance (task handlers and thread
 * pools), from the DataSender response queues, from ServiceToDllMap, CheckConfigAdapter and
 * ApplianceConfig. Most getters check for a null source and swallow exceptions, so a failure comes
 * back as 0 or an empty or partial string, never as a remote fault. The private helpers GetTasks,
 * GetThreads and GetResponses share one filtering rule: a null, blank or "*" id lists every entry,
 * and any other id selects matching entries. Each entry is followed by a blank line. Many methods
 * return a fixed probe message or do nothing.
 */
using System;
using System.Collections;
using System.Threading;

using dradaria.agent.framework;
using dradaria.agent.framework.rpc;
using log4net;

namespace dradaria.agent.controller
{
    /// <summary>
    /// Remoting object that exposes the service's status, tasks, threads, responses and modules
    /// </summary>
    public class RemotingObject : MarshalByRefObject, IRemotingObject
    {
        /// <summary>
        /// Static and shared by every instance; within this class only SetXMPPValue writes to it.
        /// </summary>
        private static AgentLog Logger = new AgentLog(LogManager.GetLogger(typeof(AgentController)), null, null);

        ///<summary>
        ///Implements <see cref="MarshalByRefObject.InitializeLifetimeService"/> to return an infinite
        ///lifetime.
        ///</summary>
        public override object InitializeLifetimeService()
        {
            // A null lease means the remoting runtime never expires this object, so it lives as
            // long as the hosting process and is not collected between client calls.
            return null;
        }

        public RemotingObject()
        {
            try
            {
                // Thread.Name can be assigned only once per thread, so renaming an already named
                // thread throws; the empty catch keeps construction from failing in that case.
                Thread.CurrentThread.Name = "WSPMonitor";
            }
            catch { }
        }

        public string GetServerStatus()
        {
            return StatusMachine.Instance.Status.ToString();
        }

        /// <summary>
        /// Formats DTORequest entries from a string-keyed table. An empty table gives an empty
        /// string before the id is examined. A null, blank or "*" id lists all values. Any other id
        /// is trimmed and used as a key; the Hashtable indexer returns null for a missing key, so
        /// an unknown id also gives an empty string.
        /// </summary>
        private string GetTasks(ref Hashtable TaskTable, String TaskId)
        {
            string strTasks = String.Empty;
            if (TaskTable.Count > 0)
            {
                TaskId = (TaskId == null ? "" : TaskId.Trim());
                if (TaskId.Length == 0 || TaskId == "*")
                {
                    foreach (DTORequest req in TaskTable.Values)
                    {
                        strTasks += req.getObjectInfo() + "\r\n\r\n";
                    }
                }
                else if (TaskTable[TaskId] != null)
                {
                    strTasks += ((DTORequest)TaskTable[TaskId]).getObjectInfo() + "\r\n\r\n";
                }
            }
            return strTasks;
        }

        /// <summary>
        /// A missing handler and a thrown exception both return 0, so callers cannot tell them
        /// apart from an empty table.
        /// </summary>
        public int GetScanTaskCount()
        {
            try
            {
                if (SharedObjects.instance.taskHandler != null)
                {
                    Hashtable table = SharedObjects.instance.taskHandler.GetScanTaskTable();
                    return table.Count;
                }
            }
            catch { }
            return 0;
        }
        public String GetScanTasks(String TaskId)
        {
            try
            {
                if (SharedObjects.instance.taskHandler != null)
                {
                    Hashtable docsTable = SharedObjects.instance.taskHandler.GetScanTaskTable();
                    // Scan tasks are looked up by a composite key built from the trimmed id and
                    // TaskTypes.Monitoring, not by the raw id. A blank or "*" id is passed through
                    // unchanged so that GetTasks lists everything. The action, asset, interface
                    // and remote tables below are looked up by the raw id.
                    return GetTasks(ref docsTable, string.IsNullOrWhiteSpace(TaskId) || TaskId.Trim() == "*" ? TaskId : DtoRequestExtensionMethods.GetCompositeKey(TaskId.Trim(), TaskTypes.Monitoring));
                }
            }
            catch { }
            return "";
        }

        public int GetActionTaskCount()
        {
            try
            {
                if (SharedObjects.instance.taskHandler != null)
                {
                    Hashtable table = SharedObjects.instance.taskHandler.GetActionTaskTable();
                    return table.Count;
                }
            }
            catch { }
            return 0;
        }
        public String GetActionTasks(String TaskId)
        {
            try
            {
                if (SharedObjects.instance.taskHandler != null)
                {
                    Hashtable docsTable = SharedObjects.instance.taskHandler.GetActionTaskTable();
                    return GetTasks(ref docsTable, TaskId);
                }
            }
            catch { }
            return "";
        }
        public int GetAssetDiscoTaskCount()
        {
            try
            {
                if (SharedObjects.instance.taskHandler != null)
                {
                    Hashtable table = SharedObjects.instance.taskHandler.GetAssetTaskTable();
                    return table.Count;
                }
            }
            catch { }
            return 0;
        }
        public String GetAssetDiscoTasks(String TaskId)
        {
            try
            {
                if (SharedObjects.instance.taskHandler != null)
                {
                    Hashtable docsTable = SharedObjects.instance.taskHandler.GetAssetTaskTable();
                    return GetTasks(ref docsTable, TaskId);
                }
            }
            catch { }
            return "";
        }
        public int GetInterfaceDiscoTaskCount()
        {
            try
            {
                if (SharedObjects.instance.taskHandler != null)
                {
                    Hashtable table = SharedObjects.instance.taskHandler.GetInterfaceTaskTable();
                    return table.Count;
                }
            }
            catch { }
            return 0;
        }
        public String GetInterfaceDiscoTasks(String TaskId)
        {
            try
            {
                if (SharedObjects.instance.taskHandler != null)
                {
                    Hashtable docsTable = SharedObjects.instance.taskHandler.GetInterfaceTaskTable();
                    return GetTasks(ref docsTable, TaskId);
                }
            }
            catch { }
            return "";
        }
        public int GetRemoteTaskCount()
        {
            try
            {
                if (SharedObjects.instance.remoteTaskHandler != null)
                {
                    Hashtable table = SharedObjects.instance.remoteTaskHandler.GetTaskTable();
                    return table.Count;
                }
            }
            catch { }
            return 0;
        }
        public String GetRemoteTasks(String TaskId)
        {
            try
            {
                if (SharedObjects.instance.remoteTaskHandler != null)
                {
                    Hashtable docsTable = SharedObjects.instance.remoteTaskHandler.GetTaskTable();
                    return GetTasks(ref docsTable, TaskId);
                }
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Same filtering as GetTasks, but the values are cast to NWorkerThread and keyed by worker
        /// thread id.
        /// </summary>
        private string GetThreads(ref Hashtable ThreadTable, String WorkThreadId)
        {
            string strThreads = "";
            if (ThreadTable.Count > 0)
            {
                WorkThreadId = (WorkThreadId == null ? "" : WorkThreadId.Trim());
                if (WorkThreadId.Length == 0 || WorkThreadId == "*")
                {
                    foreach (NWorkerThread threadObj in ThreadTable.Values)
                    {
                        strThreads += threadObj.getObjectInfo() + "\r\n\r\n";
                    }
                }
                else if (ThreadTable[WorkThreadId] != null)
                {
                    strThreads += ((NWorkerThread)ThreadTable[WorkThreadId]).getObjectInfo() + "\r\n\r\n";
                }
            }
            return strThreads;
        }

        /// <summary>
        /// Sums the two pools, and a null pool adds nothing. If the second pool throws after the
        /// first was counted, the catch discards the running total and 0 is returned.
        /// </summary>
        public int GetTotalThreadCount()
        {
            try
            {
                int intTotalThreadCount = 0;
                if (SharedObjects.instance.taskThreadPool != null)
                {
                    intTotalThreadCount += SharedObjects.instance.taskThreadPool.GetTotalThreadCount();
                }
                if (SharedObjects.instance.remoteTaskThreadPool != null)
                {
                    intTotalThreadCount += SharedObjects.instance.remoteTaskThreadPool.GetTotalThreadCount();
                }
                return intTotalThreadCount;
            }
            catch { }
            return 0;
        }
        /// <summary>
        /// Counts entries in each pool's busy-thread table, summed the same way as
        /// GetTotalThreadCount.
        /// </summary>
        public int GetBusyThreadCount()
        {
            try
            {
                int intBusyThreadCount = 0;
                if (SharedObjects.instance.taskThreadPool != null)
                {
                    Hashtable threadTable1 = SharedObjects.instance.taskThreadPool.GetBusyThreadTable();
                    intBusyThreadCount += threadTable1.Count;
                }
                if (SharedObjects.instance.remoteTaskThreadPool != null)
                {
                    Hashtable threadTable2 = SharedObjects.instance.remoteTaskThreadPool.GetBusyThreadTable();
                    intBusyThreadCount += threadTable2.Count;
                }
                return intBusyThreadCount;
            }
            catch { }
            return 0;
        }
        public String GetBusyThreads(String WorkThreadId)
        {
            // Declared outside the try, so if the remote pool throws, the text already gathered
            // from the task pool is still returned.
            string strBusyThreads = "";
            try
            {
                if (SharedObjects.instance.taskThreadPool != null)
                {
                    Hashtable threadTable = SharedObjects.instance.taskThreadPool.GetBusyThreadTable();
                    // The same id filter is applied to each pool, so a matching id found in both
                    // pools yields two entries.
                    strBusyThreads += GetThreads(ref threadTable, WorkThreadId);
                }
                if (SharedObjects.instance.remoteTaskThreadPool != null)
                {
                    Hashtable threadTable = SharedObjects.instance.remoteTaskThreadPool.GetBusyThreadTable();
                    strBusyThreads += GetThreads(ref threadTable, WorkThreadId);
                }
            }
            catch { }
            return strBusyThreads;
        }

        /// <summary>
        /// A TaskId of -1 means all responses. Otherwise every response whose getId matches is
        /// included, so duplicates in the queue all appear.
        /// </summary>
        private string GetResponses(object[] responses, int TaskId)
        {
            string results = "";
            if (responses.Length > 0)
            {
                if (TaskId == -1)
                {
                    foreach (DTOResponse dto in responses)
                    {
                        results += dto.getObjectInfo() + "\r\n\r\n";
                    }
                }
                else
                {
                    foreach (DTOResponse dto in responses)
                    {
                        if (dto.getId() == TaskId)
                        {
                            results += dto.getObjectInfo() + "\r\n\r\n";
                        }
                    }
                }
            }
            return results;
        }

        public int GetScanTaskResponseCount()
        {
            try
            {
                // ToArray takes a snapshot, so the count reflects the queue at that moment only.
                object[] responses = DataSender.getInstance().getScanTaskQueue().ToArray();
                return responses.Length;
            }
            catch { }
            return 0;
        }
        public String GetScanTaskResponses(String TaskId)
        {
            try
            {
                int intTaskId;
                // A null, blank or "*" id maps to -1, the all-responses value that GetResponses
                // checks for.
                if (TaskId == null || TaskId.Trim().Length == 0 || TaskId.Trim() == "*")
                {
                    intTaskId = -1;
                }
                else
                {
                    // Int32.Parse accepts surrounding spaces, so " 12 " selects 12. Text that is
                    // not a number throws, and the catch turns that into an empty string. An
                    // explicit "-1" behaves the same as "*".
                    intTaskId = Int32.Parse(TaskId);
                }
                object[] scanResponses = DataSender.getInstance().getScanTaskQueue().ToArray();
                return GetResponses(scanResponses, intTaskId);
            }
            catch { }
            return "";
        }

        public int GetNonScanTaskResponseCount()
        {
            try
            {
                // The queue snapshot is cast to a DTOResponse array before it is counted; any
                // exception from this yields 0.
                DTOResponse[] responses = (DTOResponse[])DataSender.getInstance().getNonScanTaskQueue().ToArray();
                return responses.Length;
            }
            catch { }
            return 0;
        }
        public String GetNonScanTaskResponses(String TaskId)
        {
            try
            {
                int intTaskId;
                if (TaskId == null || TaskId.Trim().Length == 0 || TaskId.Trim() == "*")
                {
                    intTaskId = -1;
                }
                else
                {
                    intTaskId = Int32.Parse(TaskId);
                }
                // Same id handling as GetScanTaskResponses, applied to the non-scan queue.
                DTOResponse[] nonScanResponses = (DTOResponse[])DataSender.getInstance().getNonScanTaskQueue().ToArray();
                return GetResponses(nonScanResponses, intTaskId);
            }
            catch { }
            return "";
        }

        /// <summary>
        /// Reports how many entries the module map holds, or 0 if reading it throws.
        /// </summary>
        public int GetModulesCount()
        {
            try
            {
                Hashtable table = ServiceToDllMap.Instance.getModuleMap();
                return table.Count;
            }
            catch { }
            return 0;
        }
        public String GetModules(string ServiceId)
        {
            // Declared outside the try, so if formatting fails partway through the loop, the
            // modules already appended are still returned.
            String modulesInfo = "";
            try
            {
                Hashtable table = ServiceToDllMap.Instance.getModuleMap();
                if (ServiceId == null || ServiceId.Trim().Length == 0 || ServiceId.Trim() == "*")
                {
                    // Keys are cast to int, so the map is expected to be keyed by integer service
                    // ids.
                    foreach (int key in table.Keys)
                    {
                        modulesInfo += ServiceToDllMap.Instance.getModuleInfo(key) + "\r\n\r\n";
                    }
                }
                else
                {
                    // A non-numeric ServiceId throws inside Int32.Parse and the caught result is
                    // an empty string.
                    modulesInfo += ServiceToDllMap.Instance.getModuleInfo(Int32.Parse(ServiceId)) + "\r\n\r\n";
                }
            }
            catch { }
            return modulesInfo;
        }

        public string GetProbeRepositoryServerMessage()
        {
            // Returns fixed text and does nothing else; the other methods here that return the
            // same text behave the same way.
            return "This appliance is a Probe";
        }

        /// <summary>
        /// Unlike the getters, this reports failure: it returns "Done" on success or the exception
        /// message, so the remote caller sees why the check failed.
        /// </summary>
        public string DoCheckConfig()
        {
            string message;
            try
            {
                CheckConfigAdapter.Instance.CheckConfig(null);
                message = "Done";
            }
            catch (Exception e)
            {
                message = "Exception caught: " + e.Message;
            }
            return message;
        }

        /// <summary>
        /// Forces a fetch of the appliance configuration type only, reporting "Done" or the
        /// exception message like DoCheckConfig.
        /// </summary>
        public string DoGetConfig_Appliance()
        {
            string message;
            try
            {
                CheckConfigAdapter.Instance.ForceGetConfig(CheckConfigAdapter.ConfigType.ApplianceConfig);
                message = "Done";
            }
            catch (Exception e)
            {
                message = "Exception caught: " + e.Message;
            }
            return message;
        }

        public string SubmitEventToFreezeBackupManager()
        {
            return "This appliance is a Probe";
        }

        public string SubmitEventToUnfreezeBackupManager()
        {
            return "This appliance is a Probe";
        }

        public string SetD2DBackupManagerInstallAttempts(int installCounter)
        {
            return "This appliance is a Probe";
        }

        public string SubmitEventToEnableBackupManager()
        {
            return "This appliance is a Probe";
        }

        public string SubmitEventToDisableBackupManager()
        {
            return "This appliance is a Probe";
        }

        public string SubmitEventToDisableAVDefenderProfileApply()
        {
            return "This appliance is a Probe";
        }

        public string ClearAVDefenderUpgradeAttemptsImpl()
        {
            return "This appliance is a Probe";
        }

        public string ClearAvDefenderInstallAttemptsImpl()
        {
            return "This appliance is a Probe";
        }

        public string SetAvDefenderMaxInstallAttemptsImpl()
        {
            return "This appliance is a Probe";
        }

        public string ClearAvDefenderModuleInstallAttemptsImpl()
        {
            return "This appliance is a Probe";
        }

        public string SetAvDefenderMaxModuleInstallAttemptsImpl()
        {
            return "This appliance is a Probe";
        }

        public string SetEnableAddOnAccessExclusionsImpl()
        {
            return "This appliance is a Probe";
        }

        public string SetDisableAddOnAccessExclusionsImpl()
        {
            return "This appliance is a Probe";
        }

        public string SetMaxAvDefenderUpgradeAttemptsImpl()
        {
            return "This appliance is a Probe";
        }

        public string ClearMaxBackupUpgradeAttemptsImpl()
        {
            return "This appliance is a Probe";
        }

        public string ClearMaxBackupInstallTakeoverAttemptsImpl()
        {
            return "This appliance is a Probe";
        }

        public string SubmitEventToEnableAVDefenderProfileApply()
        {
            return "This appliance is a Probe";
        }

        public string DisableCheckForThirdPartyAvBeforeUpgradeImpl()
        {
            return "This appliance is a Probe";
        }

        public string EnableCheckForThirdPartyAvBeforeUpgradeImpl()
        {
            return "This appliance is a Probe";
        }

        public string DisableAvAggressiveCleanupAttemptImpl()
        {
            return "This appliance is a Probe";
        }

        public string EnableAvAggressiveCleanupAttemptImpl()
        {
            return "This appliance is a Probe";
        }

        public string DisconnectSharpSSHTunnel()
        {
            return "This appliance is a Probe";
        }

        /// <summary>
        /// On failure the exception message is returned in place of the signatures, so callers must
        /// not assume the result is signature data.
        /// </summary>
        public string GetConfigTypeSignatures()
        {
            string configTypeSignature;
            try
            {
                configTypeSignature = CheckConfigAdapter.Instance.GetConfigTypeSignatures();
            }
            catch (Exception e)
            {
                configTypeSignature = "Exception caught: " + e.Message;
            }

            return configTypeSignature;
        }

        /// <summary>
        /// Returns 0 when reading the configuration throws.
        /// </summary>
        public int GetApplianceID()
        {
            int applianceID;
            try
            {
                applianceID = ApplianceConfig.Instance.ApplianceID;
            }
            catch (Exception)
            {
                applianceID = 0;
            }

            return applianceID;
        }

        /// <summary>
        /// The flag is assigned in memory before Save is called. If Save throws, the new value
        /// stays set in memory, and the caller gets the error text with the bool's "True" or
        /// "False" text at the end of the success message.
        /// </summary>
        public String SetXMPPValue(bool value)
        {
            try
            {
                ApplianceConfig.Instance.IsXMPPAllowed = value;
                ApplianceConfig.Instance.Save();
                Logger.TraceFormat("WARNING: XMPP Value modified By AgentMonitor.exe value set to [{0}]", value);
                return "XMPP Set to" +  value;
            }
            catch (Exception exc)
            {
                return "XMPP set error message is" + exc.Message;
            }
        }

        /// <summary>
        /// Lists each task id with its next execution time from the remote task handler. The time
        /// is formatted as day, abbreviated month name, four-digit year and 24-hour time, with the
        /// month name following the current culture. An exception mid-loop returns the lines
        /// already built, and a null handler returns an empty string.
        /// </summary>
        public String GetPendingJobsInQScheduler()
        {
            String pendingJobsInQScheduler = "";
            try
            {
                if (SharedObjects.instance.remoteTaskHandler != null)
                {
                    var nextExecutionTimeTable = SharedObjects.instance.remoteTaskHandler.GetNextExecutionTime();


                    foreach (var taskId in nextExecutionTimeTable.Keys)
                    {


                        pendingJobsInQScheduler += string.Format("TaskId: {0}, NextScanTime: {1}",
                        taskId, nextExecutionTimeTable[taskId].ToString("dd-MMM-yyyy HH:mm:ss")) + "\r\n\r\n";
                    }

                }
            }

            catch { }
            return pendingJobsInQScheduler;
        }

        public string GetBMErrorMessages()
        {
            return "This appliance is a Probe";
        }

        public string GetRebootManagerStatus()
        {
            return "This appliance is a Probe";
        }

        /// <summary>
        /// This and the following void methods have empty bodies; a call returns immediately with
        /// no effect.
        /// </summary>
        public void TriggerAVDefRoutine()
        {
        }

        public void TriggerAVDefenderUninstall()
        {
        }

        public void TriggerAVDefenderRetry(string retrytime)
        {
        }

        public void TriggerAVSwitchover()
        {
        }

        public void RequestAVDefenderReboot()
        {
        }

        public void RequestIntegratedBackupReboot()
        {
        }

        public void RequestPatchManagementReboot()
        {
        }

        public void RequestSentinelOneReboot()
        {
        }

        public void ClearAllRebootRequests()
        {
        }

        public void EnableMaxBackupManagerRequests()
        {
        }

        public void DisableMaxBackupManagerRequests()
        {
        }

    }//(RemotingObject)
}//namespace
