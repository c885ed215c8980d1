// Stand-in for Tamir.SharpSsh written for this project on SSH.NET (Renci.SshNet):
// only the members the agent's callers use, with their JSch-style names.
using System;
using System.Collections.Generic;
using System.IO;
using Renci.SshNet;

namespace Tamir.SharpSsh.jsch
{
    /// <summary>Entry point: holds the private keys and makes sessions that use them.</summary>
    public class JSch
    {
        private readonly List<PrivateKeyFile> identities = new List<PrivateKeyFile>();

        public Session getSession(string username, string host, int port)
        {
            return new Session(this, username, host, port);
        }

        /// <summary>Adds the private key kept in a file (unencrypted OpenSSH/PEM key).</summary>
        public void addIdentity(string privateKeyPath)
        {
            byte[] bytes;
            try { bytes = File.ReadAllBytes(privateKeyPath); }
            catch (Exception ex) { throw new JSchException(ex.Message, ex); }
            addIdentity(bytes);
        }

        /// <summary>Adds a private key given as the bytes of its OpenSSH/PEM text.</summary>
        public void addIdentity(byte[] privateKey)
        {
            if (privateKey == null) throw new JSchException("invalid privatekey: null");
            try
            {
                lock (identities) identities.Add(new PrivateKeyFile(new MemoryStream(privateKey)));
            }
            catch (Exception ex) { throw new JSchException("invalid privatekey: " + ex.Message, ex); }
        }

        internal PrivateKeyFile[] Identities
        {
            get { lock (identities) return identities.ToArray(); }
        }
    }

    /// <summary>Asked by a session for passwords and whether to trust a host key.</summary>
    public interface UserInfo
    {
        string getPassphrase();
        string getPassword();
        bool promptPassword(string message);
        bool promptPassphrase(string message);
        bool promptYesNo(string message);
        void showMessage(string message);
    }

    /// <summary>A UserInfo that can also answer keyboard-interactive prompts (null = no answer).</summary>
    public interface UIKeyboardInteractive
    {
        string[] promptKeyboardInteractive(string destination, string name, string instruction, string[] prompt, bool[] echo);
    }

    /// <summary>Thrown for every failure; "Authentication failure" when the server refuses the credentials.</summary>
    [Serializable]
    public class JSchException : Exception
    {
        public JSchException() { }
        public JSchException(string message) : base(message) { }
        public JSchException(string message, Exception innerException) : base(message, innerException) { }
        protected JSchException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
    }
}
