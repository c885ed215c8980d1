using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace dradaria.agent.framework
{
    /// <summary>Running script processes and automation policy runs of management tasks, kept on disk so that they can be checked after an agent restart.</summary>
    public class ManagementTaskMaintenanceConfig : ConfigFile<ManagementTaskMaintenanceConfig>
    {
        public class ProcessStatusInfo
        {
            public int ProcessID { get; set; }
            public int RemoteExecutionID { get; set; }
            public long StartTime { get; set; }
            public int Timeout { get; set; }
            public string UserName { get; set; }
            public string DeviceURI { get; set; }
        }

        public class AutomationManagerTaskStatusInfo
        {
            public string AutomationManagerTaskID { get; set; }
            public string AutomationManagerTaskInstanceID { get; set; }
            public int RemoteExecutionID { get; set; }
            public long StartTime { get; set; }
            public int Timeout { get; set; }
            public string UserName { get; set; }
            public string DeviceURI { get; set; }
            public string ResultsOutputFileUncompressedLimitSize { get; set; }
            public string ResultsOutputLimitSize { get; set; }
            public string ProvidedCredsFailed { get; set; }
        }

        public List<ProcessStatusInfo> ProcessRecords { get; set; } = new List<ProcessStatusInfo>();
        public List<AutomationManagerTaskStatusInfo> AutomationManagerRecords { get; set; } = new List<AutomationManagerTaskStatusInfo>();

        public void AddRecord(ProcessStatusInfo record, IAgentLog logger)
        {
            lock (this)
            {
                ProcessRecords.RemoveAll(r => r.RemoteExecutionID == record.RemoteExecutionID);
                ProcessRecords.Add(record);
                Save();
            }
            if (logger != null && logger.IsDebugEnabled) logger.DebugFormat("Process record added for task {0}", record.RemoteExecutionID);
        }

        public bool RecordExists(int remoteExecutionID, IAgentLog logger)
        {
            lock (this) { return ProcessRecords.Any(r => r.RemoteExecutionID == remoteExecutionID); }
        }

        public void DeleteRecord(int remoteExecutionID, IAgentLog logger)
        {
            lock (this)
            {
                if (ProcessRecords.RemoveAll(r => r.RemoteExecutionID == remoteExecutionID) > 0) Save();
            }
        }

        public void AddAutomationManagerTaskRecord(AutomationManagerTaskStatusInfo record, IAgentLog logger)
        {
            lock (this)
            {
                AutomationManagerRecords.RemoveAll(r => r.RemoteExecutionID == record.RemoteExecutionID);
                AutomationManagerRecords.Add(record);
                Save();
            }
        }

        public void DeleteAutomationManagerTaskRecord(int remoteExecutionID, IAgentLog logger)
        {
            lock (this)
            {
                if (AutomationManagerRecords.RemoveAll(r => r.RemoteExecutionID == remoteExecutionID) > 0) Save();
            }
        }

        public ArrayList GetAutomationManagerTaskRecords(IAgentLog logger)
        {
            lock (this) { return new ArrayList(AutomationManagerRecords); }
        }
    }
}
