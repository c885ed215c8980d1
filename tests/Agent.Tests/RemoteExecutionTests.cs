using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using RemoteControl;
using Xunit;

namespace Agent.Tests
{
    /// <summary>
    /// The remote execution module and the RemoteControl library. The SSH tunnel tests need Debian's openssh-server
    /// listening on 127.0.0.1:22 (the tunnel's fixed SSH port) with the user agenttest / Test-Pass1 (see .ci/run).
    /// </summary>
    public class RemoteExecutionTests
    {
        private const string SshUser = "agenttest";
        private const string SshPassword = "Test-Pass1";

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        // The key is tried first (there is none in the key folder), then the password; the server's end of the
        // reverse tunnel then reaches the target behind the agent until the tunnel is disconnected.
        [Fact]
        public void SshTunnelFallsBackToPasswordAndCarriesTrafficToTheTarget()
        {
            var target = new TcpListener(IPAddress.Loopback, 0);
            target.Start();
            int serverPort = FreePort();
            const int taskId = 4711;
            var info = new SSHTunnelInfo("127.0.0.1", ((IPEndPoint)target.LocalEndpoint).Port, "127.0.0.1", serverPort, SshUser, Path.GetTempPath());
            info.SSHPassword = SshPassword;
            try
            {
                Assert.Equal(TunnelConnectionResult.Success, SSHTunnelManager.Instance.Connect(taskId, RemoteControlType.RemoteDesktop, info));
                Assert.True(SSHTunnelManager.Instance.ConnectionsInProgress);

                using (var client = new TcpClient("127.0.0.1", serverPort))
                using (TcpClient accepted = target.AcceptTcpClient())
                {
                    byte[] hello = Encoding.ASCII.GetBytes("RFB 003.008\n");
                    accepted.GetStream().Write(hello, 0, hello.Length);
                    var buffer = new byte[hello.Length];
                    int read = 0;
                    client.ReceiveTimeout = 10000;
                    while (read < buffer.Length) read += client.GetStream().Read(buffer, read, buffer.Length - read);
                    Assert.Equal("RFB 003.008\n", Encoding.ASCII.GetString(buffer));
                }
            }
            finally
            {
                SSHTunnelManager.Instance.Disconnect(taskId);
                target.Stop();
            }
            Assert.False(SSHTunnelManager.Instance.ConnectionsInProgress);
        }

        [Fact]
        public void SshTunnelReportsRefusedCredentials()
        {
            var info = new SSHTunnelInfo("127.0.0.1", 1, "127.0.0.1", FreePort(), SshUser, Path.GetTempPath());
            info.SSHPassword = "wrong-password";
            Assert.Equal(TunnelConnectionResult.AuthenticationFailure, SSHTunnelManager.Instance.Connect(4712, RemoteControlType.VNC, info));
            Assert.False(SSHTunnelManager.Instance.ConnectionsInProgress);
        }
    }
}
