using System;
using System.Collections;
using System.Management;

namespace dradaria.agent.framework.wmi.common
{
    /// <summary>Registry reads and deletes on a (remote) machine through WMI StdRegProv (the connection's namespace is root\default).</summary>
    public class RegistryCommand
    {
        /// <summary>A value read by GetData: its text (empty when the value is missing).</summary>
        public class RegistryData
        {
            public string DataValue { get; set; } = string.Empty;
            public uint ReturnValue { get; set; }
        }

        private readonly WMIConnection connection;

        public RegistryCommand(WMIConnection connection)
        {
            this.connection = connection;
        }

        private static uint Hive(string hive)
        {
            switch (hive.ToUpperInvariant())
            {
                case "HKEY_CLASSES_ROOT": return 0x80000000;
                case "HKEY_CURRENT_USER": return 0x80000001;
                case "HKEY_LOCAL_MACHINE": return 0x80000002;
                case "HKEY_USERS": return 0x80000003;
                case "HKEY_CURRENT_CONFIG": return 0x80000005;
                default: throw new ArgumentException("Unknown registry hive: " + hive);
            }
        }

        private ManagementBaseObject Invoke(string method, string hive, string key, string valueName)
        {
            using (ManagementClass registry = new ManagementClass(connection.Scope, new ManagementPath("StdRegProv"), null))
            {
                ManagementBaseObject inParams = registry.GetMethodParameters(method);
                inParams["hDefKey"] = Hive(hive);
                inParams["sSubKeyName"] = key;
                if (valueName != null) inParams["sValueName"] = valueName;
                return registry.InvokeMethod(method, inParams, null);
            }
        }

        /// <summary>The DWORD value; throws when it cannot be read.</summary>
        public uint GetDWORDValue(string hive, string key, string valueName)
        {
            using (ManagementBaseObject result = Invoke("GetDWORDValue", hive, key, valueName))
            {
                uint returnValue = Convert.ToUInt32(result["ReturnValue"]);
                if (returnValue != 0 || result["uValue"] == null)
                    throw new InvalidOperationException(string.Format("GetDWORDValue {0}\\{1}\\{2} failed: {3}", hive, key, valueName, returnValue));
                return Convert.ToUInt32(result["uValue"]);
            }
        }

        /// <summary>The string value; null when it is missing.</summary>
        public string GetStringValue(string hive, string key, string valueName)
        {
            using (ManagementBaseObject result = Invoke("GetStringValue", hive, key, valueName))
            {
                return result["sValue"] as string;
            }
        }

        /// <summary>Reads a value with the StdRegProv method named (GetStringValue, GetExpandedStringValue, GetDWORDValue...).</summary>
        public RegistryData GetData(string hive, string key, string valueName, string methodName, object reserved)
        {
            using (ManagementBaseObject result = Invoke(methodName, hive, key, valueName))
            {
                var data = new RegistryData { ReturnValue = Convert.ToUInt32(result["ReturnValue"]) };
                foreach (string name in new[] { "sValue", "uValue", "sValues" })
                {
                    PropertyData property = null;
                    foreach (PropertyData p in result.Properties) if (p.Name == name) property = p;
                    if (property == null || property.Value == null) continue;
                    data.DataValue = property.Value is string[] ? string.Join(";", (string[])property.Value) : Convert.ToString(property.Value);
                }
                return data;
            }
        }

        /// <summary>The names of the key's subkeys (empty when it has none or is missing; errors thrown when throwOnError).</summary>
        public ArrayList ListSubKeys(string hive, string key, bool throwOnError)
        {
            using (ManagementBaseObject result = Invoke("EnumKey", hive, key, null))
            {
                uint returnValue = Convert.ToUInt32(result["ReturnValue"]);
                if (returnValue != 0 && throwOnError)
                    throw new InvalidOperationException(string.Format("EnumKey {0}\\{1} failed: {2}", hive, key, returnValue));
                string[] names = result["sNames"] as string[];
                return names == null ? new ArrayList() : new ArrayList(names);
            }
        }

        public uint DeleteKey(string hive, string key)
        {
            using (ManagementBaseObject result = Invoke("DeleteKey", hive, key, null))
            {
                return Convert.ToUInt32(result["ReturnValue"]);
            }
        }

        public uint DeleteValue(string hive, string key, string valueName)
        {
            using (ManagementBaseObject result = Invoke("DeleteValue", hive, key, valueName))
            {
                return Convert.ToUInt32(result["ReturnValue"]);
            }
        }
    }
}
