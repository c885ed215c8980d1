using System;
using Microsoft.Win32;

namespace dradaria.agent.framework.util
{
    /// <summary>Reads of registry keys given with their hive name (HKEY_LOCAL_MACHINE\...), in either registry view.</summary>
    public static class RegistryUtil
    {
        /// <summary>True on a 32-bit Windows (one registry view only).</summary>
        public static bool Is32Bit
        {
            get { return !Environment.Is64BitOperatingSystem; }
        }

        /// <summary>Splits the hive name off keyName (which keeps the rest) and returns the hive's root key.</summary>
        public static RegistryKey GetRootKey(ref string keyName)
        {
            int slash = keyName.IndexOf('\\');
            string hive = slash < 0 ? keyName : keyName.Substring(0, slash);
            keyName = slash < 0 ? string.Empty : keyName.Substring(slash + 1);
            switch (hive.ToUpperInvariant())
            {
                case "HKEY_LOCAL_MACHINE": case "HKLM": return Registry.LocalMachine;
                case "HKEY_CURRENT_USER": case "HKCU": return Registry.CurrentUser;
                case "HKEY_CLASSES_ROOT": case "HKCR": return Registry.ClassesRoot;
                case "HKEY_USERS": case "HKU": return Registry.Users;
                case "HKEY_CURRENT_CONFIG": return Registry.CurrentConfig;
                default: throw new ArgumentException("Unknown registry hive: " + hive);
            }
        }

        public static RegistryHive GetHive(RegistryKey rootKey)
        {
            if (rootKey == Registry.CurrentUser) return RegistryHive.CurrentUser;
            if (rootKey == Registry.ClassesRoot) return RegistryHive.ClassesRoot;
            if (rootKey == Registry.Users) return RegistryHive.Users;
            if (rootKey == Registry.CurrentConfig) return RegistryHive.CurrentConfig;
            return RegistryHive.LocalMachine;
        }

        /// <summary>True when the value exists under the key in the 64-bit registry view.</summary>
        public static bool RegistryValueExists(RegistryHive hive, string keyName, string valueName)
        {
            using (RegistryKey root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
            using (RegistryKey key = root.OpenSubKey(keyName))
            {
                return key != null && key.GetValue(valueName) != null;
            }
        }

        /// <summary>The integer value of a key given with its hive name; 0 when it is missing or not a number.</summary>
        public static int ReadIntRegKey(string fullKeyName, string valueName)
        {
            string keyName = fullKeyName;
            RegistryKey root = GetRootKey(ref keyName);
            using (RegistryKey key = root.OpenSubKey(keyName))
            {
                object value = key == null ? null : key.GetValue(valueName);
                int result;
                return value != null && int.TryParse(value.ToString(), out result) ? result : 0;
            }
        }
    }
}
