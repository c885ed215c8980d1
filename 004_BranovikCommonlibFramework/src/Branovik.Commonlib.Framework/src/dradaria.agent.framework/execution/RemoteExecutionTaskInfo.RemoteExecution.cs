using System;
using System.IO;

namespace dradaria.agent.framework
{
    public partial class RemoteExecutionTaskInfo
    {
        private string targetIP;
        private string userName;
        private string description;
        private string statusString;
        private uint statusCode;
        private int returnCode = int.MinValue;
        private FileInfo outputFile;
        private string outputAccount;
        private bool deleteOutputFile;

        /// <summary>An execution's record for one task, optionally deleting its output file once it has been read.</summary>
        public RemoteExecutionTaskInfo(IAgentLog logger, int taskId, bool deleteOutputFile) : this(logger)
        {
            this.taskId = taskId;
            this.deleteOutputFile = deleteOutputFile;
        }

        public string ProcessReturnedErrorString { get; set; }

        public int getTaskId() { return taskId; }
        public DateTime getStartTime() { return startTime; }
        public DateTime getFinishTime() { return finishTime; }
        public void setTargetIP(string ip) { targetIP = ip; }
        public string getTargetIP() { return targetIP; }
        public void setUserName(string name) { userName = name; }
        public string getUserName() { return userName; }
        public void setDescription(string text) { description = text; }
        public string getDescription() { return description; }
        public void setStatusString(string status) { statusString = status; }
        public string getStatusString() { return statusString; }
        public void setStatusCode(uint code) { statusCode = code; }
        public uint getStatusCode() { return statusCode; }
        /// <summary>The process's exit code; int.MinValue while there is none.</summary>
        public void setReturnCode(int code) { returnCode = code; }
        public int getReturnCode() { return returnCode; }
        public FileInfo getOutputFileInfo() { return outputFile; }

        /// <summary>The file the process's output was written to, and the account it ran under; its text becomes the output.</summary>
        public void setProcessExecutionOutputFile(FileInfo file, string account)
        {
            outputFile = file;
            outputAccount = account;
            if (file != null && file.Exists) ProcessReturnedOutputString = File.ReadAllText(file.FullName);
        }

        /// <summary>The automation policy's log file as the execution's output.</summary>
        public void SetAutomationManagerTaskOutputFile(FileInfo file, bool deleteAfterRead)
        {
            deleteOutputFile = deleteAfterRead;
            setProcessExecutionOutputFile(file, outputAccount);
        }

        /// <summary>The output file zipped (up to the uncompressed limit) for the result; null when there is none.</summary>
        public byte[] getOutputCaptureFile()
        {
            if (outputFile == null || !File.Exists(outputFile.FullName) || !ShouldWeSubmitZipFile()) return null;
            byte[] zipped = new RemoteExecutionTaskFileIOUtil(logger).CreateZipedOutputFileAsLimitedByteArray(outputFile.FullName, ResultsOutputFileUncompressedLimitSize);
            if (deleteOutputFile)
            {
                try { outputFile.Delete(); } catch (IOException) { }
            }
            return zipped;
        }
    }
}
