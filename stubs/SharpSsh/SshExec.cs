// Stand-in for Tamir.SharpSsh written for this project on SSH.NET (Renci.SshNet):
// SshExec runs commands over a password session (host key accepted, as StrictHostKeyChecking=no).
using System.Collections;
using Tamir.SharpSsh.jsch;

namespace Tamir.SharpSsh
{
    public class SshExec
    {
        /// <summary>The session, set by Connect(); subclasses subscribe to its SessionDisconnected.</summary>
        protected Session m_session;
        private readonly string host;
        private readonly string user;
        private readonly string password;

        public SshExec(string host, string user, string password)
        {
            this.host = host;
            this.user = user;
            this.password = password;
        }

        public bool Connected
        {
            get { return m_session != null && m_session.isConnected(); }
        }

        public void Connect() { Connect(22); }

        /// <summary>Throws JSchException ("Authentication failure" for refused credentials).</summary>
        public void Connect(int port)
        {
            m_session = new JSch().getSession(user, host, port);
            var config = new Hashtable();
            config["StrictHostKeyChecking"] = "no";
            m_session.setConfig(config);
            m_session.setUserInfo(new PasswordOnly(password));
            m_session.connect();
        }

        /// <summary>Runs a command; returns its exit status with its standard output and error.</summary>
        public int RunCommand(string command, ref string stdOut, ref string stdErr)
        {
            if (m_session == null) throw new JSchException("session is down");
            string output, error;
            int exitStatus = m_session.exec(command, out output, out error);
            stdOut = output;
            stdErr = error;
            return exitStatus;
        }

        public void Close()
        {
            if (m_session != null) m_session.disconnect();
        }

        private sealed class PasswordOnly : UserInfo
        {
            private readonly string password;
            public PasswordOnly(string password) { this.password = password; }
            public string getPassphrase() { return null; }
            public string getPassword() { return password; }
            public bool promptPassword(string message) { return true; }
            public bool promptPassphrase(string message) { return false; }
            public bool promptYesNo(string message) { return true; }
            public void showMessage(string message) { }
        }
    }
}
