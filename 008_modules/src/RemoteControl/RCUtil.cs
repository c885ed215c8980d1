using System;
using System.Net.Sockets;
using System.Text;
using dradaria.agent.framework;
using dradaria.agent.framework.util;
using log4net;
using Microsoft.Win32;

namespace RemoteControl
{
    /// <summary>Helpers shared by the remote-control wrappers: installed NRM version, application probes on local ports.</summary>
    public static class RCUtil
    {
        private const string NRM_DISPLAY_NAME = "N-able Remote Manager";
        private static readonly AgentLog logger = new AgentLog(LogManager.GetLogger(typeof(RCUtil)));

        /// <summary>The DisplayVersion of the installed NRM (RSM 10 and later) from the uninstall keys; null when it is not installed.</summary>
        public static Version GetNRMVersion()
        {
            string[] baseKeys = Utility.Is64BitWindows()
                ? new[] { @"Software\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall", @"Software\Microsoft\Windows\CurrentVersion\Uninstall" }
                : new[] { @"Software\Microsoft\Windows\CurrentVersion\Uninstall" };
            foreach (string baseKey in baseKeys)
            {
                using (RegistryKey uninstall = Registry.LocalMachine.OpenSubKey(baseKey))
                {
                    if (uninstall == null) continue;
                    foreach (string name in uninstall.GetSubKeyNames())
                    {
                        using (RegistryKey product = uninstall.OpenSubKey(name))
                        {
                            if (product == null || !NRM_DISPLAY_NAME.Equals(product.GetValue("DisplayName") as string)) continue;
                            string version = product.GetValue("DisplayVersion") as string;
                            if (logger.IsInfoEnabled) logger.InfoFormat("NRM version {0} detected", version);
                            return string.IsNullOrEmpty(version) ? null : new Version(version);
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>The installed NRM version as text; null when NRM is not installed.</summary>
        public static string GetNRMVersionAsString()
        {
            Version version = GetNRMVersion();
            return version == null ? null : version.ToString();
        }

        /// <summary>True when an application answers on 127.0.0.1:port with the protocol's greeting (e.g. "RFB" for VNC).</summary>
        public static bool TestAvailablility(int port, string protocol)
        {
            try
            {
                using (var client = new TcpClient())
                {
                    client.ReceiveTimeout = 5000;
                    client.Connect("127.0.0.1", port);
                    byte[] buffer = new byte[64];
                    int read = client.GetStream().Read(buffer, 0, buffer.Length);
                    string greeting = Encoding.ASCII.GetString(buffer, 0, read);
                    if (logger.IsDebugEnabled) logger.DebugFormat("TestAvailablility: port {0} answered \"{1}\"", port, greeting.Trim());
                    return greeting.StartsWith(protocol, StringComparison.OrdinalIgnoreCase);
                }
            }
            catch (Exception ex)
            {
                if (logger.IsWarnEnabled) logger.WarnFormat("TestAvailablility: port {0}: {1}", port, ex.Message);
                return false;
            }
        }
    }
}
