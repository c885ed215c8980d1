using dradaria.agent.module.tunnel_common.io;
using log4net;

namespace dradaria.agent.framework.xmpp
{
    public delegate void DelegateFroTunnelParametersInfo(TunnelProperties tunnelProperties);
    public delegate void ShutDownTunnels(TunnelProperties tunnelProperties);

    /// <summary>
    /// Hands remote-control tunnel requests from the tasks to the part of the agent that opens the alternative
    /// (UDP/HTTPS) tunnels, which subscribes to the events.
    /// </summary>
    public static class UIMessageExchange
    {
        private static readonly AgentLog logger = new AgentLog(LogManager.GetLogger(typeof(UIMessageExchange)));

        public static event DelegateFroTunnelParametersInfo TunnelPropertiesSubmitted;
        public static event ShutDownTunnels ShutDownTunnelsRequested;

        public static void tunnelPropertiesSubmit(TunnelProperties tunnelProperties)
        {
            if (logger.IsInfoEnabled) logger.InfoFormat("Tunnel requested: {0}", tunnelProperties);
            DelegateFroTunnelParametersInfo handler = TunnelPropertiesSubmitted;
            if (handler != null) handler(tunnelProperties);
            else if (logger.IsWarnEnabled) logger.Warn("No alternative tunnel provider is running; request not carried out");
        }

        public static void shutDownAllUDPAndHTTPTunnels(TunnelProperties tunnelProperties)
        {
            if (logger.IsInfoEnabled) logger.InfoFormat("Shut down of the UDP and HTTPS tunnels requested for task {0}", tunnelProperties.RemoteControlTaskId);
            ShutDownTunnels handler = ShutDownTunnelsRequested;
            if (handler != null) handler(tunnelProperties);
        }
    }
}
