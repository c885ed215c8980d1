using System;

namespace dradaria.agent.framework.serverproxy
{
    // Data types of the central server's SOAP contract: the tasks and jobs the server hands out.

    /// <summary>A monitoring (scan) task.</summary>
    [Serializable]
    public class T_TaskConfig
    {
        public int? TaskID { get; set; }
        public int? ServiceID { get; set; }
        public string TargetURI { get; set; }
        public int? LastStatus { get; set; }
        public int? LastState { get; set; }
        public T_ConfigValue[] Parameter { get; set; }
        public T_ThresholdConfiguration[] Threshold { get; set; }
        public T_KeyValuePair[] SelfHealing { get; set; }
    }

    /// <summary>The thresholds of one scan detail of a task.</summary>
    [Serializable]
    public class T_ThresholdConfiguration
    {
        public string ScanDetailName { get; set; }
        public int? CookID { get; set; }
        public bool? MonitoringTypeOn { get; set; }
        public bool? ProcessForState { get; set; }
        public T_ThresholdBasicConfiguration[] Thresholds { get; set; }
    }

    /// <summary>One threshold: the state given to a value in [ValueLow, ValueHigh], or to a string matching ValueString by ValueStringEval.</summary>
    [Serializable]
    public class T_ThresholdBasicConfiguration
    {
        public int? State { get; set; }
        public string ValueLow { get; set; }
        public string ValueHigh { get; set; }
        public string ValueString { get; set; }
        public string ValueStringEval { get; set; }
    }

    /// <summary>A remediation (action) task.</summary>
    [Serializable]
    public class T_Action
    {
        public int? ActionID { get; set; }
        public string ActionName { get; set; }
        public string ActionType { get; set; }
        public T_Parameter[] Parameters { get; set; }
    }

    [Serializable]
    public class T_Parameter
    {
        public int? TaskID { get; set; }
        public string PKey { get; set; }
        public string PValue { get; set; }
    }

    /// <summary>An asset discovery job.</summary>
    [Serializable]
    public class T_MMS_AssetJob
    {
        public int? AssetJobID { get; set; }
        public string JobName { get; set; }
        public string IPRange { get; set; }
        public string Netmask { get; set; }
        public bool? Recurring { get; set; }
        public string ScanTime { get; set; }
        public T_DiscoverService[] Ports { get; set; }
        public T_MIBOID[] MIBOIDs { get; set; }
        public T_KeyValuePair[] Properties { get; set; }
        public T_DiscoveryConfigProfile[] SNMPConfigProfiles { get; set; }
        public T_DiscoveryCredentials[] Credentials { get; set; }
        public T_DiscoveryCredentials[] SSHCredentials { get; set; }
    }

    [Serializable]
    public class T_DiscoverService
    {
        public string ServiceName { get; set; }
        public int Port { get; set; }
    }

    [Serializable]
    public class T_MIBOID
    {
        public string MIBOID { get; set; }
        public string Index { get; set; }
        public string Value { get; set; }
    }

    [Serializable]
    public class T_DiscoveryCredentials
    {
        public string Username { get; set; }
        public string Password { get; set; }
    }

    /// <summary>An SNMP profile of a discovery job (Version "1", "2" or "3"; the settings in Properties).</summary>
    [Serializable]
    public class T_DiscoveryConfigProfile
    {
        public long? ID { get; set; }
        public string Name { get; set; }
        public string Type { get; set; }
        public string Version { get; set; }
        public T_KeyValuePair[] Properties { get; set; }
    }

    /// <summary>A remote execution task (script, file transfer, remote control ...).</summary>
    [Serializable]
    public class T_RemoteExecutionTask
    {
        public int? RemoteExecutionTaskID { get; set; }
        public int? RemoteExecutionItemID { get; set; }
        public string RemoteExecutionItemName { get; set; }
        public string DeviceURIs { get; set; }
        public T_TargetConfig[] ExecuteTargets { get; set; }
        public T_ConfigValue[] Properties { get; set; }
        public T_RemoteExecutionTaskFile[] Files { get; set; }
        public T_Schedule[] Schedules { get; set; }
    }

    /// <summary>The parameters of one target device of a remote execution task.</summary>
    [Serializable]
    public class T_TargetConfig
    {
        public T_ConfigValue[] Parameter { get; set; }
    }

    [Serializable]
    public class T_RemoteExecutionTaskFile
    {
        public string FileName { get; set; }
        public string FileType { get; set; }
        public long? FileLength { get; set; }
        public string FileDigest { get; set; }
    }

    /// <summary>A schedule of a remote execution task: scheduler type, its value (interval or cron string) and expiry.</summary>
    [Serializable]
    public class T_Schedule
    {
        public string ScheduleType { get; set; }
        public string ScheduleValue { get; set; }
        public DateTime? ScheduleExpiry { get; set; }
    }

    /// <summary>An endpoint security management task (AV Defender scans and quarantine, WSUS clean-up).</summary>
    [Serializable]
    public class T_ManagementTask
    {
        public int? TaskID { get; set; }
        public string TaskType { get; set; }
        public T_ConfigValue[] Properties { get; set; }
        public T_ConfigValue[] AdditionalProperties { get; set; }
        public T_ConfigValue[] QuarantinedItems { get; set; }
    }
}
