using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using dradaria.agent.framework;
using dradaria.agent.framework.Communication;
using dradaria.agent.framework.util;
using log4net;

namespace RemoteControl.MSPA
{
    /// <summary>The MSP Anywhere agent installed on this machine: is it there, which version, install it from its MSI.</summary>
    public class MSPAInstaller
    {
        public const string SERVICE_EXE = "BASupSrvc.exe";
        private const int INSTALL_TIMEOUT_MILLISECONDS = 10 * 60 * 1000;
        private static readonly AgentLog logger = new AgentLog(LogManager.GetLogger(typeof(MSPAInstaller)));

        private static string ServiceExePath { get { return Path.Combine(Utility.GetMSPAInstallFolder(), SERVICE_EXE); } }

        public bool IsAlreadyInstalled()
        {
            return File.Exists(ServiceExePath);
        }

        /// <summary>True when the SIS offers a newer version than the installed one.</summary>
        public bool IsSISVersionHigher(Version sisVersion)
        {
            FileVersionInfo info = FileVersionInfo.GetVersionInfo(ServiceExePath);
            Version installed = new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
            if (logger.IsInfoEnabled) logger.InfoFormat("MSPA agent installed: {0}, on the SIS: {1}", installed, sisVersion);
            return sisVersion != null && sisVersion > installed;
        }

        /// <summary>Runs the MSI quietly (msiexec /i); true when it ends with exit code 0.</summary>
        public bool Install(string msiPath, bool showUI)
        {
            string args = string.Format("/i \"{0}\" {1} /norestart", msiPath, showUI ? "/qb" : "/qn");
            try
            {
                ProcessReturnInfo result = ProcessUtil.ExecuteProcess("msiexec.exe", args, INSTALL_TIMEOUT_MILLISECONDS);
                if (logger.IsInfoEnabled) logger.InfoFormat("msiexec {0}: exit code {1}", args, result.ExitCode);
                return result.ExitCode == 0;
            }
            catch (Exception ex)
            {
                if (logger.IsErrorEnabled) logger.Error("MSPA agent installation failed: msiexec " + args, ex);
                return false;
            }
        }
    }

    /// <summary>Downloads the MSP Anywhere agent's installer or update from the SIS.</summary>
    public class MSPADownloader
    {
        private static readonly AgentLog logger = new AgentLog(LogManager.GetLogger(typeof(MSPADownloader)));

        public void DownloadMSPAAgent(GenericFileComponent component, bool isUpdate, out string localPath)
        {
            localPath = component.FileInfo.LocalPath;
            if (logger.IsInfoEnabled) logger.InfoFormat("Downloading the MSPA {0} {1}", isUpdate ? "update" : "installer", component.FileInfo.ResourcePath);
            AbstractDownloader.Instance.GetGenericFile(component.FileInfo);
        }
    }

    /// <summary>Writes the MSP Anywhere agent's parameters from RCConfig into its parameter file (key=value lines, DPAPI-protected for the machine).</summary>
    public class MSPAAgentParametersSerializer
    {
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("MSPAAgentParameters");

        public void SerializeAgentParameters(string path)
        {
            RCConfig config = RCConfig.Instance;
            StringBuilder text = new StringBuilder();
            text.AppendLine("ServerUniqueID=" + config.MSPAServerUniqueID);
            text.AppendLine("SecretKey=" + config.MSPASecretKey);
            text.AppendLine("AuthenticationMethod=" + config.MSPAuthenticationMethod);
            text.AppendLine("Password=" + config.MSPAPassword);
            text.AppendLine("RequireLocalUserApproval=" + config.MSPARequireLocalUserApproval);
            text.AppendLine("LocalUserApprovalMessage=" + config.MSPALocalUserApprovalMessage);
            text.AppendLine("LocalUserApprovalTimeout=" + config.MSPALocalUserApprovalTimeout);
            text.AppendLine("ActionAfterUserApprovalTimeout=" + config.MSPAActionAfterUserApprovalTimeout);
            text.AppendLine("LockComputerOnSessionEnd=" + config.MSPALockComputerOnSessionEnd);
            text.AppendLine("OptimizeDisplay=" + config.MSPAOptimizeDisplay);
            text.AppendLine("DisableAdvancedDisplayOptions=" + config.MSPADisableAdvancedDisplayOptions);
            text.AppendLine("LimitCPUUsage=" + config.MSPALimitCPUUsage);
            byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(text.ToString()), Entropy, DataProtectionScope.LocalMachine);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
        }
    }

    /// <summary>Runs a maintenance cycle when the MSPA agent's parameter file is written (the agent may now be installed with them).</summary>
    public class MSPAInstallWatcher
    {
        private FileSystemWatcher watcher;

        public void RegisterForChanges()
        {
            if (watcher != null) return;
            watcher = new FileSystemWatcher(Utility.GetMSPAConfigFolder(), "tmpfs0.bin");
            watcher.Created += (s, e) => RemoteControlMainentance.Instance.ExecuteNow();
            watcher.Changed += (s, e) => RemoteControlMainentance.Instance.ExecuteNow();
            watcher.EnableRaisingEvents = true;
        }
    }

    /// <summary>Runs a maintenance cycle when files of the installed MSPA agent are deleted (it was uninstalled).</summary>
    public class MSPAUninstallerWatcher
    {
        private FileSystemWatcher watcher;

        public void RegisterForChanges()
        {
            if (watcher != null) return;
            watcher = new FileSystemWatcher(Utility.GetMSPAInstallFolder());
            watcher.Deleted += (s, e) => RemoteControlMainentance.Instance.ExecuteNow();
            watcher.EnableRaisingEvents = true;
        }
    }
}
