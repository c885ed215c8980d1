using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using dradaria.agent.factory;
using dradaria.agent.framework;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;
using dradaria.agent.module.RemoteExecutionModule;
using RemoteControl;
using Xunit;

namespace Agent.Tests
{
    /// <summary>The remote execution tests change ApplianceConfig.Instance.DeployType for a while: they run alone.</summary>
    [CollectionDefinition("RemoteExecution", DisableParallelization = true)]
    public class RemoteExecutionCollection
    {
    }

    /// <summary>
    /// The remote execution module and the RemoteControl library. The SSH tunnel tests need Debian's openssh-server
    /// listening on 127.0.0.1:22 (the tunnel's fixed SSH port) with the user agenttest / Test-Pass1 (see .ci/run).
    /// </summary>
    [Collection("RemoteExecution")]
    public class RemoteExecutionTests
    {
        private const string SshUser = "agenttest";
        private const string SshPassword = "Test-Pass1";

        private const int FileTransferTaskId = 3101;

        /// <summary>Serves files from memory on 127.0.0.1 (the server's download path) until disposed.</summary>
        private sealed class FileServer : IDisposable
        {
            private readonly HttpListener listener = new HttpListener();
            private readonly Dictionary<string, byte[]> files;

            public FileServer(Dictionary<string, byte[]> files)
            {
                this.files = files;
                Port = FreePort();
                listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
                listener.Start();
                new Thread(Serve) { IsBackground = true }.Start();
            }

            public int Port { get; private set; }
            public string DownloadPath { get { return "http://127.0.0.1:" + Port + "/files/"; } }

            private void Serve()
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); } catch (Exception) { return; }
                    byte[] body;
                    string name = Uri.UnescapeDataString(context.Request.Url.AbsolutePath.Substring("/files/".Length));
                    if (files.TryGetValue(name, out body))
                    {
                        context.Response.ContentLength64 = body.Length;
                        context.Response.OutputStream.Write(body, 0, body.Length);
                    }
                    else
                    {
                        context.Response.StatusCode = 404;
                    }
                    context.Response.Close();
                }
            }

            public void Dispose() { listener.Close(); }
        }

        private static string Sha1(byte[] data)
        {
            using (var sha1 = SHA1.Create()) return BitConverter.ToString(sha1.ComputeHash(data)).Replace("-", "");
        }

        private static T_ConfigValue Value(string key, string value)
        {
            return new T_ConfigValue { PKey = key, PValue = value };
        }

        /// <summary>A FileTransfer task as the server sends it: one file, one target (this machine), the target path.</summary>
        private static T_RemoteExecutionTask FileTransferTask(int taskId, string downloadPath, string fileName, byte[] content, string digest, string targetPath)
        {
            return new T_RemoteExecutionTask
            {
                RemoteExecutionTaskID = taskId,
                RemoteExecutionItemID = 1,
                RemoteExecutionItemName = "FileTransfer",
                DeviceURIs = "127.0.0.1",
                ExecuteTargets = new[]
                {
                    new T_TargetConfig
                    {
                        Parameter = new[]
                        {
                            Value(Keys.DeviceUri, "127.0.0.1"), Value(Keys.NetworkShareURL, ""), Value(Keys.networkShareUserName, ""),
                            Value(Keys.networkSharePassword, ""), Value(Keys.taskUserName, ""), Value(Keys.taskPassword, "")
                        }
                    }
                },
                Properties = new[]
                {
                    Value("RemoteExecutionType", "FileTransfer"), Value("RemoteExecutionDownloadServerPath", downloadPath),
                    Value("RemoteExecutionTimeout", "60"), Value("FileOverwrite", "True"), Value("FileReadOnly", "False"),
                    Value(Keys.TargetPath, targetPath)
                },
                Files = new[] { new T_RemoteExecutionTaskFile { FileName = fileName, FileType = "File", FileLength = content.Length, FileDigest = digest } },
                Schedules = new[] { new T_Schedule { ScheduleType = Keys.SCHEDULER_RUN_ONCE } }
            };
        }

        // The controller's way: the module loaded by name from the modules folder, the request built from the server's task.
        [Fact]
        public void FileTransferCopiesTheServersFileIntoTheTargetPath()
        {
            byte[] content = Encoding.UTF8.GetBytes("file from the server");
            // the task gives a Windows path; under Mono "C:" is a folder in the current folder (MONO_IOMAP maps the backslashes)
            string folder = "C:/temp/wsp-filetransfer-" + Guid.NewGuid().ToString("N");
            string targetPath = folder.Replace('/', '\\');
            Directory.CreateDirectory(folder);
            using (var server = new FileServer(new Dictionary<string, byte[]> { { "transfer-me.txt", content } }))
            {
                NBaseModule module = InstanceFactory.GetInstanceOfClass(ModuleInfo.REMOTE_TASK_MODULE, ModuleInfo.REMOTE_TASK_CLASSNAME);
                DTORequest request = DTORequestBuilder.BuildRemoteTaskRequest(
                    FileTransferTask(FileTransferTaskId, server.DownloadPath, "transfer-me.txt", content, Sha1(content), targetPath));

                DTOResponse response = module.Execute(request);

                T_RemoteExecutionTaskResult result = response.GetRemoteExecutionTaskResults()[0];
                Assert.Equal(RemoteExecutionTaskKeys.REMOTE_EXECUTION_TASK_COMPLETED, result.Status);
                Assert.True(RemoteExecutionTaskKeys.T_ACTIVITY_SUCCESS == result.DeviceResults[0].Status, result.DeviceResults[0].Message);
                Assert.Equal(content, File.ReadAllBytes(folder + "/transfer-me.txt"));
            }
            Directory.Delete(folder, true);
        }

        // A download whose SHA1 differs from the server's digest is deleted from the cache and fails the devices.
        [Fact]
        public void DownloadWithAWrongDigestFailsTheTask()
        {
            byte[] content = Encoding.UTF8.GetBytes("tampered");
            string targetPath = Path.Combine(Path.GetTempPath(), "wsp-filetransfer-" + Guid.NewGuid().ToString("N"));
            using (var server = new FileServer(new Dictionary<string, byte[]> { { "bad-digest.txt", content } }))
            {
                var module = new RemoteExecution();
                DTOResponse response = module.Execute(DTORequestBuilder.BuildRemoteTaskRequest(
                    FileTransferTask(FileTransferTaskId + 1, server.DownloadPath, "bad-digest.txt", content, Sha1(Encoding.UTF8.GetBytes("original")), targetPath)));

                T_RemoteExecutionTaskResult result = response.GetRemoteExecutionTaskResults()[0];
                Assert.Equal(RemoteExecutionTaskKeys.T_ACTIVITY_FAILED, result.DeviceResults[0].Status);
                Assert.Contains("AG_ERR_REME_012", result.DeviceResults[0].Message);
                Assert.False(File.Exists(Path.Combine(Path.Combine(Utility.ApplianceBaseDirectory, Keys.AgentCacheDirectory), "bad-digest.txt")));
                Assert.False(File.Exists(Path.Combine(targetPath, "bad-digest.txt")));
            }
        }

        private static string ActionName(Hashtable parameters)
        {
            MethodInfo getActionName = typeof(RemoteExecution).GetMethod("GetActionName", BindingFlags.NonPublic | BindingFlags.Instance);
            object[] args = { new DTORequest(parameters), null };
            string name;
            try { name = (string)getActionName.Invoke(new RemoteExecution(), args); }
            catch (TargetInvocationException e) { return e.InnerException.GetType().Name + ": " + e.InnerException.Message; }
            return args[1] != null ? args[1].GetType().Name : name;
        }

        // GetActionName: the factory (or task) each kind of remote execution task goes to.
        [Theory]
        [InlineData("Script", null, null, "RemoteExcutionTaskFactory")]
        [InlineData("SoftwareDistribution", null, null, "RemoteExcutionTaskFactory")]
        [InlineData("FileTransfer", null, null, "FileTransferFactory")]
        [InlineData("AutomationPolicy", null, null, "AutomationManagerTaskFactory")]
        [InlineData("PowerControl", null, null, "PowerControlFactory")]
        [InlineData("SystemDefence", null, null, "SystemDefenseFactory")]
        [InlineData("CentrinoWirelessUpdate", null, null, "AMTWirelessManagementFactory")]
        [InlineData("Backup", null, null, "BackupManagerFactory")]
        [InlineData("RecoveryPointExport", null, null, "ExportLastRecoveryPointFactory")]
        [InlineData("RemoteControl", "InstScriptLogic", null, "RCInstScriptLogicFactory")]
        [InlineData("RemoteControl", "ConnectUnattended", "SSH", "RCConnectGenericFactory")]
        [InlineData("RemoteControl", "DisconnectUnattended", "Telnet", "RCDisconnectGenericFactory")]
        [InlineData("RemoteControl", "ConnectUnattended", "Remote Support Manager", "RCConnectUnattendedFactory")]
        [InlineData("Reboot", null, null, "InvalidParameterException: AG_ERR_REMO_046Reboot")]
        public void TaskKindsGoToTheirFactories(string executionType, string rcTask, string rcType, string expected)
        {
            var parameters = new Hashtable { { Keys.TASK_ID, "1" }, { "RemoteExecutionType", executionType }, { Keys.TargetIPs, "10.0.0.5;" } };
            if (rcTask != null) parameters["RemoteControlTask"] = rcTask;
            if (rcType != null) parameters["RemoteControlType"] = rcType;
            Assert.Equal(expected, ActionName(parameters));
        }

        // On the agent's own machine (WINAGENT) remote control goes to the local tasks.
        [Fact]
        public void LocalAgentRoutesRemoteControlToTheLocalTasks()
        {
            ApplianceConfig.AgentDeployType deployType = ApplianceConfig.Instance.DeployType;
            ApplianceConfig.Instance.DeployType = ApplianceConfig.AgentDeployType.WINAGENT;
            try
            {
                var parameters = new Hashtable { { Keys.TASK_ID, "1" }, { "RemoteExecutionType", "RemoteControl" }, { Keys.TargetIPs, "127.0.0.1;" },
                    { "RemoteControlTask", "ConnectUnattended" }, { "RemoteControlType", "RemoteDesktop" } };
                Assert.Equal("LocalRemoteDesktopTask", ActionName(parameters));
                parameters["RemoteControlTask"] = "DisconnectUnattended";
                Assert.Equal("LocalRCDisconnectionTask", ActionName(parameters));
                parameters["RemoteControlType"] = "Generic"; // the local generic connection's tunnel is closed the same way
                Assert.Equal("LocalRCDisconnectionTask", ActionName(parameters));
            }
            finally
            {
                ApplianceConfig.Instance.DeployType = deployType;
            }
        }

        // A power control task as the server sends it (its command in RemoteExecutionItemID) reaches the device's AMT service.
        [Fact]
        public void PowerControlTakesItsCommandFromTheServersItemID()
        {
            T_RemoteExecutionTask task = FileTransferTask(FileTransferTaskId + 2, "/", "unused", new byte[0], "", "");
            task.RemoteExecutionItemID = 51; // power up
            task.Files = null;
            task.Properties = new[] { Value("RemoteExecutionType", "PowerControl"), Value(Keys.INTELAMT_USER, "admin"), Value(Keys.INTERAMT_PASSWORD, "secret") };

            T_RemoteExecutionTaskResult result = new RemoteExecution().Execute(DTORequestBuilder.BuildRemoteTaskRequest(task)).GetRemoteExecutionTaskResults()[0];

            Assert.True(RemoteExecutionTaskKeys.REMOTE_EXECUTION_TASK_COMPLETED == result.Status, result.StatusMessage);
        }

        // A target path with a drive goes to that drive's admin share; without one, to ADMIN$\system32; task accounts
        // come base64-encoded as DOMAIN\user.
        [Fact]
        public void RemoteTargetTakesItsShareAndAccountFromTheTaskParameters()
        {
            string account = Convert.ToBase64String(Encoding.UTF8.GetBytes(@"CORP\deployer"));
            string password = Convert.ToBase64String(Encoding.UTF8.GetBytes("s3cret"));
            var target = new RemoteExecutionTarget("10.0.0.5", "", "", "", account, password);
            target.TargetPath = @"D:\Apps\Tools";
            target.setDriveAndDir();
            Assert.Equal("D$", target.Drive);
            Assert.Equal(@"\\10.0.0.5\D$\Apps\Tools", target.SetFullTargetDirectory());
            Assert.Equal(@"\\10.0.0.5\D$\Apps\Tools\", target.SetTargetUNCPath());
            Assert.Equal("CORP", target.TaskAccounts[0].Domain);
            Assert.Equal("deployer", target.TaskAccounts[0].UserName);
            Assert.Equal("s3cret", target.TaskAccounts[0].Password);

            var noPath = new RemoteExecutionTarget("10.0.0.5", "", "", "", "", "");
            noPath.setDriveAndDir();
            Assert.Equal("ADMIN$", noPath.Drive);
            Assert.Equal(@"\\10.0.0.5\ADMIN$\system32", noPath.SetFullTargetDirectory());
        }

        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static Hashtable LocalRemoteControlTask(string rcTask, int remoteControlTaskId, int applicationPort, int serverPort)
        {
            var target = new Dictionary<string, string> { { Keys.NetworkShareURL, "" }, { Keys.networkShareUserName, "" },
                { Keys.networkSharePassword, "" }, { Keys.taskUserName, "" }, { Keys.taskPassword, "" } };
            return new Hashtable
            {
                { Keys.TASK_ID, "3200" }, { "RemoteExecutionType", "RemoteControl" }, { Keys.TargetIPs, "127.0.0.1;" },
                { Keys.TargetConfigs, new Dictionary<string, Dictionary<string, string>> { { "127.0.0.1", target } } },
                { "RemoteControlTask", rcTask }, { "RemoteControlType", "RemoteDesktop" }, { "UniqueID", "3200" }, { "Username", SshUser },
                { "RemoteControlTaskId", remoteControlTaskId.ToString() }, { "TargetIp4Address", "127.0.0.1" },
                { "HostPort", applicationPort.ToString() }, { "RemotePort", serverPort.ToString() },
                { "SshServerIp4Address", "127.0.0.1" }, { "SshServerUsername", SshUser }, { "SSHPassword", SshPassword }
            };
        }

        // A local Remote Desktop connection on the agent's machine: the SSH tunnel is tried with the key first (the task
        // has none), then with the password; the server's end of the reverse tunnel reaches the application until the
        // disconnection task closes it.
        [Fact]
        public void LocalRemoteControlTunnelFallsBackToPasswordAndCarriesTrafficUntilDisconnected()
        {
            var application = new TcpListener(IPAddress.Loopback, 0);
            application.Start();
            int applicationPort = ((IPEndPoint)application.LocalEndpoint).Port;
            int serverPort = FreePort();
            ApplianceConfig.AgentDeployType deployType = ApplianceConfig.Instance.DeployType;
            ApplianceConfig.Instance.DeployType = ApplianceConfig.AgentDeployType.WINAGENT;
            try
            {
                // the connectivity check of the application takes the first connection
                new Thread(() => { using (application.AcceptTcpClient()) { } }) { IsBackground = true }.Start();
                T_RemoteExecutionTaskResult connected = new RemoteExecution().Execute(
                    new DTORequest(LocalRemoteControlTask("ConnectUnattended", 3201, applicationPort, serverPort))).GetRemoteExecutionTaskResults()[0];
                Assert.True("0" == connected.DeviceResults[0].Status, connected.DeviceResults[0].Message);
                Assert.True(SSHTunnelManager.Instance.ConnectionsInProgress);

                using (var client = new TcpClient("127.0.0.1", serverPort))
                using (TcpClient accepted = application.AcceptTcpClient())
                {
                    byte[] hello = Encoding.ASCII.GetBytes("RDP hello\n");
                    accepted.GetStream().Write(hello, 0, hello.Length);
                    var buffer = new byte[hello.Length];
                    int read = 0;
                    client.ReceiveTimeout = 10000;
                    while (read < buffer.Length) read += client.GetStream().Read(buffer, read, buffer.Length - read);
                    Assert.Equal("RDP hello\n", Encoding.ASCII.GetString(buffer));
                }

                T_RemoteExecutionTaskResult disconnected = new RemoteExecution().Execute(
                    new DTORequest(LocalRemoteControlTask("DisconnectUnattended", 3201, applicationPort, serverPort))).GetRemoteExecutionTaskResults()[0];
                Assert.Equal("0", disconnected.DeviceResults[0].Status);
                Assert.False(SSHTunnelManager.Instance.ConnectionsInProgress);
            }
            finally
            {
                ApplianceConfig.Instance.DeployType = deployType;
                SSHTunnelManager.Instance.Disconnect(3201);
                application.Stop();
            }
        }

        [Fact]
        public void SshTunnelReportsRefusedCredentials()
        {
            var info = new SSHTunnelInfo("127.0.0.1", 1, "127.0.0.1", FreePort(), SshUser, Path.GetTempPath());
            info.SSHPassword = "wrong-password";
            Assert.Equal(TunnelConnectionResult.AuthenticationFailure, SSHTunnelManager.Instance.Connect(4712, RemoteControlType.VNC, info));
            Assert.False(SSHTunnelManager.Instance.ConnectionsInProgress);
        }

        // The SSH server cannot open the tunnel's port (it is taken): the session that did connect is closed, not left open.
        [Fact]
        public void SshTunnelClosesItsSessionWhenTheServerRefusesTheForwarding()
        {
            var taken = new TcpListener(IPAddress.Loopback, 0);
            taken.Start();
            try
            {
                var info = new SSHTunnelInfo("127.0.0.1", 1, "127.0.0.1", ((IPEndPoint)taken.LocalEndpoint).Port, SshUser, Path.GetTempPath());
                info.SSHPassword = SshPassword;
                var tunnel = new SharpSSHTunnel(4713, RemoteControlType.VNC, info);
                Assert.Equal(TunnelConnectionResult.PortForwardingError, tunnel.Connect(AuthenticationMode.Password));
                Assert.False(tunnel.isStarted());
            }
            finally
            {
                taken.Stop();
            }
        }

        // The probe's Remote Desktop connection opens its tunnel with plink (Debian's putty-tools stands in for plink.exe):
        // the SSH password reaches plink in a file that is gone once plink has read it, never on its command line.
        [Fact]
        public void GenericConnectionKeepsTheSshPasswordOffPlinksCommandLine()
        {
            string userProfile = Environment.GetEnvironmentVariable("USERPROFILE");
            string cache = Path.Combine(Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/')), Keys.AgentCacheDirectory);
            Directory.CreateDirectory(cache);
            File.Copy("/usr/bin/plink", Path.Combine(cache, "plink.exe"), true);
            string profile = Path.Combine(Path.GetTempPath(), "wsp-rc-3202");
            Environment.SetEnvironmentVariable("USERPROFILE", profile);
            var application = new TcpListener(IPAddress.Loopback, 0);
            application.Start();
            int serverPort = FreePort();
            Hashtable task = LocalRemoteControlTask("ConnectUnattended", 3202, ((IPEndPoint)application.LocalEndpoint).Port, serverPort);
            task[Keys.TASK_ID] = task["UniqueID"] = "3202";
            task["RemoteExecutionDownloadServerPath"] = "/";
            task["RemoteExecutionTimeout"] = "60";
            int plink = 0;
            try
            {
                new Thread(() => { using (application.AcceptTcpClient()) { } }) { IsBackground = true }.Start();
                T_RemoteExecutionTaskResult connected = new RemoteExecution().Execute(new DTORequest(task)).GetRemoteExecutionTaskResults()[0];
                Assert.True("0" == connected.DeviceResults[0].Status, connected.DeviceResults[0].Message);

                foreach (string process in Directory.GetDirectories("/proc"))
                {
                    string commandLine = File.Exists(process + "/cmdline") ? File.ReadAllText(process + "/cmdline").Replace('\0', ' ') : "";
                    if (!commandLine.Contains("-R " + serverPort + ":")) continue;
                    plink = int.Parse(Path.GetFileName(process));
                    Assert.DoesNotContain(SshPassword, commandLine);
                }
                Assert.NotEqual(0, plink);
                Assert.False(File.Exists(Path.Combine(profile, "RemoteControl", "Password.3202")));
                for (int i = 0; i < 100 && !application.Pending(); i++)
                {
                    try { new TcpClient("127.0.0.1", serverPort).Close(); } catch (SocketException) { Thread.Sleep(100); }
                }
                Assert.True(application.Pending());
            }
            finally
            {
                if (plink != 0) System.Diagnostics.Process.GetProcessById(plink).Kill();
                Environment.SetEnvironmentVariable("USERPROFILE", userProfile);
                application.Stop();
            }
        }
    }
}
