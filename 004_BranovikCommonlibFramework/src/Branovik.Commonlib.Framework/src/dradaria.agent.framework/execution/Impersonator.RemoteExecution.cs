using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Security.Principal;

namespace dradaria.agent.framework
{
    public partial class Impersonator
    {
        private string launchUser;
        private string launchDomain;
        private string launchPassword;

        public Impersonator()
        {
        }

        /// <summary>Impersonates the user at once (as the task's credentials check does).</summary>
        public Impersonator(string domain, string userName, string password)
        {
            ImpersonateValidUser(userName, domain, password);
        }

        /// <summary>True while a user is impersonated.</summary>
        public bool IsValidUser()
        {
            return impersonationContext != null;
        }

        /// <summary>The impersonated user's local application data folder (where per-user launchers are put).</summary>
        public string GetUserAppPath()
        {
            return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        }

        /// <summary>
        /// Starts the program as the impersonated user, waits up to timeoutSeconds, and returns its exit code with its output
        /// (-1 when it did not end in time and was killed).
        /// </summary>
        public int Launch(int taskId, string target, string fileName, string arguments, string workingDirectory, int timeoutSeconds, ref string output, IAgentLog logger)
        {
            var startInfo = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = string.IsNullOrEmpty(workingDirectory) ? Path.GetTempPath() : workingDirectory
            };
            var text = new StringBuilder();
            using (var process = new Process { StartInfo = startInfo })
            {
                process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (text) text.AppendLine(e.Data); };
                process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (text) text.AppendLine(e.Data); };
                if (logger != null && logger.IsInfoEnabled) logger.InfoFormat("[task {0}] launching on {1}: {2} {3}", taskId, target, fileName, arguments);
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                int exitCode = -1;
                if (process.WaitForExit(timeoutSeconds * 1000))
                {
                    process.WaitForExit();
                    exitCode = process.ExitCode;
                }
                else
                {
                    try { process.Kill(); } catch (Exception) { }
                }
                lock (text) output = text.ToString();
                return exitCode;
            }
        }
    }
}
