/*
 * Runs a VNC remote-control connection after preparing the local UltraVNC service for it. Execute
 * serializes with the remote-control maintenance through the shared VNCLock, then hands over to
 * the base connection task, which calls the overrides here. DoBeforeLaunch adjusts the kick-RDP
 * and password settings. It stops the service only when something must change, and starts it again
 * afterwards or when the port check fails.
 */
using System;
using System.Collections;
using System.Diagnostics;
using dradaria.agent.framework.exception;
using dradaria.agent.framework.util;
using dradaria.agent.framework.xmpp;
using dradaria.agent.framework;
using RemoteControl;
using dradaria.agent.framework.serverproxy;

namespace dradaria.agent.module.RemoteExecutionModule.LocalRC
{
	class LocalVNCConnectionTask : LocalRCConnectionTask {

		private string vncPasswordEncoded;


		/// <summary>
		/// Waits up to 110000 ms (1 min 50 s) for the lock. On timeout it records failure 1 for the
		/// target host and returns without running base.Execute. The finally block that releases
		/// the lock is reached only on the path that acquired it.
		/// </summary>
		public override T_RemoteExecutionTaskResult Execute(Hashtable taskParameter){
			if(Logger.IsWarnEnabled) Logger.Warn("About to wait up to 1 min 50 s for possible RemoteControlMaintenance VNC work to complete.");
			bool lockgot = System.Threading.Monitor.TryEnter(RemoteControlMainentance.Instance.VNCLock, 110000);
			if(!lockgot){
				if(Logger.IsWarnEnabled) Logger.Warn("RemoteControlMaintenace VNC is busy; could not connect.");
				CreateActivityResultData(parameters.TargetHost, 1, "Could not connect because VNC remote control maintanance is in progress.");
				return GenerateTaskResult();
			}
			try{
				if(Logger.IsWarnEnabled) Logger.Warn("RemoteControlMaintenance work is complete... proceeding with connection.");
				return base.Execute(taskParameter);
			}finally{
				System.Threading.Monitor.Exit(RemoteControlMainentance.Instance.VNCLock);
			}
		}

		protected override void DoBeforeLaunch(){
			try{
				if(Logger.IsInfoEnabled) Logger.Info("DoBeforeLaunch - begin");
				base.DoBeforeLaunch();

				// IRQ00232943	Restarting UltraVNC anytime outside of tasks is bad.
				//---------
				bool stopped = false;
				//kickrdp
				if(!VNCInterface.IsKickRDPEnabled())
				{
					if(Logger.IsDebugEnabled) Logger.Debug("Stopping VNC service");
					// The stopped flag ensures the service is stopped at most once and started
					// again below.
					VNCInterface.StopService();
					stopped = true;
					VNCInterface.SetKickRDP(true);
				}

				//vnc password
				try{
					// An empty value, which ParseParameter supplies as the default, leaves the
					// current password alone.
					if(!String.IsNullOrEmpty(vncPasswordEncoded)){
						string newPassword = Utility.Base64DecodeUTF8(vncPasswordEncoded);
						if(!newPassword.Equals(RCConfig.Instance.VNCPassword)){
							if(!stopped){
								if(Logger.IsDebugEnabled) Logger.Debug("Stopping VNC service");
								VNCInterface.StopService();
								stopped = true;
							}
							if(Logger.IsWarnEnabled) Logger.Warn("Password in config does not match the password in the task parameters... modifying the UltraVNC.ini file with the password from the task parameters.");
							//set the password locally and in the config file
							RCConfig.Instance.VNCPassword = newPassword;
							VNCInterface.SetPassword(newPassword);
						} else {
							if(Logger.IsDebugEnabled) Logger.Debug("VNC password in the task parameters matches the password in the config.");
						}
					}
				} catch (Exception ex) {
					// Password errors are caught here so that the restart step below still runs.
					if(Logger.IsWarnEnabled) Logger.Warn("DoBeforeLaunch - failed checking / setting the VNC password.", ex);
				}
				//restart
				string val;
				// Starts the service if this method stopped it, or if the port does not answer.
				// When stopped is true, CheckConnectivity is not called.
				if(stopped || !CheckConnectivity(out val)){
					if(Logger.IsDebugEnabled) Logger.Debug("Starting VNC service");
					VNCInterface.StartService();
					if(Logger.IsDebugEnabled) Logger.Debug("Started VNC service");
				}

				//---------
				DelegateFroTunnelParametersInfo delegateFroTunnelParametersInfo = new DelegateFroTunnelParametersInfo(UIMessageExchange.tunnelPropertiesSubmit);
				// Hands tunnelProperties to the UI message exchange once the service step is done.
				delegateFroTunnelParametersInfo(tunnelProperties);

			}catch(Exception e){
				// Any exception is only logged, so the connection attempt carries on.
				if(Logger.IsWarnEnabled) Logger.Warn("Exception caught in DoBeforeLaunch:", e);
			}
			finally{
				if(Logger.IsInfoEnabled) Logger.Info("DoBeforeLaunch - end");
			}
		}

		/// <summary>
		/// Probes parameters.TargetPort. On failure, errorMessage is set to
		/// VNC_APPLICATION_CONNECT_ERROR; otherwise it stays null.
		/// </summary>
		protected override bool CheckConnectivity(out string errorMessage){
			if(Logger.IsInfoEnabled) Logger.Info("CheckConnectivity - begin");
			try{
				errorMessage = null;
				if(Logger.IsDebugEnabled) Logger.DebugFormat("About to do connectivity test on port {0}", parameters.TargetPort);
				//checks the port of ultra vnc
				bool connectionState = VNCInterface.CheckConnectivity(parameters.TargetPort);
				if(!connectionState){
					errorMessage = VNC_APPLICATION_CONNECT_ERROR;
				}
				return connectionState;
			}finally{
				if(Logger.IsInfoEnabled) Logger.Info("CheckConnectivity - end");
			}
		}

		/// <summary>
		/// Reports not ready for as long as the maintenance watchdog is running.
		/// </summary>
		protected override bool CheckRCMaintenanceReady(){
			if(Logger.IsInfoEnabled) Logger.Info("CheckRCMaintenanceReady - begin");
			try{
				if(RemoteControlMainentance.Instance.WatchdogInProgress)
					return false;
				return true;
			}finally{
				if(Logger.IsInfoEnabled) Logger.Info("CheckRCMaintenanceReady - end");
			}
		}

		protected override void ParseParameter(Hashtable taskParameter)
		{
			base.ParseParameter(taskParameter);

			ParseParameter(taskParameter, "VncEncryptedPassword", ref vncPasswordEncoded, "");

		}

	}
}
