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
        private static bool winRDPBased;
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

        public bool InstallNRM(out string message)
        {
            if (!File.Exists(installerPath))
            {
                message = "NRM installer not found: " + installerPath;
                return false;
            }
            string args = string.Format("/i \"{0}\" /qn WINRDPBASED={1}", installerPath, winRDPBased ? 1 : 0);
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
