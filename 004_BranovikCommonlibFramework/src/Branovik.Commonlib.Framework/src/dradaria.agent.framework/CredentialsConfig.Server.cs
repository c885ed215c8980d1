namespace dradaria.agent.framework
{
    public partial class CredentialsConfig
    {
        /// <summary>The user of ServerConfig.Proxy, "domain\user" or "user"; empty when the proxy needs none.</summary>
        public string ProxyUserName { get; set; } = "";
        public string ProxyPassword { get; set; } = "";
    }
}
