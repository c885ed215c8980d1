namespace dradaria.agent.module.RemoteExecutionModule
{
    /// <summary>What a Script/SoftwareDistribution task runs its file with.</summary>
    public enum FileType
    {
        Script,
        Executable,
        PowerShell,
        MsiPackage
    }

    /// <summary>The kind of remote execution task RemoteExecutionTask runs (from RemoteExecutionType).</summary>
    public enum RemoteExecutionType
    {
        Invalid,
        ScriptExec,
        SoftwareDistribute
    }

    /// <summary>Whether the agent runs on the remote-control target itself (Agent) or reaches it over the network (Probe).</summary>
    public enum ApplianceType
    {
        Invalid,
        Agent,
        Probe
    }
}
