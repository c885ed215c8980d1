using System.Collections.Generic;
using dradaria.agent.framework;
using dradaria.agent.module.tunnel_common.interfaces;
using log4net;

namespace dradaria.agent.module.tunnel_common
{
    /// <summary>The agent-wide list of open tunnels: the SSH tunnel manager and the alternative tunnels register theirs here.</summary>
    public class TunnelManager
    {
        private static readonly AgentLog logger = new AgentLog(LogManager.GetLogger(typeof(TunnelManager)));
        private static readonly TunnelManager instance = new TunnelManager();
        private readonly List<ITunnel> tunnels = new List<ITunnel>();

        private TunnelManager() { }

        public static TunnelManager Instance { get { return instance; } }

        public void Register(ITunnel tunnel)
        {
            lock (tunnels) tunnels.Add(tunnel);
            if (logger.IsInfoEnabled) logger.InfoFormat("Tunnel {0} registered", tunnel.TunnelID);
        }

        public void UnRegister(ITunnel tunnel)
        {
            bool removed;
            lock (tunnels) removed = tunnels.Remove(tunnel);
            if (removed && logger.IsInfoEnabled) logger.InfoFormat("Tunnel {0} unregistered", tunnel.TunnelID);
        }

        /// <summary>True while a UDP or HTTPS tunnel of the remote-control task is up.</summary>
        public bool isAlternativeTunnelActive(int remoteControlTaskID)
        {
            lock (tunnels)
            {
                foreach (ITunnel tunnel in tunnels)
                {
                    if (tunnel.TunnelID.RemoteControlTaskID == remoteControlTaskID
                        && tunnel.TunnelID.Type != TunnelID.TunnelType.RemoteControl
                        && tunnel.isStarted())
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
