namespace dradaria.agent.framework.util
{
    // Task parameter keys and scheduler types used by DTORequestBuilder and DTORequest.
    public static partial class Keys
    {
        public const string APPLIANCE_ID = "APPLIANCE_ID";
        public const string ASSET_DISCO_DUMP_TO_FILE = "ASSET_DISCO_DUMP_TO_FILE";
        public const string ASSET_DISCO_IPRANGE = "ASSET_DISCO_IPRANGE";
        public const string ASSET_DISCO_JOBID = "ASSET_DISCO_JOBID";
        public const string ASSET_DISCO_JOBNAME = "ASSET_DISCO_JOBNAME";
        public const string ASSET_DISCO_MIBOID = "ASSET_DISCO_MIBOID";
        public const string ASSET_DISCO_NETMASK = "ASSET_DISCO_NETMASK";
        public const string ASSET_DISCO_PORTS = "ASSET_DISCO_PORTS";
        public const string ASSET_DISCO_PROPERTY = "ASSET_DISCO_PROPERTY";
        public const string ASSET_DISCO_RECURRING = "ASSET_DISCO_RECURRING";
        public const string ASSET_DISCO_SCANTIME = "ASSET_DISCO_SCANTIME";
        public const string ActionName = "ActionName";
        public const string ActionType = "ActionType";
        public const string CLASS_NAME = "CLASS_NAME";
        public const string DEVICE_UNDER_DOWNTIME = "DEVICE_UNDER_DOWNTIME";
        public const string DLL_NAME = "DLL_NAME";
        public const string DeviceUri = "DeviceUri";
        public const string DeviceUriList = "DeviceUriList";
        // RemoteTaskHandler reads the task parameter "enabled"
        public const string Enabled = "enabled";
        public const string ExpiryTime = "ExpiryTime";
        public const string Files = "Files";
        public const string LOCAL_ASSET_SCAN_TYPE = "LOCAL_ASSET_SCAN_TYPE";
        public const string MAC_DEVICE = "MAC_DEVICE";
        public const string Q_SERVICE_TASK = "Q_SERVICE_TASK";
        public const string REMOTE_SCHEDULE = "REMOTE_SCHEDULE";
        public const string RemoteExecutionItemID = "RemoteExecutionItemID";
        public const string RemoteExecutionItemName = "RemoteExecutionItemName";
        public const string RemoteExecutionTaskID = "RemoteExecutionTaskID";
        public const string SCAN_INTERVAL = "SCAN_INTERVAL";
        public const string SCHEDULER_CRON_BASED = "SCHEDULER_CRON_BASED";
        public const string SCHEDULER_INTERVAL_BASED = "SCHEDULER_INTERVAL_BASED";
        public const string SCHEDULER_QUARTZ_BASED = "SCHEDULER_QUARTZ_BASED";
        public const string SCHEDULER_RECURRING = "SCHEDULER_RECURRING";
        // the tests schedule run-once requests as "OnceNow"
        public const string SCHEDULER_RUN_ONCE = "OnceNow";
        public const string SCHEDULER_RUN_ONCE_LATER = "SCHEDULER_RUN_ONCE_LATER";
        public const string SCHEDULER_TYPE = "ScheduleType"; // as RemoteExecutionBase reads it
        public const string SERVICE_ID = "SERVICE_ID";
        // the asset scanners test the property table for "SNMPDiscoveryConfig"
        public const string SNMP_DISCOVERYCONFIG = "SNMPDiscoveryConfig";
        public const string SSH_CREDENTIALS = "SSH_CREDENTIALS";
        public const string TASK_CREATED_TIME = "TASK_CREATED_TIME";
        public const string TASK_DELAY_AFTER_BOOTUP = "TASK_DELAY_AFTER_BOOTUP";
        public const string TASK_DELAY_PRIOR_TORERUN = "TASK_DELAY_PRIOR_TORERUN";
        public const string TASK_EXPIRY = "TASK_EXPIRY";
        public const string TASK_ID = "TaskID"; // as RemoteExecutionBase reads it
        public const string TASK_LAST_RUN_TIME = "TASK_LAST_RUN_TIME";
        public const string TargetConfigs = "TargetConfigs";
        public const string TargetIPs = "TargetIPs";
        public const string UniqueID = "UniqueID";
        public const string VMware_CREDENTIALS = "VMware_CREDENTIALS";
    }
}
