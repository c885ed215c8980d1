using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using dradaria.agent.framework.util;

namespace dradaria.agent.framework
{
    /// <summary>
    /// The GV launcher: runs a command line on the local machine (cmd.exe) or on a remote one (psexec.exe from the
    /// agent's bin folder), capturing its output and exit code into two result files.
    /// The command runs from a small batch file that redirects its output and writes "ExitCode:&lt;n&gt;".
    /// The output and exit code files are named in the agent's cache folder; a remote run leaves them in the
    /// target's %SystemRoot%\Temp (outputCopyLocation, \\target\ADMIN$\Temp) for the caller to copy back.
    /// A run past the time-out is stopped and reported with RemediationKeys.TIMEOUT_ERROR_CODE.
    /// </summary>
    public class PSExec
    {
        private const string PsexecFileName = "psexec.exe";
        private const string ExitCodePrefix = "ExitCode:";
        private const string RemoteTempFolder = @"%SystemRoot%\Temp\";
        private const string Wow64Folder = @"%SystemRoot%\SysWOW64\";

        public bool IsLocal { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public string ScriptName { get; set; }
        public string RemoteCommandline { get; set; }
        public string TargetIP { get; set; }
        public string TaskID { get; set; }

        /// <summary>
        /// Runs the command and waits up to timeoutSeconds. Returns the launcher's exit code (0 when the command
        /// was run; the command's own exit code is in the exit code file).
        /// </summary>
        public int Launch(int timeoutSeconds, IAgentLog logger, ref string outputFile, ref string outputExitCodeFile, ref string outputCopyLocation)
        {
            string baseName = string.Format("GV_{0}_{1}", TaskID, DateTime.Now.Ticks);
            string outputName = baseName + "_output.txt";
            string exitCodeName = baseName + "_exitcode.txt";
            string localFolder = Utility.GetCacheFolder();
            string localWrapper = Path.Combine(localFolder, baseName + ".bat");
            string remoteWrapper = null;

            outputFile = Path.Combine(localFolder, outputName);
            outputExitCodeFile = Path.Combine(localFolder, exitCodeName);

            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            string argumentsForLog;

            if (IsLocal)
            {
                outputCopyLocation = localFolder;
                File.WriteAllText(localWrapper, WrapperBatch(outputFile, outputExitCodeFile), Encoding.Default);
                startInfo.FileName = "cmd.exe";
                startInfo.Arguments = "/c \"\"" + localWrapper + "\"\"";
                argumentsForLog = startInfo.Arguments;
            }
            else
            {
                // the caller has connected \\target\ADMIN$ with the same credentials
                outputCopyLocation = @"\\" + TargetIP + @"\ADMIN$\Temp";
                File.WriteAllText(localWrapper, WrapperBatch(RemoteTempFolder + outputName, RemoteTempFolder + exitCodeName), Encoding.Default);
                remoteWrapper = Path.Combine(outputCopyLocation, baseName + ".bat");
                File.Copy(localWrapper, remoteWrapper, true);

                string target = @"\\" + TargetIP + " -accepteula -nobanner -h";
                string command = " cmd /c " + RemoteTempFolder + baseName + ".bat";
                string credentials = string.IsNullOrEmpty(UserName) ? string.Empty : " -u \"" + UserName + "\" -p \"" + Password + "\"";

                startInfo.FileName = Path.Combine(Utility.GetBinFolder(), PsexecFileName);
                startInfo.Arguments = target + credentials + command;
                argumentsForLog = target + (string.IsNullOrEmpty(UserName) ? string.Empty : " -u \"" + UserName + "\" -p ********") + command;
            }

            if (logger.IsInfoEnabled)
            {
                logger.InfoFormat("TaskId : {0}, GV launch of {1}: {2} {3}", TaskID, ScriptName, startInfo.FileName, argumentsForLog);
            }

            try
            {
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
            finally
            {
                FileIOHelper.Delete(localWrapper, logger);
                if (remoteWrapper != null)
                {
                    try
                    {
                        FileIOHelper.Delete(remoteWrapper, logger);
                    }
                    catch (Exception e)
                    {
                        if (logger.IsDebugEnabled)
                        {
                            logger.DebugFormat("TaskId : {0}, could not delete {1}: {2}", TaskID, remoteWrapper, e.Message);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The batch file that runs the command line with its output and exit code redirected into the two files.
        /// On 64-bit Windows the caller copies the script into SysWOW64, which is not on a 64-bit cmd's path:
        /// the command then runs from there.
        /// </summary>
        private string WrapperBatch(string outputPath, string exitCodePath)
        {
            StringBuilder batch = new StringBuilder();
            batch.AppendLine("@echo off");
            batch.AppendLine("if exist \"" + Wow64Folder + ScriptName + "\" cd /d \"" + Wow64Folder + "\"");
            batch.AppendLine(RemoteCommandline + " > \"" + outputPath + "\" 2>&1");
            batch.AppendLine(">\"" + exitCodePath + "\" echo " + ExitCodePrefix + "%errorlevel%");
            return batch.ToString();
        }
    }
}
