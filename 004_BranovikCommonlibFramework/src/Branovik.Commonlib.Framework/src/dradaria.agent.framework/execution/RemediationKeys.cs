namespace dradaria.agent.framework.util
{
    /// <summary>Self-healing statuses reported to the server, and the messages and codes of a remediation run.</summary>
    public static class RemediationKeys
    {
        public const string SH_INPROGRESS = "InProgress";
        public const string SH_COMPLETED = "Completed";
        public const string SH_COMPLETEDWITHERRORS = "CompletedWithErrors";
        public const string SH_FAILED = "Failed";
        public const string SH_CONDITIONAL_FAILURE = "ConditionalFailure";
        public const string SH_MAXRETRIESREACHED = "MaxRetriesReached";

        /// <summary>WAIT_TIMEOUT: the exit code of an execution that ran past its time-out.</summary>
        public const int TIMEOUT_ERROR_CODE = 258;

        public const string SCRIPT_EXECUTION_TIME_OUT_MESSAGE = "Script execution timed out.";
        public const string AUTOMATION_POLICY_TIMED_OUT = "Automation policy execution timed out.";
        public const string FAILED_TO_COLLECT_RESULTS = "Failed to collect the execution results.";
    }
}
