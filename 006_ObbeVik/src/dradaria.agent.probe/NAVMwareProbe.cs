using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security;
using System.Text;
using System.Xml;

using dradaria.agent.framework;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.module.asset;

namespace dradaria.agent.probe
{
    /// <summary>The VMware accounts (user name, password) and the ports a discovery job gives for VMware hosts.</summary>
    public class VMwareCredentals
    {
        public KeyValuePair<string, string>[] CredentialList = new KeyValuePair<string, string>[0];
        public List<int> CimPorts = new List<int> { 5989 };
        public List<int> WebServicesPorts = new List<int> { 443 };
    }

    /// <summary>
    /// Finds out whether a device is a VMware ESX host or a vCenter server through the vSphere web services
    /// (https://host:port/sdk, RetrieveServiceContent needs no login), and reads an ESX host's identity
    /// (name, vendor, model, UUID, memory) with the job's VMware accounts.
    /// </summary>
    public class NAVMwareProbe
    {
        private static readonly AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(NAVMwareProbe)));

        private const int TimeoutMs = 10000;
        private const string Vim = "urn:vim25";

        private readonly string m_ip;
        private readonly VMwareCredentals m_credentials;
        private string m_sdkUrl;
        private string m_apiType;
        private CookieContainer m_cookies = new CookieContainer();

        public NAVMwareProbe(string ip, VMwareCredentals credentials)
        {
            m_ip = ip;
            m_credentials = credentials;
        }

        /// <summary>Whether the device answered as a vCenter server (IsVmware or GetAssetDiscoData asks it).</summary>
        public bool IsVCenter
        {
            get { return m_apiType == "VirtualCenter"; }
        }

        /// <summary>Whether one of the web service ports answers as a VMware host or vCenter.</summary>
        public bool IsVmware()
        {
            foreach (int port in m_credentials.WebServicesPorts)
            {
                string url = "https://" + m_ip + ":" + port + "/sdk";
                try
                {
                    XmlElement content = Call(url, "<RetrieveServiceContent xmlns=\"" + Vim + "\"><_this type=\"ServiceInstance\">ServiceInstance</_this></RetrieveServiceContent>");
                    m_apiType = Text(content, "apiType");
                    m_sdkUrl = url;
                    if (Logger.IsDebugEnabled) Logger.DebugFormat("{0}: VMware {1} on port {2}", m_ip, m_apiType, port);
                    return true;
                }
                catch (Exception e)
                {
                    if (Logger.IsDebugEnabled) Logger.DebugFormat("{0}: no VMware web services on port {1}: {2}", m_ip, port, e.Message);
                }
            }
            return false;
        }

        /// <summary>The ESX host's ComputerSystem table; null when the device is no ESX host or no account logs in.</summary>
        public T_CimHolder GetAssetDiscoData()
        {
            if (m_sdkUrl == null && !IsVmware())
            {
                return null;
            }
            if (IsVCenter)
            {
                if (Logger.IsInfoEnabled) Logger.InfoFormat("{0} is a vCenter server: its hosts are discovered one by one", m_ip);
                return null;
            }
            foreach (KeyValuePair<string, string> account in m_credentials.CredentialList)
            {
                try
                {
                    Call(m_sdkUrl, "<Login xmlns=\"" + Vim + "\"><_this type=\"SessionManager\">ha-sessionmgr</_this><userName>" + SecurityElement.Escape(account.Key) +
                        "</userName><password>" + SecurityElement.Escape(account.Value) + "</password></Login>");
                }
                catch (Exception e)
                {
                    if (Logger.IsDebugEnabled) Logger.DebugFormat("{0}: VMware login as {1} failed: {2}", m_ip, account.Key, e.Message);
                    continue;
                }
                XmlElement result = Call(m_sdkUrl,
                    "<RetrieveProperties xmlns=\"" + Vim + "\"><_this type=\"PropertyCollector\">ha-property-collector</_this><specSet>" +
                    "<propSet><type>HostSystem</type><pathSet>name</pathSet><pathSet>summary.hardware.vendor</pathSet><pathSet>summary.hardware.model</pathSet>" +
                    "<pathSet>summary.hardware.uuid</pathSet><pathSet>summary.hardware.memorySize</pathSet></propSet>" +
                    "<objectSet><obj type=\"HostSystem\">ha-host</obj></objectSet></specSet></RetrieveProperties>");
                Dictionary<string, string> props = new Dictionary<string, string>();
                foreach (XmlNode prop in result.GetElementsByTagName("propSet", Vim))
                {
                    props[Text((XmlElement)prop, "name")] = Text((XmlElement)prop, "val");
                }
                Dictionary<string, string> computer = new Dictionary<string, string>();
                CimHelper.AddDataValue(computer, "NetbiosName", Find(props, "name"));
                CimHelper.AddDataValue(computer, "Manufacturer", Find(props, "summary.hardware.vendor"));
                CimHelper.AddDataValue(computer, "Model", Find(props, "summary.hardware.model"));
                CimHelper.AddDataValue(computer, "UUID", Find(props, "summary.hardware.uuid"));
                CimHelper.AddDataValue(computer, "TotalPhysicalMemory", Find(props, "summary.hardware.memorySize"));
                List<T_CimData> tables = new List<T_CimData>();
                CimHelper.AddCimDataTable(tables, "ComputerSystem", ComputerSystemKeys.FIELDS, ComputerSystemKeys.KEYS, computer);
                return new T_CimHolder { CimDataArray = tables.ToArray() };
            }
            return null;
        }

        private static string Find(Dictionary<string, string> values, string name)
        {
            string value;
            return values.TryGetValue(name, out value) ? value : null;
        }

        private static string Text(XmlElement parent, string name)
        {
            foreach (XmlNode node in parent.GetElementsByTagName(name, Vim))
            {
                return node.InnerText;
            }
            return null;
        }

        /// <summary>Posts one vim25 request and returns the body's response element (a SOAP fault throws).</summary>
        private XmlElement Call(string url, string request)
        {
            HttpWebRequest web = (HttpWebRequest)WebRequest.Create(url);
            web.Method = "POST";
            web.ContentType = "text/xml; charset=utf-8";
            web.Headers.Add("SOAPAction", "urn:vim25/5.0");
            web.Timeout = TimeoutMs;
            web.CookieContainer = m_cookies;
            web.ServerCertificateValidationCallback = (sender, certificate, chain, errors) => true; // hosts carry self-signed certificates
            byte[] body = Encoding.UTF8.GetBytes("<soapenv:Envelope xmlns:soapenv=\"http://schemas.xmlsoap.org/soap/envelope/\"><soapenv:Body>" + request + "</soapenv:Body></soapenv:Envelope>");
            using (Stream stream = web.GetRequestStream())
            {
                stream.Write(body, 0, body.Length);
            }
            XmlDocument reply = new XmlDocument();
            reply.XmlResolver = null;
            using (WebResponse response = web.GetResponse())
            using (Stream stream = response.GetResponseStream())
            {
                reply.Load(stream);
            }
            XmlNodeList bodies = reply.GetElementsByTagName("Body", "http://schemas.xmlsoap.org/soap/envelope/");
            XmlElement answer = bodies.Count == 0 ? null : bodies[0].FirstChild as XmlElement;
            if (answer == null || answer.LocalName == "Fault")
            {
                throw new InvalidDataException("vSphere request failed: " + (answer == null ? "empty reply" : answer.InnerText));
            }
            return answer;
        }
    }
}
