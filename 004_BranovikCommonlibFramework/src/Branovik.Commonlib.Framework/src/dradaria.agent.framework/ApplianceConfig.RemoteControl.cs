namespace dradaria.agent.framework
{
    public partial class ApplianceConfig
    {
        /// <summary>STUN server of the alternative (UDP) remote-control tunnel, host:port.</summary>
        public string TunnelStunEndpoint { get; set; } = "";
        /// <summary>Server URL of the alternative (HTTPS) remote-control tunnel.</summary>
        public string TunnelURL { get; set; } = "";
        /// <summary>Local VNC connections go through the agent's own UltraVNC (LocalVNCConnectionTask).</summary>
        public bool UseNewVNC { get; set; }
    }
}
