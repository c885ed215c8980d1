namespace dradaria.agent.framework.util
{
    /// <summary>The module DLLs and classes that the controller itself hands tasks to, with their service ids.</summary>
    public static partial class ModuleInfo
    {
        // asset discovery: the service whose tasks may have ids below 1 (DTORequestBuilder.ValidateTaskParam)
        public const string ASSET_DISCO_SERVICE_ID = "200";
        public const string ASSET_DISCO_MODULE = "NaAssetDiscovery.dll";
        public const string ASSET_DISCO_CLASSNAME = "dradaria.agent.module.asset.NAAssetDiscovery";

        public const string ACTION_TASK_SERVICE_ID = "201";
        public const string ACTION_TASK_MODULE = "RemediationModule.dll";
        public const string ACTION_TASK_CLASSNAME = "dradaria.agent.module.RemediationModule.Remediation";
        public const string REMEDIATION_TASK_SERVICE_ID = ACTION_TASK_SERVICE_ID;

        public const string REMOTE_TASK_SERVICE_ID = "202";
        public const string REMOTE_TASK_MODULE = "RemoteExecutionModule.dll";
        public const string REMOTE_TASK_CLASSNAME = "dradaria.agent.module.RemoteExecutionModule.RemoteExecution";

        public const string UPGRADE_TASK_SERVICE_ID = "203";
        public const string UPGRADE_TASK_MODULE = "UpgradeModule.dll";
        public const string UPGRADE_TASK_CLASSNAME = "dradaria.agent.module.upgrade.Upgrade";

        public const string ENDPOINT_SECURITY_TASK_SERVICE_ID = "204";
        public const string AV_DEFENDER_SCAN_MANAGEMENT_TASK_MODULE = "AVDefenderModule.dll";
        public const string AV_DEFENDER_SCAN_MANAGEMENT_TASK_CLASSNAME = "dradaria.agent.module.avdefender.AVDefenderScan";
        public const string AV_DEFENDER_QUARANTINE_MANAGEMENT_TASK_CLASSNAME = "dradaria.agent.module.avdefender.AVDefenderQuarantine";

        public const string WSUS_CLEANUP_MANAGEMENT_TASK_MODULE = "WSUSCleanupModule.dll";
        public const string WSUS_CLEANUP_MANAGEMENT_TASK_CLASSNAME = "dradaria.agent.module.wsus.WSUSCleanup";
    }
}
