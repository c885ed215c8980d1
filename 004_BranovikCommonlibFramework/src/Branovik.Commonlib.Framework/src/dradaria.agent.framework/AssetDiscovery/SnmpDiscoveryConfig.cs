using System;

namespace dradaria.agent.framework.AssetDiscovery
{
    /// <summary>SNMP v1/v2c settings of a discovery profile.</summary>
    [Serializable]
    public class SnmpV1V2Properties
    {
        public string SNMPVersion;
        public string SNMPCommunity;
        public int SNMPRetry;
        public int SNMPTimeout;
        public int SNMPPort;
    }

    /// <summary>SNMP v3 settings of a discovery profile.</summary>
    [Serializable]
    public class SNMPV3Properties
    {
        public string snmpV3UserName;
        public string snmpContextName;
        public string snmpV3AuthType;
        public string snmpV3AuthPassword;
        public string snmpV3EncryptionType;
        public string snmpV3EncryptionPassword;
        public uint snmpV3Timeout;
        public uint snmpV3Retry;
        public uint snmpV3Port;
    }

    /// <summary>One SNMP profile of an asset discovery job; Version "1", "2" or "3" tells which properties are set.</summary>
    [Serializable]
    public class SnmpDiscoveryConfig
    {
        public int ID;
        public string Name;
        public string Type;
        public string Version;
        public SnmpV1V2Properties snmpV1V2Properties;
        public SNMPV3Properties snmpV3Properties;
    }
}
