using Microsoft.Win32;

namespace dradaria.agent.Reboot
{
    /// <summary>Kinds of maintenance after which Windows may need a restart.</summary>
    public enum MaintenanceDataType
    {
        DotNetPatch,
        WindowsPatch,
        Net4
    }

    /// <summary>Tells whether Windows waits for a restart to finish installing updates.</summary>
    public partial class RebootManager
    {
        private static readonly RebootManager instance = new RebootManager();

        public static RebootManager Instance { get { return instance; } }

        private RebootManager() { }

        /// <summary>True when Component Based Servicing or Windows Update report a pending restart.</summary>
        public bool IsRebootPending(MaintenanceDataType type)
        {
            foreach (string key in new[]
            {
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending",
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired"
            })
            {
                using (RegistryKey pending = Registry.LocalMachine.OpenSubKey(key))
                {
                    if (pending != null) return true;
                }
            }
            return false;
        }
    }
}
