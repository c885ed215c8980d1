/*
 * Runs a remote-control setup task against one or more target hosts and records one result per
 * host. ParseParameter checks the task hashtable and fills the fields. For the RemoteControl exec
 * type it also hands tunnel properties to the UI message exchange. Execute then checks that the
 * chosen remote-control server answers, and runs DoBeforeLaunch, Launch and DoAfterLaunch in that
 * order. DoBeforeLaunch writes the private key into a per-task folder under the application base
 * directory and resolves the remote drive share. The per-IP launch copies the stub, plink, key,
 * stub config and listed files to the target by WMI, the share or Psexec, starts the stub, and
 * polls for a result file named from the unique ID, while one stopwatch bounds all targets
 * together.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using dradaria.agent.framework;
using dradaria.agent.framework.exception;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;
using dradaria.agent.framework.wmi.common;
using RemoteControl;
using dradaria.agent.module.tunnel_common.io;
using dradaria.agent.framework.rpc;
using Keys = dradaria.agent.framework.util.Keys;
using dradaria.agent.framework.xmpp;
using Utility = dradaria.agent.framework.util.Utility;

namespace dradaria.agent.module.RemoteExecutionModule
{
    #region RemoteControlTask
   
	/// <summary>
	/// An instance carries a single task run. ParseParameter and DoBeforeLaunch fill the fields
	/// that every launch path then reads. m_64bit, m_remoteWorkingDirectory and m_targetUNCPath are
	/// rewritten for each target IP, so they only hold the values of the target being handled.
	/// </summary>
	class RemoteControlTask : RemoteExecutionBase
	{   
        #region protected fields
		/// <summary>
		/// Entries are stored exactly as given, IP text or host name, not the resolved address.
		/// Launch iterates them in order, and TestServerAvailability probes only element 0.
		/// </summary>
		protected StringCollection m_targetIPList = new StringCollection();
		protected bool m_bOverwrite = true;
		protected bool m_bRemoteCleanup = true;
        /// <summary>
        /// Agent means the target is this machine, handled with local paths, File.Copy and a local
        /// process. Probe means remote shares and WMI or Psexec. The value stays Invalid until
        /// ParseParameter assigns one of these two.
        /// </summary>
        protected ApplianceType m_ApplianceType = ApplianceType.Invalid;

        // Single stopwatch for monitoring timeout for each iteration of execution per IP
        Stopwatch timeoutWatcher = new Stopwatch();
        #endregion

        private const char IP_SEPARATOR = ';';

        /// <summary>
        /// Share used when the working directory has no drive letter. With a letter, DoBeforeLaunch
        /// uses that drive's share instead, for example "D$".
        /// </summary>
        private const string ADMIN = @"ADMIN$";
        /// <summary>
        /// Subdirectory under the share root for a relative working directory: system32 on 32-bit
        /// targets, SysWOW64 (below) when the target is detected as 64-bit.
        /// </summary>
        private const string SYS32DIR = @"system32";
        private const string SYS64DIR = @"SysWOW64";
        private const string DOUBLE_QUOTE = "\"";
        private const string SPACE = " ";
        /// <summary>
        /// Backslash followed by a quote; QuoteStringIfNeeded puts this in place of each embedded
        /// quote.
        /// </summary>
        private const string DOUBLE_QUOTE_ESCAPE = "\\\"";
        /// <summary>
        /// Prefix of the remote process that creates the working directory over WMI. The directory
        /// text is appended, wrapped in quotes when it contains a space.
        /// </summary>
        private const string CMD_MAKEDIRECTORY = @"cmd /c mkdir ";

        protected const string KEY_RCTCONNECT_SSHUSERNAME = @"SshServerUsername";
        protected const string KEY_RCTCONNECT_PRIVATEKEY = @"PrivateKey";
        protected const string KEY_RCTCONNECT_SSHSERVERIP = @"SshServerIp4Address";
        protected const string KEY_RCTCONNECT_TARGETIP = @"TargetIp4Address";
        protected const string KEY_RCTCONNECT_REMOTEPORT = @"RemotePort";
        protected const string KEY_RCTCONNECT_REMOTEPORT2 = @"RemotePort2";
        protected const string KEY_RCTCONNECT_HOSTPORT = @"HostPort";
        protected const string KEY_RCTCONNECT_HOSTPORT2 = @"HostPort2";
        protected const string KEY_RCTCONNECT_REMOTECONTROLTYPE = @"RemoteControlType";
        /// <summary>
        /// Values compared with m_strRCType. TestServerAvailability skips the probe for VNC and
        /// Remote Support Manager, and CopyFiles adds the VNC setup file only for VNC connect
        /// tasks.
        /// </summary>
        public const string RC_TYPE_REMOTE_DESKTOP = @"RemoteDesktop";
        public const string RC_TYPE_RSM = @"Remote Support Manager";
        public const string RC_TYPE_VNC = @"VNC";
        public const string RC_TYPE_WEB = @"Web";
        public const string RC_TYPE_NTR_CLOUD = @"NTRcloud";
        protected const string KEY_RCTCONNECT_REMOTECONTROLTASK = @"RemoteControlTask";
        protected const string KEY_RCTCONNECT_VNCPASSWORD = @"VncEncryptedPassword";
        protected const string KEY_RCTCONNECT_VNCPASSWORDSETTING = @"VncPasswordSetting";
        protected const string  VALUE_RCTCONNECT_VNCTEMP = @"SetTemporary";
        protected const string VALUE_RCTCONNECT_VNCPERMANENT = @"SetPermanent";
        protected const string VALUE_RCTCONNECT_VNCNOSET = @"DoNotSet";
        protected const string KEY_RCTCONNECT_VNCCLIENTTYPE = "VNC_AppType";
        protected const string KEY_RCTCONNECT_VNCREMOVEWALLPAPER = "VNC_RemoveWallPaper";
        protected const string KEY_RCTCONNECT_VNCDISABLETRAYICON = "VNC_DisableTrayIcon";
        protected const string KEY_RCTCONNECT_VNCBLANKMONITORENABLED = "VNC_EnableBlankMonitor";
        protected const string KEY_RCTCONNECT_VNCLOCKSETTING = "VNC_LastDisconnect";
        protected const string KEY_RCTCONNECT_VNCCONNECTPRIORITY = "VNC_MultiView";
        /// <summary>
        /// Added to m_FileList for VNC connect tasks. CopyFiles skips the copy when the target
        /// already holds a file with the same product version.
        /// </summary>
        internal const string VNC_EXE = "VNCSetup.EXE"; 
        protected const string KEY_RCTCONNECT_CONNECT_REQUIRED = @"ConnectRequired";
        protected const string PRIVATEKEY_FILENAME = "PrivateKey";
        protected const string CONFIG_RCVERSION = "RemoteControlVersion";
        protected const string CONFIG_RCVERVALUE = "1.0";
		protected const string CONFIG_SECTION = "RemoteControl";
        /// <summary>
        /// Combined as the 32- or 64-bit root plus "\Remote Control" (REGKEY_RCONTROL) to reach the
        /// key that holds PrivateKeyFullFilename and the RemoteControlStubError value. The 64-bit
        /// form goes under Wow6432Node.
        /// </summary>
        private const string REGKEY_BRANOVIK32 = @"Software\Branovik Technologies";
        private const string REGKEY_BRANOVIK64 = @"Software\Wow6432Node\Branovik Technologies";
        private const string REGKEY_RCONTROL = @"Remote Control";
        private const string REGVAL_STATUS = @"RemoteControlStubError";
        /// <summary>
        /// The result file name is this prefix plus m_uniqueID, for example "RemoteControl.ab12"
        /// for unique ID "ab12". The launch paths poll for that file and parse its text as an
        /// integer status.
        /// </summary>
        private const string REMOTE_RESULT_FILE_PREFIX = @"RemoteControl.";
        protected const string REMOTECONTROL_STUBFILE = @"RemoteControlStub.conf";
        protected const string VALUE_AGENT = "Agent";
        protected const string VALUE_RCTAGENT = "RCTAgent";
        protected const string VALUE_PROBE = "WSP";
        private const string STUB_FILENAME = @"RemoteControlStub.exe";
        private const string PLINK_FILENAME = @"plink.exe";

		/// <summary>
		/// Report values returned by ProcessRCStatusReturn; only a raw status of 1 maps to Success.
		/// </summary>
		public const uint ProcessRCStatusReturn_Success = 0;
		public const uint ProcessRCStatusReturn_Failed = 1;
        
        #region AV Exclusion
        
        /// <summary>
        /// Set for each target at the start of Launch (by a WMI OS query) or of PsexecLaunch (by
        /// probing for a SysWOW64 folder). CopyFiles then reads it, so it must be set before files
        /// are copied.
        /// </summary>
        private bool m_64bit;
        #endregion 
        
        #region protected properties
        protected string m_downloadURI;
        /// <summary>
        /// Validated as a single file-name segment because it names the per-task key folder, the
        /// private key file and the result file.
        /// </summary>
        protected string m_uniqueID;
        /// <summary>
        /// Either relative (no ':'), resolved under system32 or SysWOW64, or absolute such as
        /// "D:\Tools", whose drive letter becomes the share.
        /// </summary>
        protected string m_workingDir;
        protected string m_debugLog;
        protected string m_command;
        protected string m_commandLine;
        protected int m_fileCount;
        /// <summary>
        /// Seconds. It bounds all targets together, through timeoutWatcher, rather than each target
        /// separately.
        /// </summary>
        protected int m_timeout;
        /// <summary>
        /// ExeFile entries that are copied and later deleted from each target. CopyFiles may append
        /// the VNC setup file to it.
        /// </summary>
        protected ArrayList m_FileList;
        protected string m_strSSHServerUserName;
        protected string m_strPrivateKey;
        protected string m_OpenSSHStylePrivateKey;
        /// <summary>
        /// Share name such as "ADMIN$" or "D$", set by DoBeforeLaunch and used for UNC paths and
        /// WNet connections.
        /// </summary>
        protected string m_remoteDrive;
        protected string m_remoteWorkingDirectory;
        /// <summary>
        /// Taken from the server configuration, not from the task parameters.
        /// </summary>
        protected string m_strSSHServerIP;
        protected string m_strTargetIP;
        protected string m_strRemotePort;
        protected string m_strRemotePort2;
        protected string m_strHostPort;
        protected string m_strHostPort2;
        protected string m_strRCType;
        protected string m_strRCTask;
        protected string m_strVNCPassword;
        protected string m_strVNCPasswordSetting;
        /// <summary>
        /// CopyFiles passes this field to FileIOHelper, and LaunchLocalProcess reconnects it before
        /// reading a remote result file. It is distinct from the local WNetConnection variables in
        /// Launch and PsexecLaunch.
        /// </summary>
        protected WNetConnection m_wnetConnection;
        protected WMIConnection wmiConnection;
        /// <summary>
        /// Set by CopyFiles to \\ip\share\dir\ with a trailing backslash. Later reads of the result
        /// file and the remote key delete build on it, so CopyFiles must run before them.
        /// </summary>
        protected string m_targetUNCPath;
        protected string m_strWarnAfterConnect;
        protected string m_strTaskId;
        protected string m_strAskBeforeConnect;
        protected string m_remoteCommandLine;
        protected string m_VncClientType;
        protected string m_VncRemoveWallpaper;
        protected string m_VncDisableTrayIcon;
        protected string m_VncBlankMonitorEnabled;
        protected string m_VncLockSetting;
        protected string m_VncConnectPriority;
        /// <summary>
        /// Integer form of the RemoteControlTaskId parameter, default 0. m_strTaskId reads the same
        /// key as text for the tunnel messages.
        /// </summary>
        protected int remoteControlTaskID;
        protected string targetDevice;
        /// <summary>
        /// Passed to LaunchLocalProcess on the Agent path of Launch. It decides whether an SSH
        /// tunnel is opened after the stub reports success.
        /// </summary>
        protected bool launchTunnelWithLibrary;
        #endregion

        #region protected Methods

        /// <summary>
        /// Copies task parameters into fields. It throws InvalidParameterException for an empty
        /// target list, names that resolve to no address, a timeout out of range, a bad unique ID,
        /// or a file list outside 1 to 50 entries. For the RemoteControl exec type it then submits
        /// tunnel setup or shutdown.
        /// </summary>
        protected override void ParseParameter(Hashtable taskParameter)
        {
            base.ParseParameter(taskParameter);

            ParseParameter(taskParameter, "RemoteControlTaskId", ref remoteControlTaskID, 0);

            bool bLocalHost = false;

			// Parse download url
			ParseParameter(taskParameter, KEY_SERVERPATH, ref m_downloadURI);

			// Parse IP addresses
			string strTemp = null;
			ParseParameter(taskParameter, Keys.TargetIPs, ref strTemp);

			// RemoveEmptyEntries drops blank segments, so ";;" gives zero entries and the next
			// check throws. Split never returns null, so only the length test can fire.
			string[] ips = strTemp.Split(new char[] { IP_SEPARATOR }, StringSplitOptions.RemoveEmptyEntries);
			if (ips == null || ips.Length == 0)
			{
				throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_INV_016", 2) + ": " + strTemp);
			}

            // Collects names that resolve to no addresses, separated by spaces, so all of them are
            // reported in one exception after the loop.
            StringBuilder sb = new StringBuilder();
			IPAddress[] addressList;
            foreach (string ip in ips)
            {
                // Try to parse IP address, otherwise resolve the host name
                try
                {
                    // Parse throws for text that is not an address, which sends host names into
                    // the catch branch for DNS resolution.
                    IPAddress.Parse(ip); 
                    // call IPAddress.Parse() to test if it is a valid number
                    // if test OK, then add it to collection.
                    m_targetIPList.Add(ip);
                    bLocalHost = Utility.IsLocalHost(ip);
                }
                catch
                {
                    // An unknown host makes GetHostAddresses throw, and that exception leaves
                    // ParseParameter from inside this catch. The else branch below only collects
                    // names that resolve to an empty list.
                    addressList = Dns.GetHostAddresses(ip);
                    if (addressList != null && addressList.Length > 0)
                    {
                        m_targetIPList.Add(ip);

                        // Stops at the first local address, so a name resolving to both a local
                        // and a remote address counts as local.
                        foreach (IPAddress addr in addressList)
                        {
                            bLocalHost = Utility.IsLocalHost(addr.ToString());
                            if (bLocalHost)
                            {
                                break;
                            }
                        }
                    }
                    else
                    {
                        sb.AppendFormat("{0} ", ip);
                    }
                }
            }

            if (sb.Length != 0)
            {
				throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_INV_019", 2) + ": " + sb.ToString());
            }

			// Parse appliance type - optional
			string applianceType = null;
            ParseParameter(taskParameter, KEY_APPLIANCETYPE, ref applianceType, "");
			// Only "Agent", case-insensitive, selects Agent. Any other value, including the empty
			// default, means Probe.
			if (string.Compare(applianceType, VALUE_AGENT, true) == 0)
			{
				m_ApplianceType = ApplianceType.Agent;
            }
			else
			{
				m_ApplianceType = ApplianceType.Probe;
			}

            // A local target overrides the configured type, so files are copied and the stub
            // started with local paths.
            if (bLocalHost) 
            {
                m_ApplianceType = ApplianceType.Agent;
            }
		       
			// Parse timeout value
			m_timeout = 0;
            ParseParameter(taskParameter, KEY_TIMEOUT, ref m_timeout);
			// Accepts 1 to MAX_TIMEOUT. A missing parameter leaves 0, which is rejected.
			if (m_timeout <= 0 || m_timeout > MAX_TIMEOUT)
			{
				throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_INV_017", 2) + ": " + m_timeout);
			}
    
			// Parse uniqueID
			ParseParameter(taskParameter, KEY_UNIQUEID, ref m_uniqueID);
			// Rejects IDs containing path separators or other invalid file-name characters, and
			// "." or "..", because the ID is appended to directory and file paths. A null or empty
			// ID passes.
			if (!IsSingleFileNameSegment(m_uniqueID))
			{
				throw new InvalidParameterException("Invalid unique ID: " + m_uniqueID);
			}

			// Parse working directory - optional
            ParseParameter(taskParameter, KEY_WORKINGDIR, ref m_workingDir, "");

			// Parse debug log - optional
            ParseParameter(taskParameter, KEY_DEBUGLOG, ref m_debugLog, "");

			// Parse overwrite flag - optional
			string overWrite = null;
            ParseParameter(taskParameter, KEY_OVERWRITE, ref overWrite, "True");

			// Parse remote cleanup flag - optional
			string strCleanup = null;
            ParseParameter(taskParameter, KEY_CLEANUP, ref strCleanup, "True");
		        
			// Case-insensitive match. Any other value leaves the flag at its initial value.
			if (string.Compare(overWrite, "True", true) == 0)
			{
				m_bOverwrite = true;
			}
		        
			if (string.Compare(strCleanup, "True", true) == 0)
			{
				m_bRemoteCleanup = true;
			}

			// Parse file list
            if (taskParameter.ContainsKey(dradaria.agent.framework.util.Keys.Files))
            {
			    // The cast assumes an ArrayList is stored under Files; CopyFiles and
			    // RemoteDeviceCleanup later cast each element to ExeFile. A count of 0 or more
			    // than 50 throws, for example 51 files.
			    m_FileList = (ArrayList)taskParameter[Keys.Files];
			    if (m_FileList.Count == 0 || m_FileList.Count > 50)
			    {
				    throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_INV_018", 2) + ": " + m_FileList.Count);
			    }
            }
            else
            {
                // A missing file list becomes empty, so later loops over it do nothing.
                m_FileList = new ArrayList();
                m_FileList.Clear();
            }

            //-- For SSH
            ParseParameter(taskParameter, KEY_RCTCONNECT_SSHUSERNAME, ref m_strSSHServerUserName, "");
            ParseParameter(taskParameter, KEY_RCTCONNECT_PRIVATEKEY, ref m_strPrivateKey, "");
            ParseParameter(taskParameter, "OpenSSHPrivateKey", ref m_OpenSSHStylePrivateKey, "");
            // The SSH server host comes from the server config singleton, not from the task.
            m_strSSHServerIP = ServerConfig.Instance.ServerIP;
            // The target host defaults to loopback when the task omits it.
            ParseParameter(taskParameter, KEY_RCTCONNECT_TARGETIP, ref m_strTargetIP, "127.0.0.1");
            ParseParameter(taskParameter, KEY_RCTCONNECT_REMOTEPORT, ref m_strRemotePort, "");
            ParseParameter(taskParameter, KEY_RCTCONNECT_REMOTEPORT2, ref m_strRemotePort2, "");
            ParseParameter(taskParameter, KEY_RCTCONNECT_HOSTPORT, ref m_strHostPort, "");
            ParseParameter(taskParameter, KEY_RCTCONNECT_HOSTPORT2, ref m_strHostPort2, "");
            ParseParameter(taskParameter, KEY_RCTCONNECT_REMOTECONTROLTYPE, ref m_strRCType, "");
            ParseParameter(taskParameter, KEY_RCTCONNECT_REMOTECONTROLTASK, ref m_strRCTask, "");
            ParseParameter(taskParameter, KEY_RCTCONNECT_VNCPASSWORD, ref m_strVNCPassword, "");
            ParseParameter(taskParameter, KEY_RCTCONNECT_VNCPASSWORDSETTING, ref m_strVNCPasswordSetting, "");
            
            ParseParameter(taskParameter, KEY_RCTCONNECT_VNCCLIENTTYPE, ref m_VncClientType, "");
            ParseParameter(taskParameter, KEY_RCTCONNECT_VNCREMOVEWALLPAPER, ref m_VncRemoveWallpaper, "False");
            ParseParameter(taskParameter, KEY_RCTCONNECT_VNCDISABLETRAYICON, ref m_VncDisableTrayIcon, "False");
            ParseParameter(taskParameter, KEY_RCTCONNECT_VNCBLANKMONITORENABLED, ref m_VncBlankMonitorEnabled, "False");
            ParseParameter(taskParameter, KEY_RCTCONNECT_VNCLOCKSETTING, ref m_VncLockSetting, "");
            ParseParameter(taskParameter, KEY_RCTCONNECT_VNCCONNECTPRIORITY, ref m_VncConnectPriority, "");
             
            // Flags stay as text with "False" as the default. m_strTaskId rereads
            // RemoteControlTaskId as a string for the tunnel properties.
            ParseParameter(taskParameter, "WarnLoggedInUsersAfterConnecting", ref m_strWarnAfterConnect, "False");
            ParseParameter(taskParameter, "RemoteControlTaskId", ref m_strTaskId, "");
            ParseParameter(taskParameter, "AskLoggedInUsersBeforeConnecting", ref m_strAskBeforeConnect, "False");

            string exectype = null;
			ParseParameter(taskParameter, KEY_EXECTYPE, ref exectype, "");

			// Equals is case-sensitive, so only the exact text "RemoteControl" sends tunnel
			// messages. The try below logs and swallows any failure, so parsing still completes.
			if (exectype.Equals(CONFIG_SECTION))
			{
				if (Logger.IsInfoEnabled)
				{
					Logger.Info("Begin TunnelProperties set");
				}

				try
				{
					TunnelProperties tunnelProperties = new TunnelProperties();

					tunnelProperties.TargetHost = m_strTargetIP;
					try
					{
						Logger.Info("m_strHostPort=>" + m_strHostPort);
						if (!string.IsNullOrEmpty(m_strHostPort))
						{
							// A non-numeric host port is logged and TargetPort is left unset, and
							// the tunnel work continues.
							tunnelProperties.TargetPort = Convert.ToInt32(m_strHostPort);
						}
					}
					catch (Exception ex)
					{
						if (Logger.IsErrorEnabled)
						{
							Logger.Error("TunnelProperties set:failed when setting port" + ex.Message);
						}

						if (Logger.IsErrorEnabled)
						{
							Logger.Error("TunnelProperties set:failed port value was:" + m_strHostPort);
						}
					}
					tunnelProperties.RemoteControlTaskId = m_strTaskId;
					tunnelProperties.RemoteControlType = m_strRCType;
					tunnelProperties.StunEndpoint = ApplianceConfig.Instance.TunnelStunEndpoint;
					tunnelProperties.ServerURLSecure = ApplianceConfig.Instance.TunnelURL;
                    // IsProbe is true for every deploy type except WINAGENT.
                    tunnelProperties.IsProbe = (ApplianceConfig.Instance.DeployType == ApplianceConfig.AgentDeployType.WINAGENT ? false : true);
					// Contains is ordinal and case-sensitive, so "Disconnect" does not match
					// "Connect" and reaches the else-if below.
					if (m_strRCTask.Contains("Connect"))
					{
                        //$Q07117: Pre-validate the connection to target and abandon if the provided ip/port combination is invalid.  Avoid opening up of additional UDP ports
                        string strError = null;
                        bool applicationAccesible = true;
                        // The reachability check runs only on a non-probe appliance with both host
                        // and a non-zero port. Otherwise the properties are submitted without
                        // testing.
                        if (!string.IsNullOrEmpty(tunnelProperties.TargetHost) && tunnelProperties.TargetPort != 0 && !tunnelProperties.IsProbe)
                        {
                            applicationAccesible = NetworkingUtil.checkIfApplicationIsAccesible(tunnelProperties.TargetHost, tunnelProperties.TargetPort, out strError);
                        }
                        if (applicationAccesible == false)
                        {
                            // A failed reachability test records a Failed result for the host and
                            // does not submit the tunnel properties.
                            CreateActivityResultData(tunnelProperties.TargetHost, ProcessRCStatusReturn_Failed, strError);
                        }
                        else
                        {
                            // The delegate wraps the UI exchange's submit method; invoking it
                            // passes the properties on synchronously.
                            DelegateFroTunnelParametersInfo send = UIMessageExchange.tunnelPropertiesSubmit;
                            send(tunnelProperties);
                        }
					}
					else if (m_strRCTask.Contains("Disconnect"))
					{ 
                        //$Q07735:#008 Tunnel for HTTPS does not close on disconnect
                        //on disconnect need to shut down tunnels if running.
                        if (Logger.IsInfoEnabled)
                        {
                            Logger.Info("Starting to send event to shut down UDP and HTTPS tunnels. ");
                        }
                        // Shutdown uses the same properties object, carrying this task's ID and
                        // type.
                        ShutDownTunnels send = UIMessageExchange.shutDownAllUDPAndHTTPTunnels;
                        send(tunnelProperties);
                        if (Logger.IsInfoEnabled)
                        {
                            Logger.Info("Finished sending event to shut down UDP and HTTPS tunnels. ");
                        }
					}
				}
				catch (Exception ex)
				{
					if (Logger.IsErrorEnabled)
					{
						Logger.Error("TunnelProperties set:" + ex.Message);
					}
				}
				if (Logger.IsInfoEnabled)
				{
					Logger.Info("End TunnelProperties set");
				}
			}
        }
        
        /// <summary>
        /// Must run before Launch. It writes the key file that CopyFiles copies, sets m_remoteDrive
        /// and, for absolute paths, m_remoteWorkingDirectory, and calls CreateStubConfig for the
        /// config file that CopyFiles also copies.
        /// </summary>
        protected override void DoBeforeLaunch()
        {
            base.DoBeforeLaunch();

            #region write out private key

            // Per-task folder under the application base directory. BaseDirectory ends with a
            // separator, so "...\bin\" plus "ab12" gives "...\bin\ab12".
            string keyPath = AppDomain.CurrentDomain.BaseDirectory + m_uniqueID;
            string privateKeyFile = "PrivateKey." + m_uniqueID;
            // No key file is written when the task carries no private key; CopyFiles checks for
            // the file before copying it.
            if (!String.IsNullOrEmpty(m_strPrivateKey))
            {
                if (!Directory.Exists(keyPath))
                {
                    Directory.CreateDirectory(keyPath);
                }

                // CreateText overwrites any earlier key file with the same unique ID.
                StreamWriter file = File.CreateText(keyPath + "\\" + privateKeyFile);
                file.Write(m_strPrivateKey);
                file.Close(); 
            }
            #endregion

            // No ':' means a relative working directory under ADMIN$. The system32 or SysWOW64
            // prefix is added per target once its bitness is known.
            if (m_workingDir.IndexOf(':') == -1)
			{
				m_remoteDrive = ADMIN;
            }
			else
			{
                // For example "D:\Tools\RC" gives share "D$" and remote directory "Tools\RC". The
                // backslash after the colon is stripped so later joins use a single separator.
                m_remoteDrive = m_workingDir[0] + "$";

                m_remoteWorkingDirectory = m_workingDir.Remove(0, m_workingDir.IndexOf(':') + 1);
                if (m_remoteWorkingDirectory.Length > 0 &&
                    m_remoteWorkingDirectory[0] == '\\'
                )
                    m_remoteWorkingDirectory = m_remoteWorkingDirectory.Remove(0, 1);
            }
			
			// The stub config is created under the name that CopyFiles later reads from the
			// per-task folder.
			CreateStubConfig(REMOTECONTROL_STUBFILE);
        }

		#region Launch
		/// <summary>
		/// WMI-based per-target path, used when Psexec is off or the target is local. It detects
		/// bitness, makes sure the working directory exists, copies files, clears the stub's old
		/// key file and error value, starts the stub, then waits for the result file. Agents run
		/// the stub through LaunchLocalProcess instead. The finally block always cleans up and
		/// disconnects.
		/// </summary>
		virtual protected void Launch(string targetIP)
		{
			if (Logger.IsDebugEnabled)
			{
				Logger.DebugFormat("Launch(\"{0}\")", targetIP);
			}

			string strRemoteWorkingDirectory = "";
			WNetConnection wnetConnection = null;
			// This local shadows the field of the same name; every WMI call in this method uses
			// the local object built from the task credentials.
			WMIConnection wmiConnection = new WMIConnection();
			wmiConnection.HostName = targetIP;
			wmiConnection.UserName = m_domain_and_user;
			wmiConnection.Password = m_password;
			RegistryCommand regCommand = null;

			bool bCreated = false;
			string strFullTargetDirectory = "";
			string strSystemRoot = "";

			try
			{
				try
				{

					//5135
					WMIHelper.OSArchitecture os_architecture = WMIHelper.GetOSArchitecture(targetIP, m_domain_and_user, m_password);
					// Bitness comes from a WMI query here; PsexecLaunch probes for the SysWOW64
					// folder instead.
					m_64bit = (os_architecture == WMIHelper.OSArchitecture.X64);

					// For example, relative "RC" on a 64-bit target gives "SysWOW64\RC", and an
					// empty directory gives "SysWOW64". A working directory with a drive keeps the
					// value DoBeforeLaunch set.
					if (m_workingDir.IndexOf(':') == -1)
						m_remoteWorkingDirectory = (m_64bit ? SYS64DIR : SYS32DIR) + (m_workingDir == "" ? "" : "\\" + m_workingDir);
					strRemoteWorkingDirectory = m_remoteWorkingDirectory;

					// Copy files over
					if (m_ApplianceType != ApplianceType.Agent)
					{
						strFullTargetDirectory = (@"\\" + targetIP + @"\" + m_remoteDrive) + @"\" + m_remoteWorkingDirectory; // Bug 6268
						wnetConnection = new WNetConnection(m_domain_and_user, m_password, targetIP, m_remoteDrive);
						// The directory is created only when it is missing and a working directory
						// was given. An empty one means the system directory itself, which is
						// never created.
						if (!FileIOHelper.DirectoryExists(wnetConnection, strFullTargetDirectory) && !String.IsNullOrEmpty(m_workingDir))
						{
							ProcessCommand processCmd = new ProcessCommand(wmiConnection);
							string workdir = m_workingDir;
							// Quoted so that mkdir under cmd treats a path with spaces as one
							// argument.
							if (workdir.IndexOf(" ") != -1)
							{
								workdir = "\"" + workdir + "\"";
							}
							try
							{
								processCmd.CreateProcess(CMD_MAKEDIRECTORY + workdir, null);
								// A fixed 5-second pause gives the remote mkdir time to finish
								// before files are copied. bCreated marks the directory for
								// removal in cleanup.
								Thread.Sleep(5000);
								bCreated = true;
							}
							catch (Exception e)
							{
								if (Logger.IsErrorEnabled)
								{
									Logger.ErrorFormat("Launch: Exception caught when remotely create directory .Commandline = {0}. Error = {1}", CMD_MAKEDIRECTORY + workdir, e.Message);
								}

								// Clearing the relative directory makes CopyFiles build its UNC
								// path at the share root instead.
								strRemoteWorkingDirectory = "";
							}
						}
					}
					else
					{
						// Locally the target is the system directory, or its SysWOW64 sibling on
						// 64-bit. For example, C:\Windows\system32 without its last segment, plus
						// \SysWOW64\RC, gives C:\Windows\SysWOW64\RC.
						if (m_workingDir.IndexOf(':') == -1)
						{
							if (!m_64bit)
							strFullTargetDirectory =
								Environment.SystemDirectory +
								(m_workingDir == "" ? "" : @"\" + m_workingDir);
							else
							{
								string localSysDir = Environment.SystemDirectory;
								strFullTargetDirectory =
								localSysDir.Remove(localSysDir.LastIndexOf('\\')) + @"\" + SYS64DIR +
								(m_workingDir == "" ? "" : @"\" + m_workingDir);
							}
						}
						else
						strFullTargetDirectory = m_workingDir;

						if (!Directory.Exists(strFullTargetDirectory))
						{
							// A directory created here is removed again in the finally block
							// through bCreated.
							Directory.CreateDirectory(strFullTargetDirectory);
							Thread.Sleep(5000);
							bCreated = true;
						}
					}

					//5135
					if (m_ApplianceType != ApplianceType.Agent)
					{
						// The remote copy takes the IP and relative directory and builds the UNC
						// path itself. The local copy takes the full directory and a null IP.
						CopyFiles(targetIP, strRemoteWorkingDirectory, false);
					}
					else
					{
						CopyFiles(null, strFullTargetDirectory, false);
					}
					
					// Delete the private key file and the RemoteControlStubError value on the target machine
					string remoteControlSubKey = (m_64bit ? REGKEY_BRANOVIK64 : REGKEY_BRANOVIK32) + @"\" + REGKEY_RCONTROL;
					try
					{
						if (m_ApplianceType != ApplianceType.Agent)
						{
							regCommand = new RegistryCommand(wmiConnection);
							// Reads where the stub kept its key and deletes that file by name from
							// m_targetUNCPath, which CopyFiles has just set. It then removes the
							// RemoteControlStubError value.
							string strPrivateKeyPaht = regCommand.GetStringValue("HKEY_LOCAL_MACHINE", remoteControlSubKey, "PrivateKeyFullFilename");
							string privateKeyFileName = Path.GetFileName(strPrivateKeyPaht);
							FileIOHelper.Delete(wnetConnection, m_targetUNCPath + privateKeyFileName);
							if (Logger.IsDebugEnabled)
							{
								Logger.DebugFormat("Launch: Clear the RemoteControlStubError value in the remote machine.");
							}
							regCommand.DeleteValue("HKEY_LOCAL_MACHINE", remoteControlSubKey, REGVAL_STATUS);
						}
						else
						{
							// Any failure here, including a missing key (OpenSubKey returns null)
							// or a missing value, ends in the empty catch below.
							RegistryKey hkMachine = Registry.LocalMachine;
							RegistryKey remoteControlkey = hkMachine.OpenSubKey(remoteControlSubKey);
							string strPrivateKeyPaht = (string)remoteControlkey.GetValue("PrivateKeyFullFilename");
							FileIOHelper.Delete(null, strFullTargetDirectory + @"\" + strPrivateKeyPaht);                           
							remoteControlkey.DeleteValue(REGVAL_STATUS);
						}
					}
					catch
					{
						// No value? Ok.
					}
					
					// Get system root
					try
					{
						if (m_ApplianceType != ApplianceType.Agent)
						{
							// Builds the remote stub path from the target's SystemRoot plus
							// system32 or SysWOW64, for example C:\Windows\SysWOW64\. If the read
							// fails it stays empty and the bare file name is launched.
							strSystemRoot = regCommand.GetStringValue("HKEY_LOCAL_MACHINE", "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "SystemRoot");
							strSystemRoot = strSystemRoot + "\\" + (m_64bit ? SYS64DIR : SYS32DIR) + "\\";
						}
						else
					        strSystemRoot = "";
					}
					catch
					{
                        strSystemRoot = "";
					}
				}
				catch (Exception e)
				{
					if (Logger.IsErrorEnabled)
					{
						Logger.Error("[" + m_threadId + "] Launch: Exception caught. ", e);
					}

						throw new InstallNotStartedException(e.Message);
				}

				// Launch RemoteControlStub.exe
				if (m_ApplianceType != ApplianceType.Agent)
				{
					// Launch remote process
                    ProcessCommand processCmd = new ProcessCommand(wmiConnection);

                    if (Logger.IsDebugEnabled)
                    {
						Logger.DebugFormat("[" + m_threadId + "] Launch: launch command : {0}. TargetIP = {1}", strSystemRoot + STUB_FILENAME, targetIP);
                    }

					// Starts the stub by full path on the remote machine over WMI. Completion is
					// detected only through the result file polled below.
					processCmd.CreateProcess(strSystemRoot + STUB_FILENAME, null);

					// Wait for RemoteControlStub timeout
					int iCallresult = 0;    //Bug #11371

					do
					{
						// Polls every 100 ms for the result file under the UNC directory that
						// CopyFiles set.
						string strFilename = m_targetUNCPath + REMOTE_RESULT_FILE_PREFIX + m_uniqueID;

						if (FileIOHelper.FileExists(wnetConnection, strFilename))
						{
							// Reconnects the share before reading it with a plain File.ReadAllText
							// on the UNC path.
							if (wnetConnection != null)
								wnetConnection.Connect();

							string strResult = File.ReadAllText(strFilename);
							// Parse throws on empty or non-numeric text, and ToUInt32 throws on a
							// negative value. Either exception goes to the outer catch, which
							// rethrows it to Launch().
							int iResult = Int32.Parse(strResult);
							string strErrorMessage = string.Empty;
							uint uiReturnVal = Convert.ToUInt32(iResult);
							uint reportVal = ProcessRCStatusReturn(uiReturnVal, ref strErrorMessage);

							CreateActivityResultData(targetIP, reportVal, strErrorMessage);
							iCallresult++;
							break;
						}

						Thread.Sleep(100);
					}
					// The loop ends on the overall timeout (m_timeout seconds since the first
					// target started), an agent stop, or a reported result. For example, m_timeout
					// 120 allows 120000 ms for all targets together.
					while (
						(timeoutWatcher.ElapsedMilliseconds < m_timeout * 1000) &&
						(StatusMachine.Instance.Status != AgentStatus.Stop) &&
						(iCallresult == 0)
					);

					// One final check after the loop catches a file that appeared right at the
					// timeout. Without a file the target is recorded with code 204 and the
					// AG_ERR_REMO_031 message.
					if (
						(StatusMachine.Instance.Status != AgentStatus.Stop) &&
						iCallresult == 0)
					{
						string strFilename = m_targetUNCPath + REMOTE_RESULT_FILE_PREFIX + m_uniqueID;

						if (FileIOHelper.FileExists(wnetConnection, strFilename))
						{
							if (wnetConnection != null)
								wnetConnection.Connect();

							string strResult = File.ReadAllText(strFilename);
							int iResult = Int32.Parse(strResult);
							string strErrorMessage = "";
							uint uiReturnVal = Convert.ToUInt32(iResult);
							uint reportVal = ProcessRCStatusReturn(uiReturnVal, ref strErrorMessage);

							CreateActivityResultData(targetIP, reportVal, strErrorMessage);
						}
						else
						{
							CreateActivityResultData(targetIP, 204, NLocalMsg.Get_Exception_String("AG_ERR_REMO_031"));

						}

					}


				}
                else
                {
                    // For a local target the stub runs in its working directory through
                    // LaunchLocalProcess, which may also open an SSH tunnel when
                    // launchTunnelWithLibrary is set.
                    LaunchLocalProcess(targetIP, strFullTargetDirectory + @"\RemoteControlStub.exe", "", "", strFullTargetDirectory, true, launchTunnelWithLibrary);
                }
			}
			catch (Exception e)
			{
				if (Logger.IsErrorEnabled)
				{
					Logger.Error("[" + m_threadId + "] Launch: Exception caught. ", e);
				}
				// Logged and rethrown so the per-IP handlers in Launch() record the result for
				// this target.
				throw e;
			}
			finally
			{
				// Any exception, we need to clean up
				RemoteDeviceCleanup(regCommand, wnetConnection, bCreated, strFullTargetDirectory);
				if (wnetConnection != null)
				{
					// Connections are closed only after cleanup, because cleanup deletes files
					// through wnetConnection.
					wnetConnection.Disconnect();
				}

				if (wmiConnection != null)
				{
					wmiConnection.Disconnect();
					wmiConnection = null;
				}
				if (Logger.IsDebugEnabled)
				{
				Logger.DebugFormat("Launch End(\"{0}\")", targetIP);
				}
			}
		}

		#endregion Launch

		#region Psexec
		/// <summary>
		/// Psexec path for remote targets. It detects bitness by checking for SysWOW64 on ADMIN$,
		/// creates the working directory through the share, copies the files, then runs the
		/// configured Psexec tool locally to start RemoteControlStub.exe on the target.
		/// LaunchLocalProcess waits for the result and reports it.
		/// </summary>
		virtual protected void PsexecLaunch(string targetIP)
		{
			if (Logger.IsDebugEnabled)
			{
				Logger.DebugFormat("PsexecLaunch(\"{0}\")", targetIP);
			}
			// Locality here follows the appliance type, not the IP; with Agent every step uses
			// this machine.
			bool  bLocalHost = m_ApplianceType == ApplianceType.Agent;

            WNetConnection wnetConnection = null;
			string strRemoteWorkingDirectory = "";
			bool bCreated = false;
			string strFullTargetDirectory = "";

			string psexecPath = "";
			string arguments = "";
			string argumentsForLog = "";
            string targetWorkDir = "";

			try
			{
				try
				{
	                m_64bit = false;
	                if (bLocalHost)
	                {
	                    string strLocalSysDir = System.Environment.SystemDirectory;
	                    // 64-bit is assumed when a SysWOW64 folder exists beside the local system
	                    // directory.
	                    if (FileIOHelper.DirectoryExists(null, strLocalSysDir.Remove(strLocalSysDir.LastIndexOf('\\')) + @"\" + SYS64DIR))
	                        m_64bit = true;
	                }
	                else
	                {
	                    wnetConnection = new WNetConnection(m_domain_and_user, m_password, targetIP, m_remoteDrive);
	                    // The remote check looks for \\ip\ADMIN$\syswow64 on this fixed ADMIN$
	                    // path, whatever m_remoteDrive holds.
	                    if (FileIOHelper.DirectoryExists(wnetConnection, @"\\" + targetIP + @"\ADMIN$\" + SYS64DIR.ToLower()))
	                        m_64bit = true;
	                }
	                if (Logger.IsDebugEnabled)
	                {
	                    if (m_64bit)
	                        Logger.DebugFormat("Determined that the target device is a 64-bit O/S.");
	                    else
	                        Logger.DebugFormat("Determined that the target device is not a 64-bit O/S.");
	                }
					#region 32/64-bit Code Changes

					if (m_workingDir.IndexOf(':') == -1)
						m_remoteWorkingDirectory = (m_64bit ? SYS64DIR : SYS32DIR) + (m_workingDir == "" ? "" : "\\" + m_workingDir);
					strRemoteWorkingDirectory = m_remoteWorkingDirectory;

					if (!bLocalHost)
						strFullTargetDirectory = @"\\" + targetIP + @"\" + m_remoteDrive + @"\" + m_remoteWorkingDirectory;
					else if (m_workingDir.IndexOf(':') == -1)
					{
						if (!m_64bit)
							strFullTargetDirectory =
								Environment.SystemDirectory +
								(m_workingDir == "" ? "" : @"\" + m_workingDir);
						else
						{
							string localSysDir = Environment.SystemDirectory;

							strFullTargetDirectory =
								localSysDir.Remove(localSysDir.LastIndexOf('\\')) + @"\" + SYS64DIR +
								(m_workingDir == "" ? "" : @"\" + m_workingDir);
						}
					}
					else
						strFullTargetDirectory = m_workingDir;

	                // Here the directory is created through FileIOHelper over the share, not by a
	                // remote mkdir process.
	                if (!FileIOHelper.DirectoryExists(wnetConnection, strFullTargetDirectory) && !String.IsNullOrEmpty(m_workingDir))
					{
						try
						{
	                        FileIOHelper.CreateDiretory(wnetConnection, strFullTargetDirectory);
							Thread.Sleep(5000);
							bCreated = true;
						}
						catch (Exception e)
						{
							if (Logger.IsErrorEnabled)
							{
								Logger.ErrorFormat("PsexecLaunch: Exception caught when remotely create directory. Error = {0}", e.Message);
							}
							// An empty relative directory makes CopyFiles fall back to the share
							// root.
							strRemoteWorkingDirectory = "";
						}
					}

	                //Bug #12338 Logging
	                if (bLocalHost && Logger.IsDebugEnabled)
	                {
	                    Logger.DebugFormat("About to call copy files.  fullTargetDirectory=" + strFullTargetDirectory);
	                }
	                else if (!bLocalHost && Logger.IsDebugEnabled)
	                {
	                    Logger.DebugFormat("About to call copy files.  targetWorkDir=" + strRemoteWorkingDirectory);
	                }

					// usePsexec true lets CopyFiles place the stub in the system32 form of the
					// directory on 64-bit targets.
					if (bLocalHost)
						CopyFiles(null, strFullTargetDirectory, true);
					else
						CopyFiles(targetIP, strRemoteWorkingDirectory, true);

					// Launch RemoteControlStub.exe
					if (Logger.IsDebugEnabled)
					{
						Logger.DebugFormat("[" + m_threadId + "] PsexecLaunch: launch command : {0}. TargetIP = {1}", STUB_FILENAME, targetIP);
					}


	                // The Psexec executable is taken from the bin folder under its configured file
	                // name.
	                psexecPath = Path.Combine(Utility.GetBinFolder(), ApplianceConfig.Instance.PsexecFileName);

					// When we're launching locally we don't worry about the username/password
					// (since they're the creds of the invoker anyway).
	                arguments = @"-accepteula " + (bLocalHost ? "" : @"\\" + targetIP) +
								(bLocalHost ? " -s " : " -s -u " + QuoteStringIfNeeded(m_domain_and_user)) +
	                            (bLocalHost ? "" : " -p " + QuoteStringIfNeeded(m_password)) +
								@" RemoteControlStub.exe";

	                // Same command with a fixed placeholder in place of the password; it is passed
	                // only for logging.
	                argumentsForLog = @"-accepteula " + (bLocalHost ? "" : @"\\" + targetIP) + 
	                    (bLocalHost ? " -s " : " -s -u " + QuoteStringIfNeeded(m_domain_and_user)) + 
	                    //Bug #12261 remove the password from the args sent to the file for security purposes
	                    (bLocalHost ? "" : " -p somePassword") +
	                    @" RemoteControlStub.exe";

					#endregion
				}
				catch (Exception e)
				{
					if (Logger.IsErrorEnabled)
					{
						Logger.Error("[" + m_threadId + "] PsexecLaunch: Exception caught. ", e);
					}

					throw new InstallNotStartedException(e.Message);
				}

                // Psexec runs locally without a working directory and without tunneling. For a
                // probe the result file is then read from m_targetUNCPath as set by CopyFiles.
                LaunchLocalProcess(targetIP, psexecPath, arguments, argumentsForLog, strFullTargetDirectory, false, false);
            }
			catch (Exception e)
			{
				if (Logger.IsErrorEnabled)
				{
					Logger.Error("[" + m_threadId + "] PsexecLaunch: Exception caught. ", e);
				}
				throw e;
			}
			finally
			{
                // There is no RegistryCommand on this path; cleanup deletes files through the
                // share connection alone.
                RemoteDeviceCleanup(null, wnetConnection, bCreated, strFullTargetDirectory);
                if (wnetConnection != null)
				{
                    wnetConnection.Disconnect();
				}
			}
		


		}


		/// <summary>
		/// Returns true for null or empty, so an absent unique ID passes. Otherwise it returns
		/// false for any invalid file-name character, which on Windows includes both path
		/// separators, and for "." or "..". For example, "..\x" fails on the backslash.
		/// </summary>
		private static bool IsSingleFileNameSegment(string name)
		{
			if (string.IsNullOrEmpty(name))
				return true;
			return name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && name != "." && name != "..";
		}

		/// <summary>
		/// Wraps the text in quotes only when it contains a space or a quote, escaping inner quotes
		/// as \". For example, my "pw" becomes "my \"pw\"", abc stays abc, and null becomes an
		/// empty string.
		/// </summary>
		string QuoteStringIfNeeded(string str)
        {
                string quotedString = "";

                if (String.IsNullOrEmpty(str))
                    str = "";

                int spaceIndex = str.IndexOf(' ');
                int quoteIndex = str.IndexOf('"');

                if ((spaceIndex >= 0) || (quoteIndex >= 0))
                {
                    quotedString = '"' + str.Replace("\"", DOUBLE_QUOTE_ESCAPE) + '"';
                }
                else
                {
                    quotedString = str;
                }

                return quotedString;
        }

		#endregion Psexec



		#region Cleanup


		/// <summary>
		/// Deletes the per-task key folder and its two files locally, but only for single-target
		/// tasks; with several targets DoAfterLaunch removes them after all targets. It then
		/// deletes each copied file from targetPath, ignoring failures one by one, and removes the
		/// directory when this launch created it.
		/// </summary>
		private void RemoteDeviceCleanup(RegistryCommand regCmd, WNetConnection wnetConnection, bool deleteDirectory, string targetPath)
        {
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("RemoteDeviceCleanup(...) called with targetPath={0}", targetPath);
            }

            //6957 delete key files from the cache directory of the agent
            string keyPath = AppDomain.CurrentDomain.BaseDirectory + m_uniqueID;
            string privateKeyFile = "PrivateKey." + m_uniqueID;
            // targetPath is a UNC path for remote targets and a local path for agents;
            // FileIOHelper gets the matching connection or null.
            string resultfile = targetPath + @"\" + REMOTE_RESULT_FILE_PREFIX + m_uniqueID;
            string strStub = targetPath + @"\" + "RemoteControlStub.exe";
            string strPlink = targetPath + @"\" + "plink.exe";
            string strPrivateFile = targetPath + @"\" + privateKeyFile;
            string strStubConf = targetPath + @"\" + REMOTECONTROL_STUBFILE;

            // The folder delete below is not recursive, so it only succeeds once the key and
            // config files are gone; that is why those deletes come first.
            if (m_targetIPList.Count <= 1 && File.Exists(keyPath + "\\" + privateKeyFile))
            {
                File.Delete(keyPath + "\\" + privateKeyFile);
            }

            if (m_targetIPList.Count <= 1 && File.Exists(keyPath + "\\" + "RemoteControlStub.conf"))
            {
                File.Delete(keyPath + "\\" + "RemoteControlStub.conf");
            }

            if (m_targetIPList.Count <= 1 && Directory.Exists(keyPath))
            {
                Directory.Delete(keyPath);
            }

            try
            {
                if (FileIOHelper.FileExists(wnetConnection, resultfile))
                {
                    FileIOHelper.Delete(wnetConnection, resultfile);
                }
            }
            catch { }

            try
            {
                if (FileIOHelper.FileExists(wnetConnection, strStub))
                {
                    FileIOHelper.Delete(wnetConnection, strStub);
                }
            }
            catch { }

            try
            {
                if (FileIOHelper.FileExists(wnetConnection, strPlink))
                {
                    FileIOHelper.Delete(wnetConnection, strPlink);
                }
            }
            catch { }

            try
            {
                if (FileIOHelper.FileExists(wnetConnection, strPrivateFile))
                {
                    FileIOHelper.Delete(wnetConnection, strPrivateFile);
                }
            }
            catch { }

            try
            {
                if (FileIOHelper.FileExists(wnetConnection, strStubConf))
                {
                    FileIOHelper.Delete(wnetConnection, strStubConf);
                }
            }
            catch { }

            // Delete copied files
            foreach (ExeFile file in m_FileList)
            {
                string strTargetExeLocation = targetPath + @"\" + file.Name;
                try
                {
                    if (FileIOHelper.FileExists(wnetConnection, strTargetExeLocation))
                    {
                        FileIOHelper.Delete(wnetConnection, strTargetExeLocation);
                    }
                }
                catch { }
            }

            // The directory is removed only when this launch created it, never when it already
            // existed.
            if (deleteDirectory)
            {
                try
                {
                    FileIOHelper.DeleteDirectory(wnetConnection, targetPath);
                }
                catch (Exception ex)
                {
                    // If there are no more files in the directory, delete it. if not, do not
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.Debug(ex.Message);
                    }
                }
            }
        }
		#endregion Cleanup

		/// <summary>
		/// Maps the stub's numeric status to a report value and a localized message. Only 1 reports
		/// Success; every other value reports Failed. Each case is a single bit, so a combined
		/// value such as 6 (2|4) matches no case and gets the default message. LaunchLocalProcess
		/// also passes the two highest values for its own tunnel failures.
		/// </summary>
		uint ProcessRCStatusReturn(uint uiRetVal, ref string strErrorMessage)
		{
			uint uiReportVal = ProcessRCStatusReturn_Failed;
			uint uiVal = uiRetVal;
			switch (uiVal)
			{
				case 1:
					strErrorMessage = NLocalMsg.Get_Exception_String("AG_ERR_RC_001", 2);
					// 0 equals ProcessRCStatusReturn_Success; the message is still filled for this
					// case.
					uiReportVal = 0;
					break;
				case 2:
					strErrorMessage = NLocalMsg.Get_Exception_String("AG_ERR_SOLE_002", 2);
					break;
				case 4:
					strErrorMessage = NLocalMsg.Get_Exception_String("AG_ERR_SOLE_003", 2);
					break;
				case 8:
					strErrorMessage = NLocalMsg.Get_Exception_String("AG_ERR_RC_002", 2);
					break;
				case 16:
					strErrorMessage = NLocalMsg.Get_Exception_String("AG_ERR_RC_003", 2);
					break;
				case 32:
					strErrorMessage = NLocalMsg.Get_Exception_String("AG_ERR_RC_004", 2);
					break;
				case 64:
					strErrorMessage = NLocalMsg.Get_Exception_String("AG_ERR_RC_005", 2);
					break;
				case 128:
					strErrorMessage = NLocalMsg.Get_Exception_String("AG_ERR_RC_006", 2);
					break;
				case 256:
					strErrorMessage = NLocalMsg.Get_Exception_String("AG_ERR_RC_007", 2);
					break;
				case 512:
					strErrorMessage = NLocalMsg.Get_Exception_String("AG_ERR_RC_008", 2);
					break;
				case 1024:
					strErrorMessage = NLocalMsg.Get_Exception_String("AG_ERR_RC_009", 2);
					break;
				case 2048:
					strErrorMessage = NLocalMsg.Get_Exception_String("AG_ERR_RC_010", 2);
					break;
				case 4096:
					strErrorMessage = NLocalMsg.Get_Exception_String("AG_ERR_RC_011", 2);
					break;
				case 8192:
					strErrorMessage = NLocalMsg.Get_Exception_String("AG_ERR_RC_012", 2);
					break;
				case 16384:
					strErrorMessage = NLocalMsg.Get_Exception_String("AG_ERR_RC_013", 2);
					break;
				case 32768:
					strErrorMessage = NLocalMsg.Get_Exception_String("AG_ERR_RC_014", 2);
					break;
				case 131072:
					strErrorMessage = NLocalMsg.Get_Exception_String("AG_ERR_RC_015", 2);
					break;
				case 262144:
					strErrorMessage = NLocalMsg.Get_Exception_String("AG_ERR_RC_016", 2);
					break;
				case 524288:
					strErrorMessage = NLocalMsg.Get_Exception_String("AG_ERR_RC_017", 2);
					break;
				case 1048576:
					strErrorMessage = NLocalMsg.Get_Exception_String("AG_ERR_RC_018", 2);
					break;
				case 2097152:
					strErrorMessage = NLocalMsg.Get_Exception_String("AG_ERR_RC_019", 2);
					break;
				case 4194304:
					strErrorMessage = NLocalMsg.Get_Exception_String("AG_ERR_RC_020", 2);
					break;
				case 8388608:
					strErrorMessage = NLocalMsg.Get_Exception_String("AG_ERR_RC_021", 2);
					break;
				case 16777216:
					strErrorMessage = NLocalMsg.Get_Exception_String("AG_ERR_RC_022", 2);
					break;
				case 33554432:
					strErrorMessage = NLocalMsg.Get_Exception_String("AG_ERR_RC_023", 2);
					break;
				case 67108864:
					strErrorMessage = NLocalMsg.Get_Exception_String("AG_ERR_RC_024", 2);
					break;
				case 134217728:
					// Fixed English text, reported when the SSH tunnel library cannot connect.
					strErrorMessage = "Agent failed to launch SSH tunnel.";
					break;
				case 268435456:
					strErrorMessage = "Could not connect to the local server.";
					break;
				default:
					strErrorMessage = NLocalMsg.Get_Exception_String("AG_ERR_RC_025", 2);
					break;
			}

			return uiReportVal;
		}

		
		/// <summary>
		/// Runs every target in list order. Each target has its own catches, so a failing IP
		/// records a result and the loop moves on. An agent stop ends the loop before the next
		/// target.
		/// </summary>
		protected override void Launch()
		{
			if (Logger.IsDebugEnabled)
			{
				Logger.Debug("RemoteControlTask.Launch() begin.");
			}

			base.Launch();
			if (Logger.IsDebugEnabled)
			{
				Logger.DebugFormat("m_usePsexec = {0}", m_usePsexec.ToString());
			}

            // We want a single timeout to apply to all target IPs,
            // so we'll start and just use the one stopwatch at this level.
            timeoutWatcher.Start();

			foreach (string ip in m_targetIPList)
			{


                // Records the target being processed; it is overwritten on each pass.
                targetDevice = ip;

				if (StatusMachine.Instance.Status == AgentStatus.Stop)
				{
					break;
				}

                try
                {
                    // A local target always takes the WMI/local Launch with loopback, even when
                    // Psexec is enabled.
                    if (Utility.IsLocalHost(ip))
                    {
                        Launch("127.0.0.1");
                    }
                    else if (!m_usePsexec) {
                        Launch(ip);
                    }
                    else
                    {
                        #region 32/64-bit Code

                        PsexecLaunch(ip);
                        #endregion
                    }

				}

                catch (InstallNotStartedException ins)
				{
					if (Logger.IsErrorEnabled)
					{
						Logger.ErrorFormat("[" + m_threadId + "] Launch: exception caught when executing task in {0}. Error = {1}", ip, ins.Message);
					}
                    // The AG_ERR_REME_018 text is appended only on the non-Psexec path for a probe
                    // appliance.
                    CreateActivityResultData(ip, 210, ins.Message + 
						((m_usePsexec || m_ApplianceType == ApplianceType.Agent) ? "" : NLocalMsg.Get_Exception_String("AG_ERR_REME_018"))); //psexec option on only
				}
				catch (WMIAccessDenyException wmie) // this is a Generic Helper exception
				{
                    // A missing user name or password yields code 103 with the AG_ERR_REMO_004
                    // message instead of the WMI error text.
                    if (String.IsNullOrEmpty(m_userName) || String.IsNullOrEmpty(m_password))
                    {
						CreateActivityResultData(ip, 103, NLocalMsg.Get_Exception_String("AG_ERR_REMO_004") +
							((m_usePsexec || m_ApplianceType == ApplianceType.Agent) ? "" : NLocalMsg.Get_Exception_String("AG_ERR_REME_018")));
                    }
                    else
                    {
						CreateActivityResultData(ip, 202, wmie.Message +
							((m_usePsexec || m_ApplianceType == ApplianceType.Agent) ? "" : NLocalMsg.Get_Exception_String("AG_ERR_REME_018"))); //psexec option on only
                    }
				}
				catch (WMIUnreachableException wmie) // this is a Generic Helper exception
				{
					if (String.IsNullOrEmpty(m_userName) || String.IsNullOrEmpty(m_password))
					{
						CreateActivityResultData(ip, 103, NLocalMsg.Get_Exception_String("AG_ERR_REMO_004") +
							((m_usePsexec || m_ApplianceType == ApplianceType.Agent) ? "" : NLocalMsg.Get_Exception_String("AG_ERR_REME_018")));
					}
					else
					{
						CreateActivityResultData(ip, 202, wmie.Message +
							((m_usePsexec || m_ApplianceType == ApplianceType.Agent) ? "" : NLocalMsg.Get_Exception_String("AG_ERR_REME_018"))); //psexec option on only
					}
				}
				catch (Exception e)
				{
					if (Logger.IsErrorEnabled)
					{
						Logger.ErrorFormat("[" + m_threadId + "] Launch: exception caught when executing task in {0}. Error = {1}", ip, e.Message);
					}


					// Any other failure, including a rethrown parse or file error from the launch
					// paths, is recorded with code 201 and the exception message.
					CreateActivityResultData(ip, 201, e.Message +
						((m_usePsexec || m_ApplianceType == ApplianceType.Agent) ? "" : NLocalMsg.Get_Exception_String("AG_ERR_REME_018"))); //psexec option on only
				}
			}
		}
		/// <summary>
		/// Empty in this class. An override must create the file in the per-task folder, because
		/// CopyFiles copies it from there and File.Copy throws when it is missing.
		/// </summary>
		protected virtual void CreateStubConfig(string strFile)
        {
            
        }

        //Bug #10509
        protected override void DoAfterLaunch()
        {
            // Removes the per-task key folder after all targets have run. Both files are deleted
            // with errors ignored, then the folder; its non-recursive delete fails silently if
            // anything is left.
            base.DoAfterLaunch();
            string keyPath = AppDomain.CurrentDomain.BaseDirectory + m_uniqueID;

            if (Directory.Exists(keyPath))
            {
                string tmpFile = keyPath + "\\" + "RemoteControlStub.conf";
                try
                {//just in case
                    File.Delete(tmpFile);
                }
                catch{}

                tmpFile = keyPath + "\\" + "PrivateKey." + m_uniqueID;
                try
                {//just in case
                    File.Delete(tmpFile);
                }
                catch { }

                try
                {
                    Directory.Delete(keyPath);
                }
                catch{}
            }
        }//end DoAfterLaunch
        
		#endregion protected Methods

		#region Public Methods
		public override T_RemoteExecutionTaskResult Execute(Hashtable taskParameter)
		{
			// Parsing can throw before anything is launched, leaving no results recorded.
			ParseParameter(taskParameter);

            bool bRun = true;
            // Disconnect tasks skip the availability probe and go straight to launching.
            if (!(this.m_strRCTask.Contains("Disconnect")))
            {

                
                if (!TestServerAvailability())
                {
                    bRun = false;
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.Error("The required server is not running: " + m_strRCType);
                    }
                    // When the server does not answer, only the first IP gets a 201 result and
                    // nothing is launched for any target.
                    CreateActivityResultData(m_targetIPList[0], 201,
                        NLocalMsg.Get_Exception_String("AG_ERR_REMO_045", 0) + m_strRCType);
                }
            }

            if (bRun)
            {
				DoBeforeLaunch();
                Launch();
                DoAfterLaunch();
			}

			// The task result is built from the activity results recorded so far.
			return GenerateTaskResult();
		}
        //$Q07735:#008 Tunnel for HTTPS does not close on disconnect
        //on disconnect need to shut down tunnels if running on the agent.
        //not from the probe.
        private void StopAlternateTunnels()
        {
            // Sends a shutdown request carrying only the integer task ID as text; any failure is
            // logged and swallowed.
            try
            {
                if (Logger.IsInfoEnabled)
                {
                    Logger.Info("Starting to send event to shut down UDP and HTTPS tunnels. ");
                }
                ShutDownTunnels send = UIMessageExchange.shutDownAllUDPAndHTTPTunnels;
                TunnelProperties tunnelProperties = new TunnelProperties();
                tunnelProperties.RemoteControlTaskId = this.remoteControlTaskID.ToString();
                send(tunnelProperties);
                if (Logger.IsInfoEnabled)
                {
                    Logger.Info("Finished sending event to shut down UDP and HTTPS tunnels. ");
                }
            }
            catch (Exception exc)
            {
                Logger.Error(" **** ERROR: Failed to send event to shut down UDP and HTTPS tunnels because: ", exc);
            }
        }

        /// <summary>
        /// Copies the stub, plink, private key, stub config and listed files from the agent cache,
        /// which sits beside the application base directory. Agents use File.Copy into
        /// targetWorkDir; probes use FileIOHelper into the UNC path. It sets m_targetUNCPath, which
        /// later result-file reads depend on. Named mutexes serialize copies of the same file name.
        /// </summary>
        private void CopyFiles(string targetIP, string targetWorkDir, bool usePsexec)
		{
			if (Logger.IsDebugEnabled)
			{
				Logger.DebugFormat("CopyFiles(\"{0}\", \"{1}\", {2})",
					Utility.ReplaceNullStringWithEmptyString(targetIP),
					Utility.ReplaceNullStringWithEmptyString(targetWorkDir),
					usePsexec.ToString());
                Logger.Debug("CopyFiles(...): m_remoteDrive=" + m_remoteDrive);
			}

			string targetWorkDrive = m_remoteDrive;

            //q8788, q8922, q8923
            if (string.IsNullOrEmpty(targetWorkDir))
                m_targetUNCPath = @"\\" + targetIP + @"\" + targetWorkDrive + @"\";
            else
                m_targetUNCPath = @"\\" + targetIP + @"\" + targetWorkDrive + @"\" + targetWorkDir + @"\";

			// The cache lives in the parent of the base directory. For example, base
			// ...\Agent\bin\ gives ...\Agent plus Keys.AgentCacheDirectory.
			DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
			DirectoryInfo dirParent = dir.Parent;
			string parentDirPath = dirParent.FullName;
			bool outCreatedNew = false;
			// Requested as owned. If a mutex with this name already exists, ownership is not
			// granted and WaitOne blocks until its holder releases it, so only one stub copy runs
			// at a time.
			Mutex mtx = new Mutex(true, STUB_FILENAME, out outCreatedNew);

			if (!outCreatedNew)
				mtx.WaitOne();

			try
			{
				#region 32/64-bit Code
				if (m_ApplianceType == ApplianceType.Agent)
				{
					File.Copy(parentDirPath + @"\" + Keys.AgentCacheDirectory + "\\RemoteControlStub.exe", targetWorkDir + "\\RemoteControlStub.exe", true);
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("[" + m_threadId + "] CopyFiles(): Copy file. Source = {0}. Target = {1}.", parentDirPath + @"\" + Keys.AgentCacheDirectory + "\\RemoteControlStub.exe", targetWorkDir + "\\RemoteControlStub.exe");
                    }
                    File.Copy(parentDirPath + @"\" + Keys.AgentCacheDirectory + "\\plink.exe", targetWorkDir + "\\plink.exe", true);
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("[" + m_threadId + "] CopyFiles(): Copy file. Source = {0}. Target = {1}.", parentDirPath + @"\" + Keys.AgentCacheDirectory + "\\plink.exe", targetWorkDir + "\\plink.exe");
                    }
				}
				else
				{
					// With Psexec on a 64-bit probe target, the stub goes to the system32 form of
					// the directory ("SysWOW64\RC" becomes "system32\RC"). The other files still
					// go to m_targetUNCPath.
					if (usePsexec && m_64bit) // psexec option only
					{
						string system32PathTargetIP = null;

						if (string.IsNullOrEmpty(targetWorkDir))
							system32PathTargetIP = @"\\" + targetIP + @"\" + targetWorkDrive + @"\";
						else
						{
							string syswow = targetWorkDir;
							string system32TargetWorkDir = syswow.Replace(SYS64DIR, SYS32DIR);

							system32PathTargetIP = @"\\" + targetIP + @"\" + targetWorkDrive + @"\" + system32TargetWorkDir + @"\";
						}

					
						if (Logger.IsDebugEnabled)
						{
							Logger.Debug("Copying RemoteControlStub.exe to " + system32PathTargetIP);
						}
						FileIOHelper.Copy(m_wnetConnection, parentDirPath + @"\" + Keys.AgentCacheDirectory + "\\RemoteControlStub.exe", system32PathTargetIP + STUB_FILENAME);
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("[" + m_threadId + "] CopyFiles(): Copy file. Source = {0}. Target = {1}.", parentDirPath + @"\" + Keys.AgentCacheDirectory + "\\RemoteControlStub.exe", system32PathTargetIP + STUB_FILENAME);
                        }
					}
					else
					{
						FileIOHelper.Copy(m_wnetConnection, parentDirPath + @"\" + Keys.AgentCacheDirectory + "\\RemoteControlStub.exe", m_targetUNCPath + STUB_FILENAME);
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("[" + m_threadId + "] CopyFiles(): Copy file. Source = {0}. Target = {1}.", parentDirPath + @"\" + Keys.AgentCacheDirectory + "\\RemoteControlStub.exe", m_targetUNCPath + STUB_FILENAME);
                        }
					}

					// Probes get plink only for connect tasks; agents always get it above.
					if (m_strRCTask.Contains("Connect"))
					{
						FileIOHelper.Copy(m_wnetConnection, parentDirPath + @"\" + Keys.AgentCacheDirectory + "\\plink.exe", m_targetUNCPath + PLINK_FILENAME);
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("[" + m_threadId + "] CopyFiles(): Copy file. Source = {0}. Target = {1}.", parentDirPath + @"\" + Keys.AgentCacheDirectory + "\\plink.exe", m_targetUNCPath + PLINK_FILENAME);
                        }
					}
				}
			#endregion
			}
			finally
			{
				// Released in finally so that a failed copy does not block other copies of the
				// stub.
				mtx.ReleaseMutex();
			}
            string privateKeyPath = AppDomain.CurrentDomain.BaseDirectory + m_uniqueID;
            string privateKeyFile = "PrivateKey." + m_uniqueID;
            // The key is copied only when one was given and DoBeforeLaunch wrote it to the
            // per-task folder.
            if (!String.IsNullOrEmpty(m_strPrivateKey)
                && File.Exists(privateKeyPath + "\\" + privateKeyFile))
            {
                if (m_ApplianceType == ApplianceType.Agent)
                {
                    File.Copy(privateKeyPath + "\\" + privateKeyFile, targetWorkDir + "\\" + privateKeyFile, true);
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("[" + m_threadId + "] CopyFiles(): Copy file. Source = {0}. Target = {1}.", privateKeyPath + "\\" + privateKeyFile, targetWorkDir + "\\" + privateKeyFile);
                    }
                }
                else
                {
                    FileIOHelper.Copy(m_wnetConnection, privateKeyPath + "\\" + privateKeyFile, m_targetUNCPath + privateKeyFile);
                }
            }
            string remotecontrolStubFileName = REMOTECONTROL_STUBFILE;
            if (m_ApplianceType == ApplianceType.Agent)
            {
                // The stub config is copied without an existence check, so a missing file throws
                // here.
                File.Copy(privateKeyPath + "\\" + remotecontrolStubFileName, targetWorkDir + "\\" + remotecontrolStubFileName, true);
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("[" + m_threadId + "] CopyFiles(): Copy file. Source = {0}. Target = {1}.", privateKeyPath + "\\" + remotecontrolStubFileName, targetWorkDir + "\\" + remotecontrolStubFileName);
                }
            }
            else
            {
                FileIOHelper.Copy(m_wnetConnection, privateKeyPath + "\\" + remotecontrolStubFileName, m_targetUNCPath + remotecontrolStubFileName);
            }
            //DE11625
            // for VNC connections the VNC setup file is distributed as well
            if (m_strRCType.Trim() == RC_TYPE_VNC && m_strRCTask.Contains("Connect"))
            {
                ExeFile exeFile = new ExeFile(VNC_EXE, "network file", -1, String.Empty);
                // Appended to m_FileList, so RemoteDeviceCleanup also deletes it from the target
                // afterwards.
                m_FileList.Add(exeFile);
            }
            if (Logger.IsWarnEnabled)
            {
                Logger.InfoFormat("Files to distribute = \"{0}\"", m_FileList.Count);
            }
            for (int i = 0; i < m_FileList.Count; i++)
			{
				ExeFile file = (ExeFile)m_FileList[i];
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("Next distribution file = \"{0}\"", file.Name);
                }

				// Files missing from the cache are skipped without a log entry or an error.
				if (File.Exists(parentDirPath + @"\" + Keys.AgentCacheDirectory + "\\" + file.Name))
				{

                    #region DE11625

                    if (file.Name.Equals(VNC_EXE, StringComparison.OrdinalIgnoreCase))
                    {
                        // check version of the VNC setup file to see if we need to be sending it across
                        string fullPathToFileInCache = Path.Combine(Path.Combine(parentDirPath, Keys.AgentCacheDirectory), file.Name);
                        string fullPathToFileInSystemDirectory = Path.Combine(targetWorkDir, file.Name);
                        if (Logger.IsDebugEnabled)
						{
							Logger.DebugFormat("fullPathToFileInCache: {0}", fullPathToFileInCache);
						}
						if (Logger.IsDebugEnabled)
						{
							Logger.DebugFormat("fullPathToFileInSystemDirectory: {0}", fullPathToFileInSystemDirectory);
						}
						// Skips the copy when the target path already holds a file with the same
						// product version as the cached one.
						if (CheckIfFileExistsAndProductVersionMatches(fullPathToFileInCache, fullPathToFileInSystemDirectory))
                        {
                            //ok, don't re-copy to target location
							if (Logger.IsInfoEnabled)
							{
								Logger.InfoFormat("Not copying file because the correct version already exists in the target location: {0}", fullPathToFileInSystemDirectory);
							}
                            continue;
                        }

                    }

                    #endregion

                    outCreatedNew = false;
					// Per-file named mutex, acquired the same way as the stub mutex; each one is
					// released in the finally block below.
					mtx = new Mutex(true, file.Name, out outCreatedNew);

					if (!outCreatedNew)
						mtx.WaitOne();

					try
					{
						// Copy the executable
                        if (m_ApplianceType == ApplianceType.Agent)
						{
							if (Logger.IsDebugEnabled)
							{
								Logger.DebugFormat("[" + m_threadId + "] CopyFiles(): Copy file. Source = {0}. Target = {1}.", parentDirPath + @"\" + Keys.AgentCacheDirectory + "\\" + file.Name, targetWorkDir + "\\" + file.Name);
                            }
							File.Copy(parentDirPath + @"\" + Keys.AgentCacheDirectory + "\\" + file.Name, targetWorkDir + "\\" + file.Name, true);
						}
						else
						{
							FileIOHelper.Copy(m_wnetConnection, parentDirPath + @"\" + Keys.AgentCacheDirectory + "\\" + file.Name, m_targetUNCPath + file.Name);
                            if (Logger.IsDebugEnabled)
                            {
								Logger.DebugFormat("[" + m_threadId + "] CopyFiles(): Copy file. Source = {0}. Target = {1}.", parentDirPath + @"\" + Keys.AgentCacheDirectory + "\\" + file.Name, m_targetUNCPath + file.Name);
                            }
						}
					}
					finally
					{
						//Bug #7674  Release the mutex after use it.
						mtx.ReleaseMutex();
					}
				}
			}
		}

        /// <summary>
        /// Returns true if the file exists at the target path and the product version property match
        /// </summary>
        /// <param name="fullPathToFileInCache"></param>
        /// <param name="fullPathToFileInSystemDirectory"></param>
        private static bool CheckIfFileExistsAndProductVersionMatches(string fullPathToFileInCache, string fullPathToFileInSystemDirectory)
        {
            // check large chunk in try in case file is missing or has no version information
            try
            {
                // Any exception, including a missing target file, returns false so the file is
                // copied. A null ProductVersion on the cached file also ends in the catch.
                System.Diagnostics.FileVersionInfo cachedVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(fullPathToFileInCache);
                System.Diagnostics.FileVersionInfo sysVersion = System.Diagnostics.FileVersionInfo.GetVersionInfo(fullPathToFileInSystemDirectory);
                if (cachedVersion.ProductVersion.Equals(sysVersion.ProductVersion, StringComparison.OrdinalIgnoreCase))
                {
                    //ok, don't re-copy to target location
                    return true;
                }
            }
            catch
            { //typically fail because source file or target or both have wrong properties
            }
            return false;
        }

        /// <summary>
        /// Starts a local process, either the stub itself or Psexec, which runs it remotely. It
        /// polls every 100 ms until the process exits, then reads and reports the numeric result
        /// file. With tunneling enabled and a successful stub, it opens an SSH tunnel and tests the
        /// forwarded port. On the shared timeout the process is killed and 204 is reported.
        /// </summary>
        private void LaunchLocalProcess(string targetIP, string command, string arguments, string argumentsForLog, string workingDirectory, bool useWorkingDirectory, bool useTunnelingLibrary)
		 {
			 try
			 {
				 #region Logging
				 // Lines are buffered and logged as one Info entry; the detail lines are added
				 // only when debug logging is on.
				 using (StringWriter sw = new StringWriter())
				 {
					 if (Logger.IsInfoEnabled)
					 {
						 sw.WriteLine("LaunchLocalProcess - begin");
					 }
					 if (Logger.IsDebugEnabled)
					 {
						 sw.WriteLine("  targetIP = {0}", targetIP);
						 sw.WriteLine("  command = {0}", command);
						 sw.WriteLine("  argumentsForLog = {0}", argumentsForLog);
						 sw.WriteLine("  workingDirectory = {0}", workingDirectory);
						 sw.WriteLine("  useWorkingDirectory = {0}", useWorkingDirectory);
						 sw.WriteLine("  useTunnelingLibrary = {0}", useTunnelingLibrary);
					 }
					 sw.Flush();
					 if (Logger.IsInfoEnabled)
					 {
						 Logger.Info(sw.ToString());
					 }
				 }

				 #endregion Logging

				 Process process = null;
				 ProcessStartInfo psI = new ProcessStartInfo();
				 // Shell execution is off so the executable starts directly and CreateNoWindow
				 // takes effect.
				 psI.UseShellExecute = false;
				 psI.CreateNoWindow = true;
				 psI.FileName = (command);

				 psI.Arguments = arguments;
				 if (useWorkingDirectory)
				 {
					 psI.WorkingDirectory = workingDirectory;
					 if (Logger.IsDebugEnabled)
					 {
						 Logger.Debug("[" + m_threadId + "] LaunchLocalProcess - Working directory set to: " + workingDirectory);
					 }
				 }

				 if (Logger.IsDebugEnabled)
				 {
					 Logger.Debug("[" + m_threadId + "] Local command: " + command);
				 }

				//11625 - just in case, for debug.
				if (!string.IsNullOrEmpty(m_password))
				{
					// Masks the password in the log text if it appears; the Psexec caller already
					// passes a masked copy.
					argumentsForLog = argumentsForLog.Replace(m_password, "somepassword");
				}

				if (Logger.IsDebugEnabled)
				{
					Logger.Debug("[" + m_threadId + "] Local arguments: " + argumentsForLog);
				}

				try
				{
					process = Process.Start(psI);
					Logger.Debug("[" + m_threadId + "] Process started");
				}
				catch (Exception e)
				{
					if (Logger.IsDebugEnabled)
					{
						Logger.DebugFormat("[" + m_threadId + "] Failed to run {0}. Exception: {1}", STUB_FILENAME, e.Message);
					}
					// A start failure becomes GenericException, which propagates to the per-IP
					// handlers in Launch().
					throw new GenericException(NLocalMsg.Get_Exception_String("AG_ERR_WMI_044", 2)
						+ ": " + command + ". " + NLocalMsg.Get_Exception_String("AG_ERR_CIRC_022", 2) + e.Message);
				}

				// Process.Start can return null when no new process is started; that is treated as
				// a launch failure.
				if (process == null)
				{
					if (Logger.IsDebugEnabled)
					{
						Logger.Debug("[" + m_threadId + "] Process returned null");
					}
					throw new GenericException(NLocalMsg.Get_Exception_String("AG_ERR_REMO_044", 2) + command);
				}


				 // Wait for process to complete
				 int iCallresult = 0;    //Bug #11371
				 do
				 {
					 // The result file is read only after the process exits. A missing file makes
					 // ReadAllText throw out of this method.
					 if (process.HasExited)
					 {
						 string strFilename = "";

						 if (m_ApplianceType != ApplianceType.Agent)
						 {
							 strFilename = m_targetUNCPath + REMOTE_RESULT_FILE_PREFIX + m_uniqueID;
							 if (m_wnetConnection != null)
								 m_wnetConnection.Connect();
						 }
						 else
						 {
							 // Agent results are read from the local working directory, for
							 // example C:\Windows\SysWOW64\RC\RemoteControl.ab12.
							 strFilename = workingDirectory + @"\RemoteControl." + m_uniqueID;
						 }


						 if (Logger.IsDebugEnabled)
						 {
							 Logger.Debug("About to try to read from file: " + strFilename);
						 }

						 string strResult = File.ReadAllText(strFilename);
						 {

							 int iResult = Int32.Parse(strResult);
							 string strErrorMessage = "";
							 uint uiReturnVal = Convert.ToUInt32(iResult);
							 uint reportVal = ProcessRCStatusReturn(uiReturnVal, ref strErrorMessage);

							 // If the RemoteControlStub.exe return success and the task requires a tunnel
							 // try to connect
							 if (reportVal == ProcessRCStatusReturn_Success &&
								 useTunnelingLibrary == true)
							 {
								 #region Tunneling Code
								 SSHTunnelInfo sshInfo = new SSHTunnelInfo();
								 sshInfo.TargetHost = targetIP;
								 // Ports come from the task strings; an empty or non-numeric value
								 // throws FormatException here.
								 sshInfo.TargetPort = int.Parse(m_strHostPort);
								 sshInfo.OpenSSHStylePrivateKey = m_OpenSSHStylePrivateKey;
								 sshInfo.ServerPort = int.Parse(m_strRemotePort);
								 sshInfo.ServerHost = m_strSSHServerIP;
								 sshInfo.SSHUsername = m_strSSHServerUserName;

								 Thread.Sleep(100);

								 if (Logger.IsDebugEnabled)
								 {
									 Logger.Debug("Launching tunnel");
								 }

								 // The tunnel is always requested with type VNC, whatever
								 // m_strRCType holds.
								 TunnelConnectionResult result = SSHTunnelManager.Instance.Connect(remoteControlTaskID, RemoteControlType.VNC, sshInfo);

								 if (result == TunnelConnectionResult.Success)
								 {
									 bool Success = false;
									 int count = 0;
									 // Makes up to 30 attempts 2 seconds apart, about 60 seconds
									 // in total. Each attempt calls RCUtil.TestAvailablility on
									 // the target port with "RFB".
									 while (!Success && count < 30)
									 {
										 if (Logger.IsDebugEnabled)
										 {
											 Logger.Debug("Testing VNC server.");
										 }

										 Success = RCUtil.TestAvailablility(sshInfo.TargetPort, "RFB");

										 if (Success)
										 {
											 if (Logger.IsDebugEnabled)
											 {
												 Logger.Debug("VNC server connectivity test was successful.");
											 }
											 break;
										 }

										 count++;
										 if (Logger.IsDebugEnabled)
										 {
											 Logger.Debug("Failed VNC server connectivity test.  Sleeping for 2 s.");
										 }

										 Thread.Sleep(2000);
									 }

									 if (!Success)
									 {
										 // Overrides the stub's success with the failed-connection
										 // status, which reports Failed with its fixed message.
										 reportVal = ProcessRCStatusReturn(268435456, ref strErrorMessage);
									 }

									 if (Logger.IsDebugEnabled)
									 {
										 Logger.Debug("Submitting response.");
									 }
								 }
								 else
								 {
									 // A tunnel connect failure maps to the SSH-launch status and
									 // likewise reports Failed.
									 reportVal = ProcessRCStatusReturn(134217728, ref strErrorMessage);
								 }

								 CreateActivityResultData(targetIP, reportVal, strErrorMessage);

								 #endregion Tunneling Code
							 }
							 else
							 {
								 CreateActivityResultData(targetIP, reportVal, strErrorMessage);
							 }
							 iCallresult++;
							 break;
						 }
					 }

					 Thread.Sleep(100);
				 }
				 while (
					 (timeoutWatcher.ElapsedMilliseconds < m_timeout * 1000) &&
					 (StatusMachine.Instance.Status != AgentStatus.Stop) &&
					 (iCallresult == 0)
				 );

				 // No result yet. A process still running is killed and reported as a timeout. A
				 // process that has exited, with the loop left right after, gets its result file
				 // read once more unless the agent is stopping.
				 if (iCallresult == 0)
				 {
					 string strFilename = "";

					 if (!process.HasExited)
					 {
						 process.Kill();
						 if (Logger.IsDebugEnabled)
						 {
							 Logger.Debug("[" + m_threadId + "] Process timed out");
						 }

						 CreateActivityResultData(targetIP, 204, "Timeout (Unknown Results).");

					 }
					 else if (StatusMachine.Instance.Status != AgentStatus.Stop)
					 {
						 if (m_ApplianceType != ApplianceType.Agent)
						 {
							 strFilename = m_targetUNCPath + REMOTE_RESULT_FILE_PREFIX + m_uniqueID;
							 if (m_wnetConnection != null)
								 m_wnetConnection.Connect();
						 }
						 else
						 {
							 strFilename = workingDirectory + @"\RemoteControl." + m_uniqueID;
						 }
						 string strResult = File.ReadAllText(strFilename);
						 int iResult = Int32.Parse(strResult);
						 string strErrorMessage = "";
						 uint uiReturnVal = Convert.ToUInt32(iResult);
						 uint reportVal = ProcessRCStatusReturn(uiReturnVal, ref strErrorMessage);

						 CreateActivityResultData(targetIP, reportVal, strErrorMessage);

					 }
				 }
			 }
			 finally
			 {
				 if (Logger.IsInfoEnabled)
				 {
					 Logger.Info("LaunchLocalProcess - end");
				 }
			 }
		}

		/// <summary>
		/// timeout is in minutes here, unlike m_timeout. For example, 2 waits up to 120 seconds,
		/// polling every 200 ms, and returns false early when the agent stops.
		/// </summary>
		public bool WaitProcessToComplete(Process process, int timeout)
		{
			DateTime timeoutDateTime = DateTime.Now.Add(new TimeSpan(0, timeout, 0));
			int waitTime = 200; //ms

			while (DateTime.Now.CompareTo(timeoutDateTime) < 0 && StatusMachine.Instance.Status != AgentStatus.Stop)
			{
				if (process.HasExited)
					return true;
				Thread.Sleep(waitTime);
			}

			return false;
		}

		/// <summary>
		/// Runs taskkill for the stub image name: locally for agents, or with /S, /U and /P for a
		/// remote host. A taskkill process still running after the wait is killed; failures are
		/// only logged.
		/// </summary>
		private void KillRemoteControlStub(string targetIP,
									string userName,
									string password,
									int timeout,
									string filename)
		{
			bool localHost;

			if (m_ApplianceType == ApplianceType.Agent)
				localHost = true;
			else
				localHost = false;

			Process process = null;
			ProcessStartInfo psI = new ProcessStartInfo();
			psI.UseShellExecute = false;
			psI.CreateNoWindow = true;
            psI.FileName = "taskkill.exe";
            psI.Arguments = (localHost ? "" : "/S " + targetIP) +
                    (localHost ? "" : " /U " + userName) +
                    (localHost ? "" : " /P " + password) + " /F /IM RemoteControlStub.exe";
            String argumentsForDebug = (localHost ? "" : "/S " + targetIP) +
                    (localHost ? "" : " /U " + userName) +
                    (localHost ? "" : " /P somePassword") + " /F /IM RemoteControlStub.exe";
			if (Logger.IsDebugEnabled)
			{
				Logger.Debug("KillRemoteControlStub: Arguments: " + argumentsForDebug);
			}
			try
			{
				process = Process.Start(psI);
                // timeout is passed on as minutes to WaitProcessToComplete.
                if ((process != null) &&
                    !WaitProcessToComplete(process, timeout))
                    if (!process.HasExited)
                        process.Kill();
			}
			catch (Exception e)
			{
				if (Logger.IsDebugEnabled)
				{
					Logger.Error("KillRemoteControlStub", e);
				}
			}
		}
        
        //Bug #5975
        protected bool TestServerAvailability()
        {
            // Returns true without probing for VNC, RSM or an empty type. Otherwise it connects to
            // the first target on the host port, and for types other than GenericVNC also on the
            // second port when one is given, with 10-second timeouts. GenericVNC and SSH must
            // answer with "RFB" or "SSH-". Any connect, read or port-parse failure returns false.
            bool bFine = true;
            string strResponse = "";

            if (m_strRCType != null)
                m_strRCType.Trim();

            if (m_strRCType != RC_TYPE_VNC && m_strRCType != RC_TYPE_RSM &&
                m_strRCType != null && m_strRCType != "")
            {
                try
                {
                    TcpClient tc = new TcpClient();
                    tc.ReceiveTimeout = 10 * 1000;//this only works on NAT ip!
                    tc.SendTimeout = 10 * 1000;
                    tc.Connect(m_targetIPList[0], int.Parse(m_strHostPort));
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.Debug("Doing connectivity test for RC type: " + m_strRCType
                            + " port: " + m_strHostPort + " IP: " + m_targetIPList[0].ToString());
                    }
                    // A greeting is read only for these three types; the other types are judged by
                    // the connect alone.
                    if (m_strRCType == "GenericVNC" || m_strRCType == "SSH"
                        || m_strRCType == RC_TYPE_WEB)
                    {
                        NetworkStream getStream = tc.GetStream();
                        Byte[] readBuffer = new Byte[4096];
                        // A single Read of up to 4096 bytes. A server that sends nothing hits the
                        // 10-second receive timeout, which throws and makes the result false.
                        int retLength = getStream.Read(readBuffer, 0, readBuffer.Length);
                        strResponse = Encoding.ASCII.GetString(readBuffer, 0, retLength);
                        getStream.Close();
                    }
                    if (m_strRCType != "GenericVNC")
                    {
                        if (m_strHostPort2 != null)
                            m_strHostPort2.Trim();
                        if (!String.IsNullOrEmpty(m_strHostPort2))
                        {
                            TcpClient tc2 = new TcpClient();
                            tc2.ReceiveTimeout = 10 * 1000;//this only works on NAT ip!
                            tc2.SendTimeout = 10 * 1000;
                            tc2.Connect(m_targetIPList[0], int.Parse(m_strHostPort2));
                        }
                    }
                }
                catch (Exception exc)
                {
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.Error("TestServerAvailability() got exception: ", exc);
                    }
                    bFine = false;
                }
                if (bFine)
                {
                    // For example, an SSH greeting "SSH-2.0-..." passes. A Web response is read
                    // but not checked here.
                    if (m_strRCType == "GenericVNC" && !strResponse.StartsWith("RFB"))
                        bFine = false;
                    if (m_strRCType == "SSH" && !strResponse.StartsWith("SSH-"))
                        bFine = false;
                }
            }
            return bFine;
        }

		#endregion Public Methods
    }
	#endregion RemoteControlTask
}
