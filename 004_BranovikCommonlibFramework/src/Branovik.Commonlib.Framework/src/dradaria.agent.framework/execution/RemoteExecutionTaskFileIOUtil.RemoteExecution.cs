using System.IO;
using System.Text;

namespace dradaria.agent.framework
{
    public partial class RemoteExecutionTaskFileIOUtil
    {
        public string TaskID { get; set; }
        public string ProcessStartTime { get; set; }
        public string ProcessFinishTime { get; set; }
        public int ExitCode { get; set; }
        public string OutputString { get; set; }
        public string ErrorString { get; set; }

        /// <summary>Writes the execution's record (task, times, exit code, output and errors) to the file; returns it.</summary>
        public FileInfo WriteOutputFile(string fileName)
        {
            var text = new StringBuilder();
            text.AppendLine("Task ID: " + TaskID);
            text.AppendLine("Start time: " + ProcessStartTime);
            text.AppendLine("Finish time: " + ProcessFinishTime);
            text.AppendLine("Exit code: " + ExitCode);
            text.AppendLine("Output:");
            text.AppendLine(OutputString ?? string.Empty);
            if (!string.IsNullOrEmpty(ErrorString))
            {
                text.AppendLine("Errors:");
                text.AppendLine(ErrorString);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(fileName)));
            File.WriteAllText(fileName, text.ToString());
            if (logger != null && logger.IsDebugEnabled) logger.DebugFormat("RemoteExecutionTaskFileIOUtil: wrote {0}", fileName);
            return new FileInfo(fileName);
        }
    }
}
