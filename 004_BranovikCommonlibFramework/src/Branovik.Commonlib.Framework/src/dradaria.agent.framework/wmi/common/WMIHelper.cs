using System.Management;

namespace dradaria.agent.framework.wmi.common
{
    public static partial class WMIHelper
    {
        public enum OSArchitecture
        {
            X86,
            X64
        }

        /// <summary>Whether the machine runs a 32- or 64-bit Windows (Win32_OperatingSystem.OSArchitecture).</summary>
        public static OSArchitecture GetOSArchitecture(string host, string userName, string password)
        {
            WMIConnection connection = new WMIConnection(host, @"root\cimv2", userName, password);
            try
            {
                WQLCommand command = new WQLCommand(connection);
                using (ManagementObjectCollection result = command.ExecuteWQL("SELECT OSArchitecture FROM Win32_OperatingSystem"))
                {
                    foreach (ManagementObject os in result)
                    {
                        string architecture = (string)os["OSArchitecture"];
                        if (architecture != null && architecture.Contains("64"))
                        {
                            return OSArchitecture.X64;
                        }
                    }
                }
                return OSArchitecture.X86;
            }
            finally
            {
                connection.Disconnect();
            }
        }
    }
}
