using System.Collections.Generic;
using System.IO;
using dradaria.agent.framework;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;

namespace dradaria.agent.module.RemoteExecutionModule
{
    /// <summary>Where the remote execution tasks keep their scripts and output files, and the automation policy's output parameters.</summary>
    public class RemoteExecutionTaskUtil
    {
        private const string OUTPUT_PARAMETERS_MARKER = "Output Parameters:";
        /// <summary>The most of a captured output file that is read into a result.</summary>
        public const int MAX_STDOUT_CHARS = 64 * 1024;

        private readonly IAgentLog logger;

        public RemoteExecutionTaskUtil(IAgentLog logger)
        {
            this.logger = logger;
        }

        /// <summary>The text of a captured output file, cut to MAX_STDOUT_CHARS; empty when it cannot be read.</summary>
        public string ReadTruncatedStdOut(string path)
        {
            try
            {
                using (var reader = new StreamReader(path))
                {
                    var buffer = new char[MAX_STDOUT_CHARS];
                    int read = reader.ReadBlock(buffer, 0, buffer.Length);
                    return new string(buffer, 0, read);
                }
            }
            catch (System.Exception ex)
            {
                if (logger != null && logger.IsWarnEnabled) logger.WarnFormat("ReadTruncatedStdOut({0}): {1}", path, ex.Message);
                return string.Empty;
            }
        }

        /// <summary>The folder for the tasks' launch scripts and captured output (the install's temp folder).</summary>
        public static string GetScriptDir()
        {
            string dir = Path.Combine(Utility.ApplianceBaseDirectory, "temp");
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static string GetRemoteExecutionInputFileName(int taskId) { return "RETask_" + taskId + "_in.txt"; }
        public static string GetRemoteExecutionOutputFileName(int taskId) { return "RETask_" + taskId + "_out.txt"; }
        public static string GetRemoteExecutionStdOutputFileName(int taskId) { return "RETask_" + taskId + "_stdout.txt"; }

        /// <summary>
        /// An automation policy writes its output parameters as "name=value" lines after "Output Parameters:";
        /// they go to the device result's parameters.
        /// </summary>
        public static void SetAutomationManagerOutputParameters(RemoteExecutionTaskInfo info, T_ActivityResult activityResult, IAgentLog logger)
        {
            string output = info.ProcessReturnedOutputString;
            if (string.IsNullOrEmpty(output)) return;
            int marker = output.IndexOf(OUTPUT_PARAMETERS_MARKER, System.StringComparison.Ordinal);
            if (marker < 0) return;
            var parameters = new List<T_ConfigValue>();
            foreach (string line in output.Substring(marker + OUTPUT_PARAMETERS_MARKER.Length).Split('\n'))
            {
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                parameters.Add(new T_ConfigValue { PKey = line.Substring(0, eq).Trim(), PValue = line.Substring(eq + 1).Trim() });
            }
            if (logger != null && logger.IsDebugEnabled) logger.DebugFormat("Automation policy output parameters: {0}", parameters.Count);
            activityResult.Parameter_input = parameters.ToArray();
        }
    }

    /// <summary>Which tasks use a file copied from a network share, so that the copy is deleted after the last one.</summary>
    public static class NetworkShareFileCopyManager
    {
        public static readonly object nsfcmLock = new object();
        private static readonly Dictionary<string, HashSet<int>> references = new Dictionary<string, HashSet<int>>();

        public static void incrementFileReference(string path, int taskId)
        {
            lock (nsfcmLock)
            {
                HashSet<int> tasks;
                if (!references.TryGetValue(path.ToLowerInvariant(), out tasks)) references[path.ToLowerInvariant()] = tasks = new HashSet<int>();
                tasks.Add(taskId);
            }
        }

        public static void decrementFileReference(string path, int taskId)
        {
            lock (nsfcmLock)
            {
                HashSet<int> tasks;
                if (!references.TryGetValue(path.ToLowerInvariant(), out tasks)) return;
                tasks.Remove(taskId);
                if (tasks.Count == 0) references.Remove(path.ToLowerInvariant());
            }
        }

        public static int getFileReferenceCount(string path)
        {
            lock (nsfcmLock)
            {
                HashSet<int> tasks;
                return references.TryGetValue(path.ToLowerInvariant(), out tasks) ? tasks.Count : 0;
            }
        }
    }
}
