using System;
using System.IO;
using System.Text;

namespace dradaria.agent.framework
{
    /// <summary>
    /// The result of one execution on one target: times, the output the process returned, and how much of it
    /// goes back to the server inline (limited output) or as a compressed file.
    /// </summary>
    public partial class RemoteExecutionTaskInfo
    {
        private readonly IAgentLog logger;
        private int taskId;
        private DateTime startTime;
        private DateTime finishTime;

        public RemoteExecutionTaskInfo(IAgentLog logger)
        {
            this.logger = logger;
        }

        /// <summary>Largest output (characters) sent inline as the limited output.</summary>
        public int ResultsOutputLimitSize { get; set; }

        /// <summary>Largest part (bytes) of the complete output file that is compressed and sent.</summary>
        public int ResultsOutputFileUncompressedLimitSize { get; set; }

        /// <summary>Everything the executed process wrote.</summary>
        public string ProcessReturnedOutputString { get; set; }

        public void setTaskId(int id)
        {
            taskId = id;
        }

        public void setStartTime(DateTime time)
        {
            startTime = time;
        }

        public void setFinishTime(DateTime time)
        {
            finishTime = time;
        }

        /// <summary>The output cut to ResultsOutputLimitSize characters.</summary>
        public string getLimitedOutput()
        {
            string output = ProcessReturnedOutputString ?? string.Empty;
            if (output.Length > ResultsOutputLimitSize)
            {
                return output.Substring(0, Math.Max(ResultsOutputLimitSize, 0));
            }
            return output;
        }

        /// <summary>True when the limited output does not hold all of the output, so the complete output is sent as a file.</summary>
        public bool ShouldWeSubmitZipFile()
        {
            return ProcessReturnedOutputString != null && ProcessReturnedOutputString.Length > ResultsOutputLimitSize;
        }

        /// <summary>
        /// Writes the complete output file for the server: a header (task, times, and the given header text)
        /// followed by the content of the process output file. The new file is created next to the output file;
        /// with deleteSourceFile the original output file is removed afterwards.
        /// </summary>
        public FileInfo CreateTextOutputFileForExecutionTask(FileInfo processOutputFile, string headerText, bool deleteSourceFile)
        {
            string targetPath = Path.Combine(processOutputFile.DirectoryName,
                string.Format("Task_{0}_Output_{1}.txt", taskId, DateTime.Now.Ticks));

            StringBuilder header = new StringBuilder();
            header.AppendLine("Task ID: " + taskId);
            header.AppendLine("Start time: " + startTime.ToString("u"));
            header.AppendLine("Finish time: " + finishTime.ToString("u"));
            if (!string.IsNullOrEmpty(headerText))
            {
                header.AppendLine(headerText);
            }
            header.AppendLine("Output:");

            File.WriteAllText(targetPath, header.ToString() + File.ReadAllText(processOutputFile.FullName));

            if (deleteSourceFile)
            {
                processOutputFile.Delete();
            }

            if (logger != null && logger.IsDebugEnabled)
            {
                logger.DebugFormat("RemoteExecutionTaskInfo: created output file {0} for task {1}", targetPath, taskId);
            }
            return new FileInfo(targetPath);
        }
    }
}
