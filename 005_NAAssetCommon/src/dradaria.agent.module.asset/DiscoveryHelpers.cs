using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;

using dradaria.agent.framework;
using dradaria.agent.framework.wmi.common;

namespace dradaria.agent.module.asset
{
    /// <summary>Regular expression search as the scanner uses it.</summary>
    public static class RegexCommand
    {
        public static bool Search(string input, string pattern, bool ignoreCase)
        {
            return !string.IsNullOrEmpty(input) && Regex.IsMatch(input, pattern, ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None);
        }
    }

    public static class DiscoveryUtil
    {
        /// <summary>An application's display name without control characters and doubled blanks.</summary>
        public static string CleanupApplicationDisplayName(string displayName, IAgentLog logger)
        {
            if (displayName == null) return null;
            string clean = Regex.Replace(Regex.Replace(displayName, @"[\x00-\x1F\x7F]", ""), @"\s{2,}", " ").Trim();
            if (clean != displayName && logger.IsDebugEnabled) logger.DebugFormat("CleanupApplicationDisplayName: [{0}] -> [{1}]", displayName, clean);
            return clean;
        }
    }

    public static class LicenseUtil
    {
        private const string KeyChars = "BCDFGHJKMPQRTVWXY2346789";

        /// <summary>The licence channel of SoftwareLicensingProduct.Description ("..., VOLUME_KMSCLIENT channel" gives "VOLUME_KMSCLIENT").</summary>
        public static string GetLicenseType(string description)
        {
            Match match = Regex.Match(description ?? "", @",\s*([A-Za-z_]+) channel");
            return match.Success ? match.Groups[1].Value : string.Empty;
        }

        /// <summary>Decodes the product key from a DigitalProductId (base64 of the registry value).</summary>
        public static bool IsVolumeLicenseKey(string digitalProductId, out string productKey)
        {
            productKey = string.Empty;
            byte[] id;
            try
            {
                id = Convert.FromBase64String(digitalProductId ?? "");
            }
            catch (FormatException)
            {
                return false;
            }
            const int start = 52, length = 15;
            if (id.Length < start + length) return false;
            byte[] key = new byte[length];
            Array.Copy(id, start, key, 0, length);
            bool windows8 = ((key[14] / 6) & 1) != 0;
            key[14] = (byte)((key[14] & 0xF7) | ((windows8 ? 1 : 0) & 2) * 4);
            char[] chars = new char[25];
            int last = 0;
            for (int i = 24; i >= 0; i--)
            {
                int current = 0;
                for (int j = 14; j >= 0; j--)
                {
                    current = current * 256 ^ key[j];
                    key[j] = (byte)(current / 24);
                    current %= 24;
                }
                chars[i] = KeyChars[current];
                last = current;
            }
            string text = new string(chars);
            if (windows8)
            {
                text = text.Substring(1, last) + "N" + text.Substring(last + 1);
            }
            StringBuilder grouped = new StringBuilder();
            for (int i = 0; i < 25; i += 5)
            {
                if (grouped.Length > 0) grouped.Append('-');
                grouped.Append(text.Substring(i, 5));
            }
            productKey = grouped.ToString();
            return true;
        }
    }

    public static class HyperVHelper
    {
        public const string HyperVNameSpace = @"root\virtualization\v2";

        /// <summary>Msvm_ComputerSystem.EnabledState as text.</summary>
        public static string ConvertEnabledStateCodeToDescription(string code)
        {
            switch (code)
            {
                case "0": return "Unknown";
                case "1": return "Other";
                case "2": return "Running";
                case "3": return "Off";
                case "4": return "Shutting Down";
                case "5": return "Not Applicable";
                case "6": return "Enabled but Offline";
                case "7": return "In Test";
                case "8": return "Deferred";
                case "9": return "Quiesce";
                case "10": return "Starting";
                case "32768": return "Paused";
                case "32769": return "Suspended";
                case "32770": return "Starting";
                case "32771": return "Snapshotting";
                case "32773": return "Saving";
                case "32774": return "Stopping";
                case "32776": return "Pausing";
                case "32777": return "Resuming";
                default: return code;
            }
        }
    }

    public static class TeamViewerHelper
    {
        /// <summary>The TeamViewer id that a TeamViewer log file names last ("... ID: 123456789").</summary>
        public static bool GetTeamviewerVersionID(string logFile, ref string id)
        {
            if (!File.Exists(logFile)) return false;
            string found = null;
            foreach (string line in File.ReadAllLines(logFile))
            {
                Match match = Regex.Match(line, @"\bID:?\s*(\d{6,})");
                if (match.Success) found = match.Groups[1].Value;
            }
            if (found == null) return false;
            id = found;
            return true;
        }
    }

    public static class SQLInstancesHelper
    {
        private const uint HKEY_LOCAL_MACHINE = 0x80000002;

        /// <summary>The SQL Server instances that a machine's registry lists (read through WMI's StdRegProv),
        /// from the 64-bit and, on 64-bit Windows, the 32-bit registry view.</summary>
        public static void GetSQLInstancesFromRegistryRemote(ref ArrayList instances, string userName, string password, string host, bool is64Bit)
        {
            instances = new ArrayList();
            WMIConnection connection = new WMIConnection(host, @"root\default", userName, password);
            ManagementClass registry = new ManagementClass(connection.Scope, new ManagementPath("StdRegProv"), null);
            List<string> roots = new List<string> { @"SOFTWARE\Microsoft\Microsoft SQL Server" };
            if (is64Bit) roots.Add(@"SOFTWARE\Wow6432Node\Microsoft\Microsoft SQL Server");
            foreach (string root in roots)
            {
                string[] names = Call(registry, "EnumValues", root + @"\Instance Names\SQL", null)["sNames"] as string[];
                if (names == null) continue;
                foreach (string name in names)
                {
                    string id = Call(registry, "GetStringValue", root + @"\Instance Names\SQL", name)["sValue"] as string;
                    Dictionary<string, string> instance = new Dictionary<string, string>();
                    instance["InstanceName"] = name;
                    instance["ServiceName"] = name == "MSSQLSERVER" ? name : "MSSQL$" + name;
                    instance["Version"] = Call(registry, "GetStringValue", root + @"\" + id + @"\Setup", "Version")["sValue"] as string;
                    instance["Edition"] = Call(registry, "GetStringValue", root + @"\" + id + @"\Setup", "Edition")["sValue"] as string;
                    instance["Architecture"] = root.Contains("Wow6432Node") || !is64Bit ? "32-bit" : "64-bit";
                    instances.Add(instance);
                }
            }
        }

        private static ManagementBaseObject Call(ManagementClass registry, string method, string key, string name)
        {
            ManagementBaseObject input = registry.GetMethodParameters(method);
            input["hDefKey"] = HKEY_LOCAL_MACHINE;
            input["sSubKeyName"] = key;
            if (name != null) input["sValueName"] = name;
            return registry.InvokeMethod(method, input, null);
        }
    }

    public static class GetVolumeInformation
    {
        /// <summary>The physical drive (\\.\PHYSICALDRIVEn) that holds a local volume (e.g. "C:"), for fixed disks
        /// (drive type 3); empty for other drives or when WMI does not tell.</summary>
        public static string GetHardDriveName(string deviceId, string driveType, IAgentLog logger)
        {
            if (driveType != "3") return string.Empty;
            try
            {
                WQLCommand wql = new WQLCommand(new WMIConnection(".", @"root\cimv2", null, null));
                using (ManagementObjectCollection partitions = wql.ExecuteWQL("ASSOCIATORS OF {Win32_LogicalDisk.DeviceID='" + deviceId + "'} WHERE AssocClass = Win32_LogicalDiskToPartition"))
                {
                    foreach (ManagementBaseObject partition in partitions)
                    {
                        using (ManagementObjectCollection drives = wql.ExecuteWQL("ASSOCIATORS OF {Win32_DiskPartition.DeviceID='" + partition["DeviceID"] + "'} WHERE AssocClass = Win32_DiskDriveToDiskPartition"))
                        {
                            foreach (ManagementBaseObject drive in drives)
                            {
                                return Convert.ToString(drive["DeviceID"]);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                if (logger.IsDebugEnabled) logger.DebugFormat("GetHardDriveName({0}): {1}", deviceId, e.Message);
            }
            return string.Empty;
        }
    }
}
