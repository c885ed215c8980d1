using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;

using dradaria.agent.framework;

namespace dradaria.agent.probe
{
    /// <summary>
    /// Asset data of a machine with Intel AMT, read from its management engine over WS-Management
    /// (http://host:16992/wsman, digest authentication with the AMT account): the system's identity
    /// (AMT_GeneralSettings, CIM_ComputerSystemPackage, CIM_Chassis, CIM_BIOSElement, the AMT firmware version).
    /// </summary>
    public class NAIntelAMTProbe
    {
        private static readonly AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(NAIntelAMTProbe)));

        private const int AmtPort = 16992;
        private const int TimeoutMs = 10000;
        private const string AmtUri = "http://intel.com/wbem/wscim/1/amt-schema/1/";
        private const string CimUri = "http://schemas.dmtf.org/wbem/wscim/1/cim-schema/2/";

        public enum AMT_QUERIES { COMPUTER, MEMORY, MEDIA, NETWORK, PROCESSOR }

        public enum AMT_ATTRIBUTES
        {
            AMT_UUID, name_and_version, manufacturer, model, serial_number, domain, hostname, amt_version, wirelessmanagementstate,
            Memory_Capacity,
            MEDIA_Capacity, MEDIA_Model, MEDIA_Serlal, ModelNumber, SerialNumber,
            MAC, Description, IPAddr,
            MaxSpeed, Model, CPU_ID, CPUType
        }

        private readonly IPAddress m_ipaddr;
        private readonly string m_user;
        private readonly string m_password;

        public NAIntelAMTProbe(IPAddress ipaddr, string userName, string password)
        {
            m_ipaddr = ipaddr;
            m_user = userName;
            m_password = password;
        }

        /// <summary>Reads the system's identity from AMT; false when AMT does not answer or refuses the account.</summary>
        public bool Scan(ref Dictionary<AMT_QUERIES, ArrayList> results)
        {
            results = new Dictionary<AMT_QUERIES, ArrayList>();
            try
            {
                XmlElement settings = Get(AmtUri + "AMT_GeneralSettings", null);
                XmlElement package = Get(CimUri + "CIM_ComputerSystemPackage", null);
                XmlElement chassis = Get(CimUri + "CIM_Chassis", null);
                XmlElement bios = Get(CimUri + "CIM_BIOSElement", null);
                XmlElement firmware = Get(CimUri + "CIM_SoftwareIdentity", "InstanceID=AMT");

                Dictionary<AMT_ATTRIBUTES, string> computer = new Dictionary<AMT_ATTRIBUTES, string>();
                computer[AMT_ATTRIBUTES.AMT_UUID] = Value(package, "PlatformGUID");
                computer[AMT_ATTRIBUTES.name_and_version] = Value(bios, "Version");
                computer[AMT_ATTRIBUTES.manufacturer] = Value(chassis, "Manufacturer");
                computer[AMT_ATTRIBUTES.model] = Value(chassis, "Model");
                computer[AMT_ATTRIBUTES.serial_number] = Value(chassis, "SerialNumber");
                computer[AMT_ATTRIBUTES.domain] = Value(settings, "DomainName");
                computer[AMT_ATTRIBUTES.hostname] = Value(settings, "HostName");
                computer[AMT_ATTRIBUTES.amt_version] = Value(firmware, "VersionString");
                results[AMT_QUERIES.COMPUTER] = new ArrayList { computer };
                return true;
            }
            catch (Exception e)
            {
                if (Logger.IsDebugEnabled) Logger.DebugFormat("{0} AMT scan failed: {1}", m_ipaddr, e.Message);
                return false;
            }
        }

        private static string Value(XmlElement instance, string name)
        {
            foreach (XmlNode node in instance.ChildNodes)
            {
                if (node.LocalName == name) return node.InnerText;
            }
            return null;
        }

        /// <summary>WS-Management Get of one instance of resourceUri (selector "Name=Value" when the class has several).</summary>
        private XmlElement Get(string resourceUri, string selector)
        {
            string selectorSet = "";
            if (selector != null)
            {
                string[] pair = selector.Split('=');
                selectorSet = "<w:SelectorSet><w:Selector Name=\"" + pair[0] + "\">" + pair[1] + "</w:Selector></w:SelectorSet>";
            }
            string url = "http://" + m_ipaddr + ":" + AmtPort + "/wsman";
            string envelope =
                "<s:Envelope xmlns:s=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:a=\"http://schemas.xmlsoap.org/ws/2004/08/addressing\" xmlns:w=\"http://schemas.dmtf.org/wbem/wsman/1/wsman.xsd\">" +
                "<s:Header><a:To>" + url + "</a:To><w:ResourceURI s:mustUnderstand=\"true\">" + resourceUri + "</w:ResourceURI>" +
                "<a:ReplyTo><a:Address>http://schemas.xmlsoap.org/ws/2004/08/addressing/role/anonymous</a:Address></a:ReplyTo>" +
                "<a:Action s:mustUnderstand=\"true\">http://schemas.xmlsoap.org/ws/2004/09/transfer/Get</a:Action>" +
                "<a:MessageID>uuid:" + Guid.NewGuid() + "</a:MessageID>" + selectorSet + "</s:Header><s:Body/></s:Envelope>";

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "application/soap+xml;charset=UTF-8";
            request.Timeout = TimeoutMs;
            request.KeepAlive = false;
            CredentialCache credentials = new CredentialCache();
            credentials.Add(new Uri(url), "Digest", new NetworkCredential(m_user, m_password));
            request.Credentials = credentials;
            byte[] body = Encoding.UTF8.GetBytes(envelope);
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(body, 0, body.Length);
            }
            XmlDocument reply = new XmlDocument();
            reply.XmlResolver = null;
            using (WebResponse response = request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            {
                reply.Load(stream);
            }
            XmlNode bodyNode = reply.DocumentElement.LastChild;
            XmlElement instance = bodyNode == null ? null : bodyNode.FirstChild as XmlElement;
            if (instance == null)
            {
                throw new InvalidDataException("AMT returned no " + resourceUri);
            }
            return instance;
        }
    }
}
