namespace dradaria.agent.module.tunnel_common
{
    /// <summary>Which remote-control task a tunnel serves, how it is carried and for what application.</summary>
    public class TunnelID
    {
        /// <summary>RemoteControl: the SSH tunnel to the server; UDP and HTTPS: the alternative tunnels.</summary>
        public enum TunnelType { RemoteControl, UDP, HTTPS }

        public enum RemoteControlType { RSM, RDP, VNC, WEB, Custom }

        private readonly int remoteControlTaskID;
        private readonly TunnelType type;
        private readonly RemoteControlType applicationType;

        public TunnelID(int remoteControlTaskID, TunnelType type, RemoteControlType applicationType)
        {
            this.remoteControlTaskID = remoteControlTaskID;
            this.type = type;
            this.applicationType = applicationType;
        }

        public int RemoteControlTaskID { get { return remoteControlTaskID; } }
        public TunnelType Type { get { return type; } }
        public RemoteControlType ApplicationType { get { return applicationType; } }

        public override string ToString()
        {
            return string.Format("{0}/{1}/{2}", remoteControlTaskID, type, applicationType);
        }
    }
}
