namespace dradaria.agent.framework
{
    public partial class CredentialsConfig
    {
        /// <summary>The Intel AMT account the asset scans try on devices with AMT.</summary>
        public string AMTUserName { get; set; } = "";
        public string AMTPassword { get; set; } = "";
    }
}
