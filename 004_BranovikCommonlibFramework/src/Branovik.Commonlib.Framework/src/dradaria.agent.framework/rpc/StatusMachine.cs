using System;
using log4net;

namespace dradaria.agent.framework
{
    /// <summary>Which part of the server connection handed out a new session id.</summary>
    public enum ServerProxyType
    {
        ScanTask,
        AssestDisco,
        InterfaceDisco,
        NCP_SERVER
    }

    public delegate void NewSessionIdReceivedEventHandler(object sender, ServerProxyType proxyType);
    public delegate void StatusBackToNormalEventHandler();
}

namespace dradaria.agent.framework.rpc
{
    /// <summary>The agent's run status.</summary>
    public enum AgentStatus
    {
        Normal,
        ConnectionFailure,
        Tunnel_Disconnected,
        STOP_WAITING,
        Stop
    }

    /// <summary>Holds the agent's status and tells the parts when it changes.</summary>
    public class StatusMachine
    {
        private static readonly AgentLog logger = new AgentLog(LogManager.GetLogger(typeof(StatusMachine)));
        public static readonly StatusMachine Instance = new StatusMachine();

        private AgentStatus status = AgentStatus.Normal;

        public event NewSessionIdReceivedEventHandler NewSessionIdReceived;
        public event StatusBackToNormalEventHandler StatusBackToNormal;

        private StatusMachine() { }

        public AgentStatus Status
        {
            get { lock (this) { return status; } }
            set
            {
                AgentStatus old;
                lock (this) { old = status; status = value; }
                if (old == value) return;
                if (logger.IsInfoEnabled) logger.InfoFormat("Agent status changed from {0} to {1}", old, value);
                if (value == AgentStatus.Normal && (old == AgentStatus.ConnectionFailure || old == AgentStatus.Tunnel_Disconnected))
                {
                    StatusBackToNormal?.Invoke();
                }
            }
        }

        /// <summary>Called by the server connection when the server hands out a new session id.</summary>
        public void RaiseNewSessionIdReceived(ServerProxyType proxyType)
        {
            if (logger.IsInfoEnabled) logger.InfoFormat("New session id received for {0}", proxyType);
            NewSessionIdReceived?.Invoke(this, proxyType);
        }
    }
}
