using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using dradaria.agent.framework;
using dradaria.agent.framework.amt;
using dradaria.agent.framework.exception;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;

namespace dradaria.agent.module.RemoteExecutionModule
{
    /// <summary>
    /// A task that sends one Intel AMT SOAP request to each target (port 16992, HTTP digest authentication with the
    /// task's AMT account) and records each device's result; an unreachable device or a non-zero PT_STATUS fails it.
    /// </summary>
    abstract class AmtSoapTask : RemoteExecutionBase
    {
        protected string m_amtUser;
        protected string m_amtPass;
        protected int m_timeOut = 2; // minutes

        protected override void ParseParameter(Hashtable taskParameter)
        {
            base.ParseParameter(taskParameter);
            ParseParameter(taskParameter, Keys.TIMEOUT_VAL, ref m_timeOut, 2);
            ParseParameter(taskParameter, Keys.INTELAMT_USER, ref m_amtUser);
            ParseParameter(taskParameter, Keys.INTERAMT_PASSWORD, ref m_amtPass);
        }

        public override T_RemoteExecutionTaskResult Execute(Hashtable taskParameter)
        {
            activityResultList.Clear();
            ParseParameter(taskParameter);
            foreach (RemoteExecutionTarget target in m_Target2List)
            {
                try
                {
                    RunOnTarget(target.URI);
                    CreateActivityResultData(target.URI, CredentialsConfig.Instance.AMTUserName, 0, NLocalMsg.Get_Exception_String("AG_STA_CMN_001", 0));
                }
                catch (Exception e)
                {
                    if (Logger.IsWarnEnabled) Logger.WarnFormat("{0} on {1} failed: {2}", GetType().Name, target.URI, e.Message);
                    CreateActivityResultData(target.URI, CredentialsConfig.Instance.AMTUserName, 1, e.Message);
                }
            }
            return GenerateTaskResult();
        }

        /// <summary>Does the task's work on one device; throws with the reason when it fails.</summary>
        protected abstract void RunOnTarget(string target);

        /// <summary>Sends a SOAP request (the body element's inner XML given) to the AMT service and returns the response body.</summary>
        protected XmlElement InvokeAmt(string target, string servicePath, string ns, string operation, string innerXml)
        {
            string url = "http://" + target + ":16992/" + servicePath;
            string envelope = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>"
                + "<" + operation + " xmlns=\"" + ns + "\">" + innerXml + "</" + operation + "></soap:Body></soap:Envelope>";
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "POST";
            request.ContentType = "text/xml; charset=utf-8";
            request.Headers.Add("SOAPAction", "\"" + ns + "#" + operation + "\"");
            request.Credentials = new NetworkCredential(m_amtUser, m_amtPass);
            request.Timeout = m_timeOut * 60 * 1000;
            request.KeepAlive = false;
            request.Proxy = ServerProxy.GetWebProxy();
            byte[] body = Encoding.UTF8.GetBytes(envelope);
            using (Stream stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
            var doc = new XmlDocument();
            using (WebResponse response = request.GetResponse())
            using (Stream stream = response.GetResponseStream())
                doc.Load(stream);
            var nsm = new XmlNamespaceManager(doc.NameTable);
            nsm.AddNamespace("soap", "http://schemas.xmlsoap.org/soap/envelope/");
            XmlElement result = (XmlElement)doc.SelectSingleNode("/soap:Envelope/soap:Body/*", nsm);
            XmlNode status = result == null ? null : result.SelectSingleNode("*[local-name()='Status']");
            uint code = status == null ? 1 : uint.Parse(status.InnerText);
            if (code != 0)
                throw new GenericException(target + NLocalMsg.Get_Exception_String("AG_ERR_REMO_043", 3) + AMTConstants.ConvertStatusToString((AMTConstants.INTEL_PT_STATUS)code));
            return result;
        }
    }

    /// <summary>
    /// System Defense (Intel AMT circuit breaker): enables the device's network-isolation policy given by the task
    /// (SystemDefensePolicyHandle) on its wired interface, or disables the active policies (SystemDefenseAction=Disable).
    /// </summary>
    class CircuitBreaker : AmtSoapTask
    {
        private const string NS = "http://schemas.intel.com/platform/client/CircuitBreaker/2004/01";
        private string action;
        private string policyHandle;

        protected override void ParseParameter(Hashtable taskParameter)
        {
            base.ParseParameter(taskParameter);
            ParseParameter(taskParameter, "SystemDefenseAction", ref action, "Enable");
            ParseParameter(taskParameter, "SystemDefensePolicyHandle", ref policyHandle, "");
            if (action.Equals("Enable", StringComparison.OrdinalIgnoreCase) && string.IsNullOrEmpty(policyHandle))
                throw new MissingParameterException(NLocalMsg.Get_Exception_String("AG_ERR_DEF_002", 2) + ": SystemDefensePolicyHandle");
        }

        protected override void RunOnTarget(string target)
        {
            if (action.Equals("Disable", StringComparison.OrdinalIgnoreCase))
                InvokeAmt(target, "CircuitBreakerService", NS, "CbPolicyDisable", "<HardwareInterface>wired</HardwareInterface>");
            else
                InvokeAmt(target, "CircuitBreakerService", NS, "CbPolicyEnable",
                    "<EnabledPolicies><HardwareInterface>wired</HardwareInterface><PolicyCreationHandle>" + SecurityElement(policyHandle) + "</PolicyCreationHandle></EnabledPolicies>");
        }

        private static string SecurityElement(string text)
        {
            return System.Security.SecurityElement.Escape(text);
        }
    }

    /// <summary>
    /// Centrino wireless update: adds (or replaces) the task's wireless profile in the device's Intel AMT
    /// (WirelessProfileName, WirelessSSID, WirelessPassPhrase; WPA2-PSK, AES).
    /// </summary>
    class AMTWirelessManagementTask : AmtSoapTask
    {
        private const string NS = "http://schemas.intel.com/platform/client/WirelessConfiguration/2006/01";
        private string profileName;
        private string ssid;
        private string passPhrase;

        protected override void ParseParameter(Hashtable taskParameter)
        {
            base.ParseParameter(taskParameter);
            ParseParameter(taskParameter, "WirelessProfileName", ref profileName);
            ParseParameter(taskParameter, "WirelessSSID", ref ssid);
            ParseParameter(taskParameter, "WirelessPassPhrase", ref passPhrase);
        }

        protected override void RunOnTarget(string target)
        {
            string profile = "<Profile><ProfileName>" + Escape(profileName) + "</ProfileName><Priority>1</Priority><SSID>" + Escape(ssid)
                + "</SSID><Security><WPA2><Authentication><PSK><PassPhrase>" + Escape(passPhrase) + "</PassPhrase></PSK></Authentication>"
                + "<EncryptionAlgorithm>CCMP</EncryptionAlgorithm></WPA2></Security></Profile>";
            try
            {
                InvokeAmt(target, "WirelessConfigurationService", NS, "RemoveWirelessProfile", "<ProfileName>" + Escape(profileName) + "</ProfileName>");
            }
            catch (GenericException)
            {
                // no profile of that name yet
            }
            InvokeAmt(target, "WirelessConfigurationService", NS, "AddWirelessProfile", profile);
        }

        private static string Escape(string text)
        {
            return System.Security.SecurityElement.Escape(text);
        }
    }
}

namespace dradaria.agent.module.RemoteExecutionModule.ScriptableAMTPowerControl
{
    /// <summary>
    /// Power control driven by an "IntelScript" file: one command per line (PowerUp, PowerDown, PowerCycleReset,
    /// Wait seconds; # comments), run in order on each device through Intel AMT's RemoteControlService.
    /// </summary>
    class ScriptableAMTPowerControlTask : AmtSoapTask
    {
        private const uint INTEL_IANA_NUMBER = 343;
        private string downloadPath;
        private ExeFile script;

        protected override void ParseParameter(Hashtable taskParameter)
        {
            base.ParseParameter(taskParameter);
            ParseParameter(taskParameter, KEY_SERVERPATH, ref downloadPath);
            script = (ExeFile)m_fileToTransfer[0];
        }

        public override T_RemoteExecutionTaskResult Execute(Hashtable taskParameter)
        {
            ParseParameter(taskParameter);
            DownloadFile(downloadPath, script.Name, script.Digest);
            return base.Execute(taskParameter);
        }

        protected override void RunOnTarget(string target)
        {
            string path = Path.Combine(Path.Combine(Utility.ApplianceBaseDirectory, Keys.AgentCacheDirectory), script.Name);
            var service = new RemoteControlService
            {
                Url = "http://" + target + ":16992/RemoteControlService",
                Timeout = m_timeOut * 60 * 1000,
                Credentials = new NetworkCredential(m_amtUser, m_amtPass),
                Proxy = ServerProxy.GetWebProxy()
            };
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                string[] words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                byte command;
                switch (words[0].ToLowerInvariant())
                {
                    case "wait": Thread.Sleep(int.Parse(words[1]) * 1000); continue;
                    case "powerup": command = 0x11; break;
                    case "powerdown": command = 0x12; break;
                    case "powercyclereset": command = 0x13; break;
                    case "reset": command = 0x10; break;
                    default: throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_REMO_037", 2) + line);
                }
                if (Logger.IsInfoEnabled) Logger.InfoFormat("Intel AMT {0} on {1}", words[0], target);
                uint status = service.RemoteControl(command, INTEL_IANA_NUMBER, 0, false, 0, false, 0, false, 0, false);
                if (status != 0)
                    throw new GenericException(target + NLocalMsg.Get_Exception_String("AG_ERR_REMO_043", 3) + AMTConstants.ConvertStatusToString((AMTConstants.INTEL_PT_STATUS)status));
            }
        }
    }
}
