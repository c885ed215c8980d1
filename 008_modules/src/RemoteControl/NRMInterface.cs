using System;
using System.IO;
using dradaria.agent.framework;
using dradaria.agent.framework.util;
using log4net;

namespace RemoteControl
{
    /// <summary>Installs and removes NRM (RSM 10 and later, an MSI) and turns its web server off.</summary>
    public class NRMInterface
    {
        private const string SERVICE_NAME_NRM = "RSMWebServer";
        private static readonly AgentLog logger = new AgentLog(LogManager.GetLogger(typeof(NRMInterface)));
        private const string SERVICE_NAME_MAIN = "RemoteSupportManager";
        private const string NRM_SETTINGS_KEY = @"SOFTWARE\N-able Technologies\Remote Manager";
        private static readonly string[] NRM_SERVICES = { SERVICE_NAME_MAIN, SERVICE_NAME_NRM };
        private static bool winRDPBased;
        private static bool telnetBased;
        private readonly string installerPath;

        public NRMInterface(string installerPath)
        {
            this.installerPath = installerPath;
        }

        /// <summary>NRM before revision 122 runs on Windows RDP (installed with WINRDPBASED=1).</summary>
        public static void SetWinRDPBased(bool isWinRDPBased)
        {
            winRDPBased = isWinRDPBased;
        }

        /// <summary>NRM before revision 143 takes its sessions over telnet (installed with TELNETBASED=1).</summary>
        public static void SetTelnetBased(bool isTelnetBased)
        {
            telnetBased = isTelnetBased;
        }

        public static bool CheckAllNRMServicesRunning()
        {
            foreach (string service in NRM_SERVICES)
            {
                if (!ServiceUtil.IsRunning(service)) return false;
            }
            return true;
        }

        public static void StartAllNRMServices()
        {
            foreach (string service in NRM_SERVICES)
            {
                if (!ServiceUtil.IsRunning(service)) ServiceUtil.StartService(service, true, TimeSpan.FromMinutes(1));
            }
        }

        /// <summary>Writes the RSM settings of RCConfig into NRM's settings key, restarts NRM's main service to take them
        /// and starts the services that are not running; false when that fails.</summary>
        public static bool ApplyConfigAndServiceCheck()
        {
            try
            {
                RCConfig config = RCConfig.Instance;
                using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(NRM_SETTINGS_KEY))
                {
                    key.SetValue(RSMConfigOptions.EnableSysTray.ToString(), config.RSM_DisplayTrayIcon ? 1 : 0);
                    key.SetValue(RSMConfigOptions.DisableWallpaper.ToString(), config.RSM_DisableWallpaper ? 1 : 0);
                    key.SetValue(RSMConfigOptions.AskForPermission.ToString(), config.RSM_AskPermissionFromUser ? 1 : 0);
                    key.SetValue(RSMConfigOptions.AskForPermissionDefault.ToString(), config.RSM_AllowRCAfterWarningTimeout ? 1 : 0);
                    key.SetValue(RSMConfigOptions.EnableUserNotification.ToString(), config.RSM_DisplayNotification ? 1 : 0);
                    key.SetValue(RSMConfigOptions.FullCtrlBypassUsrPerm.ToString(), config.RSM_DoNotAskPermission ? 1 : 0);
                    key.SetValue(RSMConfigOptions.PermissionText.ToString(), config.RSM_WarningText ?? string.Empty);
                    key.SetValue(RSMConfigOptions.PermissionTimeout.ToString(), config.RSM_WarningDuration);
                    key.SetValue(RSMConfigOptions.Port.ToString(), config.RSM_TargetPort);
                }
                if (ServiceUtil.IsRunning(SERVICE_NAME_MAIN)) ServiceUtil.StopService(SERVICE_NAME_MAIN, true, TimeSpan.FromMinutes(1));
                StartAllNRMServices();
                return CheckAllNRMServicesRunning();
            }
            catch (Exception ex)
            {
                if (logger.IsErrorEnabled) logger.Error("ApplyConfigAndServiceCheck failed", ex);
                return false;
            }
        }

        public bool InstallNRM(out string message)
        {
            if (!File.Exists(installerPath))
            {
                message = "NRM installer not found: " + installerPath;
                return false;
            }
            string args = string.Format("/i \"{0}\" /qn WINRDPBASED={1} TELNETBASED={2}", installerPath, winRDPBased ? 1 : 0, telnetBased ? 1 : 0);
            return RunMsiexec(args, out message);
        }

        public bool UnInstallNRM(out string message)
        {
            return RunMsiexec(string.Format("/x \"{0}\" /qn", installerPath), out message);
        }

        /// <summary>Stops the NRM web server service.</summary>
        public static void TurnOffTheLights()
        {
            try
            {
                ServiceUtil.StopService(SERVICE_NAME_NRM, true, TimeSpan.FromMinutes(1));
            }
            catch (Exception ex)
            {
                if (logger.IsWarnEnabled) logger.Warn("TurnOffTheLights: could not stop " + SERVICE_NAME_NRM, ex);
            }
        }

        private static bool RunMsiexec(string args, out string message)
        {
            try
            {
                ProcessReturnInfo pri = ProcessUtil.ExecuteProcess("msiexec.exe", args, (int)TimeSpan.FromMinutes(5).TotalMilliseconds);
                if (logger.IsInfoEnabled) logger.InfoFormat("msiexec {0}: exit code {1}, completed in time {2}", args, pri.ExitCode, pri.CompletedInTime);
                message = pri.ExitCode == 0 ? null : string.Format("msiexec exit code {0}", pri.ExitCode);
                return pri.ExitCode == 0;
            }
            catch (Exception ex)
            {
                if (logger.IsErrorEnabled) logger.Error("msiexec " + args + " failed", ex);
                message = ex.Message;
                return false;
            }
        }
    }
}
