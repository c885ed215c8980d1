/*
 * Tears down a remote control session on the agent. After parsing the task parameters, Execute
 * closes a remote IDER redirection if one was requested, ends the SSH tunnel process recorded in
 * the registry, and asks the tunnel layer to shut down UDP and HTTPS tunnels. m_targetHostname is
 * taken from the first target in ParseParameter and links these steps: it is the registry subkey
 * name and the IDER client host. m_RemoteControlTaskId names the private key file that is removed.
 * CloseIDER records its own failure entry, Execute records the success entry, and the task counter
 * in RCConnectGenericTask is decreased in both cases.
 */
using System;
using System.Collections;

using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.exception;
using dradaria.agent.framework.util;
using dradaria.agent.framework;
using System.Net.Sockets;
using Microsoft.Win32;

using dradaria.agent.framework.xmpp;
using dradaria.agent.module.tunnel_common.io;

namespace dradaria.agent.module.RemoteExecutionModule
{
    class RCDisconnectGenericTask : RemoteControlTask
    {
        // registry keys
        private const String SSHRegKey = "SOFTWARE\\Branovik Technologies\\OpenSshPack";	
	    private const string SSHWorkingDirKey = "WorkingDir";
        private const string SSHProcessKey = "SOFTWARE\\Branovik Technologies\\Windows Software Probe\\Remote Control";

        private const String KEY_REMOTECONTROL_TASKID = "RemoteControlTaskId";
        private const String KEY_IDER_TYPE = "IDERType";
        /// <summary>
        /// Passed as the last argument to IDERConnect in CloseIDER; 0xffff is 65535.
        /// </summary>
        private const int timeout = 0xffff;
        
        /// <summary>
        /// Used as the suffix of the private key file that KillSshTunnel deletes.
        /// </summary>
        private String m_RemoteControlTaskId;
        /// <summary>
        /// First target address; it names the registry subkey holding the SSH process id and is the
        /// host given to IDERWrapper.AddClient.
        /// </summary>
        private String m_targetHostname;
        //parameter for Soldier
		private string m_IDERType;

        public override T_RemoteExecutionTaskResult Execute( Hashtable taskParameter )
        {
            // Stays true when no IDER close is attempted, so a session that is not remote still
            // reports success.
            Boolean IDERDiscFlag = true;
            Boolean MonitorEnableFlag = true;

            ParseParameter(taskParameter);

            // m_IDERType is only parsed for the SOLIDER type; for other types it stays null and
            // this test is false.
            if (m_IDERType == "Remote")
            {
                IDERDiscFlag = CloseIDER();
            }

            // The returned flag is not used here: an SSH cleanup failure is only logged and does
            // not stop the remaining steps or the success entry.
            KillSshTunnel();

            // stop SimpleTCP, UDPTunnel, etc applications if they are running...
            StopAlternateTunnels();

            // If CloseIDER failed, it has already added a failure entry with code 201, so a
            // success entry is added here only when it did not fail.
            if (IDERDiscFlag & MonitorEnableFlag)
            {
                CreateActivityResultData(m_targetIPList[0], 0, NLocalMsg.Get_Exception_String("AG_STA_CMN_001", 0));
            }

            // Runs whether or not the IDER close succeeded, after all cleanup steps.
            RCConnectGenericTask.DecreaseTaskNumber();

            return GenerateTaskResult();
        }

        protected override void ParseParameter(Hashtable taskParameter)
        {
            // The base parse runs first, and m_targetIPList is read only after it.
            base.ParseParameter(taskParameter);
            //get the remote control task ID
            ParseParameter(taskParameter, KEY_REMOTECONTROL_TASKID, ref this.m_RemoteControlTaskId);

            if (m_strRCType == "SOLIDER")
            {
                // Defaults to Local, which makes Execute skip CloseIDER.
                ParseParameter(taskParameter, KEY_IDER_TYPE, ref this.m_IDERType, "Local");
            }

            this.m_targetHostname = m_targetIPList[0];
        }

        private void StopAlternateTunnels()
        {
            try
            {
                if (Logger.IsInfoEnabled)
                {
                    Logger.Info("Starting to send event to shut down UDP and HTTPS tunnels. ");
                }
                // The handler is read into a local and called with the inherited task id; any
                // exception, including one from the handler, is logged and swallowed so the
                // disconnect goes on.
                ShutDownTunnels xmppEvent = UIMessageExchange.shutDownAllUDPAndHTTPTunnels;
                TunnelProperties tunnelProperties = new TunnelProperties();
                tunnelProperties.RemoteControlTaskId = remoteControlTaskID.ToString();
                xmppEvent(tunnelProperties);
                if (Logger.IsInfoEnabled)
                {
                    Logger.Info("Finished sending event to shut down UDP and HTTPS tunnels. ");
                }
            }
            catch (Exception e)
            {
                Logger.Error(" **** ERROR: Failed to send event to shut down UDP and HTTPS tunnels because: ", e);
            }
        }

        private Boolean KillSshTunnel()
        {
            Boolean flag = false;

            try
            {
                RegistryKey retKey = Registry.LocalMachine;
                String retSubKey = SSHProcessKey + "\\" + this.m_targetHostname;
                RegistryKey key = retKey.OpenSubKey(retSubKey);
                // A missing SshProcessId throws, and the outer catch turns that into a false
                // result with nothing deleted or killed.
                object val = key.GetValue("SshProcessId");
                if (val == null)
                {
                    throw new GenericException(NLocalMsg.Get_Exception_String("AG_ERR_SOLE_007", 2) + retSubKey);
                }

                if (key != null)
                {
                    // The subkey is removed before the process is looked up, so the entry is gone
                    // even when the tunnel has already ended.
                    retKey.DeleteSubKey(retSubKey);
                }

                int processId = (int)val;
                System.Diagnostics.Process proc = null;
                // Process.GetProcessById throws when no process has that id; that case is treated
                // as a tunnel that already ended, and proc stays null.
                try
                {
                    // get the process by processid
                    proc = System.Diagnostics.Process.GetProcessById(processId);
                }
                catch
                {
                    if (Logger.IsWarnEnabled)
                    {
                        Logger.Warn("ssh tunnel is ended already");
                    }
                }
                if (proc != null)
                {
                    proc.Kill();
                }

                // delete private files
                String userhome = System.Environment.GetEnvironmentVariable("USERPROFILE");
                String tmpdir = System.IO.Path.Combine(userhome, CONFIG_SECTION);
                // For example, a task id of 42 gives PrivateKey.42 inside the CONFIG_SECTION
                // folder under USERPROFILE.
                String identityFile = tmpdir + "\\PrivateKey." + this.m_RemoteControlTaskId;


                // delete private key
                try
                {
                    // A failure to delete the key file is ignored and does not change the returned
                    // flag.
                    if (System.IO.File.Exists(identityFile))
                    {
                        System.IO.File.Delete(identityFile);
                    }
                }
                catch
                {
                    // do nothing
                }

                flag = true;
            }
            catch (System.Exception exp)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error("KillSshTunnel() failed with exception: " + exp.Message);
                }
            }

            return flag;
        }

        private Boolean CloseIDER()
        {
            Boolean flag = false;
            // Starts as success, so a failure before the first disconnect passes the success code
            // to GetErrorString.
            IDERWrapper.IMRResult result = IDERWrapper.IMRResult.IMR_SUCCEEDED;

            try
            {

                UInt32 clientId;

                // Add new client
                clientId = IDERWrapper.AddClient(this.m_targetHostname);
                // AddClient returns 0xffffffff when it cannot add the client.
                if (clientId == 0xffffffff)
                {
                    throw new GenericException(NLocalMsg.Get_Exception_String("AG_ERR_SOLE_009"));
                }

                IDERWrapper.SetDeviceStateToDisabled(clientId);
                result = IDERWrapper.IDERDisconnect(clientId);

                // If the disconnect reports the device as disabled, the code connects with the
                // configured AMT credentials, then disables and disconnects again; the result of
                // the second disconnect decides success.
                if (result == IDERWrapper.IMRResult.IMR_DEVICE_DISABLED)
                {
                    // Enable then disable the redirection feature of AMT machine
                    string UserName = CredentialsConfig.Instance.AMTUserName;
                    string Password = CredentialsConfig.Instance.AMTPassword;
                    string bootIso = "A:";
                    string floppy = "D:";
                    IDERWrapper.IDERConnect(clientId, UserName, Password, bootIso, floppy, timeout);
                    IDERWrapper.SetDeviceStateToDisabled(clientId);
                    result = IDERWrapper.IDERDisconnect(clientId);
                }

                if (result != IDERWrapper.IMRResult.IMR_SUCCEEDED)
                {
                    throw new GenericException(NLocalMsg.Get_Exception_String("AG_ERR_SOLE_010"));
                }

                // The client is removed only on the success path.
                IDERWrapper.RemoveClient(clientId);
                flag = true;
            }
            catch (Exception ex)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error("CloseIDER failed with exception: " + ex.Message);
                }

                // result holds the last IDER code reached before the failure; a null message is
                // replaced with empty text before it is appended.
                string error = IDERWrapper.GetErrorString(result);
                if (error == null)
                {
                    error = "";
                }

                // Code 201 marks the failure entry for the first target.
                CreateActivityResultData(m_targetIPList[0], 201, NLocalMsg.Get_Exception_String("AG_ERR_SOLE_006", 2) + error);
            }

            return flag;
        }
    }
}
