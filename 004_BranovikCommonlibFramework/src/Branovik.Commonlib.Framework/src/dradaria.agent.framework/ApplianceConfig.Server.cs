namespace dradaria.agent.framework
{
    public partial class ApplianceConfig
    {
        /// <summary>The probes the server lists (GetConfig "ApplianceConfig", ProbeList), by priority.</summary>
        public ProbeVersion[] ProbeVersions { get; set; } = new ProbeVersion[0];
    }
}
