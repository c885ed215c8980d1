using System;
using System.Management;

namespace dradaria.agent.framework.wmi.common
{
    public static partial class WMIHelper
    {
        /// <summary>The SKU of the local Windows (Win32_OperatingSystem.OperatingSystemSKU; 12 to 14 are Server Core).</summary>
        public static int GetOSSKU()
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\cimv2", "SELECT OperatingSystemSKU FROM Win32_OperatingSystem"))
            using (ManagementObjectCollection result = searcher.Get())
            {
                foreach (ManagementObject os in result)
                {
                    return Convert.ToInt32(os["OperatingSystemSKU"]);
                }
            }
            return 0;
        }
    }
}
