namespace dradaria.agent.module.tunnel_common
{
    public partial class TunnelManager
    {
        /// <summary>True while a tunnel is open: a remote-control session is going on.</summary>
        public bool ConnectionsInProgress
        {
            get
            {
                lock (tunnels)
                {
                    return tunnels.Count > 0;
                }
            }
        }
    }
}
