using System;
using System.Reflection;
using log4net;

namespace dradaria.agent.framework.ssh
{
    /// <summary>
    /// A password SSH session to a device (host key accepted, as StrictHostKeyChecking=no), on SSH.NET.
    /// The host may carry the port as "host:port"; port 22 otherwise.
    /// Connect reports a refused or failed connection as false (the reason is logged).
    /// </summary>
    public class SshClient : IDisposable
    {
        private static readonly AgentLog Logger = new AgentLog(LogManager.GetLogger(typeof(SshClient)));

        private const int DefaultPort = 22;

        private readonly Renci.SshNet.ConnectionInfo connectionInfo;
        private readonly Renci.SshNet.SshClient client;

        public SshClient(string user, string password, string host)
        {
            int port = DefaultPort;
            int colon = host.LastIndexOf(':');
            if (colon > 0 && host.IndexOf(':') == colon && int.TryParse(host.Substring(colon + 1), out port))
            {
                host = host.Substring(0, colon);
            }
            else
            {
                port = DefaultPort;
            }

            var keyboardInteractive = new Renci.SshNet.KeyboardInteractiveAuthenticationMethod(user);
            keyboardInteractive.AuthenticationPrompt += (sender, e) =>
            {
                foreach (var prompt in e.Prompts)
                {
                    prompt.Response = password;
                }
            };
            connectionInfo = new Renci.SshNet.ConnectionInfo(host, port, user,
                new Renci.SshNet.PasswordAuthenticationMethod(user, password), keyboardInteractive);
            client = new Renci.SshNet.SshClient(connectionInfo);
        }

        public bool IsConnected
        {
            get { return client.IsConnected; }
        }

        /// <summary>The SSH session identifier (the first key exchange hash) in hex, empty before Connect.</summary>
        public string SessionId
        {
            get
            {
                PropertyInfo sessionProperty = typeof(Renci.SshNet.BaseClient).GetProperty("Session", BindingFlags.Instance | BindingFlags.NonPublic);
                var session = sessionProperty == null ? null : sessionProperty.GetValue(client) as Renci.SshNet.Session;
                return session == null || session.SessionId == null ? string.Empty : BitConverter.ToString(session.SessionId).Replace("-", "");
            }
        }

        public bool Connect()
        {
            try
            {
                client.Connect();
            }
            catch (Exception e)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("SshClient.Connect: {0}@{1}:{2} failed: {3}", connectionInfo.Username, connectionInfo.Host, connectionInfo.Port, e.Message);
                }
                return false;
            }
            return client.IsConnected;
        }

        public void Disconnect()
        {
            client.Disconnect();
        }

        /// <summary>Copies a local file to the device over SFTP.</summary>
        public void Upload(string localPath, string remotePath)
        {
            using (var sftp = new Renci.SshNet.SftpClient(connectionInfo))
            using (var file = System.IO.File.OpenRead(localPath))
            {
                sftp.Connect();
                sftp.UploadFile(file, remotePath, true);
                sftp.Disconnect();
            }
        }

        public SshCommand CreateCommand(string commandText)
        {
            return CreateCommand(commandText, true, false);
        }

        /// <summary>
        /// A command to run on the device. logCommand false keeps the command text (which may hold a password)
        /// out of the log; sudo makes sudo prompt with the current user followed by '|' ("user|"), so that what
        /// precedes the separator can be cut from the output.
        /// </summary>
        public SshCommand CreateCommand(string commandText, bool logCommand, bool sudo)
        {
            if (logCommand && Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("SshClient: {0}", commandText);
            }
            string text = sudo ? "export SUDO_PROMPT='%u|'; " + commandText : commandText;
            return new SshCommand(client.CreateCommand(text));
        }

        public SshCommand RunCommand(string commandText)
        {
            return RunCommand(commandText, true, false);
        }

        public SshCommand RunCommand(string commandText, bool logCommand, bool sudo)
        {
            SshCommand command = CreateCommand(commandText, logCommand, sudo);
            command.Execute();
            return command;
        }

        public void Dispose()
        {
            client.Dispose();
        }
    }
}
