using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml;
using dradaria.agent.framework;
using dradaria.agent.framework.util;
using dradaria.agent.stubs;
using RemoteControl;
using Xunit;

namespace Agent.Tests
{
    /// <summary>The remote-control maintenance's parts: RCConfig's file, the BITS proxy set-up, the RSM wrapper.</summary>
    public class RemoteControlMaintenanceTests
    {
        private static string RCConfigPath
        {
            get { return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "config", "RCConfig.xml")); }
        }

        private static RCConfig LoadFreshRCConfig()
        {
            return (RCConfig)Activator.CreateInstance(typeof(RCConfig), true);
        }

        private static string Field(RCConfig config, string name)
        {
            return (string)typeof(RCConfig).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(config);
        }

        [Fact]
        public void RCConfigSavesAndReloadsItsFileWithAnEncryptedItem()
        {
            RCConfig config = RCConfig.Instance;
            string oldPassword = config.VNCPassword;
            Version oldVersion = config.MSPAVersion;
            try
            {
                config.VNCPassword = "vnc-pw-1";
                config.RSM_WarningText = "Allow remote control?";
                config.MSPAVersion = new Version(1, 2, 3, 4);

                XmlDocument file = new XmlDocument();
                file.Load(RCConfigPath);
                string stored = file.DocumentElement.SelectSingleNode("vncPassword").InnerText;
                Assert.NotEqual("", stored);
                Assert.DoesNotContain("vnc-pw-1", File.ReadAllText(RCConfigPath));

                RCConfig reloaded = LoadFreshRCConfig();
                Assert.Equal("vnc-pw-1", reloaded.VNCPassword);
                Assert.Equal("Allow remote control?", reloaded.RSM_WarningText);
                Assert.Equal(new Version(1, 2, 3, 4), reloaded.MSPAVersion);
            }
            finally
            {
                config.VNCPassword = oldPassword;
                config.MSPAVersion = oldVersion;
            }
        }

        [Fact]
        public void RCConfigEncryptedSetterKeepsTheStoredValueForTheSamePlaintext()
        {
            RCConfig config = RCConfig.Instance;
            config.MSPAPassword = "mspa-pw";
            string cipher = Field(config, "mspa_mspa_passwd");
            Assert.NotEqual("mspa-pw", cipher);
            Assert.Equal("mspa-pw", config.MSPAPassword);

            config.MSPAPassword = "mspa-pw";
            Assert.Equal(cipher, Field(config, "mspa_mspa_passwd"));
            Assert.Equal("mspa-pw", LoadFreshRCConfig().MSPAPassword);
        }

        [Fact]
        public void RCConfigChecksumTellsANewRSMConfigurationOnlyWhenAValueChanges()
        {
            RCConfig config = RCConfig.Instance;
            int oldDuration = config.RSM_WarningDuration;
            try
            {
                config.RSMLoginPassword = "rsm-pw";
                int checksum;
                config.CheckNewRSMConfigAvailable(out checksum);
                config.LastRSMConfigApplied = checksum;

                config.RSMLoginPassword = "rsm-pw";
                Assert.False(config.CheckNewRSMConfigAvailable(out checksum));

                config.RSM_WarningDuration = oldDuration + 5;
                Assert.True(config.CheckNewRSMConfigAvailable(out checksum));
                Assert.NotEqual(config.LastRSMConfigApplied, checksum);
            }
            finally
            {
                config.RSM_WarningDuration = oldDuration;
            }
        }

        [Fact]
        public void BitsAdminConfigurationTestsTheAgentProxyAndStopsAtBitsadmin()
        {
            // the agent's proxy is a local listener; bitsadmin.exe is a file that cannot run here (the Windows boundary)
            TcpListener proxy = new TcpListener(IPAddress.Loopback, 0);
            proxy.Start();
            string requestLine = null;
            Thread server = new Thread(() =>
            {
                using (TcpClient client = proxy.AcceptTcpClient())
                using (NetworkStream stream = client.GetStream())
                {
                    StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                    requestLine = reader.ReadLine();
                    while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                    byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                    stream.Write(answer, 0, answer.Length);
                }
            }) { IsBackground = true };
            server.Start();

            string bitsadmin = AppDomain.CurrentDomain.BaseDirectory + "bitsadmin.exe"; // where the class looks for it
            string oldProxy = ServerConfig.Instance.Proxy;
            try
            {
                File.WriteAllText(bitsadmin, "");
                ServerConfig.Instance.Proxy = "127.0.0.1:" + ((IPEndPoint)proxy.LocalEndpoint).Port;

                BitsAdminConfiguration.Instance.ConfigureProxy();

                Assert.True(server.Join(5000));
                Assert.Equal("GET http://sis.updates.example/Repository.xml HTTP/1.1", requestLine);
            }
            finally
            {
                ServerConfig.Instance.Proxy = oldProxy;
                File.Delete(bitsadmin);
                proxy.Stop();
            }
        }

        [Fact]
        public void RSMInterfaceFindsNoRSMAndCannotInstallNRMWithoutItsInstaller()
        {
            // as the maintenance watchdog calls it: the installed version (uninstall keys), then the NRM install
            RSMInterface rsm = new RSMInterface(Path.Combine(Path.GetTempPath(), "no-such-dir", "RSM.ZIP"), null);

            Assert.Null(rsm.GetVersion());
            string message;
            Assert.False(rsm.Install(new Version(10, 0, 0, 150), out message));
            Assert.Contains("NRM installer not found", message);
        }

        /// <summary>A local SIS: serves GenericFiles.xml listing RSM.ZIP (with the digest given) and RSM.ZIP.</summary>
        private sealed class Sis : IDisposable
        {
            private readonly HttpListener listener = new HttpListener();
            private readonly byte[] catalog;
            public readonly byte[] Package = Encoding.ASCII.GetBytes("NRM package for the test");

            public Sis(string checksum)
            {
                Port = TestInstall.FreePort();
                catalog = Encoding.UTF8.GetBytes(string.Format(
                    "<GenericFiles><Range MinimumVersion=\"0.0.0.0\" MaximumVersion=\"999.0.0.0\">" +
                    "<GenericFile Name=\"RSM.ZIP\" Type=\"Installer\" Platform=\"ALL\" Version=\"10.0.0.150\" ResourcePath=\"All/RSM.ZIP\" Checksum=\"{0}\" Size=\"{1}\" />" +
                    "</Range></GenericFiles>", checksum ?? Sha1(Package), Package.Length));
                listener.Prefixes.Add(Url);
                listener.Start();
                new Thread(Serve) { IsBackground = true }.Start();
            }

            public int Port { get; private set; }
            public string Url { get { return "http://127.0.0.1:" + Port + "/sis/"; } }

            public static string Sha1(byte[] data)
            {
                using (SHA1 sha1 = SHA1.Create()) return BitConverter.ToString(sha1.ComputeHash(data)).Replace("-", "");
            }

            private void Serve()
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); } catch (Exception) { return; }
                    string path = context.Request.Url.AbsolutePath;
                    byte[] body = path == "/sis/GenericFiles.xml" ? catalog : path == "/sis/All/RSM.ZIP" ? Package : null;
                    if (body == null) context.Response.StatusCode = 404;
                    else context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            }

            public void Dispose() { listener.Close(); }
        }

        /// <summary>Runs the RSM watchdog cycle of an RA agent against a local SIS and the central server stand-in;
        /// the status report that reaches the server is returned.</summary>
        private static string RunRSMWatchdog(string catalogChecksum, out string package)
        {
            string data = Path.Combine(Path.GetTempPath(), "wsp-rcm-" + Guid.NewGuid().ToString("N"));
            CentralServer server = new CentralServer(data, TestInstall.FreePort());
            ApplianceConfig appliance = ApplianceConfig.Instance;
            ServerConfig serverConfig = ServerConfig.Instance;
            var old = Tuple.Create(appliance.DeployType, appliance.SISServerURL, appliance.ApplianceID, serverConfig.ServerIP, serverConfig.Protocol, serverConfig.Port, serverConfig.BackupServerIP);
            bool oldRSMEnabled = RCConfig.Instance.RSMEnabled;
            try
            {
                server.Start();
                using (Sis sis = new Sis(catalogChecksum))
                {
                    appliance.DeployType = ApplianceConfig.AgentDeployType.RA;
                    appliance.SISServerURL = sis.Url;
                    appliance.GenericFilesTimestamp = DateTime.Now.Ticks;
                    appliance.ApplianceID = 1001;
                    serverConfig.ServerIP = "127.0.0.1";
                    serverConfig.Protocol = "http";
                    serverConfig.Port = server.Port;
                    serverConfig.BackupServerIP = "";
                    RCConfig.Instance.RSMEnabled = true;

                    RemoteControlMainentance.Instance.ExecuteRMSWatchdog();
                }
                package = Path.Combine(Utility.GetTempFolder(), "GenericFiles", "All", "RSM.ZIP");
                string log = File.ReadAllText(server.LogPath);
                int call = log.IndexOf("ComponentStatusUpdate:", StringComparison.Ordinal);
                return call < 0 ? null : log.Substring(call, log.IndexOf('\n', call) - call);
            }
            finally
            {
                server.Stop();
                RCConfig.Instance.RSMEnabled = oldRSMEnabled;
                appliance.DeployType = old.Item1;
                appliance.SISServerURL = old.Item2;
                appliance.ApplianceID = old.Item3;
                serverConfig.ServerIP = old.Item4;
                serverConfig.Protocol = old.Item5;
                serverConfig.Port = old.Item6;
                serverConfig.BackupServerIP = old.Item7;
                Directory.Delete(data, true);
            }
        }

        [Fact]
        public void RSMWatchdogDownloadsNRMFromTheSisAndReportsTheInstallFailure()
        {
            string package;
            string report = RunRSMWatchdog(null, out package);

            Assert.Equal("NRM package for the test", File.ReadAllText(package));
            Assert.NotNull(report);
            Assert.Contains("RemoteSupportManager", report);
            Assert.Contains("installfailed", report);
            Assert.Contains("does not meet system requirements", report);
        }

        [Fact]
        public void RSMWatchdogRefusesADownloadWhoseDigestDiffersFromTheCatalog()
        {
            string package;
            string report = RunRSMWatchdog("00112233445566778899AABBCCDDEEFF00112233", out package);

            Assert.False(File.Exists(package));
            Assert.Contains("installfailed", report);
            Assert.Contains("Failed downloading required file(s)", report);
        }
    }
}
