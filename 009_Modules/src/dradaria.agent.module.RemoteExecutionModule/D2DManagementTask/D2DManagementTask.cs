using System;
using System.Collections;
using System.IO;
using dradaria.agent.framework;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;
using Microsoft.Win32;

namespace dradaria.agent.module.RemoteExecutionModule.D2DManagementTask
{
    /// <summary>
    /// A task carried out by the D2D backup product installed on the agent's machine through its command-line tool
    /// (the install folder from HKLM\SOFTWARE\CA\ARCserve D2D, InstallPath); fails where D2D is not installed.
    /// </summary>
    abstract class D2DCommandTask : RemoteExecutionBase
    {
        private const string D2D_KEY = @"SOFTWARE\CA\ARCserve D2D";
        private const string D2D_TOOL = @"BIN\D2DBackupCmd.exe";
        protected int m_timeout = 3600; // seconds

        protected abstract string Arguments { get; }

        protected override void ParseParameter(Hashtable taskParameter)
        {
            base.ParseParameter(taskParameter);
            ParseParameter(taskParameter, KEY_TIMEOUT, ref m_timeout, 3600);
        }

        public override T_RemoteExecutionTaskResult Execute(Hashtable taskParameter)
        {
            activityResultList.Clear();
            ParseParameter(taskParameter);
            DateTime start = DateTime.Now;
            try
            {
                string tool = Path.Combine(InstallPath(), D2D_TOOL);
                if (Logger.IsInfoEnabled) Logger.InfoFormat("Running {0} {1}", tool, Arguments);
                ProcessReturnInfo pri = ProcessUtil.ExecuteProcess(tool, Arguments, m_timeout * 1000);
                string message = pri.CompletedInTime ? (pri.StandartOutput + pri.StandardError).Trim() : "D2D did not finish in " + m_timeout + " s.";
                CreateActivityResultData("127.0.0.1", RemoteExecutionTaskKeys.LOCAL_SYSTEM, pri.ExitCode == 0 ? 0u : 1u, message, start, DateTime.Now);
            }
            catch (Exception e)
            {
                if (Logger.IsWarnEnabled) Logger.WarnFormat("{0} failed: {1}", GetType().Name, e.Message);
                CreateActivityResultData("127.0.0.1", RemoteExecutionTaskKeys.LOCAL_SYSTEM, 1, e.Message, start, DateTime.Now);
            }
            return GenerateTaskResult();
        }

        private static string InstallPath()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(D2D_KEY))
            {
                string path = key == null ? null : key.GetValue("InstallPath") as string;
                if (string.IsNullOrEmpty(path)) throw new InvalidOperationException("D2D is not installed on this machine.");
                return path;
            }
        }
    }

    /// <summary>Backup: runs a D2D backup of the machine (BackupType Full, Incremental or Verify; Incremental by default).</summary>
    class RunBackupTask : D2DCommandTask
    {
        private string backupType;

        protected override void ParseParameter(Hashtable taskParameter)
        {
            base.ParseParameter(taskParameter);
            ParseParameter(taskParameter, "BackupType", ref backupType, "Incremental");
        }

        protected override string Arguments
        {
            get { return "-backup -type " + backupType; }
        }
    }

    /// <summary>RecoveryPointExport: copies the last recovery point to the task's ExportDestination folder.</summary>
    class ExportLastRecoveryPointTask : D2DCommandTask
    {
        private string destination;

        protected override void ParseParameter(Hashtable taskParameter)
        {
            base.ParseParameter(taskParameter);
            ParseParameter(taskParameter, "ExportDestination", ref destination);
        }

        protected override string Arguments
        {
            get { return "-copyrecoverypoint -last -destination \"" + destination + "\""; }
        }
    }
}
