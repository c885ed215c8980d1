using System;
using System.Diagnostics;
using System.IO;
using dradaria.agent.framework.util;

namespace dradaria.agent.framework
{
    /// <summary>
    /// The GV launcher: runs a command line on the local machine (cmd.exe) or on a remote one (psexec.exe from the
    /// agent's bin folder), capturing its output and exit code into two result files.
    /// The output and exit code files are named in the agent's cache folder; a remote run leaves them in the
    /// target's %SystemRoot%\Temp (outputCopyLocation, \\target\ADMIN$\Temp) for the caller to copy back.
    /// The exit code file holds "ExitCode:&lt;n&gt;"; a run past the time-out is stopped and reported with
    /// RemediationKeys.TIMEOUT_ERROR_CODE.
    /// </summary>
    public class PSExec
    {
        private const string PsexecFileName = "psexec.exe";
        private const string ExitCodePrefix = "ExitCode:";
        private const string RemoteTempFolder = @"%SystemRoot%\Temp\";

        public bool IsLocal { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string ScriptName { get; set; }
        public string RemoteCommandline { get; set; }
        public string TargetIP { get; set; }
        public string TaskID { get; set; }

        /// <summary>
        /// Runs the command and waits up to timeoutSeconds. Returns the launcher's exit code (0 when the command
        /// was run; its own exit code is in the exit code file).
        /// </summary>
        public int Launch(int timeoutSeconds, IAgentLog logger, ref string outputFile, ref string outputExitCodeFile, ref string outputCopyLocation)
        {
            string baseName = string.Format("GV_{0}_{1}", TaskID, DateTime.Now.Ticks);
            string outputName = baseName + "_output.txt";
            string exitCodeName = baseName + "_exitcode.txt";
            string localFolder = Utility.GetCacheFolder();

            outputFile = Path.Combine(localFolder, outputName);
            outputExitCodeFile = Path.Combine(localFolder, exitCodeName);

            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            string argumentsForLog;

            if (IsLocal)
            {
                outputCopyLocation = localFolder;
                startInfo.FileName = "cmd.exe";
                startInfo.Arguments = "/v:on /c \"" + WrapCommand(outputFile, outputExitCodeFile) + "\"";
                argumentsForLog = startInfo.Arguments;
            }
            else
            {
                outputCopyLocation = @"\\" + TargetIP + @"\ADMIN$\Temp";
                string command = " cmd /v:on /c \"" + WrapCommand(RemoteTempFolder + outputName, RemoteTempFolder + exitCodeName) + "\"";
                string target = @"\\" + TargetIP + " -accepteula -nobanner -h";
                string credentials = string.IsNullOrEmpty(UserName) ? string.Empty : " -u \"" + UserName + "\" -p \"" + Password + "\"";

                startInfo.FileName = Path.Combine(Utility.GetBinFolder(), PsexecFileName);
                startInfo.Arguments = target + credentials + command;
                argumentsForLog = target + (string.IsNullOrEmpty(UserName) ? string.Empty : " -u \"" + UserName + "\" -p ********") + command;
            }

            if (logger.IsInfoEnabled)
            {
                logger.InfoFormat("TaskId : {0}, GV launch of {1}: {2} {3}", TaskID, ScriptName, startInfo.FileName, argumentsForLog);
            }

            using (Process process = Process.Start(startInfo))
            {
                if (!process.WaitForExit(checked(timeoutSeconds * 1000)))
                {
                    try
                    {
                        process.Kill();
                    }
                    catch (InvalidOperationException)
                    {
                        // it ended meanwhile
                    }

                    if (logger.IsWarnEnabled)
                    {
                        logger.WarnFormat("TaskId : {0}, GV launch of {1} did not finish within {2} seconds and was stopped.", TaskID, ScriptName, timeoutSeconds);
                    }

                    File.WriteAllText(outputFile, string.Format("Execution did not finish within {0} seconds and was stopped.", timeoutSeconds));
                    File.WriteAllText(outputExitCodeFile, ExitCodePrefix + RemediationKeys.TIMEOUT_ERROR_CODE);
                    return 0;
                }

                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("TaskId : {0}, GV launch of {1} ended with exit code {2}", TaskID, ScriptName, process.ExitCode);
                }
                return process.ExitCode;
            }
        }

        /// <summary>The command line with its output and its exit code redirected into the two files (delayed expansion on).</summary>
        private string WrapCommand(string outputPath, string exitCodePath)
        {
            return RemoteCommandline + " > \"" + outputPath + "\" 2>&1 & echo " + ExitCodePrefix + "!errorlevel!>\"" + exitCodePath + "\"";
        }
    }
}
