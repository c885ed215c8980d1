namespace dradaria.agent.framework.util
{
    /// <summary>Names of the entries in a task's parameter table, scheduler kinds and Quartz job groups.</summary>
    public static partial class Keys
    {
        public const string INTERVAL = "Interval";
        public const string PORT = "Port";
        public const string TIMEOUT_VAL = "TimeOut";
        public const string DEFAULT_TTL = "DefaultTTL";
        public const string PACKET_NUMBER = "PacketNumber";
        public const string PACKET_SIZE = "PacketSize";
        public const string SEND_CMD_STRING = "SendCmdString";
        public const string VALIDATING_STRING = "ValidatingString";
        public const string GenericTCP_Prefix = "GenericTCP_";


        public const string Q_REMOTEEXECUTION_TASK = "RemoteExecutionTask";

        public const string SNMP_VERSION = "SNMPVersion";
        public const string SNMP_TIMEOUT = "SNMPTimeout";
        public const string SNMP_RETRY = "SNMPRetry";

        public const string ODBC_DatabaseDriver = "ODBC_DatabaseDriver";
        public const string ODBC_DatabaseName = "ODBC_DatabaseName";
        public const string ODBC_DatabasePassword = "ODBC_DatabasePassword";
        public const string ODBC_DatabasePort = "ODBC_DatabasePort";
        public const string ODBC_DatabaseQuery = "ODBC_DatabaseQuery";
        public const string ODBC_DatabaseUsername = "ODBC_DatabaseUsername";
        public const string ODBC_TimeOut = "ODBC_TimeOut";

        public const string INTELAMT_USER = "IntelAMTUser";
        public const string INTERAMT_PASSWORD = "IntelAMTPassword";
        public const string INTERAMT_NORMALRES = "IntelAMTNormalResult";

        public const string VMware_URI = "VMwareURI";
        public const string VMware_USERNAME = "VMwareUsername";
        public const string VMware_PASSWORD = "VMwarePassword";
        public const string VMware_WEBPORT = "VMwareWebPort";
        public const string VMware_CIM_PORT = "VMwareCIMPort";
    }
}
