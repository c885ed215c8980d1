namespace dradaria.agent.framework.util
{
    /// <summary>Statuses and return codes of an activity result (T_ActivityResult) sent to the server.</summary>
    public static partial class RemoteExecutionTaskKeys
    {
        public const string T_ACTIVITY_SUCCESS = "Completed";
        public const string T_ACTIVITY_FAILED = "Failed";
        public const int T_ACTIVITY_SUCCESS_CODE = 0;
        public const int T_ACTIVITY_FAILURE_CODE = 1;
    }
}
