/*
 * Holds the values of one remote-control connection task: task identifiers, target and server
 * hosts and ports, the remote-control type, and SSH credentials as private key text in two formats
 * and as a password. Every property is a plain get and set with no validation, so ports start at 0
 * and strings start at null until set.
 */
using System;
using RemoteControl;

namespace dradaria.agent.module.RemoteExecutionModule.LocalRC
{
    class RCConnectionTaskParameters
    {
        private string remoteExecutionTaskId;
        private string targetHost;
        private Int32 targetPort;
        private Int32 serverPort;
        private string remoteControlTaskID;
        private string serverHost;
        private string remoteControlTypeAsString;
        private string sshStylePrivateKey;
        private string plinkStylePrivateKey;
        private RemoteControlType remoteControlType;
        private string sshPassword;

        public string RemoteExecutionTaskId
        {
            get { return remoteExecutionTaskId; }
            set { remoteExecutionTaskId = value; }
        }

        public string TargetHost
        {
            get { return targetHost; }
            set { targetHost = value; }
        }

        public Int32 TargetPort
        {
            get { return targetPort; }
            set { targetPort = value; }
        }

        public Int32 ServerPort
        {
            get { return serverPort; }
            set { serverPort = value; }
        }

        public string RemoteControlTaskID
        {
            get { return remoteControlTaskID; }
            set { remoteControlTaskID = value; }
        }

        public string ServerHost
        {
            get { return serverHost; }
            set { serverHost = value; }
        }

        public string RemoteControlTypeAsString
        {
            get { return remoteControlTypeAsString; }
            set { remoteControlTypeAsString = value; }
        }

        public string SSHStylePrivateKey
        {
            get { return sshStylePrivateKey; }
            set { sshStylePrivateKey = value; }
        }

        public string PLinkStylePrivateKey
        {
            get { return plinkStylePrivateKey; }
            set { plinkStylePrivateKey = value; }
        }

        public string SSHPassword
        {
            get { return sshPassword; }
            set { sshPassword = value; }
        }

        /// <summary>
        /// This is stored independently of RemoteControlTypeAsString, so setting one does not
        /// update the other.
        /// </summary>
        public RemoteControlType RemoteControlType
        {
            get { return remoteControlType; }
            set { remoteControlType = value; }
        }
    }
}
