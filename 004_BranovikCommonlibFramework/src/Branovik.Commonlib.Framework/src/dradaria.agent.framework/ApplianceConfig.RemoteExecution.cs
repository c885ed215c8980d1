namespace dradaria.agent.framework
{
    public partial class ApplianceConfig
    {
        /// <summary>Seconds between the in-progress results a file transfer sends.</summary>
        public int FileTransferResponseInterval { get; set; } = 60;
        public bool Is64Bit { get; set; } = System.Environment.Is64BitOperatingSystem;
        /// <summary>Run remote executions through PsExec (downloaded from the server) instead of the agent's own launcher.</summary>
        public bool IsUsingPsexec { get; set; }
        public string PsexecFileName { get; set; } = "psexec.exe";
        public string PsexecDownloadURL { get; set; } = "";
        public string PsexecFileDigest { get; set; } = "";
        public long PsexecFileSize { get; set; }
        /// <summary>Parallel SOLIDER remote-control connections.</summary>
        public int SOLIDERMaxThreads { get; set; } = 5;
    }

    public partial class CredentialsConfig
    {
        /// <summary>The Intel AMT administrator account of the managed devices.</summary>
        public string AMTUserName { get; set; } = "";
        public string AMTPassword { get; set; } = "";
    }
}
