using System;
using System.Diagnostics;
using System.Text;

namespace dradaria.agent.framework.util
{
    /// <summary>What a process run by ProcessUtil returned.</summary>
    public class ProcessReturnInfo
    {
        public bool CompletedInTime { get; set; }
        public int ExitCode { get; set; } = -1;
        public string StandartOutput { get; set; } = string.Empty;
        public string StandardError { get; set; } = string.Empty;
    }

    /// <summary>Runs a program hidden, captures its output and waits for it up to a timeout (killed when late).</summary>
    public static class ProcessUtil
    {
        public static ProcessReturnInfo ExecuteProcess(string fileName, string arguments, int timeoutMilliseconds)
        {
            var info = new ProcessReturnInfo();
            var output = new StringBuilder();
            var error = new StringBuilder();
            var startInfo = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (var process = new Process { StartInfo = startInfo })
            {
                process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
                process.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (error) error.AppendLine(e.Data); };
                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                info.CompletedInTime = process.WaitForExit(timeoutMilliseconds);
                if (info.CompletedInTime)
                {
                    process.WaitForExit();
                    info.ExitCode = process.ExitCode;
                }
                else
                {
                    try { process.Kill(); } catch (Exception) { }
                }
            }
            lock (output) info.StandartOutput = output.ToString();
            lock (error) info.StandardError = error.ToString();
            return info;
        }
    }
}
