namespace dradaria.agent.module.tunnel_common.io
{
    /// <summary>What the alternative (UDP/HTTPS) tunnel needs to carry a remote-control session to its target.</summary>
    public class TunnelProperties
    {
        public string TargetHost { get; set; }
        public int TargetPort { get; set; }
        public string RemoteControlTaskId { get; set; }
        public string RemoteControlType { get; set; }
        public string StunEndpoint { get; set; }
        public string ServerURLSecure { get; set; }
        public bool IsProbe { get; set; }

        public override string ToString()
        {
            return string.Format("task {0} ({1}) to {2}:{3} via {4} / {5}", RemoteControlTaskId, RemoteControlType, TargetHost, TargetPort, StunEndpoint, ServerURLSecure);
        }
    }
}
