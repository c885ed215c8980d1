using System;
using Tamir.SharpSsh.jsch;
using dradaria.agent.framework;
using System.IO;
using log4net;

namespace RemoteControl
{
#if OBSOLETE_PROTOTYPES // obsolete (error) prototypes; the second R_PortForwarding clashes with R_PortForwarding.cs
    /// <summary>
    /// This is for testing reflection in a seperate app domain framework.
    /// It should not be used
    /// </summary>
    [Obsolete("This is for testing Alex's reflection in a seperate app domain framework.  It should not be used.", true)]
    public class MagicConnection : dradaria.agent.framework.util.AppDomainFactory.MethodExecution
    {
        private dradaria.agent.framework.AgentLog logger = new dradaria.agent.framework.AgentLog(log4net.LogManager.GetLogger(typeof(MagicConnection)), null, null);

        private Session session;

        private SSHTunnelInfo tunnelInfo;

        ~MagicConnection()
        {
            System.Console.WriteLine("whatawasfasd");
        }

        public void ConnectTunnel(int remoteControlTaskID, SSHTunnelInfo tunnelInfo)
        {
            try
            {
                this.tunnelInfo = tunnelInfo;
                JSch jsch = new JSch();

                logger.Debug("Connect(): Attempting to create a new SSH Session");

                session = jsch.getSession(tunnelInfo.SSHUsername, tunnelInfo.ServerHost, 22);
                logger.Debug("Connect(): SSH Session created");

                logger.Debug("Connect(): Defining user info...");

                NCUserInfo ui = new NCUserInfo();

                try
                {
                    if (string.IsNullOrEmpty(tunnelInfo.SSHPassword))
                    {
                        String fileName = string.Format("PrivateKey.{0}", remoteControlTaskID);
                        string path = Path.Combine(tunnelInfo.PrivateKeyDirectory, fileName);
                        jsch.addIdentity(path);
                        if (logger.IsDebugEnabled)
                        {
                            logger.DebugFormat("Using private key {0}", path);
                        }
                    }
                    else
                    {
                        ui.Password = tunnelInfo.SSHPassword;
                    }
                }
                catch (Exception ue)
                {
                    logger.Error(ue);
                }

                session.setUserInfo(ui);
                bool b1 = session.isConnected();

                logger.Debug("Connect(): Initiating connection");
                session.connect();
                logger.Debug("Connect(): Attempting to forward ports");
                session.setPortForwardingR(tunnelInfo.ServerPort, tunnelInfo.TargetHost, tunnelInfo.TargetPort);
                logger.Debug("Connect(): Forward ports successful");

                b1 = session.isConnected();

                if (b1)
                {
                    logger.Debug("Connect(): Tunnel is up");
                }
                else if (!b1)
                {
                    logger.Debug("Connect(): Tunnel is was not successfully created");
                }
            }
            catch (Exception mce)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.Error("Exception caught trying to create/connect the tunnel: ", mce);
                }
            }
            finally
            {
                if (logger.IsInfoEnabled) { logger.Info("ExecuteConnectTunnel - end"); }
            }
        }


        public void DisconnectTunnel()
        {
            try
            {
                if (logger.IsInfoEnabled) { logger.Info("DisconnectTunnel - begin"); }

                if ((session != null))
                {
                    if (tunnelInfo != null)
                    {
                        session.delPortForwardingR(tunnelInfo.ServerPort);
                        session.delPortForwardingR(tunnelInfo.TargetPort);
                    }
                    if (session.isConnected()) { session.disconnect(); }

                    bool isConnected = session.isConnected();
                    if (logger.IsInfoEnabled) { logger.InfoFormat("isConnected = {0}", isConnected); }
                }

                if ((logger != null))
                {
                    logger.Debug("Disconnect(): Tunnel was disconnected");
                }
            }
            catch (System.Exception ex)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.Error("Exception caught trying to create/connect the tunnel: ", ex);
                }
            }
            finally
            {
                if (logger.IsInfoEnabled) { logger.Info("DisconnectTunnel - end"); }
            }
        }
    }

    /// <summary>
    /// This is the original prototypish code which should not longer be used.
    /// </summary>
    [Obsolete("This is the original prototypish code which should not longer be used.", true)]
    public class R_PortForwarding
    {
        private static Session session;
        private static int int_rPort, int_lPort;
        private static bool isTunnelUp;

        /// <param name="remoteServer">Typically the ACC Server machine, use to connect with ACC via the dynamically tunnel port selected.</param>
        /// <param name="sshUsername">The SSH username that allow the tunnel to be brought up.</param>
        /// <param name="taskID">Just enough uniquness of keys, we should consider actually the whole connection structure for transitive serialization.  This is the taskID.</param>
        /// <param name="str_privateKeyDir">This is the path for the private key directory.</param>
        public static void RPortForwarding(string remoteServer, string sshUsername, int taskID, string str_privateKeyDir, dradaria.agent.framework.AgentLog logger)
        {
            try
            {
                JSch jsch = new JSch();
                try
                {
                    jsch.addIdentity(str_privateKeyDir + @"\PrivateKey." + taskID);
                    logger.Debug("RPortForwarding(): Found private key");
                }
                catch (Exception ex) { logger.Error(ex); }

                logger.Debug("RPortForwarding(): Attempting to create a new SSH Session");

                session = jsch.getSession(sshUsername, remoteServer, 22);
                logger.Debug("RPortForwarding(): SSH Session created");

                Tamir.SharpSsh.jsch.UserInfo ui = new NCUserInfo();

                logger.Debug("RPortForwarding(): Defining user info...");
                session.setUserInfo(ui);
                isTunnelUp = session.isConnected();
            }
            catch (System.Exception ex)
            {
                logger.Error(ex);
            }
        }
        public static bool IsTunnelUp
        {
            get { return isTunnelUp;
            }
        }
        public static void R_PortConnect(int remotePort, string localHost, int localPort, AgentLog logger)
        {
            int_lPort = localPort;
            int_rPort = remotePort;
            try
            {
                logger.Debug("R_PortConnect(): Initiating connection");
                session.connect();
                logger.Debug("R_PortConnect(): Attempting to forward ports");
                session.setPortForwardingR(remotePort, localHost, localPort);
                logger.Debug("R_PortConnect(): Forward ports successful");
                isTunnelUp = session.isConnected();
                if (isTunnelUp)
                {
                    logger.Debug("R_PortConnect(): Tunnel is up");
                }
                else if (!isTunnelUp)
                {
                    logger.Debug("R_PortConnect(): Tunnel is was not successfully created");
                }
            }
            catch (System.Exception ex)
            {
                logger.Error(ex);
            }

        }
        public static void R_PortDisconnect(dradaria.agent.framework.AgentLog logger)
        {
            if (isTunnelUp)
            {
                try
                {
                    session.delPortForwardingR(int_rPort);
                    session.delPortForwardingR(int_lPort);
                    session.disconnect();
                    isTunnelUp = session.isConnected();
                    if (logger != null) { logger.Debug("R_PortDisconnect(): Tunnel was taken down"); }
                }
                catch (System.Exception ex)
                {
                    if (logger != null) { logger.Error(ex); }
                }
            }
        }
    }

#endif
    [Serializable()]
    public class SSHTunnelInfo
    {
        private string targetHost;
        private int targetPort;
        private string serverHost;
        private int serverPort;
        private string sshUsername;
        private string sshPassword;
        private string privateKeyDirectory;
        private string openSSHStylePrivateKey;

        public SSHTunnelInfo()
        {
        }

        public SSHTunnelInfo(string targetHost, int targetPort, string serverHost, int serverPort, string sshUsername, string privateKeyDirectory)
        {
            this.targetHost = targetHost;
            this.targetPort = targetPort;
            this.serverHost = serverHost;
            this.serverPort = serverPort;
            this.sshUsername = sshUsername;
            this.privateKeyDirectory = privateKeyDirectory;
        }

        public string TargetHost
        {
            get { return targetHost; }
            set { targetHost = value; }
        }

        public int TargetPort
        {
            get { return targetPort; }
            set { targetPort = value; }
        }

        public string ServerHost
        {
            get { return serverHost; }
            set { serverHost = value; }
        }

        public int ServerPort
        {
            get { return serverPort; }
            set { serverPort = value; }
        }

        public string SSHUsername
        {
            get { return sshUsername; }
            set { sshUsername = value; }
        }

        public string SSHPassword
        {
            get { return sshPassword; }
            set { sshPassword = value; }
        }

        public string PrivateKeyDirectory
        {
            get { return privateKeyDirectory; }
            set { privateKeyDirectory = value; }
        }

        public string OpenSSHStylePrivateKey
        {
            get { return openSSHStylePrivateKey; }
            set { openSSHStylePrivateKey = value; }
        }


        public override string ToString()
        {
            StringWriter sw = new StringWriter();
            sw.WriteLine("{0}=", TargetHost);
            sw.WriteLine("{0}=", TargetPort);
            sw.WriteLine("{0}=", PrivateKeyDirectory);
            sw.WriteLine("{0}=", ServerPort);
            sw.WriteLine("{0}=", ServerHost);
            sw.WriteLine("{0}=", SSHUsername);
            return sw.ToString();
        }
    }
}
