namespace dradaria.agent.framework
{
    /// <summary>Where the central server is (set at install time by KeyDecode from the activation key).</summary>
    public partial class ServerConfig
    {
        public string ServerIP { get; set; } = "127.0.0.1";
        /// <summary>"http" or "https".</summary>
        public string Protocol { get; set; } = "https";
        public int Port { get; set; } = 443;
        /// <summary>Backup server addresses, comma separated, reached with the same protocol and port.</summary>
        public string BackupServerIP { get; set; } = "";
        /// <summary>The path of the server's SOAP endpoint.</summary>
        public string ServicePath { get; set; } = "/wsp/services/ServerService";
        /// <summary>The HTTP proxy to the server, "host:port"; empty to connect directly.</summary>
        public string Proxy { get; set; } = "";
    }
}
