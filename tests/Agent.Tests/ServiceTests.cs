using System;
using System.IO;
using System.Text;
using dradaria.agent;
using dradaria.agent.framework;
using Xunit;

namespace Agent.Tests
{
    public class ServiceTests
    {
        private static string Key(string text)
        {
            return Convert.ToBase64String(Encoding.ASCII.GetBytes(text));
        }

        [Fact]
        public void ServiceStartsWithActivationKeyRetriesCheckConfigAndStops()
        {
            using (TestInstall install = new TestInstall())
            {
                int serverPort = TestInstall.FreePort();
                install.WriteConfig("ApplianceConfig", "<ApplianceConfig><RemotingPort>" + TestInstall.FreePort() + "</RemotingPort></ApplianceConfig>");
                install.Start(Key("http://127.0.0.1:" + serverPort + "|4242|1|token-1"));

                install.WaitForLog("Activation key taken");
                install.WaitForLog("RemoteTaskHandler started");
                string log = install.WaitForLog("Giving up", 60);
                Assert.Contains("127.0.0.1:" + serverPort + "/wsp/services/ServerService not reachable", log);
                install.Stop();

                log = install.ReadLog();
                Assert.Contains("TaskHandler.Stop() end", log);
                Assert.Contains("Service stopped", log);
                Assert.Contains("<Port>" + serverPort + "</Port>", File.ReadAllText(Path.Combine(install.Config, "ServerConfig.xml")));
                Assert.Contains("<ApplianceID>4242</ApplianceID>", File.ReadAllText(Path.Combine(install.Config, "ApplianceConfig.xml")));
            }
        }

        [Fact]
        public void KeyDecodeTakesServerAddressesApplianceAndToken()
        {
            try
            {
                KeyDecode.Decode(Key("https://10.0.0.1, http://backup-a:8080 ,https://backup-b|77|8|reg-token|extra"));

                Assert.Equal("10.0.0.1", ServerConfig.Instance.ServerIP);
                Assert.Equal("https", ServerConfig.Instance.Protocol);
                Assert.Equal(443, ServerConfig.Instance.Port);
                Assert.Equal("backup-a,backup-b", ServerConfig.Instance.BackupServerIP);
                Assert.Equal(77, ApplianceConfig.Instance.ApplianceID);
                Assert.Equal("reg-token", CredentialsConfig.Instance.RegistrationToken);
            }
            finally
            {
                ServerConfig.Reload();
                ApplianceConfig.Reload();
                CredentialsConfig.Reload();
            }
        }

        [Theory]
        [InlineData("not base64!", "Unable to decode activation key")]
        [InlineData("http://h|1|1", "Invalid format of activation key")]
        [InlineData("http://h|1|5|t", "Invalid appliance type  5")]
        [InlineData("http://h|one|1|t", "Invalid appliance id  one")]
        [InlineData("ftp://h|1|1|t", "Invalid endpoint ftp://h")]
        [InlineData("http://h:port|1|9|t", "Invalid endpoint http://h:port")]
        [InlineData("http://h|1|1| ", "No registration token")]
        public void KeyDecodeRefusesMalformedKeys(string decoded, string message)
        {
            string key = decoded == "not base64!" ? decoded : Key(decoded);
            try
            {
                Exception e = Assert.Throws<Exception>(() => KeyDecode.Decode(key));
                Assert.StartsWith(message, e.Message);
            }
            finally
            {
                ServerConfig.Reload();
                ApplianceConfig.Reload();
                CredentialsConfig.Reload();
            }
        }
    }
}
