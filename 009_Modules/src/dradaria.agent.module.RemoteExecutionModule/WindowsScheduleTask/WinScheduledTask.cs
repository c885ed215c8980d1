using System;
using System.IO;
using System.Threading;
using dradaria.agent.framework;
using dradaria.agent.framework.util;

namespace dradaria.agent.module.RemoteExecutionModule.WindowsScheduleTask
{
    /// <summary>What a script run through the Windows Task Scheduler needs.</summary>
    public class WinScheduledTaskArguments
    {
        public string FilePath { get; set; }
        public string CommandLine { get; set; }
        public string UserWorkingDirectory { get; set; }
        public IAgentLog Logger { get; set; }
        /// <summary>Seconds the task may run.</summary>
        public int TimeOut { get; set; }
        public long StartTimeInTicks { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public int TaskID { get; set; }
    }

    /// <summary>How a scheduled run went: whether the task was created, its exit code and its captured output.</summary>
    public class WinScheduledTaskInfo
    {
        public bool TaskCreated { get; set; }
        public string ExitCode { get; set; }
        public string OutputFileName { get; set; }
        public string ErrorFileName { get; set; }
        /// <summary>When the scheduled task actually started (0 when unknown).</summary>
        public long TaskStartTimeInTicks { get; set; }
    }

    /// <summary>
    /// Runs a script as the given user through schtasks.exe (for scripts that must run in the user's session): creates a
    /// one-time task that runs it with its output redirected, starts it, waits for its exit code file and deletes the task.
    /// </summary>
    public class WinScheduledTask
    {
        public bool Use64BitExeWhenPossible { get; set; }

        public WinScheduledTaskInfo AddTaskToWindowsScheduler(WinScheduledTaskArguments args)
        {
            IAgentLog logger = args.Logger;
            string schtasks = RemoteExecutionBase.GetWindowsSchedulerPath(Use64BitExeWhenPossible);
            string taskName = "RemoteExecutionTask_" + args.TaskID + "_" + args.StartTimeInTicks;
            string folder = string.IsNullOrEmpty(args.UserWorkingDirectory) ? Path.GetDirectoryName(args.FilePath) : args.UserWorkingDirectory;
            var info = new WinScheduledTaskInfo
            {
                OutputFileName = Path.Combine(folder, taskName + "_out.txt"),
                ErrorFileName = Path.Combine(folder, taskName + "_err.txt")
            };
            string exitCodeFile = Path.Combine(folder, taskName + "_exitcode.txt");
            string command = string.Format("cmd.exe /c \"\"{0}\" {1} > \"{2}\" 2> \"{3}\" & echo %ERRORLEVEL% > \"{4}\"\"",
                args.FilePath, args.CommandLine, info.OutputFileName, info.ErrorFileName, exitCodeFile);

            ProcessReturnInfo created = ProcessUtil.ExecuteProcess(schtasks, string.Format(
                "/Create /F /TN \"{0}\" /TR \"{1}\" /SC ONCE /ST 00:00 /RU \"{2}\" /RP \"{3}\"",
                taskName, command.Replace("\"", "\\\""), args.UserName, args.Password), 60000);
            info.TaskCreated = created.ExitCode == 0;
            if (!info.TaskCreated)
            {
                if (logger != null && logger.IsErrorEnabled) logger.ErrorFormat("schtasks /Create {0} failed: {1}", taskName, created.StandartOutput + created.StandardError);
                return info;
            }
            try
            {
                ProcessUtil.ExecuteProcess(schtasks, string.Format("/Run /TN \"{0}\"", taskName), 60000);
                info.TaskStartTimeInTicks = DateTime.Now.Ticks;
                DateTime end = DateTime.Now.AddSeconds(args.TimeOut);
                while (!File.Exists(exitCodeFile) && DateTime.Now < end) Thread.Sleep(1000);
                info.ExitCode = File.Exists(exitCodeFile) ? File.ReadAllText(exitCodeFile).Trim() : "-1";
                if (logger != null && logger.IsInfoEnabled) logger.InfoFormat("Scheduled task {0} ended with {1}", taskName, info.ExitCode);
            }
            finally
            {
                ProcessUtil.ExecuteProcess(schtasks, string.Format("/Delete /F /TN \"{0}\"", taskName), 60000);
                try { File.Delete(exitCodeFile); } catch (IOException) { }
            }
            return info;
        }
    }

    /// <summary>Rules for scripts run through the Windows Task Scheduler and for cscript's batch switch.</summary>
    public class WinScheduleTaskUtil
    {
        private static readonly WinScheduleTaskUtil instance = new WinScheduleTaskUtil();

        public static WinScheduleTaskUtil Instance { get { return instance; } }

        /// <summary>True when the script's file name is in ManagementTaskConfig's CustomExecutionListForWindowsScheduledTasks.</summary>
        public bool ShouldBeExecutedByWindowsScheduler(string fileAndPath, IAgentLog logger)
        {
            string fileName = Path.GetFileName(fileAndPath.Trim());
            string list = ManagementTaskConfig.Instance.CustomExecutionListForWindowsScheduledTasks ?? string.Empty;
            foreach (string entry in list.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (string.Equals(entry.Trim(), fileName, StringComparison.OrdinalIgnoreCase))
                {
                    if (logger != null && logger.IsInfoEnabled) logger.InfoFormat("{0} runs through the Windows Task Scheduler", fileName);
                    return true;
                }
            }
            return false;
        }

        /// <summary>True when the script would prompt (MsgBox, InputBox): cscript's batch switch keeps it from waiting on a service desktop.</summary>
        public bool AddSilentSwitch(string scriptPath, IAgentLog logger)
        {
            bool prompts = RemoteExecutionBase.CheckForBranovikTag(scriptPath, @"\b(MsgBox|InputBox)\b");
            if (prompts && logger != null && logger.IsDebugEnabled) logger.DebugFormat("{0} prompts: running it in batch mode", scriptPath);
            return prompts;
        }
    }
}
