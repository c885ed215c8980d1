namespace dradaria.agent.framework
{
    public partial class CredentialsConfig
    {
        /// <summary>The account the probe was installed with (used for executions with "default" credentials).</summary>
        public string AgentUserName { get; set; } = "";
        public string AgentPassword { get; set; } = "";
    }
}
