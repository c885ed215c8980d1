using System;
using System.ComponentModel;
using System.IO;
using dradaria.agent.framework;
using dradaria.agent.framework.util;
using log4net;
using Microsoft.Win32;

namespace RemoteControl.NRM
{
    /// <summary>How the .NET 4 installer ended: 999 when .NET 4 was already there, a negative code when it could not run.</summary>
    public class Net4InstallerProcessReturnInfo
    {
        public int ExitCode { get; set; }
        public string ExitMessage { get; set; }
        public string StandartOutput { get; set; }
        public string ErrorOutput { get; set; }
    }

    /// <summary>Installs the .NET Framework 4 (that NRM needs) from its redistributable in the cache folder.</summary>
    public class DotNet4Install
    {
        public const string INSTALLER_FILENAME = "dotNetFx40_Full_x86_x64.exe";
        public const int ALREADY_INSTALLED = 999;
        private const string NDP4_KEY = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full";
        private const int INSTALL_TIMEOUT_MILLISECONDS = 30 * 60 * 1000;
        private static readonly AgentLog logger = new AgentLog(LogManager.GetLogger(typeof(DotNet4Install)));
        private readonly DirectoryInfo cacheDirectory;
        private readonly bool quiet;

        public DotNet4Install(DirectoryInfo cacheDirectory, bool quiet)
        {
            this.cacheDirectory = cacheDirectory;
            this.quiet = quiet;
        }

        public static bool IsInstalled()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(NDP4_KEY))
            {
                return key != null && Convert.ToInt32(key.GetValue("Install", 0)) == 1;
            }
        }

        public Net4InstallerProcessReturnInfo Install()
        {
            Net4InstallerProcessReturnInfo info = new Net4InstallerProcessReturnInfo();
            try
            {
                if (IsInstalled())
                {
                    info.ExitCode = ALREADY_INSTALLED;
                    info.ExitMessage = ".NET 4 is already installed.";
                    return info;
                }
                string installer = Path.Combine(cacheDirectory.FullName, INSTALLER_FILENAME);
                if (!File.Exists(installer))
                {
                    info.ExitCode = -1;
                    info.ExitMessage = "The .NET 4 installer was not found: ";
                    info.ErrorOutput = installer;
                    return info;
                }
                ProcessReturnInfo result = ProcessUtil.ExecuteProcess(installer, quiet ? "/q /norestart" : "/passive /norestart", INSTALL_TIMEOUT_MILLISECONDS);
                info.ExitCode = result.CompletedInTime ? result.ExitCode : -2;
                info.ExitMessage = result.CompletedInTime ? new Win32Exception(result.ExitCode).Message : "The .NET 4 installer did not finish in time. ";
                info.StandartOutput = result.StandartOutput;
                info.ErrorOutput = result.StandardError;
            }
            catch (Exception ex)
            {
                if (logger.IsErrorEnabled) logger.Error("The .NET 4 installation failed", ex);
                info.ExitCode = -3;
                info.ExitMessage = "The .NET 4 installer could not run: ";
                info.ErrorOutput = ex.Message;
            }
            return info;
        }
    }
}
