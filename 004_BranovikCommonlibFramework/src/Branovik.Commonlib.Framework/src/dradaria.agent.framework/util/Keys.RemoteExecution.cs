namespace dradaria.agent.framework.util
{
    public static partial class Keys
    {
        // folders of the install, under the appliance base directory
        public const string AgentCacheDirectory = "cache";
        public const string AgentLogDirectory = "log";

        // return codes of an execution
        public const int SUCCESSFUL_EXECUTION = 0;
        public const int EXECUTION_FAILED = 1;

        public const int _5SEC = 5000;
        public const int _10SEC = 10000;

        // task parameters of Script / SoftwareDistribution / FileTransfer tasks (server property names)
        public const string taskUserName = "taskUserName";
        public const string taskPassword = "taskPassword";
        public const string networkShareUserName = "networkShareUserName";
        public const string networkSharePassword = "networkSharePassword";
        public const string networkShareFile = "networkShareFile";
        public const string networkShareParamsFile = "networkShareParamsFile";
        public const string NetworkShareURL = "NetworkShareURL";
        public const string packageType = "packageType";
        public const string TargetPath = "TargetPath";
    }
}
