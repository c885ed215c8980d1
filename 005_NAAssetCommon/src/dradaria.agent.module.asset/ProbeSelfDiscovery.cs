using System;
using System.Collections.Generic;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

using dradaria.agent.framework;
using dradaria.agent.framework.serverproxy;

namespace dradaria.agent.module.asset
{
    /// <summary>The probe's own asset data (the "Probe Tag Discovery" job): its computer, operating system and
    /// network adapters as this machine reports them, with the asset tag as a property.</summary>
    public class ProbeSelfDiscovery
    {
        private readonly IAgentLog logger;

        public ProbeSelfDiscovery(IAgentLog logger)
        {
            this.logger = logger;
        }

        public T_AssetData DoSelfDiscoveryScan(List<T_KeyValuePair> keyValuePairs)
        {
            List<T_CimData> tCims = new List<T_CimData>();
            string hostName = Environment.MachineName;
            string domain = IPGlobalProperties.GetIPGlobalProperties().DomainName;

            Dictionary<string, string> computer = new Dictionary<string, string>();
            CimHelper.AddDataValue(computer, "NetbiosName", hostName);
            if (!string.IsNullOrEmpty(domain)) CimHelper.AddDataValue(computer, "Domain", domain);
            CimHelper.AddCimDataTable(tCims, "ComputerSystem", ComputerSystemKeys.FIELDS, ComputerSystemKeys.KEYS, computer);

            Dictionary<string, string> os = new Dictionary<string, string>();
            CimHelper.AddDataValue(os, "ReportedOS", Environment.OSVersion.VersionString);
            CimHelper.AddDataValue(os, "Version", Environment.OSVersion.Version.ToString());
            CimHelper.AddDataValue(os, "OSArchitecture", Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit");
            CimHelper.AddCimDataTable(tCims, "OperatingSystem", OperatingSystemKeys.FIELDS, OperatingSystemKeys.KEYS, os);

            List<Dictionary<string, string>> adapters = new List<Dictionary<string, string>>();
            List<Dictionary<string, string>> configurations = new List<Dictionary<string, string>>();
            string fqdn = hostName;
            foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                string mac = FormatMac(nic.GetPhysicalAddress());
                Dictionary<string, string> adapter = new Dictionary<string, string>();
                CimHelper.AddDataValue(adapter, "AdapterID", nic.Id);
                CimHelper.AddDataValue(adapter, "MACAddress", mac);
                CimHelper.AddDataValue(adapter, "Description", nic.Description);
                adapters.Add(adapter);
                foreach (UnicastIPAddressInformation address in nic.GetIPProperties().UnicastAddresses)
                {
                    if (address.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                    Dictionary<string, string> config = new Dictionary<string, string>();
                    CimHelper.AddDataValue(config, "Description", nic.Description);
                    CimHelper.AddDataValue(config, "MACAddress", mac);
                    CimHelper.AddDataValue(config, "IPAddresses", address.Address.ToString());
                    CimHelper.AddDataValue(config, "HostName", hostName);
                    configurations.Add(config);
                }
            }
            CimHelper.AddCimDataTable(tCims, "NetworkAdapter", NetworkAdapterKeys.FIELDS, NetworkAdapterKeys.KEYS, adapters.ToArray());
            CimHelper.AddCimDataTable(tCims, "NetworkAdapterConfiguration", NetworkAdapterConfigurationKeys.FIELDS, NetworkAdapterConfigurationKeys.KEYS, configurations.ToArray());
            try
            {
                fqdn = Dns.GetHostEntry(hostName).HostName;
            }
            catch (SocketException e)
            {
                if (logger.IsDebugEnabled) logger.DebugFormat("ProbeSelfDiscovery: {0} not resolved: {1}", hostName, e.Message);
            }
            string scanIP = configurations.Count > 0 ? configurations[0]["IPAddresses"] : IPAddress.Loopback.ToString();
            if (logger.IsDebugEnabled) logger.DebugFormat("ProbeSelfDiscovery: {0} ({1}), {2} adapter(s)", hostName, scanIP, adapters.Count);
            return CimHelper.CreateRemoteAssetData(hostName, scanIP, fqdn, tCims.ToArray(), keyValuePairs.ToArray());
        }

        private static string FormatMac(PhysicalAddress address)
        {
            byte[] bytes = address.GetAddressBytes();
            string[] parts = new string[bytes.Length];
            for (int i = 0; i < bytes.Length; i++) parts[i] = bytes[i].ToString("x2");
            return string.Join(":", parts);
        }
    }
}
