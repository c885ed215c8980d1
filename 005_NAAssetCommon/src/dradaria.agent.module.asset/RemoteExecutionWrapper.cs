using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

using dradaria.agent.framework;
using dradaria.agent.framework.util;
using dradaria.agent.framework.wmi.common;

namespace dradaria.agent.module.asset
{
    /// <summary>
    /// Discovery by running a command on a Windows machine that WMI queries did not describe: the command is
    /// started through WMI (Win32_Process.Create) with its output going to the machine's Windows\Temp, and the
    /// output is read back through the ADMIN$ share. Any failure on the way leaves the data as it was.
    /// </summary>
    public static class RemoteExecutionWrapper
    {
        /// <summary>Fills ReportedOS and Version from "ver" (e.g. "Microsoft Windows [Version 10.0.17763.1]").</summary>
        public static bool ExecuteOSDiscoveryScript(Dictionary<string, string> theOSData, string ip, string userName, string password, IAgentLog logger)
        {
            string output = Run("ver", "nable_os_discovery.txt", ip, userName, password, logger);
            if (output == null) return false;
            Match match = Regex.Match(output, @"(Microsoft Windows[^\[]*)\[Version ([0-9.]+)\]");
            if (!match.Success) return false;
            CimHelper.AddDataValue(theOSData, "ReportedOS", match.Groups[1].Value.Trim());
            CimHelper.AddDataValue(theOSData, "Version", match.Groups[2].Value);
            return true;
        }

        /// <summary>Fills the adapters and their configurations from "ipconfig /all" (description, physical and IPv4 addresses).</summary>
        public static bool ExecuteNetworkDiscoveryScript(List<Dictionary<string, string>> alNACs, List<Dictionary<string, string>> alNetAdapters,
            string ip, string userName, string password, IAgentLog logger)
        {
            string output = Run("ipconfig /all", "nable_net_discovery.txt", ip, userName, password, logger);
            if (output == null) return false;
            Dictionary<string, string> adapter = null;
            int index = 0;
            foreach (string raw in output.Split('\n'))
            {
                string line = raw.TrimEnd('\r');
                if (line.Length > 0 && !char.IsWhiteSpace(line[0]) && line.EndsWith(":"))
                {
                    adapter = new Dictionary<string, string>();
                    continue;
                }
                if (adapter == null) continue;
                Match field = Regex.Match(line, @"^\s+([^.:]+?)[ .]*:\s*(.*)$");
                if (!field.Success) continue;
                string name = field.Groups[1].Value, value = field.Groups[2].Value.Trim();
                if (name == "Description") adapter["Description"] = value;
                else if (name == "Physical Address" && value.Length > 0)
                {
                    CimHelper.AddDataValue(adapter, "MACAddress", value.Replace('-', ':').ToLower());
                    CimHelper.AddDataValue(adapter, "AdapterID", (index++).ToString());
                    alNetAdapters.Add(adapter);
                }
                else if (name.StartsWith("IPv4 Address") && adapter.ContainsKey("MACAddress"))
                {
                    Dictionary<string, string> config = new Dictionary<string, string>();
                    CimHelper.AddDataValue(config, "Description", CimHelper.FindDataValue(adapter, "Description"));
                    CimHelper.AddDataValue(config, "MACAddress", adapter["MACAddress"]);
                    CimHelper.AddDataValue(config, "IPAddresses", value.Replace("(Preferred)", "").Trim());
                    alNACs.Add(config);
                }
            }
            return alNACs.Count > 0;
        }

        /// <summary>The command's output, or null when it could not be run or read.</summary>
        private static string Run(string command, string outputName, string ip, string userName, string password, IAgentLog logger)
        {
            WMIConnection connection = new WMIConnection(ip, @"root\cimv2", userName, password);
            string share = @"\\" + ip + @"\ADMIN$";
            WNetConnection shareConnection = new WNetConnection(userName, password, share);
            try
            {
                uint started = new ProcessCommand(connection).CreateProcess("cmd.exe /c " + command + @" > %SystemRoot%\Temp\" + outputName, null, true);
                if (started != 0)
                {
                    if (logger.IsDebugEnabled) logger.DebugFormat("RemoteExecutionWrapper: '{0}' on {1} not started ({2})", command, ip, started);
                    return null;
                }
                string local = Path.Combine(Utility.GetTempFolder(), ip + "_" + outputName);
                FileIOHelper.CopySimple(shareConnection, share + @"\Temp\" + outputName, local, true);
                string output = File.ReadAllText(local);
                FileIOHelper.Delete(local, logger);
                return output;
            }
            catch (Exception e)
            {
                if (logger.IsDebugEnabled) logger.DebugFormat("RemoteExecutionWrapper: '{0}' on {1} failed: {2}", command, ip, e.Message);
                return null;
            }
            finally
            {
                shareConnection.Dispose();
                connection.Disconnect();
            }
        }
    }
}
