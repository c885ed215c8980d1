namespace dradaria.agent.framework
{
    /// <summary>Settings of the asset discovery scans (DiscoveryConfig.xml).</summary>
    public partial class DiscoveryConfig
    {
        /// <summary>Scan threads of the asset discovery pool.</summary>
        public int MaxScanThreadCount { get; set; } = 20;
        /// <summary>Milliseconds a scan thread waits for work before it ends.</summary>
        public int ThreadIdleTimeOut { get; set; } = 60000;
        /// <summary>Minutes a scan of one device may take before it is stopped.</summary>
        public int MaxThreadLiveTime { get; set; } = 30;
        /// <summary>Milliseconds to wait for a ping reply.</summary>
        public int PingTimeOut { get; set; } = 4000;
        /// <summary>Milliseconds to wait for a NetBIOS name query reply.</summary>
        public int NetBiosTimeOut { get; set; } = 1000;
        /// <summary>Skip SNMP on devices found to be VMware ESX hosts.</summary>
        public bool DisableSNMPForVMware { get; set; }
    }
}
