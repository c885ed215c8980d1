using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml;
using dradaria.agent.framework;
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
            try
            {
                config.VNCPassword = "vnc-pw-1";
                config.RSM_WarningText = "Allow remote control?";

                XmlDocument file = new XmlDocument();
                file.Load(RCConfigPath);
                string stored = file.DocumentElement.SelectSingleNode("vncPassword").InnerText;
                Assert.NotEqual("", stored);
                Assert.DoesNotContain("vnc-pw-1", File.ReadAllText(RCConfigPath));

                RCConfig reloaded = LoadFreshRCConfig();
                Assert.Equal("vnc-pw-1", reloaded.VNCPassword);
                Assert.Equal("Allow remote control?", reloaded.RSM_WarningText);
            }
            finally
            {
                config.VNCPassword = oldPassword;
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
    }
}
