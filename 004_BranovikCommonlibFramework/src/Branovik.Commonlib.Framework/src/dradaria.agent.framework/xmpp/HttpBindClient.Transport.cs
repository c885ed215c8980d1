using System;
using System.Net;
using System.Threading;
using System.Xml;
using dradaria.agent.framework.rpc;
using dradaria.agent.framework.serverproxy;

namespace dradaria.agent.framework.xmpp
{
    /// <summary>
    /// The HTTP binding (BOSH) transport: while ApplianceConfig.IsXMPPAllowed, a background thread keeps one long poll
    /// open on the server's "/http-bind" (held by the server up to 'wait' seconds); each &lt;message&gt; the server
    /// answers with is passed, as the text of its &lt;body&gt;, to XMPPEvents.XmppUpdate
    /// (e.g. "&lt;messageid&gt;1&lt;/messageid&gt;": check the config). Each new session the server opens (at the start, and
    /// again once the server is reached after a failure) is a new session id: the task handlers then fetch their config and tasks.
    /// </summary>
    public partial class HttpBindClient
    {
        public const string BindPath = "/http-bind";
        private const string BindNamespace = "http://jabber.org/protocol/httpbind";
        private const int WaitSeconds = 60;
        private const int RetryDelayMs = 10000;

        private Thread pollThread;
        private volatile bool stopping;

        public void Start()
        {
            lock (events)
            {
                if (pollThread != null)
                {
                    return;
                }
                stopping = false;
                pollThread = new Thread(Poll) { Name = "HttpBindClient", IsBackground = true };
                pollThread.Start();
            }
        }

        public void Stop()
        {
            stopping = true;
        }

        private void Poll()
        {
            string sid = null;
            long rid = new Random().Next(1, int.MaxValue);
            while (!stopping)
            {
                if (!ApplianceConfig.Instance.IsXMPPAllowed)
                {
                    sid = null;
                    Thread.Sleep(RetryDelayMs);
                    continue;
                }
                try
                {
                    string request = string.Format("<body xmlns='{0}' rid='{1}' wait='{2}' hold='1'{3}/>", BindNamespace, rid++, WaitSeconds,
                        sid == null ? "" : " sid='" + sid + "'");
                    string response;
                    using (WebClient client = new WebClient())
                    {
                        IWebProxy proxy = ServerProxy.GetWebProxy();
                        if (proxy != null)
                        {
                            client.Proxy = proxy;
                        }
                        client.Headers[HttpRequestHeader.ContentType] = "text/xml; charset=utf-8";
                        response = client.UploadString(ServerProxy.Instance.GetServerUrl(BindPath), request);
                    }

                    XmlDocument body = new XmlDocument();
                    body.LoadXml(response);
                    bool newSession = sid == null;
                    sid = body.DocumentElement.GetAttribute("sid");
                    if (newSession)
                    {
                        if (logger.IsInfoEnabled)
                        {
                            logger.InfoFormat("XMPP HTTP binding session {0} opened", sid);
                        }
                        StatusMachine.Instance.RaiseNewSessionIdReceived(ServerProxyType.NCP_SERVER);
                    }
                    foreach (XmlElement message in body.GetElementsByTagName("message"))
                    {
                        XmlNode text = message["body"];
                        if (text != null)
                        {
                            if (logger.IsInfoEnabled)
                            {
                                logger.InfoFormat("XMPP message received: {0}", text.InnerText);
                            }
                            events.RaiseXmppUpdate(text.InnerText);
                        }
                    }
                }
                catch (Exception e)
                {
                    if (logger.IsWarnEnabled)
                    {
                        logger.WarnFormat("XMPP HTTP binding poll failed: {0}", e.Message);
                    }
                    sid = null;
                    Thread.Sleep(RetryDelayMs);
                }
            }
            lock (events)
            {
                pollThread = null;
            }
        }
    }
}
