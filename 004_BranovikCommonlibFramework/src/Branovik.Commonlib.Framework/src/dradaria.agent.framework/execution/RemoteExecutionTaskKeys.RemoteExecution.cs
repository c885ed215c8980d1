namespace dradaria.agent.framework.util
{
    public static partial class RemoteExecutionTaskKeys
    {
        // status of a whole remote execution task (T_RemoteExecutionTaskResult.Status)
        public const string REMOTE_EXECUTION_TASK_COMPLETED = "Completed";
        public const string REMOTE_EXECUTION_TASK_FAILED = "Failed";
        public const string REMOTE_EXECUTION_TASK_IN_PROGRESS = "InProgress";
        public const string EMPTY_MESSAGE = "";

        // status of one device's activity while it runs
        public const string T_ACTIVITY_IN_PROGRESS = "InProgress";
        public const string T_ACTIVITY_IN_PROGRESS_DOWNTIME = "InProgressDownTime";

        /// <summary>The account an execution ran under when no user was given.</summary>
        public const string LOCAL_SYSTEM = "LocalSystem";
    }
}
