using System;
using System.Collections;
using System.Collections.Generic;
using System.Management;
using System.Net;
using Microsoft.Win32;

using dradaria.agent.framework;
using dradaria.agent.framework.wmi.common;

namespace dradaria.agent.probe
{
    /// <summary>
    /// Asset data of a Windows machine through WMI: one WQL query (or registry read) per WMI_QUERIES member;
    /// each result is a list of records (property name to value as text). Registry data is read through
    /// WMI's StdRegProv on a remote machine and from the registry itself on the local one.
    /// </summary>
    public class NAWmiProbe
    {
        private static readonly AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(NAWmiProbe)));

        private const string Cimv2 = @"root\cimv2";
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        private const uint HKEY_LOCAL_MACHINE = 0x80000002;

        public enum WMI_QUERIES
        {
            WQL_Win32_ComputerSystem,
            WQL_Win32_ComputerSystemProduct,
            WQL_Win32_PhysicalMemory,
            WQL_Win32_PhysicalMemoryArray,
            WQL_Win32_SystemEnclosure,
            WQL_Win32_OperatingSystem,
            WQL_Win32_OperatingSystem_FULL,
            WQL_Win32_Processor,
            WQL_Win32_NetworkAdapter,
            WQL_Win32_NetworkAdapterConfiguration,
            WQL_Win32_Share,
            WQL_Win32_NetWorkConnection,
            WQL_Win32_PageFile,
            WQL_Win32_QuickFixEngineering,
            WQL_Win32_VideoController,
            WQL_Win32_DiskDrive,
            WQL_Win32_CDROMDrive,
            WQL_Win32_PhysicalMedia,
            WQL_Win32_LogicalDisk,
            WQL_Win32_Service,
            WQL_Win32_USBController,
            WQL_Win32_Printer,
            WQL_Win32_BIOS,
            WQL_Win32_Battery,
            WQL_Win32_BaseBoard,
            WQL_MSNdis_80211_ServiceSetIdentifier,
            WQL_Win32_ServerFeature,
            WQL_SoftwareLicenseService,
            WQL_Msvm_ComputerSystem,
            WQL_Win32_ApplicationPool,
            WQL_Win32_WebService,
            WQL_NcentralAssetTag,
            WQL_TEAMVIEWER_Registry,
            PA_Environment,
            REG_Uninstall,
            REG_LicenseInfo,
            REG_NcentralAssetTag,
            REG_NcTag_AgentFileLocation,
            REG_NcTag_ProbeFileLocation
        }

        /// <summary>The WQL of each query: namespace and statement.</summary>
        private static readonly Dictionary<WMI_QUERIES, string[]> WQL = new Dictionary<WMI_QUERIES, string[]>
        {
            { WMI_QUERIES.WQL_Win32_ComputerSystem, new[] { Cimv2, "SELECT Domain, Manufacturer, Model, Name, SystemType FROM Win32_ComputerSystem" } },
            { WMI_QUERIES.WQL_Win32_ComputerSystemProduct, new[] { Cimv2, "SELECT IdentifyingNumber, UUID FROM Win32_ComputerSystemProduct" } },
            { WMI_QUERIES.WQL_Win32_PhysicalMemory, new[] { Cimv2, "SELECT Capacity, DeviceLocator, Manufacturer, MemoryType, PartNumber, SerialNumber, Speed FROM Win32_PhysicalMemory" } },
            { WMI_QUERIES.WQL_Win32_PhysicalMemoryArray, new[] { Cimv2, "SELECT MemoryDevices FROM Win32_PhysicalMemoryArray" } },
            { WMI_QUERIES.WQL_Win32_SystemEnclosure, new[] { Cimv2, "SELECT ChassisTypes FROM Win32_SystemEnclosure" } },
            { WMI_QUERIES.WQL_Win32_OperatingSystem, new[] { Cimv2, "SELECT Caption, CSDVersion, InstallDate, LastBootUpTime, LocalDateTime, Manufacturer, OSType, ProductType, SerialNumber, ServicePackMajorVersion, ServicePackMinorVersion, Version FROM Win32_OperatingSystem" } },
            { WMI_QUERIES.WQL_Win32_OperatingSystem_FULL, new[] { Cimv2, "SELECT Caption, CSDVersion, InstallDate, LastBootUpTime, LocalDateTime, Manufacturer, OperatingSystemSKU, OSArchitecture, OSProductSuite, OSType, OtherTypeDescription, ProductType, SerialNumber, ServicePackMajorVersion, ServicePackMinorVersion, SuiteMask, Version FROM Win32_OperatingSystem" } },
            { WMI_QUERIES.WQL_Win32_Processor, new[] { Cimv2, "SELECT Description, DeviceID, MaxClockSpeed, Name, NumberOfCores, ProcessorId, ProcessorType, SocketDesignation FROM Win32_Processor" } },
            { WMI_QUERIES.WQL_Win32_NetworkAdapter, new[] { Cimv2, "SELECT Description, DeviceID, MACAddress FROM Win32_NetworkAdapter" } },
            { WMI_QUERIES.WQL_Win32_NetworkAdapterConfiguration, new[] { Cimv2, "SELECT DefaultIPGateway, Description, DHCPServer, DNSServerSearchOrder, IPAddress, MACAddress FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled = TRUE" } },
            { WMI_QUERIES.WQL_Win32_Share, new[] { Cimv2, "SELECT Name, Path FROM Win32_Share" } },
            { WMI_QUERIES.WQL_Win32_NetWorkConnection, new[] { Cimv2, "SELECT LocalName, RemotePath FROM Win32_NetworkConnection" } },
            { WMI_QUERIES.WQL_Win32_PageFile, new[] { Cimv2, "SELECT Name, FileSize FROM Win32_PageFile" } },
            { WMI_QUERIES.WQL_Win32_QuickFixEngineering, new[] { Cimv2, "SELECT Caption, Description, HotFixID, InstallDate FROM Win32_QuickFixEngineering" } },
            { WMI_QUERIES.WQL_Win32_VideoController, new[] { Cimv2, "SELECT AdapterRAM, Description, DeviceID, Name FROM Win32_VideoController" } },
            { WMI_QUERIES.WQL_Win32_DiskDrive, new[] { Cimv2, "SELECT Capabilities, DeviceID, MediaType, Model, Size FROM Win32_DiskDrive" } },
            { WMI_QUERIES.WQL_Win32_CDROMDrive, new[] { Cimv2, "SELECT Capabilities, DeviceID, MediaType, Size FROM Win32_CDROMDrive" } },
            { WMI_QUERIES.WQL_Win32_PhysicalMedia, new[] { Cimv2, "SELECT SerialNumber, Tag FROM Win32_PhysicalMedia" } },
            { WMI_QUERIES.WQL_Win32_LogicalDisk, new[] { Cimv2, "SELECT DeviceID, DriveType, ProviderName, Size FROM Win32_LogicalDisk" } },
            { WMI_QUERIES.WQL_Win32_Service, new[] { Cimv2, "SELECT Caption, Name, PathName, StartMode, StartName FROM Win32_Service" } },
            { WMI_QUERIES.WQL_Win32_USBController, new[] { Cimv2, "SELECT Caption, Manufacturer, Status FROM Win32_USBController" } },
            { WMI_QUERIES.WQL_Win32_Printer, new[] { Cimv2, "SELECT Default, DriverName, Name, PortName FROM Win32_Printer" } },
            { WMI_QUERIES.WQL_Win32_BIOS, new[] { Cimv2, "SELECT CurrentLanguage, Manufacturer, ReleaseDate, SerialNumber, SMBIOSBIOSVersion, SMBIOSMajorVersion, SMBIOSMinorVersion FROM Win32_BIOS" } },
            { WMI_QUERIES.WQL_Win32_Battery, new[] { Cimv2, "SELECT BatteryStatus, Chemistry, DesignCapacity, DeviceID, FullChargeCapacity, Name FROM Win32_Battery" } },
            { WMI_QUERIES.WQL_Win32_BaseBoard, new[] { Cimv2, "SELECT Manufacturer, Product, SerialNumber, Version FROM Win32_BaseBoard" } },
            { WMI_QUERIES.WQL_MSNdis_80211_ServiceSetIdentifier, new[] { @"root\wmi", "SELECT InstanceName, Ndis80211SsId FROM MSNdis_80211_ServiceSetIdentifier WHERE Active = TRUE" } },
            { WMI_QUERIES.WQL_Win32_ServerFeature, new[] { Cimv2, "SELECT ID, Name, ParentID FROM Win32_ServerFeature" } },
            { WMI_QUERIES.WQL_SoftwareLicenseService, new[] { Cimv2, "SELECT Description, PartialProductKey FROM SoftwareLicensingProduct WHERE PartialProductKey IS NOT NULL AND ApplicationID = '55c92734-d682-4d71-983e-d6ec3f16059f'" } },
            { WMI_QUERIES.WQL_Msvm_ComputerSystem, new[] { @"root\virtualization\v2", "SELECT Caption, ElementName, EnabledState, InstallDate, ProcessID, StatusDescriptions FROM Msvm_ComputerSystem" } },
            { WMI_QUERIES.WQL_Win32_ApplicationPool, new[] { @"root\WebAdministration", "SELECT Name, CurrentApplicationPoolState FROM ApplicationPool" } },
            { WMI_QUERIES.WQL_Win32_WebService, new[] { @"root\MicrosoftIISv2", "SELECT Name, Description FROM IIsWebService" } },
            { WMI_QUERIES.WQL_NcentralAssetTag, new[] { @"root\cimv2\NcentralAsset", "SELECT Id, UUID FROM NcentralAssetTag" } },
            { WMI_QUERIES.PA_Environment, new[] { Cimv2, "SELECT VariableValue FROM Win32_Environment WHERE Name = 'PROCESSOR_ARCHITECTURE' AND SystemVariable = TRUE" } },
        };

        private readonly bool m_remote;

        /// <summary>remote: the machine is not this one (registry data is then read through StdRegProv).</summary>
        public NAWmiProbe(bool remote)
        {
            m_remote = remote;
        }

        /// <summary>Runs every query on the machine; true when WMI answered (the first query succeeded).
        /// Queries that fail later are left out of the results.</summary>
        public bool Scan(WMIConnection connection, IPAddress ipaddr, ref Dictionary<WMI_QUERIES, ArrayList> results)
        {
            results = new Dictionary<WMI_QUERIES, ArrayList>();
            try
            {
                connection.Connect();
            }
            catch (Exception e)
            {
                if (Logger.IsDebugEnabled) Logger.DebugFormat("{0} WMI connection failed: {1}", ipaddr, e.Message);
                return false;
            }

            Dictionary<string, WMIConnection> connections = new Dictionary<string, WMIConnection>();
            connections[Cimv2] = connection;
            foreach (KeyValuePair<WMI_QUERIES, string[]> query in WQL)
            {
                try
                {
                    WMIConnection scope;
                    if (!connections.TryGetValue(query.Value[0], out scope))
                    {
                        scope = connection.ForNamespace(query.Value[0]);
                        connections[query.Value[0]] = scope;
                    }
                    results[query.Key] = RunWQL(scope, query.Value[1]);
                }
                catch (Exception e)
                {
                    if (query.Key == WMI_QUERIES.WQL_Win32_ComputerSystem)
                    {
                        if (Logger.IsDebugEnabled) Logger.DebugFormat("{0} WMI query failed: {1}", ipaddr, e.Message);
                        return false;
                    }
                    if (Logger.IsDebugEnabled) Logger.DebugFormat("{0} WMI query {1} failed: {2}", ipaddr, query.Key, e.Message);
                }
            }

            ReadRegistry(connection, results);
            return true;
        }

        private static ArrayList RunWQL(WMIConnection connection, string wql)
        {
            ArrayList records = new ArrayList();
            using (ManagementObjectCollection rows = new WQLCommand(connection).ExecuteWQL(wql))
            {
                foreach (ManagementBaseObject row in rows)
                {
                    NAProbeResults<string, string> record = new NAProbeResults<string, string>();
                    foreach (PropertyData property in row.Properties)
                    {
                        record.Add(property.Name, ToText(property.Value));
                    }
                    records.Add(record);
                }
            }
            return records;
        }

        private static string ToText(object value)
        {
            if (value == null) return null;
            Array array = value as Array;
            if (array != null && !(value is byte[]))
            {
                List<string> parts = new List<string>();
                foreach (object item in array) parts.Add(Convert.ToString(item));
                return string.Join(",", parts.ToArray());
            }
            byte[] bytes = value as byte[];
            if (bytes != null) return Convert.ToBase64String(bytes);
            return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>The registry based queries: installed programs, the Windows product key, the asset tag and
        /// the install folders of the agent and the probe.</summary>
        private void ReadRegistry(WMIConnection connection, Dictionary<WMI_QUERIES, ArrayList> results)
        {
            IRegistryReader reader = m_remote ? (IRegistryReader)new StdRegProvReader(connection.ForNamespace(@"root\default")) : new LocalRegistryReader();
            TryRead(results, WMI_QUERIES.REG_Uninstall, () => ReadUninstall(reader, UninstallKey, new[] { "DisplayName", "ParentDisplayName", "Publisher", "DisplayVersion", "InstallDate" }));
            TryRead(results, WMI_QUERIES.WQL_TEAMVIEWER_Registry, () => ReadUninstall(reader, UninstallKey, new[] { "DisplayName", "DisplayVersion", "InstallLocation" }));
            TryRead(results, WMI_QUERIES.REG_LicenseInfo, () => ReadValues(reader, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", new[] { "DigitalProductId" }));
            TryRead(results, WMI_QUERIES.REG_NcentralAssetTag, () => ReadValues(reader, @"SOFTWARE\N-able Technologies\NcentralAsset", new[] { "NcentralAssetTag" }));
            TryRead(results, WMI_QUERIES.REG_NcTag_AgentFileLocation, () => ReadValues(reader, @"SOFTWARE\N-able Technologies\Windows Agent", new[] { "WorkingDir" }));
            TryRead(results, WMI_QUERIES.REG_NcTag_ProbeFileLocation, () => ReadValues(reader, @"SOFTWARE\N-able Technologies\Windows Software Probe", new[] { "WorkingDir" }));
        }

        private static void TryRead(Dictionary<WMI_QUERIES, ArrayList> results, WMI_QUERIES query, Func<ArrayList> read)
        {
            try
            {
                ArrayList records = read();
                if (records != null) results[query] = records;
            }
            catch (Exception e)
            {
                if (Logger.IsDebugEnabled) Logger.DebugFormat("Registry query {0} failed: {1}", query, e.Message);
            }
        }

        private static ArrayList ReadUninstall(IRegistryReader reader, string key, string[] names)
        {
            ArrayList records = new ArrayList();
            foreach (string subKey in reader.SubKeys(key))
            {
                ArrayList one = ReadValues(reader, key + @"\" + subKey, names);
                if (one != null) records.AddRange(one);
            }
            return records;
        }

        private static ArrayList ReadValues(IRegistryReader reader, string key, string[] names)
        {
            NAProbeResults<string, string> record = new NAProbeResults<string, string>();
            bool any = false;
            foreach (string name in names)
            {
                string value = reader.Value(key, name);
                any |= value != null;
                record.Add(name, value);
            }
            return any ? new ArrayList { record } : null;
        }

        private interface IRegistryReader
        {
            string[] SubKeys(string key);
            string Value(string key, string name);
        }

        private class LocalRegistryReader : IRegistryReader
        {
            public string[] SubKeys(string key)
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(key))
                {
                    return k == null ? new string[0] : k.GetSubKeyNames();
                }
            }

            public string Value(string key, string name)
            {
                using (RegistryKey k = Registry.LocalMachine.OpenSubKey(key))
                {
                    return k == null ? null : ToText(k.GetValue(name));
                }
            }
        }

        private class StdRegProvReader : IRegistryReader
        {
            private readonly ManagementClass registry;

            public StdRegProvReader(WMIConnection connection)
            {
                registry = new ManagementClass(connection.Scope, new ManagementPath("StdRegProv"), null);
            }

            public string[] SubKeys(string key)
            {
                ManagementBaseObject result = Call("EnumKey", key, null);
                return (result["sNames"] as string[]) ?? new string[0];
            }

            public string Value(string key, string name)
            {
                ManagementBaseObject result = Call("GetStringValue", key, name);
                if (result["sValue"] != null) return (string)result["sValue"];
                result = Call("GetBinaryValue", key, name);
                return ToText(result["uValue"]);
            }

            private ManagementBaseObject Call(string method, string key, string name)
            {
                ManagementBaseObject input = registry.GetMethodParameters(method);
                input["hDefKey"] = HKEY_LOCAL_MACHINE;
                input["sSubKeyName"] = key;
                if (name != null) input["sValueName"] = name;
                return registry.InvokeMethod(method, input, null);
            }
        }
    }
}
