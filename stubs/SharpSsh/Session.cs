// Stand-in for Tamir.SharpSsh written for this project on SSH.NET (Renci.SshNet):
// a JSch-style session over an SshClient, with the patched SessionDisconnected event.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace Tamir.SharpSsh.jsch
{
    public class Session
    {
        /// <summary>Raised (on a pool thread) when an established session drops without disconnect() being called.</summary>
        public delegate void SessionDisconnectedEventHandler();
        public event SessionDisconnectedEventHandler SessionDisconnected;

        private readonly JSch jsch;
        private readonly string username;
        private readonly string host;
        private readonly int port;
        private readonly Hashtable config = new Hashtable();
        private readonly object sync = new object();
        private readonly Dictionary<int, ForwardedPortRemote> remoteForwards = new Dictionary<int, ForwardedPortRemote>();
        private readonly Dictionary<int, ForwardedPortLocal> localForwards = new Dictionary<int, ForwardedPortLocal>();
        private UserInfo userInfo;
        private volatile SshClient client;
        private int closed = 1; // 1 once disconnect() ran or the drop was reported: no further SessionDisconnected

        internal Session(JSch jsch, string username, string host, int port)
        {
            this.jsch = jsch;
            this.username = username;
            this.host = host;
            this.port = port;
        }

        public void setUserInfo(UserInfo userInfo) { this.userInfo = userInfo; }

        /// <summary>Options such as StrictHostKeyChecking=no (accept any host key without asking the UserInfo).</summary>
        public void setConfig(Hashtable newConfig)
        {
            lock (config) foreach (DictionaryEntry entry in newConfig) config[entry.Key] = entry.Value;
        }

        public void setConfig(string key, string value)
        {
            lock (config) config[key] = value;
        }

        public bool isConnected()
        {
            SshClient c = client;
            return c != null && c.IsConnected;
        }

        public void connect() { connect(0); }

        /// <summary>Connects and authenticates; throws JSchException("Authentication failure") when the credentials are refused.</summary>
        public void connect(int timeoutMilliseconds)
        {
            lock (sync)
            {
                if (isConnected()) throw new JSchException("session is already connected");
                string password = null;
                if (userInfo != null && userInfo.promptPassword("Password for " + username + "@" + host)) password = userInfo.getPassword();

                var methods = new List<AuthenticationMethod>();
                PrivateKeyFile[] keys = jsch.Identities;
                if (keys.Length > 0) methods.Add(new PrivateKeyAuthenticationMethod(username, keys));
                if (!string.IsNullOrEmpty(password)) methods.Add(new PasswordAuthenticationMethod(username, password));
                if (!string.IsNullOrEmpty(password) || userInfo is UIKeyboardInteractive)
                {
                    var keyboard = new KeyboardInteractiveAuthenticationMethod(username);
                    keyboard.AuthenticationPrompt += (s, e) => AnswerPrompts(e, password);
                    methods.Add(keyboard);
                }
                if (methods.Count == 0) methods.Add(new NoneAuthenticationMethod(username));

                var info = new ConnectionInfo(host, port, username, methods.ToArray());
                if (timeoutMilliseconds > 0) info.Timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);
                info.AuthenticationBanner += (s, e) => { if (userInfo != null) userInfo.showMessage(e.BannerMessage); };

                var c = new SshClient(info);
                bool hostKeyRejected = false;
                c.HostKeyReceived += (s, e) => { e.CanTrust = TrustHostKey(e); hostKeyRejected = !e.CanTrust; };
                try
                {
                    c.Connect();
                }
                catch (Exception ex)
                {
                    c.Dispose();
                    if (ex is SshAuthenticationException) throw new JSchException("Authentication failure", ex);
                    if (hostKeyRejected) throw new JSchException("reject HostKey: " + host, ex);
                    throw new JSchException(ex.Message, ex);
                }
                // No locks in this handler: SSH.NET calls it on its listener thread, which disconnect() waits for.
                c.ErrorOccurred += (s, e) => { if (c == client) ReportDrop(); };
                client = c;
                Interlocked.Exchange(ref closed, 0);
            }
        }

        public void disconnect()
        {
            lock (sync)
            {
                Interlocked.Exchange(ref closed, 1);
                SshClient c = client;
                client = null;
                remoteForwards.Clear();
                localForwards.Clear();
                if (c == null) return;
                try { c.Disconnect(); } catch (Exception) { }
                try { c.Dispose(); } catch (Exception) { }
            }
        }

        /// <summary>Asks the server to listen on 127.0.0.1:rport and carries each connection to host:lport from here.</summary>
        public void setPortForwardingR(int rport, string host, int lport)
        {
            lock (sync)
            {
                string failure = "Remote port forwarding failed for listen port " + rport;
                SshClient c = RequireClient();
                if (remoteForwards.ContainsKey(rport)) throw new JSchException(failure + ": already forwarded");
                ForwardedPortRemote forward;
                try { forward = new ForwardedPortRemote(IPAddress.Loopback, (uint)rport, Resolve(host), (uint)lport); }
                catch (Exception ex) { throw new JSchException(failure + ": " + ex.Message, ex); }
                Start(c, forward, failure);
                remoteForwards[rport] = forward;
            }
        }

        /// <summary>Listens on 127.0.0.1:lport (0 = any free port) and carries each connection to host:rport from the server; returns the port bound.</summary>
        public int setPortForwardingL(int lport, string host, int rport)
        {
            lock (sync)
            {
                string failure = "PortForwardingL: local port 127.0.0.1:" + lport + " cannot be bound";
                SshClient c = RequireClient();
                if (lport != 0 && localForwards.ContainsKey(lport)) throw new JSchException(failure + ": already forwarded");
                var forward = new ForwardedPortLocal("127.0.0.1", (uint)lport, host, (uint)rport);
                Start(c, forward, failure);
                int bound = (int)forward.BoundPort;
                localForwards[bound] = forward;
                return bound;
            }
        }

        /// <summary>Stops a remote forward; ports not forwarded and dropped sessions are ignored.</summary>
        public void delPortForwardingR(int rport)
        {
            lock (sync)
            {
                ForwardedPortRemote forward;
                if (!remoteForwards.TryGetValue(rport, out forward)) return;
                remoteForwards.Remove(rport);
                Stop(forward);
            }
        }

        public void delPortForwardingL(int lport)
        {
            lock (sync)
            {
                ForwardedPortLocal forward;
                if (!localForwards.TryGetValue(lport, out forward)) return;
                localForwards.Remove(lport);
                Stop(forward);
            }
        }

        /// <summary>Runs one command on the server (for SshExec); returns its exit status.</summary>
        internal int exec(string command, out string stdOut, out string stdErr)
        {
            SshClient c = RequireClient();
            try
            {
                using (SshCommand cmd = c.CreateCommand(command))
                {
                    cmd.Execute();
                    stdOut = cmd.Result;
                    stdErr = cmd.Error;
                    return cmd.ExitStatus;
                }
            }
            catch (Exception ex) { throw new JSchException(ex.Message, ex); }
        }

        private SshClient RequireClient()
        {
            SshClient c = client;
            if (c == null || !c.IsConnected) throw new JSchException("session is down");
            return c;
        }

        private void ReportDrop()
        {
            if (Interlocked.Exchange(ref closed, 1) != 0) return;
            SessionDisconnectedEventHandler handler = SessionDisconnected;
            if (handler != null) ThreadPool.QueueUserWorkItem(state => handler());
        }

        private bool TrustHostKey(HostKeyEventArgs e)
        {
            string checking;
            lock (config) checking = config["StrictHostKeyChecking"] as string;
            if (checking == "no") return true;
            if (checking == "yes" || userInfo == null) return false; // there is no known_hosts store here
            string fingerprint = BitConverter.ToString(e.FingerPrint).Replace('-', ':').ToLowerInvariant();
            return userInfo.promptYesNo("The authenticity of host '" + host + "' can't be established.\n"
                + e.HostKeyName + " key fingerprint is " + fingerprint + ".\nAre you sure you want to continue connecting?");
        }

        private void AnswerPrompts(AuthenticationPromptEventArgs e, string password)
        {
            List<AuthenticationPrompt> prompts = e.Prompts.ToList();
            string[] answers = null;
            var keyboard = userInfo as UIKeyboardInteractive;
            if (keyboard != null)
                answers = keyboard.promptKeyboardInteractive(username + "@" + host, "", e.Instruction,
                    prompts.Select(p => p.Request).ToArray(), prompts.Select(p => p.IsEchoed).ToArray());
            for (int i = 0; i < prompts.Count; i++) // no answer from the UserInfo: give the password
                prompts[i].Response = answers != null && i < answers.Length && answers[i] != null ? answers[i] : (password ?? "");
        }

        private static void Start(SshClient c, ForwardedPort forward, string failure)
        {
            c.AddForwardedPort(forward);
            try { forward.Start(); }
            catch (Exception ex)
            {
                try { c.RemoveForwardedPort(forward); } catch (Exception) { }
                throw new JSchException(failure + ": " + ex.Message, ex);
            }
        }

        private void Stop(ForwardedPort forward)
        {
            try { forward.Stop(); } catch (Exception) { }
            SshClient c = client;
            try { if (c != null) c.RemoveForwardedPort(forward); } catch (Exception) { }
        }

        private static IPAddress Resolve(string host)
        {
            IPAddress address;
            if (IPAddress.TryParse(host, out address)) return address;
            IPAddress[] all = Dns.GetHostAddresses(host); // prefer IPv4: "localhost" often lists ::1 first
            return all.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork) ?? all.First();
        }
    }
}
