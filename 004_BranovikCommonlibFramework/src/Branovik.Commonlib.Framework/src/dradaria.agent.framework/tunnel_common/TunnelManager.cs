using System;
using System.Collections.Generic;
using dradaria.agent.framework;
using dradaria.agent.module.tunnel_common.interfaces;
using log4net;

namespace dradaria.agent.module.tunnel_common
{
    /// <summary>The agent-wide list of open tunnels: the SSH tunnel manager and the alternative tunnels register theirs here.</summary>
    public partial class TunnelManager
    {
        /// <summary>The tunnel whose registration made the list non-empty or whose removal emptied it.</summary>
        public class LastTunnelDisconnectArgs : EventArgs
        {
            public LastTunnelDisconnectArgs(ITunnel tunnel) { Tunnel = tunnel; }
            public ITunnel Tunnel { get; private set; }
        }

        /// <summary>Raised when the last open tunnel goes away (remote-control maintenance may run again).</summary>
        public event EventHandler<LastTunnelDisconnectArgs> LastTunnelDisconnect;
        /// <summary>Raised when the first tunnel opens.</summary>
        public event EventHandler<LastTunnelDisconnectArgs> FirstTunnelConnect;

        private static readonly AgentLog logger = new AgentLog(LogManager.GetLogger(typeof(TunnelManager)));
        private static readonly TunnelManager instance = new TunnelManager();
        private readonly List<ITunnel> tunnels = new List<ITunnel>();

        private TunnelManager() { }

        public static TunnelManager Instance { get { return instance; } }

        public void Register(ITunnel tunnel)
        {
            bool first;
            lock (tunnels)
            {
                tunnels.Add(tunnel);
                first = tunnels.Count == 1;
            }
            if (logger.IsInfoEnabled) logger.InfoFormat("Tunnel {0} registered", tunnel.TunnelID);
            if (first) FirstTunnelConnect?.Invoke(this, new LastTunnelDisconnectArgs(tunnel));
        }

        public void UnRegister(ITunnel tunnel)
        {
            bool removed, last;
            lock (tunnels)
            {
                removed = tunnels.Remove(tunnel);
                last = removed && tunnels.Count == 0;
            }
            if (removed && logger.IsInfoEnabled) logger.InfoFormat("Tunnel {0} unregistered", tunnel.TunnelID);
            if (last) LastTunnelDisconnect?.Invoke(this, new LastTunnelDisconnectArgs(tunnel));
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
