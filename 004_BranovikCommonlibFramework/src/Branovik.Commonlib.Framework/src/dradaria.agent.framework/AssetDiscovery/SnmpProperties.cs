using System;

namespace dradaria.agent.framework.AssetDiscovery
{
    /// <summary>The SNMP settings an asset scan tries on a device: v1/v2c fields, or the v3 ones in v3.
    /// validProperties tells whether a profile of the job answered.</summary>
    [Serializable]
    public class SnmpProperties
    {
        public bool validProperties;
        public string SNMPVersion;
        public string SNMPCommunity;
        public int SNMPPort;
        public int SNMPRetry;
        public int SNMPTimeout;
        public SNMPV3Properties v3 = new SNMPV3Properties();
    }
}
