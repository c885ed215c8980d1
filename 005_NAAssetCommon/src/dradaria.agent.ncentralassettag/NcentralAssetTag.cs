using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using System.Xml;
using Microsoft.Win32;

using dradaria.agent.framework;
using dradaria.agent.framework.util;
using dradaria.agent.framework.wmi.common;

namespace dradaria.agent.ncentralassettag
{
    /// <summary>
    /// The N-central asset tag of this machine: a 52 character id (a GUID, '-', and its creation time yyyyMMdd-HHmmss)
    /// kept in three places, named "wmi" (class NcentralAssetTag in root\cimv2\NcentralAsset, Id 1), "registry"
    /// (HKLM\SOFTWARE\N-able Technologies\NcentralAsset, value NcentralAssetTag) and "file" (NcentralAsset.xml in the
    /// folder above the install). Places this machine lacks (no WMI, no registry) are left out.
    /// </summary>
    public class NcentralAssetTag : IDisposable
    {
        internal const string WmiNamespace = @"root\cimv2\NcentralAsset";
        internal const string WmiClass = "NcentralAssetTag";
        internal const string RegistryKey = @"SOFTWARE\N-able Technologies\NcentralAsset";
        internal const string RegistryValue = "NcentralAssetTag";
        internal const int TagLength = 52;

        private readonly IAgentLog logger;
        private readonly string tagFile;

        /// <param name="folder">the folder of the tag file; empty for the folder above the install</param>
        public NcentralAssetTag(IAgentLog logger, string folder)
        {
            this.logger = logger;
            string baseFolder = string.IsNullOrEmpty(folder) ? Path.Combine(Utility.GetBinFolder(), "..", "..") : folder;
            tagFile = Path.GetFullPath(Path.Combine(baseFolder, "NcentralAsset.xml"));
        }

        /// <summary>The tags found, by place ("wmi", "registry", "file"); a place without a tag is left out.</summary>
        public Dictionary<string, string> CheckValues()
        {
            Dictionary<string, string> values = new Dictionary<string, string>();
            Read(values, "wmi", ReadWmi);
            Read(values, "registry", () => { using (RegistryKey key = Registry.LocalMachine.OpenSubKey(RegistryKey)) return key == null ? null : key.GetValue(RegistryValue) as string; });
            Read(values, "file", ReadFile);
            return values;
        }

        /// <summary>Writes the tag to every place that lacks it or holds another: the tag found first in WMI, the
        /// registry or the file, or a new one. Returns the tag of each place that now holds it.</summary>
        public Dictionary<string, string> CreateNcentralAssetTag(Dictionary<string, string> existing)
        {
            string tag = null;
            foreach (string place in new[] { "wmi", "registry", "file" })
            {
                string value;
                if (tag == null && existing.TryGetValue(place, out value) && IsTag(value)) tag = value.Trim();
            }
            if (tag == null) tag = NewTag();

            Dictionary<string, string> written = new Dictionary<string, string>();
            Write(written, "wmi", tag, existing, () => WriteWmi(new ManagementScope(@"\\.\" + WmiNamespace), tag));
            Write(written, "registry", tag, existing, () => { using (RegistryKey key = Registry.LocalMachine.CreateSubKey(RegistryKey)) key.SetValue(RegistryValue, tag); });
            Write(written, "file", tag, existing, () => WriteFile(tag));
            return written;
        }

        internal static bool IsTag(string value)
        {
            return !string.IsNullOrEmpty(value) && value.Trim().Length == TagLength;
        }

        internal static string NewTag()
        {
            return Guid.NewGuid().ToString() + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
        }

        /// <summary>Puts the tag into the WMI class of the scope's namespace (class and namespace are made when missing).</summary>
        internal static void WriteWmi(ManagementScope scope, string tag)
        {
            ManagementScope parent = new ManagementScope(scope.Path.Path.Substring(0, scope.Path.Path.LastIndexOf('\\')), scope.Options);
            try
            {
                scope.Connect();
            }
            catch (ManagementException)
            {
                ManagementClass namespaces = new ManagementClass(parent, new ManagementPath("__NAMESPACE"), null);
                ManagementObject ns = namespaces.CreateInstance();
                ns["Name"] = "NcentralAsset";
                ns.Put();
                scope.Connect();
            }
            ManagementClass tagClass;
            try
            {
                tagClass = new ManagementClass(scope, new ManagementPath(WmiClass), null);
                tagClass.Get();
            }
            catch (ManagementException)
            {
                tagClass = new ManagementClass(scope, new ManagementPath(), null);
                tagClass["__CLASS"] = WmiClass;
                tagClass.Qualifiers.Add("Static", true);
                tagClass.Properties.Add("Id", CimType.String, false);
                tagClass.Properties["Id"].Qualifiers.Add("Key", true);
                tagClass.Properties.Add("UUID", CimType.String, false);
                tagClass.Put();
            }
            ManagementObject instance = tagClass.CreateInstance();
            instance["Id"] = "1";
            instance["UUID"] = tag;
            instance.Put();
        }

        private string ReadWmi()
        {
            WMIConnection connection = new WMIConnection(".", WmiNamespace, null, null);
            using (ManagementObjectCollection rows = new WQLCommand(connection).ExecuteWQL("SELECT Id, UUID FROM " + WmiClass))
            {
                foreach (ManagementBaseObject row in rows)
                {
                    if ("1".Equals(row["Id"])) return row["UUID"] as string;
                }
            }
            return null;
        }

        private string ReadFile()
        {
            if (!File.Exists(tagFile)) return null;
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(tagFile);
            XmlNode node = doc.SelectSingleNode("/NcentralAsset/NcentralAssetTag");
            return node == null ? null : node.InnerText;
        }

        private void WriteFile(string tag)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("NcentralAsset");
            XmlElement value = doc.CreateElement("NcentralAssetTag");
            value.InnerText = tag;
            root.AppendChild(value);
            doc.AppendChild(root);
            doc.Save(tagFile);
        }

        private void Read(Dictionary<string, string> values, string place, Func<string> read)
        {
            try
            {
                string value = read();
                if (!string.IsNullOrEmpty(value)) values[place] = value;
            }
            catch (Exception e)
            {
                if (logger.IsDebugEnabled) logger.DebugFormat("NcentralAssetTag: no {0} tag: {1}", place, e.Message);
            }
        }

        private void Write(Dictionary<string, string> written, string place, string tag, Dictionary<string, string> existing, Action write)
        {
            string value;
            try
            {
                if (!existing.TryGetValue(place, out value) || value.Trim() != tag)
                {
                    write();
                }
                written[place] = tag;
            }
            catch (Exception e)
            {
                if (logger.IsDebugEnabled) logger.DebugFormat("NcentralAssetTag: {0} tag not written: {1}", place, e.Message);
            }
        }

        public void Dispose()
        {
        }
    }

    /// <summary>
    /// Writes the N-central asset tag on another Windows machine through WMI: into its NcentralAssetTag class ("wmi")
    /// and its registry through StdRegProv ("registry").
    /// </summary>
    public class NcentralAssetTagRemote : IDisposable
    {
        private const uint HKEY_LOCAL_MACHINE = 0x80000002;

        private readonly IAgentLog logger;
        private readonly WMIConnection cimv2;

        public NcentralAssetTagRemote(IAgentLog logger, string userName, string password, string host)
        {
            this.logger = logger;
            cimv2 = new WMIConnection(host, @"root\cimv2", userName, password);
        }

        /// <summary>Writes the tag of each place asked for (place to tag); with overwrite a tag already there is replaced,
        /// else kept. Returns the tag each place holds afterwards.</summary>
        public Dictionary<string, string> CreateNcentralAssetTagRemote(Dictionary<string, string> methodsToTag, bool overwrite)
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            foreach (KeyValuePair<string, string> method in methodsToTag)
            {
                try
                {
                    if (method.Key == "wmi")
                    {
                        NcentralAssetTag.WriteWmi(cimv2.ForNamespace(NcentralAssetTag.WmiNamespace).Scope, method.Value);
                        result["wmi"] = method.Value;
                    }
                    else if (method.Key == "registry")
                    {
                        result["registry"] = WriteRegistry(method.Value, overwrite);
                    }
                }
                catch (Exception e)
                {
                    if (logger.IsDebugEnabled) logger.DebugFormat("NcentralAssetTagRemote: {0} tag not written: {1}", method.Key, e.Message);
                }
            }
            return result;
        }

        private string WriteRegistry(string tag, bool overwrite)
        {
            ManagementClass registry = new ManagementClass(cimv2.ForNamespace(@"root\default").Scope, new ManagementPath("StdRegProv"), null);
            if (!overwrite)
            {
                ManagementBaseObject get = registry.GetMethodParameters("GetStringValue");
                get["hDefKey"] = HKEY_LOCAL_MACHINE;
                get["sSubKeyName"] = NcentralAssetTag.RegistryKey;
                get["sValueName"] = NcentralAssetTag.RegistryValue;
                string current = registry.InvokeMethod("GetStringValue", get, null)["sValue"] as string;
                if (NcentralAssetTag.IsTag(current)) return current.Trim();
            }
            ManagementBaseObject create = registry.GetMethodParameters("CreateKey");
            create["hDefKey"] = HKEY_LOCAL_MACHINE;
            create["sSubKeyName"] = NcentralAssetTag.RegistryKey;
            registry.InvokeMethod("CreateKey", create, null);
            ManagementBaseObject set = registry.GetMethodParameters("SetStringValue");
            set["hDefKey"] = HKEY_LOCAL_MACHINE;
            set["sSubKeyName"] = NcentralAssetTag.RegistryKey;
            set["sValueName"] = NcentralAssetTag.RegistryValue;
            set["sValue"] = tag;
            uint code = (uint)registry.InvokeMethod("SetStringValue", set, null)["ReturnValue"];
            if (code != 0) throw new InvalidOperationException("SetStringValue returned " + code);
            return tag;
        }

        public void Dispose()
        {
            cimv2.Disconnect();
        }
    }
}
