/*
 * Runs one remote-control connect task. Execute claims a slot from a process-wide counter and
 * reads the notification parameters. It then checks that the required server is running and starts
 * a plink reverse SSH tunnel. For SOLIDER tasks whose IDER type is "Remote", it also attaches
 * redirected floppy and CD-ROM devices through IDERWrapper. Each stage returns a bool and records
 * its own failure through CreateActivityResultData, so a stage runs only if every earlier stage
 * succeeded. GenerateTaskResult always builds the return value from whatever was recorded. The
 * slot counter and its lock, the SSH install lock and the Mutex around the key files are static,
 * so all instances share them, and slots are handed back only through DecreaseTaskNumber.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Collections;
using System.Diagnostics;
using dradaria.agent.framework;
using dradaria.agent.framework.exception;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;
using dradaria.agent.framework.rpc;
using Microsoft.Win32;


namespace dradaria.agent.module.RemoteExecutionModule
{
    /// <summary>
    /// Summary description for RCConnectGenericTask.
    /// </summary>
    internal class RCConnectGenericTask : RemoteControlTask
    {
        // temp values
        private string m_RemoteControlTaskId = "";
        /// <summary>
        /// Copied from the first target IP at the end of ParseParameter. It is used as the tunnel
        /// destination, as the registry subkey for the plink process id, and as the IDER client
        /// address.
        /// </summary>
        private string m_targetHostname = "";

        /// <summary>
        /// When both this and m_HostPort2 are non-empty, SetupSshTunnel adds a second -R forward to
        /// the target host.
        /// </summary>
        private string m_RemotePort2 = "";	//only for GenericVNC and SOLIDER
        private string m_HostPort2 = "";	//only for GenericVNC and SOLIDER

        /// <summary>
        /// Execute runs SetupIDER only when this equals "Remote", and it is parsed only for the
        /// SOLIDER type.
        /// </summary>
        private string m_IDERType = "";		//only for SOLIDER
        /// <summary>
        /// In SetupIDER any value other than the four listed leaves both drives pointing at the
        /// placeholder file.
        /// </summary>
        private string m_IDERImageType = "";	// FloppyImage, FloppyDrive, CDROMImage, CDROMDrive
        private string m_IDERFloppyDrive = "";	//remote drive to be specified if ImageType is FloppyDrive
        private string m_IDERFloppyImage = "";	//absolute path for the image if  ImageType is FloppyImage
        private string m_IDERCDROMDrive = "";	//remote drive to be specified if ImageType is CDROMDrive
        private string m_IDERCDROMImage = "";	//absolute path for the image if ImageType is CDROMImage

        /// <summary>
        /// Parsed only for the remote desktop type. It is written to a temporary password file for
        /// plink when the private key is not in PuTTY format.
        /// </summary>
        private string m_sshPassword = "";




		/*------------------------------Global Variables-----------------------------------------*/
        private const string SSHRegKey = "SOFTWARE\\Branovik Technologies\\OpenSshPack";
        /// <summary>
        /// Value name under SSHRegKey; no code here reads it.
        /// </summary>
        private const string SSHWorkingDirKey = "WorkingDir";
        /// <summary>
        /// HKLM path; SetupSshTunnel creates one subkey per target hostname beneath it to store the
        /// plink process id.
        /// </summary>
        internal const string SSHProcessKey = @"SOFTWARE\Branovik Technologies\Windows Software Probe\Remote Control\";
        internal const string KEY_REMOTECONTROL_TASKID = "RemoteControlTaskId";
        private const string KEY_REMOTE_PORT2 = "RemotePort2";
        private const string KEY_HOST_PORT2 = "HostPort2";
        private const string KEY_IDER_TYPE = "IDERType";
        private const string KEY_IDER_IMAGETYPE = "IDERImageType";
        private const string KEY_IDER_FLOPPY_DRIVE = "IDERFloppyDrive";
        private const string KEY_IDER_FLOPPY_IMAGE = "IDERFloppyImage";
        private const string KEY_IDER_CDROM_DRIVE = "IDERCDROMDrive";
        private const string KEY_IDER_CDROM_IMAGE = "IDERCDROMImage";
        private const string KEY_SSH_PWD = "SSHPassword";
        /// <summary>
        /// Passed unchanged to every IDERConnect call in SetupIDER.
        /// </summary>
        private const int timeout = 65535;

        /// <summary>
        /// Stages run in order: server check, SSH tunnel, then optional IDER. A false result skips
        /// the later stages but still reaches GenerateTaskResult. If the slot limit is reached, an
        /// exception is thrown before any parameter is parsed.
        /// </summary>
        public override T_RemoteExecutionTaskResult Execute(Hashtable taskParameter)
        {
            /*----------Parameter Definition----------*/
            if (IsMaxTaskNumberReached())
                throw new GenericException(NLocalMsg.Get_Exception_String("AG_ERR_SOLE_001", 0));

            if (Logger.IsDebugEnabled) Logger.Debug("ParseParameter() begin");
            ParseParameter(taskParameter);
            if (Logger.IsDebugEnabled) Logger.Debug("ParseParameter() end");

			// SOLIDER session specific
            // #1 Connection Session Start
            if (Logger.IsDebugEnabled) Logger.Debug("TestServerAvailability() begin");
            // On failure, result code 999 is recorded with the RC type appended to the message,
            // and the tunnel and IDER stages are skipped.
            bool bSuccess = TestServerAvailability();
            if (!bSuccess)
            {
                if (Logger.IsErrorEnabled) Logger.Error("The required server is not running: " + m_strRCType);
                CreateActivityResultData(m_targetIPList[0], 999, NLocalMsg.Get_Exception_String("AG_ERR_REMO_045", 0) + m_strRCType);
            }
            if (Logger.IsDebugEnabled) Logger.Debug("TestServerAvailability() end");

            if (bSuccess)
            {
                // #2 Connection Setup
                if (Logger.IsDebugEnabled) Logger.Debug("SetupSshTunnel() begin");
                // SetupSshTunnel records its own code 201 result on failure, so nothing more is
                // recorded here.
                bSuccess = SetupSshTunnel();
                if (Logger.IsDebugEnabled) Logger.Debug("SetupSshTunnel() end");
            }		

            // m_IDERType stays empty for types other than SOLIDER, so only SOLIDER tasks can reach
            // SetupIDER.
            if (bSuccess && m_IDERType == "Remote")
            {
                //#3 Setup IDER
                if (Logger.IsDebugEnabled) Logger.Debug("SetupIDER() start");
                bSuccess = SetupIDER();
                if (Logger.IsDebugEnabled) Logger.Debug("SetupIDER() end");
            }		
            
            /*------------Result Generation-------------------*/
            if (bSuccess)
            {
                if (Logger.IsDebugEnabled) Logger.Debug("CreateActivityResultData() start");
                // Success code 0 is recorded only after every stage that ran has passed. Failure
                // entries were already written inside the failing stage.
                CreateActivityResultData(m_targetIPList[0], 0, NLocalMsg.Get_Exception_String("AG_STA_CMN_001", 0));
                if (Logger.IsDebugEnabled) Logger.Debug("CreateActivityResultData() end");
            }

            return GenerateTaskResult();
        }

        /// <summary>
        /// Called once, by the static initializer of maxTaskNumberAllowed, so a later change to
        /// SOLIDERMaxThreads has no effect on the limit.
        /// </summary>
        private static int GetMaxRemoteControlTaskNumber()
        {
            return ApplianceConfig.Instance.SOLIDERMaxThreads;                      
        }

        /// <summary>
        /// Checks and claims a slot in one locked step. If the counter is at the limit it returns
        /// true without changing anything; otherwise it increments and returns false. Example with
        /// a limit of 2: counter 2 returns true; counter 1 becomes 2 and returns false.
        /// </summary>
        private bool IsMaxTaskNumberReached()
        {						
            lock (lockTaskNumber)
            {
                bool ret = false;                
                if (taskNumber >= maxTaskNumberAllowed)
                {
                    ret = true;
                }
                else
                {
                    taskNumber++;
                }
                
                return ret;
            }            
        }

        /// <summary>
        /// Gives back a slot taken by IsMaxTaskNumberReached. Because the counter is shared across
        /// all instances, each successful claim needs exactly one matching call here.
        /// </summary>
        public static void DecreaseTaskNumber()
        {
            lock (lockTaskNumber)
            {
                taskNumber--;
            }
        }

        //have to be static, otherwise lock won't work
        //otherwise someone gets task slot, the other won't.
        private static int taskNumber = 0;
        /// <summary>
        /// Static initializer, so the configured limit is read when the class is first used.
        /// </summary>
        private static int maxTaskNumberAllowed = GetMaxRemoteControlTaskNumber();
        private static object lockTaskNumber = new object();

        /// <summary>
        /// Parse parameter from notification
        /// </summary>
        /// <param name="taskParameter">A Hashtable passed from notification</param>
        protected override void ParseParameter(Hashtable taskParameter)
        {
            // The base parse runs first. The branches below read m_strRCType and m_targetIPList,
            // which this method does not set itself.
            base.ParseParameter(taskParameter);

            ParseParameter(taskParameter, KEY_REMOTECONTROL_TASKID, ref m_RemoteControlTaskId);

            if (m_strRCType == RC_TYPE_REMOTE_DESKTOP)
            {
                ParseParameter(taskParameter, KEY_SSH_PWD, ref m_sshPassword);
            }

            // Both extra ports default to empty, so a GenericVNC tunnel gets a second forward only
            // when both are supplied.
            if (m_strRCType == "GenericVNC")
            {
                ParseParameter(taskParameter, KEY_REMOTE_PORT2, ref m_RemotePort2, "");
                ParseParameter(taskParameter, KEY_HOST_PORT2, ref m_HostPort2, "");
            }

            // Reads all IDER fields. HostPort2 defaults to "16994" while RemotePort2 has no
            // default, so the second forward depends on RemotePort2 being present.
            if (m_strRCType == "SOLIDER")
            {
                ParseParameter(taskParameter, KEY_IDER_TYPE, ref m_IDERType);
                ParseParameter(taskParameter, KEY_IDER_IMAGETYPE, ref m_IDERImageType, "");
                ParseParameter(taskParameter, KEY_IDER_FLOPPY_DRIVE, ref m_IDERFloppyDrive, "");
                ParseParameter(taskParameter, KEY_IDER_FLOPPY_IMAGE, ref m_IDERFloppyImage, "");
                ParseParameter(taskParameter, KEY_IDER_CDROM_DRIVE, ref m_IDERCDROMDrive, "");
                ParseParameter(taskParameter, KEY_IDER_CDROM_IMAGE, ref m_IDERCDROMImage, "");

                ParseParameter(taskParameter, KEY_REMOTE_PORT2, ref m_RemotePort2);
                ParseParameter(taskParameter, KEY_HOST_PORT2, ref m_HostPort2, "16994");
            }

            // Reads element 0, so an empty target list throws here.
            m_targetHostname = m_targetIPList[0];		//to keep the behavior the same as before
        }



		/// <summary>
		/// Downloads ssh only if it doesn't exist, and installs it.
		/// </summary>
		/// <returns></returns>
		private bool InstallSsh()
		{
            // This mutext guarantees: if one thread is trying to install SSH or testing if it is installed,
            // and a 2nd thread tries to do the same then the 2nd thread will have to wait until the 1st one
            // finished installing SSH before checking registry key exist(means SSH has been installed).
            bool isOpenSshInstalled = false;
            // Ends up holding the name of the last listed file whose lowercase name contains
            // "ssh". If no file matches, it stays empty and the installer path becomes the cache
            // folder itself.
            string sBinPath = "";
            // The lock object is static, so only one thread across all instances can check for or
            // run the installation at a time. A waiting thread re-reads the registry after the
            // first thread finishes.
            lock (lockIsOpenSshInstalled)
            {
                try
                {
              		RegistryKey reg = Registry.LocalMachine;
                    RegistryKey sshKey = reg.OpenSubKey(SSHRegKey);
                    // The presence of this HKLM key is the only test of whether SSH is installed;
                    // if it exists, nothing is downloaded.
                    if (sshKey == null)
                    {
                        //HKLM\SOFTWARE\Branovik Technologies\OpenSshPack is not exist, will download ssh client and install
                        if (Logger.IsDebugEnabled) Logger.Debug("HKEY_LOCAL_MACHINE\\" + SSHRegKey + " does not exist, will download ssh and install it");

                        //start to download ssh client from remote server
                        if (Logger.IsDebugEnabled) Logger.Debug("Starting to download SSH installer");
                        // Every file in m_FileList is downloaded, not only the installer, each
                        // checked against its digest by DownloadFile.
                        for (int i=0; i < m_FileList.Count; i++)
                        {
                            ExeFile exeFile = (ExeFile) this.m_FileList[i];
                            if (exeFile.Name.ToLower().Contains("ssh"))
                            {
                                //get the installer name
                                sBinPath = exeFile.Name;
                            }
                            this.DownloadFile(m_downloadURI, exeFile.Name, exeFile.Digest);
                        }
                        if (Logger.IsDebugEnabled) Logger.Debug("SSH installer Downloading is completed");
                        if (Logger.IsDebugEnabled) Logger.Debug("Starting to run SSH installer");

                        //get the download folder
                        DirectoryInfo d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                        DirectoryInfo dParent = d.Parent;
                        // The cache folder is AgentCacheDirectory under the parent of the
                        // application base directory, the same location SetupSshTunnel and
                        // SetupIDER use.
                        string sDownLoadFolder = dParent.FullName + '\\' + Keys.AgentCacheDirectory;
                        sDownLoadFolder = sDownLoadFolder + @"\" + sBinPath;
                        //start running the installer
                        ProcessStartInfo psi = new ProcessStartInfo(); 
                        psi.UseShellExecute = true; 
                        psi.CreateNoWindow = true;
                        psi.FileName = sDownLoadFolder;
                        psi.Arguments = "/S"; 
                        // The installer's process is not awaited; completion is detected by
                        // polling the registry below.
                        Process.Start(psi);
                        if (Logger.IsDebugEnabled) Logger.DebugFormat("SSH installer: {0} has been run.", psi.FileName);

                        //check if the installer finish its job
                        if (Logger.IsDebugEnabled) Logger.Debug("Checking if SSH installation is finished");
                        int waitCount = 0;
                        // Checks up to 20 times, one second apart with no sleep after the last
                        // check, and stops early if the agent status becomes Stop. Example: the
                        // key appears on the third check, so the loop breaks with waitCount 2.
                        for (; waitCount < 20 && StatusMachine.Instance.Status != AgentStatus.Stop; waitCount++)
                        {
                            if (reg.OpenSubKey(SSHRegKey) != null)
                                break;
                            if (waitCount != 19)
                                Thread.Sleep(1000);
                        }
                        // Only running all 20 checks without finding the key throws. A break on
                        // the key or an agent stop leaves the count below 20.
                        if (waitCount == 20) 
                            throw new System.Exception();
                        if (Logger.IsDebugEnabled) Logger.Debug("SSH installation is finished.");
                    }
                    
                    isOpenSshInstalled = true;
                    if (Logger.IsDebugEnabled) Logger.Debug("SSH installation is completed successfully.");

                }
                catch(Exception e)
                {
                    if (Logger.IsErrorEnabled) Logger.Error("InstallSsh() failed with exception: " + e.Message);
                    // Records code 201, and the method returns false.
                    CreateActivityResultData(m_targetIPList[0], 201, NLocalMsg.Get_Exception_String("AG_ERR_SOLE_002", 0));
                }
            }
			return isOpenSshInstalled;
		}
		/**
         * timely called by .net after the process exited
         */
		private void SSHProcess_Exited(object sender, EventArgs e)
		{
			try
			{
                // Only logs the exit; no task state or result changes when plink ends.
                Logger.Info("SetupSshTunnel:Exit event received ...");
			}
			catch (Exception ex)				
			{
				Logger.Error("SetupSshTunnel:Process eventHandler got exception.", ex);
			}
		}

		/// <summary>
		/// Quotes a value so that it is passed to the process as a single argument.
		/// </summary>
		private static string QuoteArgument(string value)
		{
			// Builds one quoted argument using the Windows command-line backslash rules.
			// Backslashes are counted rather than copied. Before a quote they are doubled plus
			// one, so the quote is escaped; before any other character they are copied as they
			// are. Example: a\"b becomes "a\\\"b".
			if (value == null)
				value = "";
			StringBuilder sb = new StringBuilder("\"");
			int backslashes = 0;
			foreach (char c in value)
			{
				if (c == '\\')
				{
					backslashes++;
					continue;
				}
				if (c == '"')
					sb.Append('\\', backslashes * 2 + 1);
				else
					sb.Append('\\', backslashes);
				backslashes = 0;
				sb.Append(c);
			}
			// Trailing backslashes are doubled so they do not escape the closing quote. Example:
			// C:\dir\ becomes "C:\dir\\".
			sb.Append('\\', backslashes * 2);
			sb.Append('"');
			return sb.ToString();
		}

		/// <summary>
		/// create a ssh tunnel to the SOLIDER server.
		/// </summary>
		/// <returns></returns>
		private bool SetupSshTunnel()
		{
			bool isSshTunnelSetup = false;
			string privKeyFile="";
			string passwordFile="";
            try
            {
				if (Logger.IsDebugEnabled) Logger.Debug("SetupSshTunnel: Waiting for mutex");

				// The static Mutex serialises key-file writing and plink startup across all
				// instances, and the finally block releases it.
				fileMutex.WaitOne();

				if (Logger.IsDebugEnabled) Logger.Debug("SetupSshTunnel: Enter the mutex");

                DirectoryInfo d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                DirectoryInfo dParent = d.Parent;
                string sParentFolder = dParent.FullName;            // parent

                // If USERPROFILE is unset, Path.Combine throws ArgumentNullException. The outer
                // catch turns that into a code 201 result.
                string sUserFolder = System.IO.Path.Combine(System.Environment.GetEnvironmentVariable("USERPROFILE"), CONFIG_SECTION);

                if (!Directory.Exists(sUserFolder))
                {
                    Directory.CreateDirectory(sUserFolder);
                }        

                try
                {
                    // plink is copied only when it is missing. A copy failure is just logged, so
                    // the problem surfaces later when Process.Start fails.
                    if (!File.Exists(sUserFolder + "\\plink.exe"))
                    {
                        File.Copy(sParentFolder + '\\' + Keys.AgentCacheDirectory + "\\plink.exe", sUserFolder + "\\plink.exe", true);
                    }
                }
                catch (System.Exception ex)
                {
                    if (Logger.IsErrorEnabled) Logger.Error("Failed to copy plink file. " + ex.Message);
                }

                // Including the task id in the file name keeps concurrent tasks from overwriting
                // each other's key file.
                privKeyFile = sUserFolder + "\\PrivateKey." + m_RemoteControlTaskId;

				StreamWriter fs = File.CreateText (privKeyFile);
                // plink requires all the keys ends with * new line charactor.
                if (m_strPrivateKey.IndexOf('\r') < 0)
                {
                    // Runs only when the key has no '\r' at all. It converts LF to CRLF and
                    // appends a final CRLF if one is missing. Example: "A\nB" becomes
                    // "A\r\nB\r\n".
                    m_strPrivateKey = m_strPrivateKey.Replace("\n", "\r\n");
                    if (!m_strPrivateKey.EndsWith("\r") && !m_strPrivateKey.EndsWith("\n"))
                    {
                        // make sure the key ends with newline
                        m_strPrivateKey += "\r\n";
                    }
                }
                fs.Write(m_strPrivateKey);
                fs.Close ();

                ProcessStartInfo psi = new ProcessStartInfo();

                // plink runs in the user folder, so the relative names "PrivateKey.<id>" and
                // "Password.<id>" in its arguments resolve there.
                psi.WorkingDirectory = sUserFolder;

                // Shell execution must be off for standard input redirection to work.
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true; 
                psi.FileName = sUserFolder + "\\plink.exe";
                psi.ErrorDialog = false;
                psi.RedirectStandardInput = true;

                // Both forwards point at the same target host. Example: remote 6001, host 5900,
                // RemotePort2 6002, HostPort2 16994 gives -R 6001:host:5900 -R 6002:host:16994.
                if (!string.IsNullOrEmpty(m_RemotePort2) && !string.IsNullOrEmpty(m_HostPort2))
                {
                    psi.Arguments = string.Format("-C -N -i {0} -R {1}:{2}:{3} -R {4}:{2}:{5} {6}@{7}",
                                                    "PrivateKey." + m_RemoteControlTaskId,
                                                    m_strRemotePort, m_targetHostname, m_strHostPort,
                                                    m_RemotePort2, m_HostPort2,
                                                    m_strSSHServerUserName, m_strSSHServerIP);
                }
                else
                {
                    // Only a key text starting with the PuTTY header is passed with -i. Any other
                    // key text is still written to the key file, but plink authenticates with
                    // -pwfile instead.
                    if (m_strPrivateKey.StartsWith("PuTTY-User-Key"))
                    {
                        psi.Arguments = string.Format("-C -N -i {0} -R {1}:{2}:{3} {4}@{5}",
                                                       "PrivateKey." + m_RemoteControlTaskId,
                                                       m_strRemotePort, m_targetHostname, m_strHostPort,
                                                       m_strSSHServerUserName, m_strSSHServerIP);
                    }
                    else
                    {
                        // the password goes to plink in a file beside the key file, not on its command line
                        passwordFile = sUserFolder + "\\Password." + m_RemoteControlTaskId;
                        // The password file lives only until the finally block, which deletes it
                        // once plink has started or startup has failed.
                        File.WriteAllText(passwordFile, m_sshPassword);
                        psi.Arguments = string.Format("-C -N -pwfile {0} -R {1}:{2}:{3} {4}@{5}",
                                                        "Password." + m_RemoteControlTaskId,
                                                        m_strRemotePort, m_targetHostname, m_strHostPort,
                                                        m_strSSHServerUserName, m_strSSHServerIP);
                    }
                }

				if (Logger.IsDebugEnabled)
				{
					Logger.Debug("Starting ssh tunnel...");
					Logger.Debug("psi.FileName: " + psi.FileName);
					string sTemp = psi.Arguments;
					// Masks any occurrence of m_password in the logged command line; the debug log
					// is the only place the arguments are written.
					if (!string.IsNullOrEmpty(m_password)) sTemp = sTemp.Replace(m_password, "somepassword");
					Logger.Debug("psi.Arguments: " + sTemp);
				}

                Process proc = Process.Start(psi);
                //if plink has stopped with some error, agent should know
                proc.EnableRaisingEvents = true;
                // The handler only logs, so a plink exit after the one-second check below goes
                // unnoticed by the task.
                proc.Exited += new EventHandler(SSHProcess_Exited);
                if (proc == null)
                {
                    throw new GenericException("Process.Start() " + NLocalMsg.Get_Exception_String("AG_ERR_CMN_014", 3));
                }
                // accept the host key
                proc.StandardInput.WriteLine("y");
                // Closing stdin after the "y" answer gives plink no further input.
                proc.StandardInput.Close();
                // If plink has already exited one second after start, the tunnel is treated as
                // failed.
                Thread.Sleep(1000);
                if (proc.HasExited)
                {
                    throw new GenericException(NLocalMsg.Get_Exception_String("AG_ERR_REMO_038", 0));
                }

                RegistryKey reg = Microsoft.Win32.Registry.LocalMachine;
                // Stores the process id under a per-hostname subkey, so a later tunnel to the same
                // host overwrites the value.
                RegistryKey key = reg.CreateSubKey(SSHProcessKey + @"\" + m_targetHostname);
                key.SetValue("SshProcessId", proc.Id);

				isSshTunnelSetup = true;
				if (Logger.IsDebugEnabled) Logger.Debug("SSH tunnel is established successfully.");
            }
            catch (Exception ex)
            {
				if (Logger.IsErrorEnabled) Logger.Error("SetupSshTunnel() failed with exception: " + ex.Message);
				// Any failure, including a missing plink or a bad key, records code 201 and
				// returns false.
				CreateActivityResultData(m_targetIPList[0], 201, NLocalMsg.Get_Exception_String("AG_ERR_SOLE_003", 0));
            }
			finally 
			{
				fileMutex.ReleaseMutex();
				// Deletes the password file whether or not the tunnel came up.
				if (passwordFile.Length > 0) File.Delete(passwordFile);

				if (Logger.IsDebugEnabled) Logger.Debug("SetupSshTunnel: Release the mutex");
			}
			return isSshTunnelSetup;
		}

		private bool SetupIDER()
		{
			bool bSuccess = false;
			// Starts as success, so a failure before the first IDERConnect passes this value to
			// GetErrorString in the catch block.
			IDERWrapper.IMRResult code = IDERWrapper.IMRResult.IMR_SUCCEEDED;
			try
			{
				// Each call registers a new client session for the target hostname. The
				// uint.MaxValue check is the only failure test on it.
				uint session = IDERWrapper.AddClient(m_targetHostname);
				if (session == uint.MaxValue) // session == NEW_SESSION_ID
				{
					throw new GenericException("AddClient() failed");
				}

                // AMT credentials come from the global CredentialsConfig, not from the task
                // parameters.
                string uid = CredentialsConfig.Instance.AMTUserName;
                string pwd = CredentialsConfig.Instance.AMTPassword;

                // These drive letters are used only if creating the placeholder file below fails.
                string remoteFileFullName0 = "A:";
				string remoteFileFullName1 = "D:";

                try
                {
                    DirectoryInfo d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                    DirectoryInfo dParent = d.Parent;
                    // An empty placeholder file in the cache folder fills whichever drive the task
                    // does not select.
                    string sDummyFile = dParent.FullName + '\\' + Keys.AgentCacheDirectory + "\\unspecified";
                    if (!File.Exists(sDummyFile))
                        File.Create(sDummyFile).Close();
                    remoteFileFullName0 = sDummyFile;
                    remoteFileFullName1 = sDummyFile;
                }
                catch (Exception e)
                {
                    if (Logger.IsErrorEnabled) Logger.Error("SetupIDER failed to create dummy file." + e.Message);                                        
                }

                // Each image type overrides just one of the two drives; the other keeps the
                // placeholder.
                switch (m_IDERImageType)
                {
                    case "FloppyDrive":
                        remoteFileFullName0 = m_IDERFloppyDrive;
                        break;
                    case "FloppyImage":
                        remoteFileFullName0 = m_IDERFloppyImage;
                        break;
                    case "CDROMDrive":
                        remoteFileFullName1 = m_IDERCDROMDrive;
                        break;
                    case "CDROMImage":
                        remoteFileFullName1 = m_IDERCDROMImage;
                        break;
                }
                                
				if (Logger.IsDebugEnabled) Logger.DebugFormat("Setup IDER Connection, drive0 = {0}, drive1 = {1}.", remoteFileFullName0, remoteFileFullName1);
				code = IDERWrapper.IDERConnect(session, uid, pwd, remoteFileFullName0, remoteFileFullName1, timeout); 
				// A single disconnect-and-reconnect is attempted before the retry loop runs.
				if (code == IDERWrapper.IMRResult.IMR_EDIT_REQUIRED)
				{
					// disconnect then connect again, on the assumption that the device has already been added
					IDERWrapper.IDERDisconnect(session);
					code = IDERWrapper.IDERConnect(session, uid, pwd, remoteFileFullName0, remoteFileFullName1, timeout);
				}
                if (code != IDERWrapper.IMRResult.IMR_SUCCEEDED) // typically IMR_CONNECTION_NOT_ESTABLISHED
                {
                    // Makes at most two more attempts, 5 seconds apart, disconnecting first
                    // whenever the last code was IMR_EDIT_REQUIRED. Example: both attempts fail,
                    // so an exception is thrown after about 10 seconds.
                    for (int i = 1; i <= 2; i++)
                    {
                        Thread.Sleep(5000);
                        if (code == IDERWrapper.IMRResult.IMR_EDIT_REQUIRED) // device already added already. disconnect first.
                        {
                            IDERWrapper.IDERDisconnect(session);
                        }
                        if (Logger.IsDebugEnabled) Logger.Debug("Retrying IDERConnect() ...");
                        code = IDERWrapper.IDERConnect(session, uid, pwd, remoteFileFullName0, remoteFileFullName1, timeout);
                        if (code == IDERWrapper.IMRResult.IMR_SUCCEEDED)
                            break;
                        if (i >= 2)
                        {
                            throw new GenericException(NLocalMsg.Get_Exception_String("AG_ERR_REMO_039", 0));
                        }
                    }

                }
                // The task counts as successful only after this call returns.
                IDERWrapper.SetDeviceStateToEnabled(session);		// this step actually creates the devices in Windows
				bSuccess = true;

				if (Logger.IsDebugEnabled) Logger.Debug("IDER Connection is established successfully.");
			}
			catch (Exception e)
			{
				if(Logger.IsErrorEnabled) Logger.Error("SetupIDER failed with exception: " + e.Message);
                // The message reflects the last IDERConnect code, or success if the failure
                // happened before any connect attempt. It is appended to the code 201 result.
                string errorMsg = IDERWrapper.GetErrorString(code);
                if (errorMsg == null)
                    errorMsg = "";
				CreateActivityResultData(m_targetIPList[0], 201, 
										NLocalMsg.Get_Exception_String("AG_ERR_SOLE_004", 2) + errorMsg);
			}
			return bSuccess;
		}

        /// <summary>
        /// Static, so one install check runs at a time across every instance in the process.
        /// </summary>
        private static object lockIsOpenSshInstalled = new object();
        /// <summary>
        /// An unnamed Mutex, shared only within this process, used by SetupSshTunnel.
        /// </summary>
        private static Mutex fileMutex = new Mutex();
    }
}
