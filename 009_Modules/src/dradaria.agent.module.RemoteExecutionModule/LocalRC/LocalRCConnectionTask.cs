using System;
using System.Collections;
using System.Net.Sockets;
using dradaria.agent.framework;
using dradaria.agent.framework.util;
using dradaria.agent.framework.xmpp;
using dradaria.agent.module.tunnel_common.io;
using RemoteControl;

namespace dradaria.agent.module.RemoteExecutionModule.LocalRC
{
    /// <summary>
    /// A remote-control connection to an application on the agent's own machine (the target of ConnectUnattended):
    /// checks that the application answers on its port, then opens the SSH tunnel from the server to it.
    /// </summary>
    abstract class LocalRCConnectionTask : LocalRCTask
    {
        protected const string VNC_APPLICATION_CONNECT_ERROR = "Failed VNC connectivity test.  This could be because VNC has been removed or misconfigured.";
        protected const string RSM_APPLICATION_CONNECT_ERROR = "Failed RSM connectivity test.  This could be because RSM has been removed or misconfigured.";
        protected const string RDP_APPLICATION_CONNECT_ERROR = "Failed Remote Desktop connectivity test.  This could be because Remote Desktop has been disabled or misconfigured.";
        protected const string APPLICATION_CONNECT_ERROR = "Remote application did not respond.";
        protected const string RC_MAINTENANCE_BUSY_ERROR = "Could not connect because remote control maintenance is in progress.";

        protected RCConnectionTaskParameters parameters = new RCConnectionTaskParameters();
        protected TunnelProperties tunnelProperties = new TunnelProperties();
        protected string sshUserName;

        /// <summary>True when the application answers on the target port; otherwise false with the reason.</summary>
        protected abstract bool CheckConnectivity(out string errorMessage);

        /// <summary>False while remote-control maintenance works on the application.</summary>
        protected virtual bool CheckRCMaintenanceReady()
        {
            return true;
        }

        protected override void ParseParameter(Hashtable taskParameter)
        {
            base.ParseParameter(taskParameter);

            string value = null;
            ParseParameter(taskParameter, RCTaskKeys.KEY_REMOTE_EXECUTION_TASK_ID, ref value, "");
            parameters.RemoteExecutionTaskId = value;
            ParseParameter(taskParameter, RCTaskKeys.KEY_RCTCONNECT_TARGETIP, ref value, "127.0.0.1");
            parameters.TargetHost = value;
            int port = 0;
            ParseParameter(taskParameter, RCTaskKeys.KEY_RCTCONNECT_HOSTPORT, ref port, 0);
            parameters.TargetPort = port;
            ParseParameter(taskParameter, RCTaskKeys.KEY_RCTCONNECT_REMOTEPORT, ref port, 0);
            parameters.ServerPort = port;
            ParseParameter(taskParameter, RCTaskKeys.KEY_REMOTE_CONTROL_TASK_ID, ref value, remoteControlTaskID.ToString());
            parameters.RemoteControlTaskID = value;
            ParseParameter(taskParameter, RCTaskKeys.KEY_RCTCONNECT_SSHSERVERIP, ref value, "");
            parameters.ServerHost = value;
            ParseParameter(taskParameter, "RemoteControlType", ref value, "");
            parameters.RemoteControlTypeAsString = value;
            parameters.RemoteControlType = ToRemoteControlType(value);
            ParseParameter(taskParameter, "OpenSSHPrivateKey", ref value, "");
            parameters.SSHStylePrivateKey = string.IsNullOrEmpty(value) ? null : value;
            ParseParameter(taskParameter, RCTaskKeys.KEY_RCTCONNECT_PRIVATEKEY, ref value, "");
            parameters.PLinkStylePrivateKey = value;
            ParseParameter(taskParameter, RCTaskKeys.SSHPassword, ref value, "");
            parameters.SSHPassword = value;
            ParseParameter(taskParameter, RCTaskKeys.KEY_RCTCONNECT_SSHUSERNAME, ref sshUserName, "");

            tunnelProperties.TargetHost = parameters.TargetHost;
            tunnelProperties.TargetPort = parameters.TargetPort;
            tunnelProperties.RemoteControlTaskId = parameters.RemoteControlTaskID;
            tunnelProperties.RemoteControlType = parameters.RemoteControlTypeAsString;
            tunnelProperties.StunEndpoint = ApplianceConfig.Instance.TunnelStunEndpoint;
            tunnelProperties.ServerURLSecure = ApplianceConfig.Instance.TunnelURL;
            tunnelProperties.IsProbe = false;
        }

        private static RemoteControlType ToRemoteControlType(string type)
        {
            switch (type)
            {
                case "Remote Support Manager": return RemoteControlType.RSM;
                case "RemoteDesktop": return RemoteControlType.RemoteDesktop;
                case "VNC": return RemoteControlType.VNC;
                default: return RemoteControlType.Other;
            }
        }

        /// <summary>A plain connection needs nothing on the machine; the application tasks prepare theirs.</summary>
        protected override void DoBeforeLaunch()
        {
            if (Logger.IsDebugEnabled) Logger.DebugFormat("DoBeforeLaunch: {0} connection to {1}:{2}", parameters.RemoteControlTypeAsString, parameters.TargetHost, parameters.TargetPort);
        }

        protected override void Launch()
        {
            if (!CheckRCMaintenanceReady())
            {
                CreateActivityResultData(parameters.TargetHost, (uint)RC_TASK_FAILURE, RC_MAINTENANCE_BUSY_ERROR);
                return;
            }
            string errorMessage;
            if (!CheckConnectivity(out errorMessage))
            {
                CreateActivityResultData(parameters.TargetHost, (uint)CONNECTIVITY_FAILURE_ERROR_CODE, errorMessage);
                return;
            }

            var tunnelInfo = new SSHTunnelInfo(parameters.TargetHost, parameters.TargetPort, parameters.ServerHost, parameters.ServerPort, sshUserName, RCTaskDirectory);
            tunnelInfo.SSHPassword = parameters.SSHPassword;
            tunnelInfo.OpenSSHStylePrivateKey = parameters.SSHStylePrivateKey;
            TunnelConnectionResult result = SSHTunnelManager.Instance.Connect(remoteControlTaskID, parameters.RemoteControlType, tunnelInfo);
            if (Logger.IsInfoEnabled) Logger.InfoFormat("SSH tunnel for remote control task {0}: {1}", remoteControlTaskID, result);
            if (result == TunnelConnectionResult.Success)
                CreateActivityResultData(parameters.TargetHost, (uint)RC_TASK_SUCCESS, NLocalMsg.Get_Exception_String("AG_STA_CMN_001", 0));
            else
                CreateActivityResultData(parameters.TargetHost, (uint)RC_TASK_FAILURE, "The SSH tunnel could not be connected: " + result);
        }

        /// <summary>True when a TCP connection to host:port opens.</summary>
        protected static bool CanConnect(string host, int port)
        {
            string error;
            return NetworkingUtil.checkIfApplicationIsAccesible(host, port, out error);
        }
    }

    /// <summary>Remote Desktop on the agent's machine (RDP, port 3389 unless the task says otherwise).</summary>
    class LocalRemoteDesktopTask : LocalRCConnectionTask
    {
        protected override bool CheckConnectivity(out string errorMessage)
        {
            if (parameters.TargetPort == 0) parameters.TargetPort = 3389;
            errorMessage = CanConnect(parameters.TargetHost, parameters.TargetPort) ? null : RDP_APPLICATION_CONNECT_ERROR;
            return errorMessage == null;
        }
    }

    /// <summary>Remote Support Manager on the agent's machine: its web server must answer on the RSM port.</summary>
    class LocalRSMConnectionTask : LocalRCConnectionTask
    {
        protected override bool CheckConnectivity(out string errorMessage)
        {
            if (parameters.TargetPort == 0) parameters.TargetPort = RSMInterface.InstanceUsingCacheDirectory.GetPort();
            errorMessage = RSMInterface.InstanceUsingCacheDirectory.CheckConnectivity(parameters.TargetPort) ? null : RSM_APPLICATION_CONNECT_ERROR;
            return errorMessage == null;
        }
    }

    /// <summary>A web page served on the agent's machine (port 80 unless the task says otherwise).</summary>
    class LocalWebPageRCConnectionTask : LocalRCConnectionTask
    {
        protected override bool CheckConnectivity(out string errorMessage)
        {
            if (parameters.TargetPort == 0) parameters.TargetPort = 80;
            errorMessage = CanConnect(parameters.TargetHost, parameters.TargetPort) ? null : APPLICATION_CONNECT_ERROR;
            return errorMessage == null;
        }
    }

    /// <summary>A web page on another device of the agent's network: the tunnel ends at that device.</summary>
    class RemoteWebPageRCConnectionTask : LocalWebPageRCConnectionTask
    {
        protected override void ParseParameter(Hashtable taskParameter)
        {
            base.ParseParameter(taskParameter);
            string ip;
            if (ExtractSingleTargetIP(taskParameter, out ip) && string.IsNullOrEmpty((string)taskParameter[RCTaskKeys.KEY_RCTCONNECT_TARGETIP]))
            {
                parameters.TargetHost = ip;
                tunnelProperties.TargetHost = ip;
            }
        }
    }

    /// <summary>Any TCP application on the agent's machine, named by its port.</summary>
    class LocalGenericRCConnectionTask : LocalRCConnectionTask
    {
        protected override bool CheckConnectivity(out string errorMessage)
        {
            errorMessage = CanConnect(parameters.TargetHost, parameters.TargetPort) ? null : APPLICATION_CONNECT_ERROR;
            return errorMessage == null;
        }
    }

    /// <summary>Ends a local remote-control connection: its SSH tunnel and any alternative tunnel of the task.</summary>
    class LocalRCDisconnectionTask : LocalRCTask
    {
        private string targetHost;

        protected override void ParseParameter(Hashtable taskParameter)
        {
            base.ParseParameter(taskParameter);
            ParseParameter(taskParameter, RCTaskKeys.KEY_RCTCONNECT_TARGETIP, ref targetHost, "127.0.0.1");
        }

        protected override void DoBeforeLaunch()
        {
            if (Logger.IsDebugEnabled) Logger.DebugFormat("DoBeforeLaunch: disconnecting remote control task {0}", remoteControlTaskID);
        }

        protected override void Launch()
        {
            SSHTunnelManager.Instance.Disconnect(remoteControlTaskID);
            UIMessageExchange.shutDownAllUDPAndHTTPTunnels(new TunnelProperties { RemoteControlTaskId = remoteControlTaskID.ToString(), TargetHost = targetHost });
            CreateActivityResultData(targetHost, (uint)RC_TASK_SUCCESS, NLocalMsg.Get_Exception_String("AG_STA_CMN_001", 0));
        }
    }
}
