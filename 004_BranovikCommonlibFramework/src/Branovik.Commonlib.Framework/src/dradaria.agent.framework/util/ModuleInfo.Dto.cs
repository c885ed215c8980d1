namespace dradaria.agent.framework.util
{
    // Modules and service ids of the agent's own tasks, as DTORequestBuilder builds them.
    public static partial class ModuleInfo
    {
        // asset discovery jobs: service 200 is the one whose tasks may have ids below 1 (DTORequestBuilder.ValidateTaskParam)
        public const string ASSET_DISCO_SERVICE_ID = "200";
        public const string ASSET_DISCO_MODULE = "NaAssetDiscovery.dll";
        public const string ASSET_DISCO_CLASSNAME = "dradaria.agent.module.NaAssetDiscovery.NaAssetDiscovery";

        public const string ACTION_TASK_SERVICE_ID = "201";
        public const string ACTION_TASK_MODULE = "ActionModule.dll";
        public const string ACTION_TASK_CLASSNAME = "dradaria.agent.module.action.Action";

        public const string REMOTE_TASK_SERVICE_ID = "202";
        public const string REMOTE_TASK_MODULE = "RemoteExecutionModule.dll";
        public const string REMOTE_TASK_CLASSNAME = "dradaria.agent.module.RemoteExecutionModule.RemoteExecution";

        // the upgrade request is task 203 (DTORequestBuilder.BuildUpgradeTaskRequest); module and class as UpgradeTest loads them
        public const string UPGRADE_TASK_SERVICE_ID = "203";
        public const string UPGRADE_TASK_MODULE = "UpgradeModule.dll";
        public const string UPGRADE_TASK_CLASSNAME = "dradaria.agent.module.upgrade.Upgrade";

        public const string ENDPOINT_SECURITY_TASK_SERVICE_ID = "204";
        public const string AV_DEFENDER_SCAN_MANAGEMENT_TASK_MODULE = "AVDefenderModule.dll";
        public const string AV_DEFENDER_SCAN_MANAGEMENT_TASK_CLASSNAME = "dradaria.agent.module.AVDefender.ScanManagementTask";
        public const string AV_DEFENDER_QUARANTINE_MANAGEMENT_TASK_CLASSNAME = "dradaria.agent.module.AVDefender.QuarantineManagementTask";
        public const string WSUS_CLEANUP_MANAGEMENT_TASK_MODULE = "WSUSCleanupModule.dll";
        public const string WSUS_CLEANUP_MANAGEMENT_TASK_CLASSNAME = "dradaria.agent.module.WSUSCleanup.WSUSServerCleanUp";
    }
}
