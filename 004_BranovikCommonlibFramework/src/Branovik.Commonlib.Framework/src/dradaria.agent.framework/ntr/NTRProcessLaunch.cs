using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using dradaria.agent.framework.util;

namespace dradaria.agent.framework.ntr
{
    /// <summary>How an NTR Cloud launch went: the result sent to the server for the device.</summary>
    public class NTRProcessStatus
    {
        public int ExitCode { get; set; }
        public string Output { get; set; }
        /// <summary>1 when the user did not answer the permission question in time.</summary>
        public int TimeoutReached { get; set; }
    }

    /// <summary>
    /// Starts the NTR Cloud client (downloaded to Temp\NTR\Cache, run from Temp\NTR) for a session code and stops it.
    /// </summary>
    public class NTRProcessLaunch
    {
        public const string NTR_EXE_NAME = "ntrcloud_https_en.exe";
        /// <summary>How long the client may take to connect before it is taken as running.</summary>
        private const int STARTUP_WAIT_MILLISECONDS = 30000;

        private readonly string sessionCode;
        private readonly string remoteExecutionID;
        private readonly IAgentLog logger;
        private Process process;

        public NTRProcessLaunch(string sessionCode, string remoteExecutionID, IAgentLog logger)
        {
            this.sessionCode = sessionCode;
            this.remoteExecutionID = remoteExecutionID;
            this.logger = logger;
        }

        private static string NTRDirectory { get { return Path.Combine(Path.Combine(Utility.ApplianceBaseDirectory, "Temp"), "NTR"); } }

        /// <summary>The client to run: a newer download from the cache folder replaces the one in the NTR folder first.</summary>
        public string CheckExecutable()
        {
            string launchPath = Path.Combine(NTRDirectory, NTR_EXE_NAME);
            string cachedPath = Path.Combine(Path.Combine(NTRDirectory, "Cache"), NTR_EXE_NAME);
            if (File.Exists(cachedPath) && (!File.Exists(launchPath) || File.GetLastWriteTimeUtc(cachedPath) > File.GetLastWriteTimeUtc(launchPath)))
            {
                Directory.CreateDirectory(NTRDirectory);
                File.Copy(cachedPath, launchPath, true);
                if (logger.IsInfoEnabled) logger.InfoFormat("NTR client updated from {0}", cachedPath);
            }
            return launchPath;
        }

        /// <summary>Starts the client; its exit code when it ends while connecting, otherwise 0 (the session is up).</summary>
        public NTRProcessStatus Launch(string arguments, string executable)
        {
            var status = new NTRProcessStatus();
            var output = new StringBuilder();
            try
            {
                var startInfo = new ProcessStartInfo(executable, arguments)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true,
                    WorkingDirectory = Path.GetDirectoryName(executable)
                };
                process = new Process { StartInfo = startInfo };
                process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
                process.Start();
                process.BeginOutputReadLine();
                if (logger.IsInfoEnabled) logger.InfoFormat("NTR client started for task {0} (session {1})", remoteExecutionID, sessionCode);
                if (process.WaitForExit(STARTUP_WAIT_MILLISECONDS))
                {
                    status.ExitCode = process.ExitCode;
                    lock (output) status.Output = output.ToString();
                }
                else
                {
                    status.ExitCode = 0;
                    status.Output = "NTR Cloud session started.";
                }
            }
            catch (Exception ex)
            {
                if (logger.IsErrorEnabled) logger.Error("NTR client launch failed", ex);
                status.ExitCode = 1;
                status.Output = ex.Message;
            }
            return status;
        }

        /// <summary>The result when the user refused the connection or did not answer in time.</summary>
        public NTRProcessStatus GetCancelledLaunchStatus(bool timeoutReached)
        {
            return new NTRProcessStatus
            {
                ExitCode = 1,
                Output = NLocalMsg.Get_Exception_String(timeoutReached ? "AG_ERR_NTR_USER_TIMEOUT_005" : "AG_ERR_NTR_USER_DENIED_003")
            };
        }

        /// <summary>Ends the client; false when none runs.</summary>
        public bool Stop()
        {
            if (process == null || process.HasExited) return false;
            try
            {
                process.Kill();
                return true;
            }
            catch (Exception ex)
            {
                if (logger.IsWarnEnabled) logger.Warn("Could not end the NTR client", ex);
                return false;
            }
        }
    }
}
