using dradaria.agent.framework.serverproxy;
using log4net;

namespace dradaria.agent.framework.xmpp
{
    /// <summary>The pushes that the server sends over XMPP: a check-config with the new signatures, and update notices.</summary>
    public class XMPPEvents
    {
        public delegate void XMPPCheckConfigHandler(T_KeyValuePair[] checkConfigData);
        public delegate void XmppUpdateHandler(string xmppMsg);

        public event XMPPCheckConfigHandler XMPPCheckConfigMessageReceived;
        public event XmppUpdateHandler XmppUpdate;

        public void RaiseCheckConfig(T_KeyValuePair[] checkConfigData)
        {
            XMPPCheckConfigMessageReceived?.Invoke(checkConfigData);
        }

        public void RaiseXmppUpdate(string xmppMsg)
        {
            XmppUpdate?.Invoke(xmppMsg);
        }
    }

    /// <summary>The agent's XMPP (HTTP binding) connection to the server; it passes what the server pushes to XMPPEvents.</summary>
    public partial class HttpBindClient
    {
        private static readonly AgentLog logger = new AgentLog(LogManager.GetLogger(typeof(HttpBindClient)));
        public static readonly HttpBindClient Instance = new HttpBindClient();

        private readonly XMPPEvents events = new XMPPEvents();

        private HttpBindClient() { }

        public XMPPEvents GetXMPPEventHandler() { return events; }
    }
}
