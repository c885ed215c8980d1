namespace dradaria.agent.framework.util
{
    // Properties of an asset discovery job (ASSET_DISCO_PROPERTY), as the server names them.
    public static partial class Keys
    {
        public const string ASSET_DISCO_ASIGRA = "ASSET_DISCO_ASIGRA";
        public const string ASIGRA_DISCO_PORT = "ASIGRA_DISCO_PORT";
        public const string ASIGRA_DISCO_USERNAME = "ASIGRA_DISCO_USERNAME";
        public const string ASIGRA_DISCO_PASSWORD = "ASIGRA_DISCO_PASSWORD";
        public const string ASSET_DISCO_BACKUP_EXEC = "ASSET_DISCO_BACKUP_EXEC";
        public const string EXEC_DISCO_INSTANCE = "EXEC_DISCO_INSTANCE";
        public const string EXEC_DISCO_ACCOUNT = "EXEC_DISCO_ACCOUNT";
        public const string EXEC_DISCO_PASSWORD = "EXEC_DISCO_PASSWORD";
        public const string EXEC_DISCO_DB = "EXEC_DISCO_DB";
        public const string VMware_ENABLED = "VMware_ENABLED";
        public const string VMware_CIM_CUSTOM_DEFAULT_PORTS_FLAG = "VMware_CIM_CUSTOM_DEFAULT_PORTS_FLAG";
        public const string VMware_CIM_CUSTOM_DEFAULT_DISCO_PORTS = "VMware_CIM_CUSTOM_DEFAULT_DISCO_PORTS";
        public const string VMware_CIM_CUSTOM_DISCO_PORTS = "VMware_CIM_CUSTOM_DISCO_PORTS";
        public const string VMware_WEB_CUSTOM_DEFAULT_PORTS_FLAG = "VMware_WEB_CUSTOM_DEFAULT_PORTS_FLAG";
        public const string VMware_WEB_CUSTOM_DEFAULT_DISCO_PORTS = "VMware_WEB_CUSTOM_DEFAULT_DISCO_PORTS";
        public const string VMware_WEB_CUSTOM_DISCO_PORTS = "VMware_WEB_CUSTOM_DISCO_PORTS";
    }
}
