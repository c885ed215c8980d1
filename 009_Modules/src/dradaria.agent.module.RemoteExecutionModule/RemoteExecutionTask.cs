using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Diagnostics;
using System.Xml;
using System.Threading.Tasks;
using System.Text;
using System.Reflection;

using System.Net;
using System.Security;
using dradaria.agent.framework;
using dradaria.agent.framework.exception;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;
using Microsoft.Win32;
using dradaria.agent.framework.wmi.common;
using dradaria.agent.framework.rpc;
using dradaria.agent.module.RemoteExecutionModule.WindowsScheduleTask;

namespace dradaria.agent.module.RemoteExecutionModule
{
	/// <summary>
	/// Runs scripts and software distribution packages on target devices.
	/// </summary>
	public class RemoteExecutionTask : RemoteExecutionBase
	{
        #region p/Invokes

        [System.Runtime.InteropServices.DllImport("Kernel32.dll", SetLastError = true,
             CharSet = System.Runtime.InteropServices.CharSet.Auto, EntryPoint = "Wow64DisableWow64FsRedirection")]
        public static extern bool Wow64DisableWow64FsRedirection(ref IntPtr ptr);


        [System.Runtime.InteropServices.DllImport("Kernel32.dll", SetLastError = true,
             CharSet = System.Runtime.InteropServices.CharSet.Auto, EntryPoint = "Wow64RevertWow64FsRedirection")]
        public static extern bool Wow64RevertWow64FsRedirection(IntPtr ptr);

        [System.Runtime.InteropServices.DllImport("RemoteServiceInterface.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode, EntryPoint = "InstallMSI", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern int InstallMSI(string server, string agentInstallFile, string arguments,
            string username, string password, int logOptions, ref string resumeData, int iTimeout);

        [System.Runtime.InteropServices.DllImport("RemoteServiceInterface.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode, EntryPoint = "RunRemoteCmd", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern int RunRemoteCmd(string pwcServer, string pLocalExeFile, string pwcArguments,
            string pwcAdminUsername, string pwcAdminPassword, string pwcEndUsername, string pwcEndPassword,
            string pExtraFiles, string outputFile, string exitCodeFile,
            string remoteNetworkDir, string remoteNativeDir,
            int iLogOptions, int iTimeout, uint flags, ref uint exceptionCode);

        [System.Runtime.InteropServices.DllImport("RemoteServiceInterface.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode, EntryPoint = "GetRemoteDirs", CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern int GetRemoteDirs(string pwcServer,
            string pwcAdminUsername, string pwcAdminPassword,
            int iLogOptions,
            System.Text.StringBuilder remoteDirectoryNativePath,
            System.Text.StringBuilder remoteDirectoryNetworkPath,
            ref uint exceptionCode);

        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true,
             CharSet = System.Runtime.InteropServices.CharSet.Auto, EntryPoint = "GetShortPathName")]
        static extern uint GetShortPathName([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPTStr)]
                                            string lpszLongPath,
                                            [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPTStr)]
                                            System.Text.StringBuilder lpszShortPath,
                                            uint cchBuffer);

        #endregion

        #region Constants

        //parameter keys
        private static readonly string[] PNAME = new string[]
		{"working-directory",     // 0
		 "unique-id",             // 1
		 "command-line",          // 2
		 "debug-log",             // 3
		 "timeout"}; // Timeout seconds per target

        private static readonly string[] PKEY = new string[]
		{"--"+PNAME[0]+"=",
		 "--"+PNAME[1]+"=",
		 "--"+PNAME[2]+"=",
		 "--"+PNAME[3]+"=",
		 "--"+PNAME[4]+"="
        };

        private const string PARAMPREFIX = "--";
        private const string PARAMPOST = "=";
        private const int WDIR = 0;
        private const int UID = 1;
        private const int CLINE = 2;
        private const int LOG = 3;
        private const int TOUT = 4;

		//
		// script type
		//
		private const string SCRIPT_EXEC		= "Script";
        private const string SOFTWARE_DIST      = "SoftwareDistribution";

		// misc.
		private const string ADMIN				= "ADMIN$";
		private const string SYS32DIR			= "system32";

        private const string DOUBLE_QUOTE = "\"";
        private const string SPACE = " ";
        private const string DOUBLE_QUOTE_ESCAPE = "\\\"";

        //
        // registry
        //
        private const string H_KEY = "HKEY_LOCAL_MACHINE";
        private const string REGKEY_BRANOVIK32 = "Software\\Branovik Technologies";
        private const string REGKEY_BRANOVIK64 = "Software\\Wow6432Node\\Branovik Technologies";
        private const string REGKEY_REXEC = "Remote Execution";
        private const string REGVAL_STATUS = "Status";
        private const string REGVAL_LAUNCH = "Launch";
        private const string REGVAL_RETURN = "Return Value";
        private const int VALSTATUS_LAUNCH = 1;
        private const int VALSTATUS_RETURN = 2;

        private int TIMEOUT_ERROR_CODE = 258;

        private static readonly string CMD_BATCHEXEC     = "cmd /c ";
        private static readonly string CMD_PSEXEC        = "powershell.exe ";
        private static readonly string CMD_SCRIPTEXEC    = "cscript.exe -B ";
		private static readonly string CMD_MAKEDIRECTORY = "cmd /c mkdir ";
        private static readonly string CMD_MSIEXEC       = "msiexec.exe";

        public const string EXT_BAT = ".bat";
        public const string EXT_PS = ".ps1";
        public const string EXT_VBS = ".vbs";
        public const string EXT_JS = ".js";
        public const string EXT_EXE = ".exe";
        public const string EXT_MSI = ".msi";
		#endregion

		private RemoteExecutionType m_taskType = RemoteExecutionType.Invalid;
		DateTime m_remoteExecutionTaskStartTime = System.DateTime.Now;

		private string m_downloadURI;
		private string m_uniqueID;
		private string m_workingDir;
		private string m_debugLog;
		private string m_command;
		private string m_commandLine;
        private string scriptCommandLine;
        private string scriptCommand;
        private bool m_bRemoteCleanup = true;
        private string m_remoteExecutionItemName;

        public static object lockProcessHandler64Move = new object();
        private int m_resultsOutputLimitSize;
        private int m_resultsOutputFileUncompressedLimitSize;

        private bool m_agentOnExecuteDownTime = false;

		private int m_timeout = 0; // Timeout seconds per target
        private string m_remoteCommandLine;
		private bool m_64bit = false;
        private bool isScript;
        private string LocalCommandLine;

        private bool processExitEventHandlerCalled = false;

        private Stopwatch timeoutWatcher = new Stopwatch();

        private string m_outputString = string.Empty;
        private string m_errorString = string.Empty;

        private int processExitCodeEventHandler = -1;

        Process process = null;
        private string DATE_FORMAT = "yyyy-MMM-dd HH:mm:ss";

        private RemoteExecutionTaskFileIOUtil remoteExecutionTaskUtil = null;

        private string KEY_USECUSTOM_CREDENTIALS = "useCustomCredentials";
        private bool m_useLocalSystemCredentials = false;

		/// <summary>
		/// parse parameter(s) for remote execution task
		/// </summary>
		protected override void ParseParameter(Hashtable taskParameter)
		{
			base.ParseParameter(taskParameter);

			//
			// method to execute on target
			//
			string executionType = null;
			this.ParseParameter(taskParameter, KEY_EXECTYPE, ref executionType);
			executionType = executionType.Trim();

			if ( String.Compare(executionType, SCRIPT_EXEC) == 0 )
			{
				m_taskType = RemoteExecutionType.ScriptExec;
			}
            else if (String.Compare(executionType, SOFTWARE_DIST) == 0)
            {
                m_taskType = RemoteExecutionType.SoftwareDistribute;
            }
			else
			{
				string errorMessage = NLocalMsg.Get_Exception_String("AG_CPP_REMO_037", 2) + ":" + executionType;
				if ( Logger.IsErrorEnabled ) Logger.Error(errorMessage);
				throw new InvalidParameterException(errorMessage);
			}

            //
            // local path for the file(s) to execute
            //
            this.ParseParameter(taskParameter, KEY_SERVERPATH, ref m_downloadURI);

            //
            // limits on task activity submission size
            //
            this.ParseParameter(taskParameter, RESULTS_OUTPUT_LIMIT_SIZE, ref m_resultsOutputLimitSize);

            this.ParseParameter(taskParameter, RESULTS_OUTPUT_FILE_UNCOMPRESSEDLIMIT_SIZE, ref m_resultsOutputFileUncompressedLimitSize);
            //
            // name of the remote execution item (optional)
            //
            try
            {
                this.ParseParameter(taskParameter, REMOTE_EXECUTION_ITEM_NAME, ref m_remoteExecutionItemName);
            }
            catch (Exception)
            {
                if (Logger.IsDebugEnabled)
                    Logger.Debug("RemoteExecutionItemName item did not come from DMS");
            }

            string executionTask;

            //
            // Read in AgentOnExecuteDownTime parameter which is used only for scripts
            //

            if (m_taskType == RemoteExecutionType.ScriptExec)
            {
                executionTask = null;

                this.ParseParameter(taskParameter, AGENT_ON_EXECUTE_DOWN_TIME, ref executionTask);
                if (string.Compare(executionTask, "True", true) == 0)
                {
                    m_agentOnExecuteDownTime = true;
                }

            }//end of scripts

            //
            // timeout in seconds per target
            //
            m_timeout = 0;
			this.ParseParameter(taskParameter, KEY_TIMEOUT, ref m_timeout);

            string INVALID_TIMEOUT_VALUE;

            if (m_timeout <= 0 || 
                m_timeout > MAX_TIMEOUT)
			{
                INVALID_TIMEOUT_VALUE = NLocalMsg.Get_Exception_String("AG_CPP_REMO_030", 2) + ": " + m_timeout.ToString();
                if (Logger.IsErrorEnabled) Logger.Error(INVALID_TIMEOUT_VALUE);
                throw new InvalidParameterException(INVALID_TIMEOUT_VALUE);
			}

			this.ParseParameter(taskParameter, KEY_UNIQUEID, ref m_uniqueID);
			this.ParseParameter(taskParameter, KEY_WORKINGDIR, ref m_workingDir, String.Empty);
			this.ParseParameter(taskParameter, KEY_DEBUGLOG, ref m_debugLog, String.Empty);
	
			string overwrite = null;
			this.ParseParameter(taskParameter, KEY_OVERWRITE, ref overwrite, "True");

			string cleanup = null;
			this.ParseParameter(taskParameter, KEY_CLEANUP, ref cleanup, "True");
			if ( String.Compare(cleanup, "True", true) == 0 )
			{
				m_bRemoteCleanup = true;
			}
		    
			this.ParseParameter(taskParameter, KEY_COMMANDLINE, ref m_commandLine, String.Empty);
			m_command = ((ExeFile)m_fileToTransfer[0]).Name;

			this.ParseParameter(taskParameter, KEY_SCHEDULETYPE, ref m_scheduleType);

            //
            // Check if script has custom credentials.
            //
            try
            {
                string useCustomCredentials = "true";
                //
                // Optional Params :: Need to check for null incase case return from DMS is null
                //
                this.ParseParameter(taskParameter, KEY_USECUSTOM_CREDENTIALS, ref useCustomCredentials);

                if (Logger.IsInfoEnabled)
                    Logger.InfoFormat(" *** Parameter key:{0} Value:{1} ", KEY_USECUSTOM_CREDENTIALS, useCustomCredentials);

                if (useCustomCredentials == "LocalSystem")
                    m_useLocalSystemCredentials = true;

            }
            catch (Exception e1)
            {
                if (Logger.IsInfoEnabled)
                    Logger.InfoFormat(" *** Parameter retrieval failed for reason:{0} for taskID: {1}", e1.Message, m_taskID);
            }

            //
            // GetScript filename and check for it in commandline. 
            // Remove it from commandline if it exsits.
            //
            if (!string.IsNullOrEmpty(m_commandLine) && !string.IsNullOrEmpty(m_command))
            {
                LocalCommandLine = m_commandLine;

                int location = m_commandLine.IndexOf(m_command);

                if (location == 0)
                {
                    m_commandLine = m_commandLine.Remove(0, m_command.Length);
                    m_commandLine = m_commandLine.Trim();
                }
                else if (location == 1)
                {
                    string quotedScript = "\"" + m_command + "\"";
                    int secondLocation = m_commandLine.IndexOf(quotedScript);
                    
                    if (secondLocation == 0)
                    {
                        m_commandLine = m_commandLine.Remove(0, quotedScript.Length);
                        m_commandLine = m_commandLine.Trim();                        
                    }
                }
            }
		}

        protected override void DoBeforeLaunch()
        {
            //
            // Check if the incoming request is of LocalSystem type
            //
            if (ApplianceConfig.Instance.DeployType == ApplianceConfig.AgentDeployType.WINAGENT &&  m_useLocalSystemCredentials == true)
            {
                foreach (RemoteExecutionTarget target in m_Target2List)
                {
                    target.TaskAccount = new NetworkCredential(null,
                                                                 (string)null);
                    if(Logger.IsInfoEnabled)
                        Logger.InfoFormat("Setting LocalSystem credential for {0}.", target.IP);

                }

            }
            else
            {
                base.DoBeforeLaunch();
            }

            lock (downloadedFileCounter)
            {
                remoteExecutionTaskUtil = new RemoteExecutionTaskFileIOUtil(Logger);

                RemoteExecutionTaskInfo remoteExecutionTaskInfoDownloadError = new RemoteExecutionTaskInfo(Logger);
                remoteExecutionTaskInfoDownloadError.ResultsOutputLimitSize = this.m_resultsOutputLimitSize;
                remoteExecutionTaskInfoDownloadError.ResultsOutputFileUncompressedLimitSize = this.m_resultsOutputFileUncompressedLimitSize;

                for (int i = 0; i < m_fileToTransfer.Count; i++)
                {
                    ExeFile oFile = (ExeFile)m_fileToTransfer[i];

                    if ( m_useNetworkShare == false)
                    {
                        try
                        {
                            DownloadFile(m_downloadURI, oFile.Name, oFile.Digest);
                        }
                        catch (Exception ex)
                        {
                            foreach (string s_targetIP in m_targetIPs)
                            {
                                setStartTimeAndFinishTimeForProcess(remoteExecutionTaskInfoDownloadError);
                                addRemainingInfoToRemoteExecutionTaskInfo(s_targetIP, m_domain_and_user, 1, NLocalMsg.Get_MultilineException_String(ex.Message), remoteExecutionTaskInfoDownloadError);
                                CreateActivityResultData(remoteExecutionTaskInfoDownloadError);
                            }
                            throw ex;
                        }
                    }
                    else
                    {
                        try
                        {
                            CopyFilesFromNetworkShareToCache();
                        }
                        catch (Exception ex)
                        {
                            foreach (string s_targetIP in m_targetIPs)
                            {
                                setStartTimeAndFinishTimeForProcess(remoteExecutionTaskInfoDownloadError);
                                addRemainingInfoToRemoteExecutionTaskInfo(s_targetIP, m_taskNetworkShareDomainAndUser, 1, NLocalMsg.Get_MultilineException_String(ex.Message), remoteExecutionTaskInfoDownloadError);
                                CreateActivityResultData(remoteExecutionTaskInfoDownloadError);
                            }
                            throw ex;
                        }
                    }

                    if (downloadedFileCounter.ContainsKey(oFile.Name))
                    {
                        downloadedFileCounter[oFile.Name] = ((int)(downloadedFileCounter[oFile.Name])) + 1;
                    }
                    else
                    {
                        downloadedFileCounter.Add(oFile.Name, 1);
                    }
                }
            }
        }

        
		private void Launch( RemoteExecutionTarget target)
		{
			if ( Logger.IsDebugEnabled )
				Logger.DebugFormat("Launch(\"{0}\")", target.URI);
            
			RemoteExecutionTaskInfo remoteExecutionTaskInfoLocalProc = new RemoteExecutionTaskInfo(Logger);

            remoteExecutionTaskInfoLocalProc.ResultsOutputLimitSize = this.m_resultsOutputLimitSize;
            remoteExecutionTaskInfoLocalProc.ResultsOutputFileUncompressedLimitSize = this.m_resultsOutputFileUncompressedLimitSize;

            remoteExecutionTaskInfoLocalProc.setReturnCode((1));

			bool       local = target.isLocal;
			string     workDir = target.workDir;
			string      tagDir = target.FullTargetDir;

			WNetConnection wnetConnection = null;
			// start up WMI
			// must stay up until all remote processing is done
			WMIConnection conn = new WMIConnection();
			conn.HostName = target.URI;
			conn.UserName = target.TaskDomainAndUserName;
			conn.Password = target.TaskAccount.Password;

			RegistryCommand regCmd = null;

			bool bDirectoryCreated = false;

            try
            {
                //
                //  Create work directory if it doesn't exist
                //
                if (!local)
                {
                    wnetConnection = new WNetConnection(m_domain_and_user, m_password, tagDir);
                    if (!FileIOHelper.DirectoryExists(wnetConnection, tagDir) && !String.IsNullOrEmpty(workDir))
                    {

                        ProcessCommand wmiProcCommand = new ProcessCommand(conn);
                        String quotedDirectory = workDir;
                        if (quotedDirectory.IndexOf(SPACE) != -1)
                        {
                            quotedDirectory = DOUBLE_QUOTE + quotedDirectory + DOUBLE_QUOTE;
                        }

                        try
                        {

                            wmiProcCommand.CreateProcess(CMD_MAKEDIRECTORY + quotedDirectory, null);

                            System.Threading.Thread.Sleep(5000);
                            bDirectoryCreated = true;
                        }
                        catch (Exception e)
                        {
                            if (Logger.IsErrorEnabled)
                                Logger.ErrorFormat("Launch: Exception caught when remotely create directory .Commandline = {0}. Error = {1}", (CMD_MAKEDIRECTORY + quotedDirectory), e.Message);

                            workDir = "";
                        }
                    }

                    CopyFilesFromCacheToTarget(target, wnetConnection, true);

                }
                else
                {
                    if (Logger.IsDebugEnabled)
                        Logger.DebugFormat("FullTargetDir={0}", target.FullTargetDir);

                    if (!System.IO.Directory.Exists(target.FullTargetDir))
                    {
                        try
                        {
                            System.IO.Directory.CreateDirectory(target.FullTargetDir);
                            target.FullTargetDir = target.FullTargetDir;
                            bDirectoryCreated = true;
                            System.Threading.Thread.Sleep(5000);
                        }
                        catch (Exception excp)
                        {
                            if (Logger.IsDebugEnabled)
                                Logger.DebugFormat("Exception caught creating target dir: {0} ex: {1}", target.FullTargetDir, excp.Message);
                        }//end of catch
                    }
                    CopyFilesFromCacheToTarget(target, null, true);

                }

                regCmd = new RegistryCommand(conn);

                // Build up the command line
				if (local == false)
				{
					FixCommandLine();

					// append other parameters
					m_remoteCommandLine = QuoteStringIfNeeded(PKEY[2] + m_remoteCommandLine);
					m_remoteCommandLine = m_remoteCommandLine + " " + QuoteStringIfNeeded((PKEY[0] + tagDir));
					m_remoteCommandLine = m_remoteCommandLine + " " + QuoteStringIfNeeded(PKEY[1] + m_uniqueID);
					m_remoteCommandLine = m_remoteCommandLine + " " + QuoteStringIfNeeded((PKEY[3] + m_debugLog));
					m_remoteCommandLine = m_remoteCommandLine + " " + QuoteStringIfNeeded(PKEY[4]+m_timeout);
				}
                else
                {
                    scriptCommandLine = m_command + " " + m_commandLine;

                    if(Logger.IsDebugEnabled)
                        Logger.Debug("Created Agent command line for script: " + scriptCommandLine);
                }

                //
                // Check the file type 
                //
                if (local == false)
                {
                    m_remoteCommandLine = tagDir + "\\RemoteExecStub.EXE " + m_remoteCommandLine;

                    ProcessCommand wmiProcCommand = new ProcessCommand(conn);

                    if (Logger.IsDebugEnabled)
                        Logger.DebugFormat("[" + m_threadId + "] Launch: launch command : {0} TargetIP = {1}", m_remoteCommandLine, target.URI);

                    wmiProcCommand.CreateProcess(m_remoteCommandLine, null);
                }
                else if (local == true && IsSupportedExtension(scriptCommandLine))
                {
                    isScript = true;

                    FileType fileType = SetFileType();

                    Logger.Debug("string.IsNullOrEmpty(target.TaskAccount.UserName=" + string.IsNullOrEmpty(target.TaskAccount.UserName));
                    Logger.Debug("string.IsNullOrEmpty(ApplianceConfig.Instance.DeployType == ApplianceConfig.AgentDeployType.WINAGENT=" + (ApplianceConfig.Instance.DeployType == ApplianceConfig.AgentDeployType.WINAGENT));
                    Logger.Debug("string.IsNullOrEmpty(target.ProbeConfiguredCredentials=" + target.ProbeConfiguredCredentials);

                    if (ApplianceConfig.Instance.DeployType == ApplianceConfig.AgentDeployType.WINAGENT)
                    {
                        bool isSystemAccount = string.IsNullOrEmpty(target.TaskAccount.UserName);

                        remoteExecutionTaskInfoLocalProc = DecideWhichLaunchToCall(isSystemAccount, target, tagDir, fileType);
                    }
                    else
                    {
                        bool probeSystemAccount = target.ProbeConfiguredCredentials == null;

                        remoteExecutionTaskInfoLocalProc = DecideWhichLaunchToCall(probeSystemAccount, target, tagDir, fileType);
                    }//end of checking with system credentials

                    if (remoteExecutionTaskInfoLocalProc.getReturnCode() != 0)
                    {
                        Logger.WarnFormat("Failed to execute command [{0}] using arguments [{1}] in working dir [{2}], error message:{3}", scriptCommand, LocalCommandLine, tagDir, m_errorString);

                        HandleErrorMessage(fileType);
                    }
                }
                else
                {
                    FixCommandLine();

                    // append other parameters
                    m_remoteCommandLine = QuoteStringIfNeeded(PKEY[2] + m_remoteCommandLine);
                    m_remoteCommandLine = m_remoteCommandLine + " " + QuoteStringIfNeeded((PKEY[0] + tagDir));
                    m_remoteCommandLine = m_remoteCommandLine + " " + QuoteStringIfNeeded(PKEY[1] + m_uniqueID);
                    m_remoteCommandLine = m_remoteCommandLine + " " + QuoteStringIfNeeded((PKEY[3] + m_debugLog));
                    m_remoteCommandLine = m_remoteCommandLine + " " + QuoteStringIfNeeded(PKEY[4] + m_timeout);

                    LaunchLocalProcess(target.URI, tagDir + "\\RemoteExecStub.EXE", m_remoteCommandLine, m_remoteCommandLine, tagDir, false);


                }//end of checking local and remote.



                string regkey = (m_64bit ? REGKEY_BRANOVIK64 : REGKEY_BRANOVIK32) + @"\" + REGKEY_REXEC + @"\" + m_uniqueID;
                RegistryCommand regCommand = null;

                if (!local)
                {
                    regCommand = new RegistryCommand(conn);
                }

                int doneReadingRegistry = 0;

                if (isScript == false)
                {
                    do
                    {
                        try
                        {
                            uint? statusDWORD = null;
                            if (!local)
                            {
                                statusDWORD = regCommand.GetDWORDValue(H_KEY, regkey, REGVAL_STATUS);
                            }
                            else
                            {
                                statusDWORD = ReadLocalRegistryKey(regkey, REGVAL_STATUS);
                            }

                            if (statusDWORD.HasValue && (statusDWORD == VALSTATUS_RETURN) && statusDWORD.HasValue)
                            {
                                // return
                                string description = string.Empty;
                                uint statusCode = ProcessValStatusReturn(target, local, regCommand, ref description);
                                if (!String.IsNullOrEmpty(m_errorString))
                                {
                                    description += "|||||";
                                }
                                if (!String.IsNullOrEmpty(m_outputString))
                                {
                                    description += "|||||";
                                }

                                if (remoteExecutionTaskInfoLocalProc.getOutputFileInfo() != null)
                                {
                                    addRemainingInfoToRemoteExecutionTaskInfo(target.URI, target.TaskDomainAndUserName, statusCode, description, remoteExecutionTaskInfoLocalProc);
                                    CreateActivityResultData(remoteExecutionTaskInfoLocalProc);
                                }
                                else
                                {
                                    CreateActivityResultData(target.URI, target.TaskDomainAndUserName, statusCode, description);
                                }

                                doneReadingRegistry = 1;
                                break;
                            }
                        }
                        catch
                        {
                        }//endof catch

                        if ((timeoutWatcher.ElapsedMilliseconds >= m_timeout * 1000) || StatusMachine.Instance.Status == AgentStatus.Stop)
                        {
                            break;
                        }

                    } while (doneReadingRegistry == 0);

                }
                else
                {
                    try
                    {
                        string description = string.Empty;
                        uint statusCode = ProcessValStatusReturn(target, remoteExecutionTaskInfoLocalProc.getReturnCode(), ref description);
                        if (!String.IsNullOrEmpty(m_errorString))
                        {
                            description += "|||||";
                        }
                        if (!String.IsNullOrEmpty(m_outputString))
                        {
                            description += "|||||";
                        }

                        if (remoteExecutionTaskInfoLocalProc.getOutputFileInfo() != null)
                        {
                            addRemainingInfoToRemoteExecutionTaskInfo(target.URI, target.TaskDomainAndUserName, statusCode, description, remoteExecutionTaskInfoLocalProc);
                            CreateActivityResultData(remoteExecutionTaskInfoLocalProc);
                        }
                        else
                        {
                            CreateActivityResultData(target.URI, target.TaskDomainAndUserName, statusCode, description);
                        }

                        doneReadingRegistry = 1;

                    }
                    catch { }

                }



                if (StatusMachine.Instance.Status != AgentStatus.Stop &&
                    doneReadingRegistry == 0)
                {
                    //
                    // We can:
                    // Failed due to an unspecified error.
                    // Failed due to a bad submission (e.g. bad credentials on wmi/regread)
                    // Failed due to an agent issue
                    // Execution succeeded but we timed out
                    // Execution succeeded but output to the registry failed

                    string errorDescription = null;
                    uint? statusDWORD = null;

                    if (!local)
                    {
                        statusDWORD = regCmd.GetDWORDValue(H_KEY, regkey, REGVAL_STATUS);
                    }
                    else
                    {
                        statusDWORD = ReadLocalRegistryKey(regkey, REGVAL_STATUS);
                    }

                    if (statusDWORD.HasValue && (statusDWORD == VALSTATUS_LAUNCH) && statusDWORD.HasValue) // launch
                    {
                        if (remoteExecutionTaskInfoLocalProc.getOutputFileInfo() != null)
                        {
                            addRemainingInfoToRemoteExecutionTaskInfo(target.URI, target.TaskDomainAndUserName, ProcessValStatusLaunch(local, regCmd, ref errorDescription), errorDescription, remoteExecutionTaskInfoLocalProc);
                            CreateActivityResultData(remoteExecutionTaskInfoLocalProc);
                        }
                        else
                        {
                            CreateActivityResultData(target.URI, target.TaskDomainAndUserName, ProcessValStatusLaunch(local, regCmd, ref errorDescription), errorDescription);
                        }
                    }
                    else if (statusDWORD.HasValue && (statusDWORD == VALSTATUS_RETURN) && statusDWORD.HasValue) // return    
                    {
                        if (remoteExecutionTaskInfoLocalProc.getOutputFileInfo() != null)
                        {
                            addRemainingInfoToRemoteExecutionTaskInfo(target.URI, target.TaskDomainAndUserName, ProcessValStatusReturn(target, local, regCmd, ref errorDescription), errorDescription, remoteExecutionTaskInfoLocalProc);
                            CreateActivityResultData(remoteExecutionTaskInfoLocalProc);
                        }
                        else
                        {
                            CreateActivityResultData(target.URI, target.TaskDomainAndUserName, ProcessValStatusReturn(target, local, regCmd, ref errorDescription), errorDescription);
                        }

                    }
                    else
                    { // not registered: not launched
                        if (remoteExecutionTaskInfoLocalProc.getOutputFileInfo() != null)
                        {
                            addRemainingInfoToRemoteExecutionTaskInfo(target.URI, target.TaskDomainAndUserName, 204, NLocalMsg.Get_Exception_String("AG_ERR_REMO_051"), remoteExecutionTaskInfoLocalProc);
                            CreateActivityResultData(remoteExecutionTaskInfoLocalProc);
                        }
                        else
                        {
                            CreateActivityResultData(target.URI, target.TaskDomainAndUserName, 204, NLocalMsg.Get_Exception_String("AG_ERR_REMO_051"));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                    if (Logger.IsErrorEnabled)
                        Logger.Error("Launch: Exception caught. ", ex);

                    if (Logger.IsDebugEnabled)
                        Logger.DebugFormat("Failure for Target Device: {0}", target.URI);

                    throw ex;

            }
            finally
            {
                TargetDeviceCleanup(regCmd, wnetConnection, bDirectoryCreated, tagDir);
                

                if (wnetConnection != null)
                {
                    wnetConnection.Disconnect();
                }

                if (conn != null)
                {
                    conn.Disconnect();
                    conn = null;
                }
            }// end of finally
		}// end of Launch

        private FileType SetFileType()
        {
            FileType ft = FileType.Script;

            if (scriptCommandLine.Contains(EXT_BAT) || scriptCommandLine.Contains(EXT_BAT.ToUpper()) || scriptCommandLine.Contains(EXT_EXE) ||
                scriptCommandLine.Contains(EXT_EXE.ToUpper()))
            {
                ft = FileType.Executable;
                scriptCommand = null;
            }
            else if (scriptCommandLine.Contains(EXT_PS) || scriptCommandLine.Contains(EXT_PS.ToUpper()))
            {
                ft = FileType.PowerShell;
                scriptCommand = ManagementTaskConfig.Instance.POWERSHELL;
            }
            else if (scriptCommandLine.Contains(EXT_MSI) || scriptCommandLine.Contains(EXT_MSI.ToUpper()))
            {
                ft = FileType.MsiPackage;
                scriptCommand = ManagementTaskConfig.Instance.MSI;
            }
            else if (scriptCommandLine.Contains(EXT_VBS) || scriptCommandLine.Contains(EXT_JS)
                     || scriptCommandLine.Contains(EXT_VBS.ToUpper()) || scriptCommandLine.Contains(EXT_JS.ToUpper()))
            {
                ft = FileType.Script;
            }

            return ft;
        }

        private bool IsSupportedExtension(string scriptCommandLine)
        {
            bool isSupported = false;

            bool lowerExtension = scriptCommandLine.Contains(EXT_PS) || scriptCommandLine.Contains(EXT_BAT) || scriptCommandLine.Contains(EXT_VBS) || scriptCommandLine.Contains(EXT_MSI) || scriptCommandLine.Contains(EXT_EXE) || scriptCommandLine.Contains(EXT_JS);
            bool upperEXtension = scriptCommandLine.Contains(EXT_PS.ToUpper()) || scriptCommandLine.Contains(EXT_BAT.ToUpper()) || scriptCommandLine.Contains(EXT_VBS.ToUpper()) || scriptCommandLine.Contains(EXT_MSI.ToUpper()) || scriptCommandLine.Contains(EXT_EXE.ToUpper()) || scriptCommandLine.Contains(EXT_JS.ToUpper());

            if (lowerExtension || upperEXtension)
            {
                isSupported = true;
            }

            return isSupported;
        }

        private void addTaskToDownTimeList(int IN_taskID)
        {
            //
            //Here we only want to check for a down time list for terminating the current event task if we are on an agent type device - not probe
            
            try
            {
                if (ApplianceConfig.Instance.DeployType == ApplianceConfig.AgentDeployType.WINAGENT)
                    if (m_agentOnExecuteDownTime)
                    {
                        DownTimeHandler.Instance.AddTaskToList(IN_taskID.ToString());
                        Logger.WarnFormat(" Task for ID: [{0}] was added to down time list.", IN_taskID);
                        Logger.WarnFormat("Currently, we have these tasks in down time list: [{0}]", DownTimeHandler.Instance.listTasksInDownTime());
                    }
                    else
                    {
                        Logger.WarnFormat(" Task for ID: [{0}] was NOT added to the down time list, because the down time value that came from UI was false.", IN_taskID);
                    }
            }
            catch (Exception e)
            {
                if (Logger.IsErrorEnabled)
                    Logger.ErrorFormat(" *** ERROR: Failed to add task for ID: " + IN_taskID + " to the down time list.", e.Message);
            }


        }//end of method

        private void removeTaskFromDownTimeList(int IN_taskID)
        {
            //
            //Here we only want to remove a task for the down time list during regular script execution if we are on an agent type device - not probe
            //
            
            try
            {
                if (ApplianceConfig.Instance.DeployType == ApplianceConfig.AgentDeployType.WINAGENT)
                {
                    if (m_agentOnExecuteDownTime)
                    {
                        bool removedTask = DownTimeHandler.Instance.ReomveFromTaskList(IN_taskID.ToString());
                        if (Logger.IsDebugEnabled && removedTask == true)
                        {
                            Logger.DebugFormat(" Task for ID: " + IN_taskID + " was removed from the down time list.");
                            Logger.DebugFormat("Currently, we have these tasks in down time list: [{0}]", DownTimeHandler.Instance.listTasksInDownTime());
                        }
                        else
                        {
                            Logger.WarnFormat(" *** Down time value was true, but we failed to remove task for ID: [{0}] from down time list.", IN_taskID);
                            Logger.WarnFormat("Currently, we have these tasks in down time list: [{0}] ", DownTimeHandler.Instance.listTasksInDownTime());
                        }
                    }
                }
                else
                {
                    if (Logger.IsWarnEnabled)
                        Logger.WarnFormat(" Task for ID: [{0}] was NOT removed from the down time list, because down time value came from UI as false. ", IN_taskID);
                }


            }
            catch (Exception e)
            {
                if (Logger.IsErrorEnabled)
                    Logger.ErrorFormat(" *** ERROR: Failed to remove task for ID: " + IN_taskID + " from down time list.", e.Message);
            }


        }//end of method
        //
        //Decide which launchNewLocalProcess*() method to execute based on user credentials available
        //

        private RemoteExecutionTaskInfo DecideWhichLaunchToCall(bool isSystemAccount, RemoteExecutionTarget target,
                                                                string fullTargetDirectory, FileType fileType)
        {
            RemoteExecutionTaskInfo returnThis = null;

            Logger.InfoFormat("Checking if ProcessHandler64 Execution lock is available and waiting for its release.");
            lock (lockProcessHandler64Move)
            {
                Logger.InfoFormat("Acquired ProcessHandler64 Execution lock.");

                if (isSystemAccount == false)
                {
                    /* ------------------------ 
                     * Preparing for WindowsScheduled Task
                     * 
                     * WinScheduledTaskManager                  
                     * Pass Script Filename Path and Token for user
                     */
                    ArrayList fileList = m_fileToTransfer;
                    String scriptName = ((ExeFile)fileList[0]).Name;
                    String commandWithoutScriptName = this.LocalCommandLine;
                    commandWithoutScriptName = commandWithoutScriptName.Replace(scriptName, SPACE);
                    String fileAndPath = target.FullTargetDir + "\\" + scriptName.Trim();

                    bool hasExecutionScheduled = WinScheduleTaskUtil.Instance.ShouldBeExecutedByWindowsScheduler(fileAndPath, Logger);

                    bool excuteWithTaskScheduler = hasExecutionScheduled && ApplianceConfig.Instance.DeployType == ApplianceConfig.AgentDeployType.WINAGENT;
                    bool errorCreatingTask = false;

                    if (excuteWithTaskScheduler)
                    {
                        Logger.InfoFormat("Using Windows Scheduler.");

                        returnThis = Launch_Task_With_WindowsScheduledTask(target, fullTargetDirectory, fileAndPath, commandWithoutScriptName, out errorCreatingTask);
                    }
                    if (errorCreatingTask)
                    {
                        Logger.InfoFormat("Windows Scheduler task couldn't be created; using ProcessHandler path of execution.");
                    }
                    //
                    // WindowScheduledTask not used or failed
                    //
                    if (excuteWithTaskScheduler == false || errorCreatingTask == true)
                    {
                        if (target.OS_64Bit == false)
                        {
                            returnThis = Launch_New_LocalProcess(target, scriptCommand, LocalCommandLine, fullTargetDirectory, fileType);
                        }
                        else
                        {
                            returnThis = Launch_New_LocalProcess_64(target, scriptCommand, LocalCommandLine, fullTargetDirectory, fileType);
                        }
                    }

                }
                else // system account
                {
                    if (target.OS_64Bit == false)
                    {
                        returnThis = Launch_New_LocalProcess_WithPSI(target, scriptCommand, LocalCommandLine,
                                                                     fullTargetDirectory, fileType);
                    }
                    else
                    {
                        returnThis = Launch_New_LocalProcess_WithPSI_64(target, scriptCommand, LocalCommandLine,
                                                                        fullTargetDirectory, fileType);
                    }
                }
            }//end of lock;

            return returnThis;
        }

        private RemoteExecutionTaskInfo Launch_Task_With_WindowsScheduledTask(RemoteExecutionTarget target,
                                                                              String workingDirectory, String theScript,
                                                                              String args, out bool taskCreationFailure)
        {
            taskCreationFailure = false;

            RemoteExecutionTaskInfo exeTasInfo = new RemoteExecutionTaskInfo(Logger);
            exeTasInfo.ResultsOutputLimitSize = this.m_resultsOutputLimitSize;
            exeTasInfo.ResultsOutputFileUncompressedLimitSize = this.m_resultsOutputFileUncompressedLimitSize;

            try 
            {
                //
                // Set Permissions on script file for use user/domain
                //
                String accountWithDomain = String.Empty;
                //For generating the account with domain
                if (!String.IsNullOrEmpty(m_domain))
                {
                    accountWithDomain = m_domain + "\\" + m_userName;
                }
                else
                {
                    accountWithDomain = m_userName;
                }

                if (!String.IsNullOrEmpty(accountWithDomain))
                {
                    FileSecurity fileSecurity = System.IO.File.GetAccessControl(theScript);
                    fileSecurity.AddAccessRule(new FileSystemAccessRule(accountWithDomain, FileSystemRights.FullControl, AccessControlType.Allow));
                    System.IO.File.SetAccessControl(theScript, fileSecurity);
                }
            }
            catch (Exception fE)
            {
                if (Logger.IsErrorEnabled)
                    Logger.ErrorFormat(" *** Failed to set permissions for file: {0} Error: {1}", theScript, fE.Message);
            
            }//End of catch
           
            try 
            {

                WinScheduledTaskArguments winTaskParams = new WinScheduledTaskArguments();
                winTaskParams.FilePath = theScript;
                winTaskParams.CommandLine = args;
                winTaskParams.UserWorkingDirectory = workingDirectory;

                winTaskParams.Logger = Logger;

                winTaskParams.TimeOut = m_timeout;
                winTaskParams.StartTimeInTicks = m_remoteExecutionTaskStartTime.Ticks;

                if (!string.IsNullOrEmpty(m_domain))
                {
                    winTaskParams.UserName = m_domain + @"\" + m_userName;
                }
                else
                {
                    winTaskParams.UserName = m_userName;
                }
                winTaskParams.Password = m_password;

                winTaskParams.TaskID = m_taskID;

                //
                // Check to run with 64-bit.
                //
                WinScheduledTask userScriptTask = new WinScheduledTask();

                userScriptTask.Use64BitExeWhenPossible = false;

                userScriptTask.Use64BitExeWhenPossible = CheckForBranovikTag(theScript, "BRANOVIK-USE-64BIT-WHEN-POSSIBLE");
                if (Logger.IsInfoEnabled)
                    Logger.InfoFormat("BRANOVIK-USE-64BIT-WHEN-POSSIBLE status:{0}", userScriptTask.Use64BitExeWhenPossible.ToString());

                WinScheduledTaskInfo taskInfo = userScriptTask.AddTaskToWindowsScheduler(winTaskParams);

                if (taskInfo.TaskCreated == false)
                {
                    taskCreationFailure = true;
                    return exeTasInfo;
                }

                int exitCode = 1;

                try
                {
                    exitCode = Convert.ToInt32(taskInfo.ExitCode);
                }
                catch (Exception ex)
                {
                    if (Logger.IsErrorEnabled)
                        Logger.ErrorFormat(" *** ERROR *** Failed to convert exit code to int. Setting exit code to -1. Value was: {0}. Error: {1}",
                        taskInfo.ExitCode, ex.Message);
                }

                #region read stdout (if there) - to task response
                try
                {
                    if (System.IO.File.Exists(taskInfo.OutputFileName))
                    {
                        string fileContent;
                        using (StreamReader reader = new StreamReader(taskInfo.OutputFileName))
                        {    
                            fileContent = reader.ReadToEnd();
                            reader.Close();

                            m_outputString = fileContent;
                            exeTasInfo.ProcessReturnedOutputString = fileContent;

                            if (Logger.IsInfoEnabled)
                                Logger.InfoFormat("Read output info for submission from file: {0}", taskInfo.OutputFileName);
                        }
                        
                    }
                }
                catch (Exception outEx)
                {
                    if (Logger.IsInfoEnabled)
                        Logger.InfoFormat("Exception reading stdout: {0}", outEx.Message);
                }
                #endregion

                #region read stderr (if there) -  to task response
                try
                {
                    if (System.IO.File.Exists(taskInfo.ErrorFileName))
                    {
                        string fileContent;
                        using (StreamReader reader = new StreamReader(taskInfo.ErrorFileName))
                        {
                            fileContent = reader.ReadToEnd();
                            reader.Close();

                            m_errorString = fileContent;
                            exeTasInfo.ProcessReturnedErrorString = fileContent;

                            if (Logger.IsInfoEnabled)
                                Logger.InfoFormat("Read error info for submission from file: {0}", taskInfo.ErrorFileName);
                        }
                    }
                }
                catch (Exception errEx)
                {
                    if (Logger.IsInfoEnabled)
                        Logger.InfoFormat("Exception reading stderr: {0}", errEx.Message);
                }
                #endregion

                //
                // Reset start time of the task for proper calculation ot offset.
                //

                try
                {
                    if (taskInfo.TaskStartTimeInTicks > 0)
                    {
                        m_remoteExecutionTaskStartTime = new DateTime(taskInfo.TaskStartTimeInTicks);
                    }
                }
                catch (Exception ex)
                {
                    if (Logger.IsErrorEnabled)
                        Logger.ErrorFormat(" *** NOTE *** Failed to reset start time of the execution task. Error: {0}", ex.Message);
                }

                try
                {
                    //
                    // Write out the output file
                    //
                    createPartialExecutionTaskInfo(exitCode, m_domain, m_userName, exeTasInfo);
                }
                catch (Exception ex)
                {
                    if (Logger.IsErrorEnabled)
                        Logger.ErrorFormat(" *** NOTE *** Failed to create partial execution task info. Will set some default values. Error: {0}", ex.Message);

                    if (Logger.IsInfoEnabled)
                        Logger.InfoFormat("Setting Exit Code to: {0}", exitCode);

                    DateTime endTime = System.DateTime.Now;
                    remoteExecutionTaskUtil.ExitCode = exitCode;
                    remoteExecutionTaskUtil.TaskID = Convert.ToString(this.TaskID);
                    remoteExecutionTaskUtil.ErrorString = m_errorString;
                    remoteExecutionTaskUtil.OutputString = m_outputString;
                    remoteExecutionTaskUtil.ProcessStartTime = m_remoteExecutionTaskStartTime.ToString(DATE_FORMAT);
                    remoteExecutionTaskUtil.ProcessFinishTime = endTime.ToString(DATE_FORMAT);
                }
                
                //
                //  Clean up script, wrap script if left around, stdout file and stderr file
                //
                try
                {
                    Logger.WarnFormat("Deleting script file: {0}", theScript);
                    if (File.Exists(theScript))
                    {
                        File.Delete(theScript);
                    }

                    String wrapScript = Path.Combine(Path.GetDirectoryName(theScript), "wrap_" + Path.GetFileNameWithoutExtension(theScript) + EXT_BAT);
                    if (File.Exists(wrapScript))
                    {
                        Logger.WarnFormat("Deleting temp script file: {0}", wrapScript);
                        File.Delete(wrapScript);
                    }
                    if (File.Exists(taskInfo.OutputFileName))
                    {
                        Logger.WarnFormat("Deleting output file: {0}", taskInfo.OutputFileName);
                        File.Delete(taskInfo.OutputFileName);
                    }
                    if (File.Exists(taskInfo.ErrorFileName))
                    {
                        Logger.WarnFormat("Deleting error file: {0}", taskInfo.ErrorFileName);
                        File.Delete(taskInfo.ErrorFileName);
                    }
                }
                catch (Exception ex)
                {
                    Logger.WarnFormat("Files Deletion failed:{0}", ex.Message);
                }

                return exeTasInfo;
            }
            catch (Exception e)
            {
                createPartialExecutionTaskInfo(-1, this.m_domain, this.m_userName, exeTasInfo);

                if (Logger.IsWarnEnabled)
                    Logger.WarnFormat("ProcessAsUser: Launch_Task_With_WindowsScheduledTask: [{0}]", e.Message);
            }

            exeTasInfo.setReturnCode(-1);
            return exeTasInfo;
        }

        private static string QuoteStringIfNeeded(string str)
        {
            String cmdWquote = "";

            if (string.IsNullOrEmpty(str))
                str = ""; // it is possible the passed in string is null however we want to make it ""

            int index = str.IndexOf(' ');
            int idx1 = str.IndexOf('"');
            if (index >= 0 || idx1 >= 0)
            {
                cmdWquote = "\"" + str.Replace("\"", DOUBLE_QUOTE_ESCAPE) + "\"";
            }
            else
            {
                cmdWquote = str;
            }
            return cmdWquote;
        }

		#region remote launch methods

        private bool GVLaunchNew(RemoteExecutionTarget target, RemoteExecutionTaskInfo remoteExecutionTaskInfoLocalProc)
        {
            int dwWaitTime = m_timeout * 1000;  // m_timeout is in second
            int exitCode = -1;

            bool IOk = true;

            if (Logger.IsInfoEnabled)
                Logger.InfoFormat("GVLaunchNew:IN (\"{0}\")", target.IP);

            string msiFile = Utility.ApplianceBaseDirectory + "\\cache\\" + m_command;
            string outputPath = Utility.ApplianceBaseDirectory + "\\temp\\" + target.IP + "_out.txt";
            string exitCodePath = Utility.ApplianceBaseDirectory + "\\temp\\" + target.IP + "_exitcode.txt";
            try
            {
                uint exceptionCode = 0;
                String remoteNativePathBuff = string.Empty;
                String remoteNetPathBuff = string.Empty;

                string execCredUser = this.m_domain_and_user;
                string execCredPwd = this.m_password;
                string extraFiles = string.Empty;

                exceptionCode = 0;

                exitCode = RunRemoteCmd(target.IP, msiFile, m_commandLine, m_domain_and_user, m_password, execCredUser, execCredPwd, extraFiles, outputPath, exitCodePath, remoteNativePathBuff, remoteNetPathBuff, 3, dwWaitTime, 0, ref exceptionCode);
                m_outputString = (new RemoteExecutionTaskUtil(Logger)).ReadTruncatedStdOut(outputPath);
                if ( Logger.IsInfoEnabled )
                {
                    Logger.DebugFormat("GV Launch Result:ret:{0} exceptionCode:{1}", exitCode, exceptionCode);
                }
            }
            catch (Exception ex)
            {
                if ( Logger.IsDebugEnabled )
                {
                    Logger.DebugFormat("GV Launch Failed: (\"{0}\")", ex.Message);
                }
                return false;
            }

            if (exitCode == 0)
            {
                createPartialExecutionTaskInfo(exitCode, m_domain, m_userName, remoteExecutionTaskInfoLocalProc);
                if (target.providedCredsFailed)
                {
                	addRemainingInfoToRemoteExecutionTaskInfo(target.URI, m_domain_and_user, 0, NLocalMsg.Get_Exception_String("AG_ERR_REMO_047"),  remoteExecutionTaskInfoLocalProc);
                    CreateActivityResultData(remoteExecutionTaskInfoLocalProc);
                }
                else
                {
                	addRemainingInfoToRemoteExecutionTaskInfo(target.URI, m_domain_and_user, 0, NLocalMsg.Get_Exception_String("AG_ERR_REMO_033"), remoteExecutionTaskInfoLocalProc);
                    CreateActivityResultData(remoteExecutionTaskInfoLocalProc);
                }
            }
            else
            {
                //Executable failed, so attempt to use Psexec
                IOk = false;
            }

            if (Logger.IsInfoEnabled)
                Logger.InfoFormat("GVLaunchNew:OUT ret:{0}", IOk);

            return IOk;
        }

		private bool GVLaunch(RemoteExecutionTarget target, RemoteExecutionTaskInfo remoteExecutionTaskInfoLocalProc)
		{
			int dwWaitTime = m_timeout*1000;  // m_timeout is in second
			int exitCode = -1;
            String exceptionMessage = string.Empty;

            bool IOk = true;

			if ( Logger.IsInfoEnabled )
				Logger.InfoFormat("Attempting GV Launch before PsexecLaunch (\"{0}\")", target.IP);


			String msiFile   = Utility.ApplianceBaseDirectory + "\\cache\\" + m_command;
			try
			{
                String localExeBuff      = msiFile;

                exitCode = InstallMSI(target.IP, localExeBuff, m_commandLine,
                m_domain_and_user,
                m_password,
                3,
                 ref exceptionMessage, dwWaitTime);
               
				if ( Logger.IsInfoEnabled )
				{
					Logger.DebugFormat("GV Launch Result: (\"{0}\")", exitCode);
				}
			}
			catch (Exception ex)
			{
				if ( Logger.IsDebugEnabled )
				{
					Logger.DebugFormat("GV Launch Failed: (\"{0}\")", ex.Message);
				}
				return false;
			}

			if ( exitCode == 0 )
			{
                createPartialExecutionTaskInfo(exitCode, m_domain, m_userName, remoteExecutionTaskInfoLocalProc);
                if (target.providedCredsFailed)
                {
                	addRemainingInfoToRemoteExecutionTaskInfo(target.URI, m_domain_and_user, 0, NLocalMsg.Get_Exception_String("AG_ERR_REMO_047"),  remoteExecutionTaskInfoLocalProc);
                    CreateActivityResultData(remoteExecutionTaskInfoLocalProc);
                }
                else
                {
                	addRemainingInfoToRemoteExecutionTaskInfo(target.URI, m_domain_and_user, 0, NLocalMsg.Get_Exception_String("AG_ERR_REMO_033"), remoteExecutionTaskInfoLocalProc);
                    CreateActivityResultData(remoteExecutionTaskInfoLocalProc);
                }
			}
			else
			{
				//Executable failed, so attempt to use Psexec
				IOk = false;
			}
			return IOk;
		}

        // the remote call does not support cancel, by using a Task we are able to continue after the timeout
        int GetRemoteDirsWithTimeout(string pwcServer,
                                             string pwcAdminUsername, string pwcAdminPassword,
                                                int iLogOptions,
                                                System.Text.StringBuilder remoteDirectoryNativePath,
                                                System.Text.StringBuilder remoteDirectoryNetworkPath,
                                                ref uint exceptionCode,
                                                int timeoutValueMS,
                                                ref bool bTimedOut
                                     )
        {
            int rc = 0;
            uint localExceptionCode =0;
            bTimedOut = false;

            Action GetRemoteDirsTask = () =>
            {
                rc = GetRemoteDirs(pwcServer, pwcAdminUsername, pwcAdminPassword, iLogOptions, remoteDirectoryNativePath, remoteDirectoryNetworkPath, ref localExceptionCode);
            };
            Task task = Task.Factory.StartNew(GetRemoteDirsTask);
            bool isOk = task.Wait(timeoutValueMS);
            if (!isOk)
            {
                bTimedOut = true;
                rc = -1;
            }
            else
            {
                exceptionCode = localExceptionCode;
            }

            return rc;
        }

        private void GVexecLaunch(RemoteExecutionTarget target)
        {
            if (Logger.IsInfoEnabled)
                Logger.InfoFormat("GVexecLaunch:IN IP:{0}", target.IP);

            uint exceptionCode = 0;

            WNetConnection wnetConnection = null;

            bool isDirectoryCreated = false;
            String targetPath = target.FullTargetDir;

            try
            {
                RemoteExecutionTaskInfo remoteExecutionTaskInfoLocalProc = new RemoteExecutionTaskInfo(Logger);

                remoteExecutionTaskInfoLocalProc.ResultsOutputLimitSize = this.m_resultsOutputLimitSize;
                remoteExecutionTaskInfoLocalProc.ResultsOutputFileUncompressedLimitSize = this.m_resultsOutputFileUncompressedLimitSize;

                //
                // When executing as a service, we won't have any credentials set.  We will need
                // to obtain the credentials that this service is running as.
                //
                if (String.IsNullOrEmpty(m_domain_and_user) && !String.IsNullOrEmpty(CredentialsConfig.Instance.AgentUserName))
                {
                    Logger.InfoFormat("GVexecLaunch: No credentials were supplied using credentials from the config.");

                    m_domain_and_user = CredentialsConfig.Instance.AgentUserName;
                    m_password = CredentialsConfig.Instance.AgentPassword;
                }

                //
                // Do not call Launch methods on the PROBE for "AdvancedSoftwareDistribution" tasks which are of EXE type
                //
                bool isPartOfAgent = ApplianceConfig.AgentDeployType.WINAGENT != ApplianceConfig.Instance.DeployType;
                if (isPartOfAgent && !String.IsNullOrEmpty(m_command) &&
                   m_command.IndexOf(EXT_EXE, StringComparison.CurrentCultureIgnoreCase) != -1)
                {
                    if (ApplianceConfig.Instance.UseGVExec == true &&
                        true == GVLaunchNew(target, remoteExecutionTaskInfoLocalProc))
                    {
                        return;
                    }
                    else if (true == GVLaunch(target, remoteExecutionTaskInfoLocalProc))
                    {
                        return;
                    }
				}

				//  calling GetRemoteDirs eliminates the additional process created by using CheckPath built into the wmiGetDirs command
				//  this function is created specifically to avoid high thread count on the target during rexec
				System.Text.StringBuilder remoteDirectoryNativePath = new System.Text.StringBuilder(255);
				System.Text.StringBuilder remoteDirectoryNetworkPath = new System.Text.StringBuilder(255);

                //
                // connect to hostname with username and password then get remote directories.
                //

                int dwTimeout = 20000;
                bool isTimedOut = false;

                if (Logger.IsDebugEnabled)
                    Logger.DebugFormat("Calling GetRemoteDirsWithTimeout IP:{0} timeout:{1}ms", target.IP, dwTimeout);

                int returnValue = this.GetRemoteDirsWithTimeout(target.IP, m_domain_and_user, m_password, 3, remoteDirectoryNativePath, remoteDirectoryNetworkPath, ref exceptionCode, dwTimeout, ref isTimedOut);

                if (returnValue == (-1) && isTimedOut == true)
                {
                    if (Logger.IsErrorEnabled)
                        Logger.ErrorFormat("GetRemoteDirsWithTimeout IP:{0} timed out after {1}ms", target.IP, dwTimeout);

                    createPartialExecutionTaskInfo(returnValue, m_domain, m_userName, remoteExecutionTaskInfoLocalProc);

                    // set process return code to timeout specific return code.
                    remoteExecutionTaskInfoLocalProc.setReturnCode(TIMEOUT_ERROR_CODE);

                    addRemainingInfoToRemoteExecutionTaskInfo(target.URI, m_domain_and_user, 204, NLocalMsg.Get_Exception_String("AG_ERR_REMO_051"), remoteExecutionTaskInfoLocalProc);
                    CreateActivityResultData(remoteExecutionTaskInfoLocalProc);
                    return;
                }

                //
                // Get the Agent's Root directory, then try to locate the item given
                // the native path.
                //
                DirectoryInfo dirInfo = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                DirectoryInfo rootDirInfo = dirInfo.Parent;
                String sourceServiceControlDirectory = rootDirInfo.FullName;
                String agentCachePath = rootDirInfo.FullName + "\\" + Keys.AgentCacheDirectory;

                string remoteExeBuff = string.Empty;
                string remoteArgBuff = string.Empty;

                GVFixCommandLine(ref remoteExeBuff, ref remoteArgBuff, remoteDirectoryNativePath.ToString(), agentCachePath);

                uint logOptions = 1;
                //
                // If these are GV exec calls then these values will be ignored
                //
                string execCredUser = m_domain_and_user;
                string execCredPwd  = m_password;
                string extraFiles   = string.Empty;

                string scriptDir = Utility.ApplianceBaseDirectory + "\\" + Keys.AgentLogDirectory + "\\RemoteExecutionScripts\\" + target.IP;
                Utility.CreateDirectoriesAsNeeded(scriptDir);
                String outputPath = Path.Combine(scriptDir, "process_output.txt");
                String exitCodePath = Path.Combine(scriptDir, "process_exitCode.txt");

                if (Logger.IsDebugEnabled)
                    Logger.DebugFormat("GVexecLaunch: using path for remote process logging: {0}", scriptDir);

                String remoteExeFullBuff = Path.Combine(agentCachePath, m_command);
                bool scriptUpdatedToUse64Bit = CheckForBranovikTag(remoteExeFullBuff, "BRANOVIK-USE-64BIT-WHEN-POSSIBLE");

                if (scriptUpdatedToUse64Bit)
                {
                    logOptions |= 16;
                    if (Logger.IsInfoEnabled)
                        Logger.InfoFormat("BRANOVIK-USE-64BIT-WHEN-POSSIBLE status:{0}", scriptUpdatedToUse64Bit);

                }

                try
                {
                    File.Delete(outputPath);
                }
                catch (Exception) { }

                try
                {
                    File.Delete(exitCodePath);
                }
                catch (Exception) { }

                String payload = String.Empty;
                int index;
                ExeFile xfile = null;
                String temp = null;

                for (index = 0; index < m_fileToTransfer.Count; index++)
                {
                    xfile = (ExeFile)m_fileToTransfer[index];

                    temp = sourceServiceControlDirectory + "\\" + Keys.AgentCacheDirectory + "\\" + xfile.Name;

                    payload = payload + temp;

                    if (index < m_fileToTransfer.Count - 1)
                    {
                        payload = payload + ",";
                    }
                }

                int exitCode = RunRemoteCmd(target.IP, remoteExeBuff, remoteArgBuff,
                                            m_domain_and_user, m_password,
                                            execCredUser, execCredPwd, payload, 
                                            outputPath, exitCodePath, remoteDirectoryNetworkPath.ToString(), remoteDirectoryNativePath.ToString(),
                                            3, -1, logOptions, ref exceptionCode);
                m_outputString = (new RemoteExecutionTaskUtil(Logger)).ReadTruncatedStdOut(outputPath);
                if (exitCode == 0)
                {
                    string sExitCodeStdOutContent = (new RemoteExecutionTaskUtil(Logger)).ReadTruncatedStdOut(exitCodePath);
                    if (sExitCodeStdOutContent != null)
                    {
                        Logger.InfoFormat("exitCode string: " + sExitCodeStdOutContent);
                        String[] words = sExitCodeStdOutContent.Split(new Char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
                        if (words.Length > 1)
                        {
                            int.TryParse(words[1], out exitCode);
                            Logger.InfoFormat("exitCode value: " + exitCode.ToString());
                        }
                    }
                }

                createPartialExecutionTaskInfo(exitCode, m_domain, m_userName, remoteExecutionTaskInfoLocalProc);

                if (exitCode == 0)
                {
                    if (target.providedCredsFailed)
                    {
                        addRemainingInfoToRemoteExecutionTaskInfo(target.URI, m_domain_and_user, 0, NLocalMsg.Get_Exception_String("AG_ERR_REMO_047"), remoteExecutionTaskInfoLocalProc);
                    }
                    else
                    {
                        addRemainingInfoToRemoteExecutionTaskInfo(target.URI, m_domain_and_user, 0, NLocalMsg.Get_Exception_String("AG_ERR_REMO_033"), remoteExecutionTaskInfoLocalProc);
                    }
                }
                else if (exitCode == TIMEOUT_ERROR_CODE)
                {
                    // set process return code to timeout specific return code.
                    remoteExecutionTaskInfoLocalProc.setReturnCode(TIMEOUT_ERROR_CODE);

                    addRemainingInfoToRemoteExecutionTaskInfo(target.URI, m_domain_and_user, 204, NLocalMsg.Get_Exception_String("AG_ERR_REMO_051"), remoteExecutionTaskInfoLocalProc);
                }
                else
                {
                    // ERROR_EXITCODE_FAILURE
                    addRemainingInfoToRemoteExecutionTaskInfo(target.URI, m_domain_and_user, 104, NLocalMsg.Get_Exception_String("AG_ERR_REMO_043", 3), remoteExecutionTaskInfoLocalProc);
                }
                CreateActivityResultData(remoteExecutionTaskInfoLocalProc);
            }
            catch (Exception ex)
            {
                if (Logger.IsErrorEnabled)
                    Logger.Error("[" + m_threadId + "] PsexecLaunch: Exception caught. ", ex);

                throw ex;
            }
            finally
            {
                TargetDeviceCleanup(null, wnetConnection, isDirectoryCreated, targetPath);
                
                // clean up any left over remote execution files
                try
                {
                    if (m_64bit)
                    {
                        RemoveRemoteFiles(wnetConnection, targetPath.Replace(SYS32DIR, SYS64DIR));
                    }
                }
                catch (Exception) { }

                if (wnetConnection != null)
                {
                    wnetConnection.Disconnect();
                }
            } // finally
        }

        private void PsexecLaunch(RemoteExecutionTarget target)
        {
            if (Logger.IsInfoEnabled)
                Logger.InfoFormat("PsexecLaunch(\"{0}\")", target.IP);

            bool local = target.isLocal;
            WNetConnection wnetConnection = null;

            bool bDirectoryCreated = false;
            String targetPath = target.FullTargetDir;

            try
            {
                RemoteExecutionTaskInfo remoteExecutionTaskInfoLocalProc = new RemoteExecutionTaskInfo(Logger);

                remoteExecutionTaskInfoLocalProc.ResultsOutputLimitSize = this.m_resultsOutputLimitSize;
                remoteExecutionTaskInfoLocalProc.ResultsOutputFileUncompressedLimitSize = this.m_resultsOutputFileUncompressedLimitSize;

                //
                // When executing as a service, we won't have any credentials set.  We will need
                // to obtain the credentials that this service is running as.
                //
                if (String.IsNullOrEmpty(m_domain_and_user) && !String.IsNullOrEmpty(CredentialsConfig.Instance.AgentUserName))
                {
                    if ( Logger.IsInfoEnabled )
                        Logger.InfoFormat("PsexecLaunch(\"{0}\")", "No credentials were supplied using credentials from the config.");

                    m_domain_and_user = CredentialsConfig.Instance.AgentUserName;
                    m_password        = CredentialsConfig.Instance.AgentPassword;
                }

                bool psexecEnabled = true;

                //
                // Do not call Launch methods on the PROBE for "AdvancedSoftwareDistribution" tasks which are of EXE type
                //
                bool isPartOfAgent = ApplianceConfig.AgentDeployType.WINAGENT != ApplianceConfig.Instance.DeployType;
                if (isPartOfAgent && !String.IsNullOrEmpty(m_command) &&
                   m_command.IndexOf(EXT_EXE, StringComparison.CurrentCultureIgnoreCase) != -1)
                {
                    if (ApplianceConfig.Instance.UseGVExec == true && 
                        true == GVLaunchNew(target, remoteExecutionTaskInfoLocalProc))
                    {
                        return;
                    }
                    else if (true == GVLaunch(target, remoteExecutionTaskInfoLocalProc))
                    {
                        return;
                    }

                    psexecEnabled = false;
                }


				//
				// validate paths on remote device
				//
				wnetConnection = new WNetConnection(m_domain_and_user, m_password, target.IP, target.Drive);

				//
				// determine if this target is 32- or 64-bit so we can copy
				// the files appropriately to ensure desired functionality on both targets
				//
				m_64bit = false;
				System.Text.StringBuilder targetPath64 = new System.Text.StringBuilder();
				targetPath64.AppendFormat(@"\\{0}\{1}\{2}", target.IP, ADMIN, SYS64DIR);
				if (FileIOHelper.DirectoryExists(wnetConnection, targetPath64.ToString()))
				{
					m_64bit = true;

					if ( Logger.IsDebugEnabled )
						Logger.Debug("Target O/S is 64-bit.");
				}
		
				string remoteDirectoryNative;
				// check target commandLine 
				if (m_64bit)
				{
					remoteDirectoryNative = SYS32DIR;
				}
				else
				{ // 32-bit
					remoteDirectoryNative =SYS32DIR;
				}

				if (m_workingDir != "")
				{
					remoteDirectoryNative = remoteDirectoryNative + "\\" + m_workingDir;
				}
				
				targetPath = @"\\" + target.IP + "\\" + target.Drive + @"\" + remoteDirectoryNative;

                //
                //  Create work directory if it doesn't exist
                //
                if (!FileIOHelper.DirectoryExists(wnetConnection, targetPath) && !String.IsNullOrEmpty(m_workingDir))
                {
                    try
                    {
                        FileIOHelper.CreateDiretory(wnetConnection, targetPath);

                        System.Threading.Thread.Sleep(5000);
                        bDirectoryCreated = true;
                    }

                    catch (Exception e)
                    {
                        if (Logger.IsErrorEnabled)
                            Logger.ErrorFormat("PsexecLaunch: Exception caught when remotely create directory. Error = {0}", e.Message);
                    }
                }

				CopyFilesFromCacheToTarget(target, wnetConnection, true);

				if (m_64bit == true)
				{
                    target.workDir = SYS64DIR;

                      if (Logger.IsDebugEnabled)
                          Logger.DebugFormat("Copying to SYSWOW64 dir.");

					CopyFilesFromCacheToTarget(target, wnetConnection, true);

				}
				
				FixCommandLine();

                if (Logger.IsDebugEnabled)
                    Logger.DebugFormat("[" + m_threadId + "] Launch: launch command : {0} TargetIP = {1}", m_remoteCommandLine, target.IP);

                string psexecPath = Path.Combine(Utility.GetBinFolder(), ApplianceConfig.Instance.PsexecFileName);

                //
                // Note: -accepteula is mandatory parameter, Psexec will prompt for an end user licence agreement (EULA) if not provided.
                // And the program flow will get blocked at this point. This will prevent a blocking behavior.
                //

                String cmdLine = "-accepteula " + (local ? "" : @"\\" + target.IP) + (local ? "" : @" -s -u " + QuoteStringIfNeeded(m_domain_and_user))
                         + (local ? "" : (@" -p " + QuoteStringIfNeeded(m_password))) + " " + m_remoteCommandLine;

                String cmdLineLog = "-accepteula " + (local ? "" : @"\\" + target.IP) + (local ? "" : @" -s -u " + QuoteStringIfNeeded(m_domain_and_user))
                         + (local ? "" : " -p somePassword") + " " + m_remoteCommandLine;

				bool timeout = false;
				int  exitCode = LaunchLocalProcess(target.URI, psexecPath, cmdLine, cmdLineLog, null, false, out timeout);
                bool readOutput = ReadPsexecOutput(wnetConnection, targetPath);

				if ((exitCode != (-1)) && (true == psexecEnabled))
				{
					if ((exitCode != 0) && !local && !readOutput && !timeout)
					{
						try
						{
							Thread.Sleep(30*1000); //sleep 30s
                        }
                        catch (Exception)
						{
						}

						if ( Logger.IsInfoEnabled )
							Logger.Info("Retrying Psexec without -s option");

						//didn't work, retry without "-s"
						cmdLine = "-accepteula " + @"\\" + target.IP + @" -u " + QuoteStringIfNeeded(m_domain_and_user) 
							+ @" -p " + QuoteStringIfNeeded(m_password) + " " + m_remoteCommandLine;
						
                        cmdLineLog = "-accepteula " + @"\\" + target.IP + @" -u " + QuoteStringIfNeeded(m_domain_and_user) 
                            + @" -p somePassword " + m_remoteCommandLine;
						
                        exitCode = LaunchLocalProcess(target.URI, psexecPath, cmdLine, cmdLineLog, null, false);
						
                        createPartialExecutionTaskInfo(exitCode, m_domain, m_userName, remoteExecutionTaskInfoLocalProc);

                        if (exitCode == 0)
                        {
                            if (target.providedCredsFailed)
                            {
                                addRemainingInfoToRemoteExecutionTaskInfo(target.URI, m_domain_and_user, 0, NLocalMsg.Get_Exception_String("AG_ERR_REMO_047"), remoteExecutionTaskInfoLocalProc);
                                CreateActivityResultData(remoteExecutionTaskInfoLocalProc);
                            }
                            else
                            {
                                addRemainingInfoToRemoteExecutionTaskInfo(target.URI, m_domain_and_user, 0, NLocalMsg.Get_Exception_String("AG_ERR_REMO_033"), remoteExecutionTaskInfoLocalProc);
                                CreateActivityResultData(remoteExecutionTaskInfoLocalProc);
                            }
                        }
                        else if (exitCode == TIMEOUT_ERROR_CODE)
                        {
                        	// set process return code to timeout specific return code.
                            remoteExecutionTaskInfoLocalProc.setReturnCode(TIMEOUT_ERROR_CODE);

                            addRemainingInfoToRemoteExecutionTaskInfo(target.URI, m_domain_and_user, 204, NLocalMsg.Get_Exception_String("AG_ERR_REMO_051"), remoteExecutionTaskInfoLocalProc);
                            CreateActivityResultData(remoteExecutionTaskInfoLocalProc);
                        }
                        else
                        {
                        	// ERROR_EXITCODE_FAILURE
                            addRemainingInfoToRemoteExecutionTaskInfo(target.URI, m_domain_and_user, 104, NLocalMsg.Get_Exception_String("AG_ERR_REMO_043", 3), remoteExecutionTaskInfoLocalProc);
                            CreateActivityResultData(remoteExecutionTaskInfoLocalProc);
                        }
					}
					else
					{
						// first attempt
						createPartialExecutionTaskInfo(exitCode, m_domain, m_userName, remoteExecutionTaskInfoLocalProc);

                        if (exitCode == 0)
                        {
                            if (target.providedCredsFailed)
                            {
                            	addRemainingInfoToRemoteExecutionTaskInfo(target.URI, m_domain_and_user, 0, NLocalMsg.Get_Exception_String("AG_ERR_REMO_047"), remoteExecutionTaskInfoLocalProc);
                                CreateActivityResultData(remoteExecutionTaskInfoLocalProc);
                            }
                            else
                            {
                            	addRemainingInfoToRemoteExecutionTaskInfo(target.URI, m_domain_and_user, 0, NLocalMsg.Get_Exception_String("AG_ERR_REMO_033"), remoteExecutionTaskInfoLocalProc);
                                CreateActivityResultData(remoteExecutionTaskInfoLocalProc);
                            }
                        }
                        else if (exitCode == TIMEOUT_ERROR_CODE)
                        {
                        	// set process return code to timeout specific return code.
                            remoteExecutionTaskInfoLocalProc.setReturnCode(TIMEOUT_ERROR_CODE);

                        	addRemainingInfoToRemoteExecutionTaskInfo(target.URI, m_domain_and_user, 204, NLocalMsg.Get_Exception_String("AG_ERR_REMO_051"), remoteExecutionTaskInfoLocalProc);
                            CreateActivityResultData(remoteExecutionTaskInfoLocalProc);
                        }
                        else
                        {
                        	// ERROR_EXITCODE_FAILURE
                            addRemainingInfoToRemoteExecutionTaskInfo(target.URI, m_domain_and_user, 104, NLocalMsg.Get_Exception_String("AG_ERR_REMO_043", 3), remoteExecutionTaskInfoLocalProc);
                            CreateActivityResultData(remoteExecutionTaskInfoLocalProc);
                        }
                    }
                }
                else if (exitCode == TIMEOUT_ERROR_CODE)
                {
                    // set process return code to timeout specific return code.
                    remoteExecutionTaskInfoLocalProc.setReturnCode(TIMEOUT_ERROR_CODE);
                    addRemainingInfoToRemoteExecutionTaskInfo(target.URI, m_domain_and_user, 204, NLocalMsg.Get_Exception_String("AG_ERR_REMO_051"), remoteExecutionTaskInfoLocalProc);
                    CreateActivityResultData(remoteExecutionTaskInfoLocalProc);
                }
				else
				{
					// ERROR_EXITCODE_FAILURE
					createPartialExecutionTaskInfo(exitCode, m_domain, m_userName, remoteExecutionTaskInfoLocalProc);
                    addRemainingInfoToRemoteExecutionTaskInfo(target.URI, m_domain_and_user, 104, NLocalMsg.Get_Exception_String("AG_ERR_REMO_043", 3), remoteExecutionTaskInfoLocalProc);
                    CreateActivityResultData(remoteExecutionTaskInfoLocalProc);
				}
			}
            catch (Exception ex)
            {
                if (Logger.IsErrorEnabled)
                    Logger.Error("[" + m_threadId + "] PsexecLaunch: Exception caught. ", ex);

                throw ex;
            }
            finally
            {
                TargetDeviceCleanup(null, wnetConnection, bDirectoryCreated, targetPath);
                
                // clean up any left over remote execution files
                try
                {
                    if (m_64bit)
                    {
                        RemoveRemoteFiles(wnetConnection, targetPath.Replace(SYS32DIR, SYS64DIR));
                    }
                }
                catch (Exception) { }

                if (wnetConnection != null)
                {
                    wnetConnection.Disconnect();
                }
            } // finally
        }

        private bool ReadPsexecOutput(WNetConnection wnetConnection, String fullTargetDirectory)
        {
            bool releasePrivileges = true;

            try
            {
                //
                // Copy remote output file over to the local script directory.
                //
                String localCopyFile  = RemoteExecutionTaskUtil.GetScriptDir() + "\\" + RemoteExecutionTaskUtil.GetRemoteExecutionStdOutputFileName(TaskID);
                String localCopyFile1 = RemoteExecutionTaskUtil.GetScriptDir() + "\\" + GetPsexecOutputCaptureLogName();

                if (Logger.IsInfoEnabled)
                    Logger.Info("Grabbing the output file:" + GetPsexecOutputCaptureLogName() + " from:" + fullTargetDirectory);
                FileIOHelper.Copy(wnetConnection, fullTargetDirectory + "\\" + GetPsexecOutputCaptureLogName(), @"\\127.0.0.1\\" + localCopyFile);

                if (File.Exists(localCopyFile))
                {
                    m_outputString = (new RemoteExecutionTaskUtil(Logger)).ReadTruncatedStdOut(localCopyFile);
                }
                else
                {
                    if (Logger.IsInfoEnabled)
                        Logger.Info(localCopyFile1 + " not found.");
                }
            }
            catch (Exception fnfe)
            {
                if (Logger.IsDebugEnabled)
                    Logger.Debug(fnfe.Message);

                releasePrivileges = false;
            }

            return releasePrivileges;
        }//end of method

        private void RemoveRemoteFiles(WNetConnection wnetConnection, String targetPath)
        {
            if (null == wnetConnection)
            {
                return;
            }

            // remove files
            foreach (ExeFile xfile in m_fileToTransfer)
            {
                String filePath = targetPath + "\\" + xfile.Name;

                if (Logger.IsDebugEnabled)
                    Logger.DebugFormat("Removing distribution file: {0}", filePath);

                try
                {
                    if (FileIOHelper.FileExists(wnetConnection, filePath))
                    {
                        FileIOHelper.Delete(wnetConnection, filePath);
                    }
                }
                catch { }
            }
        }
        
		private void createPartialExecutionTaskInfo(int IN_rc, String IN_m_domain,
			String IN_m_userName, RemoteExecutionTaskInfo IN_remoteExecutionTaskInfo)
		{
			DateTime endTime = System.DateTime.Now;

            if (Logger.IsInfoEnabled)
                Logger.InfoFormat("Setting ExitCode to: {0}", IN_rc);
			
			remoteExecutionTaskUtil.ExitCode = IN_rc;
            remoteExecutionTaskUtil.TaskID = Convert.ToString(this.TaskID);

            if (Logger.IsDebugEnabled)
                Logger.InfoFormat("stderr content: {0}", m_errorString);
			remoteExecutionTaskUtil.ErrorString = m_errorString;

            if (Logger.IsDebugEnabled)
                Logger.InfoFormat("stdout content: {0}", m_outputString);
			remoteExecutionTaskUtil.OutputString = m_outputString;

			remoteExecutionTaskUtil.ProcessStartTime  = m_remoteExecutionTaskStartTime.ToString(DATE_FORMAT);
			remoteExecutionTaskUtil.ProcessFinishTime = endTime.ToString(DATE_FORMAT);

			String outputFileName = CreateProcessOutputFile(IN_m_domain + "\\" + IN_m_userName);
            FileInfo writtenFile  = remoteExecutionTaskUtil.WriteOutputFile(outputFileName);
			IN_remoteExecutionTaskInfo.setProcessExecutionOutputFile(writtenFile, BuildAccountWithDomain());
		}//end of createPartialExecutionTaskInfo

        public string CreateProcessOutputFile(string accountWithDomain)
        {
            try
            {
                // delete any files older than 4 hours
                string scriptDir = string.Empty;

                try
                {
                    scriptDir = RemoteExecutionTaskUtil.GetScriptDir();
                    if (!Directory.Exists(scriptDir))
                    {
                        Directory.CreateDirectory(scriptDir);
                    }
                    else
                    {
                        String[] files = System.IO.Directory.GetFiles(scriptDir, "Task-*");
                        foreach (String fileWithPath in files)
                        {
                            System.IO.FileInfo fa = new System.IO.FileInfo(fileWithPath);
                            DateTime dtAfter4Hr = fa.LastWriteTime + new TimeSpan(0, 4, 0, 0); 
                            if (DateTime.Compare(dtAfter4Hr, DateTime.Now) < 0)
                            {
                                Logger.Debug("Deleting file:" + fa);
                                try
                                {
                                    fa.Delete();
                                }
                                catch (Exception)
                                {
                                }
                            }
                        }
                    }
                }
                catch (Exception exx)
                {
                    Logger.Error("Failed to delete file {0}", exx);
                }

                String prefixFileName = scriptDir + "\\" + "Task-" + this.TaskID;
                String outputFilename = prefixFileName + "-Output";

                if (File.Exists(outputFilename))
                {
                    try
                    {
                        File.Delete(outputFilename);
                        System.Threading.Thread.Sleep(30000);
                    }
                    catch (Exception)
                    {
                    }
                }
                using (FileStream fs = File.Create(outputFilename))
                {
                }
                Logger.InfoFormat("Created outputfile:{0}", outputFilename);

                try
                {
                    if (!String.IsNullOrEmpty(accountWithDomain) && !accountWithDomain.Equals(@"\"))
                    {
                        FileSecurity fileSecurity = System.IO.File.GetAccessControl(outputFilename);
                        fileSecurity.AddAccessRule(new FileSystemAccessRule(accountWithDomain,
                                                                            FileSystemRights.FullControl,
                                                                            AccessControlType.Allow));

                        System.IO.File.SetAccessControl(outputFilename, fileSecurity);
                    }
                }
                catch (Exception exx)
                {
                    Logger.InfoFormat("Failed to Apply domain polices for created file:" + exx.Message);                
                }

                Logger.InfoFormat("Applied domain polices for created file.");

                return outputFilename;
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to write the Launch file.Exception: {0}", ex);
                throw ex;
            }
        }

		#endregion

		protected override void Launch()
		{
            if (Logger.IsDebugEnabled)
                Logger.DebugFormat(".Launch() begin");

			base.Launch();

            timeoutWatcher.Start();

			RemoteExecutionTaskInfo remoteExecutionTaskInfoLanchError;
            RemoteExecutionTaskInfo remoteExecutionTaskInfoScripExec;

            foreach (RemoteExecutionTarget target in m_Target2List)
			{
                remoteExecutionTaskInfoLanchError = new RemoteExecutionTaskInfo(Logger);
                remoteExecutionTaskInfoLanchError.ResultsOutputLimitSize = this.m_resultsOutputLimitSize;
                remoteExecutionTaskInfoLanchError.ResultsOutputFileUncompressedLimitSize = this.m_resultsOutputFileUncompressedLimitSize;

				if(StatusMachine.Instance.Status == AgentStatus.Stop)
                {
					break;
                }

				if(target.IsValid || target.isLocal == true)
				{
                    
                    if (m_taskType == RemoteExecutionType.ScriptExec)
                    {
                        remoteExecutionTaskInfoScripExec = new RemoteExecutionTaskInfo(Logger);
                        remoteExecutionTaskInfoScripExec.setTargetIP(target.URI);
                        remoteExecutionTaskInfoScripExec.setUserName(target.TaskDomainAndUserName);
                        
                         //
                         // Adding the Current Running Task to the DownTimerTaskList in DownTimeHandler
                         //
                        if (m_agentOnExecuteDownTime)
                            remoteExecutionTaskInfoScripExec.setStatusString(RemoteExecutionTaskKeys.T_ACTIVITY_IN_PROGRESS_DOWNTIME);
                        else
                            remoteExecutionTaskInfoScripExec.setStatusString(RemoteExecutionTaskKeys.T_ACTIVITY_IN_PROGRESS);
                        

                        remoteExecutionTaskInfoScripExec.setDescription(NLocalMsg.Get_Exception_String("AG_ERR_REMO_040"));
                        remoteExecutionTaskInfoScripExec.setTaskId(this.m_taskID);

                        SubmitInProgresssRemoteExecutionTaskResult(remoteExecutionTaskInfoScripExec);

                        addTaskToDownTimeList(m_taskID);
                    
                    }// end of if SCRIPT_EXEC


					// determine if local first
					bool local = target.isLocal;

                    if (target.TaskAccount != null)
                    {
                        m_userName = m_domain_and_user = target.TaskAccount.UserName;
                        m_domain = target.TaskAccount.Domain;
                        m_password = target.TaskAccount.Password;

                        //Need to append the domain name which is not part of account, so GVExe will
                        // work when used.
                        if (!String.IsNullOrEmpty(m_domain))
                        {
                            m_domain_and_user = m_domain + @"\" + m_domain_and_user;
                        }

                        if(!String.IsNullOrEmpty(m_domain_and_user))
                        {
                            if (Logger.IsDebugEnabled)
                                Logger.DebugFormat("Launch: {0}: Using credentials for user [{1}]", target.URI, m_domain_and_user);
                        }
                        else if (Logger.IsDebugEnabled)
                            Logger.DebugFormat("Launch: {0}: Using credentials for user [{1}]", target.URI, "LocalSystem");
                    }  
                    else
                    {
                        m_userName = null;
                        m_domain = null;
                        m_password = null;
                        m_domain_and_user = null;
                    }


                    try
                    {
                        if (Logger.IsDebugEnabled)
                            Logger.DebugFormat("m_usePsexec = {0}", m_usePsexec);
                        if (Logger.IsDebugEnabled)
                            Logger.DebugFormat("useGVexec = {0}", ApplianceConfig.Instance.UseGVExec);

                        if (local || (!local && !m_usePsexec && !ApplianceConfig.Instance.UseGVExec))
						{
                            if (local)
                            {
                                if (ApplianceConfig.Instance.Is64Bit)
                                {
                                    m_64bit = true;

                                    if (Logger.IsDebugEnabled)
                                        Logger.Debug("Target O/S is 64-bit.");
                                }
                                else
                                {
                                    m_64bit = false;

                                    if (Logger.IsDebugEnabled)
                                        Logger.Debug("Target O/S is not 64-bit.");
                                }
                            }
                            else
                            { // remote
                                WMIHelper.OSArchitecture ossys = WMIHelper.GetOSArchitecture(target.URI, target.TaskDomainAndUserName, target.TaskAccount.Password);

                                m_64bit = ((ossys == WMIHelper.OSArchitecture.X64) ? (true) : (false));

                                if (Logger.IsDebugEnabled)
                                {
                                    if (m_64bit)
                                    {
                                        if (Logger.IsDebugEnabled)
                                            Logger.Debug("Target O/S is 64-bit.");
                                        m_64bit = true;
                                    }
                                    else
                                    {
                                        m_64bit = false;

                                        if (Logger.IsDebugEnabled)
                                            Logger.Debug("Target O/S is not 64-bit.");
                                    }
                                }//end if debug 
                            } // end remote

                            target.OS_64Bit = m_64bit;
                            Launch(target);
						}
                        else if (ApplianceConfig.Instance.UseGVExec)
                        {
                            GVexecLaunch(target);
                        }
                        else
						{
                            PsexecLaunch(target);
						}
                    }
                    catch (WMIAccessDenyException wmie1)
                    {
                        
                        if (String.IsNullOrEmpty(this.m_userName) || String.IsNullOrEmpty(this.m_password))
                        {
                            setStartTimeAndFinishTimeForProcess(remoteExecutionTaskInfoLanchError);
                            addRemainingInfoToRemoteExecutionTaskInfo(target.URI, 
                                                                        m_domain_and_user, 
                                                                        103, 
                                                                        NLocalMsg.Get_Exception_String("AG_ERR_REMO_004",0) + (m_usePsexec || local ? "" : NLocalMsg.Get_Exception_String("AG_ERR_REME_018")),
                                                                        remoteExecutionTaskInfoLanchError);
                            CreateActivityResultData(remoteExecutionTaskInfoLanchError);
                        }
                        else
                        {
                            setStartTimeAndFinishTimeForProcess(remoteExecutionTaskInfoLanchError);
                            addRemainingInfoToRemoteExecutionTaskInfo(target.URI,
                                                                        m_domain_and_user,
                                                                        202,
                                                                        wmie1.Message + (m_usePsexec || local ? "" : NLocalMsg.Get_Exception_String("AG_ERR_REME_018")),
                                                                        remoteExecutionTaskInfoLanchError);
                            CreateActivityResultData(remoteExecutionTaskInfoLanchError);
                        }

                    }
                    catch (WMIUnreachableException wmie2)
                    {
                        if (String.IsNullOrEmpty(this.m_userName) || String.IsNullOrEmpty(this.m_password))
                        {
                            setStartTimeAndFinishTimeForProcess(remoteExecutionTaskInfoLanchError);
                            addRemainingInfoToRemoteExecutionTaskInfo(target.URI,
                                                                        m_domain_and_user,
                                                                        103, 
                                                                        NLocalMsg.Get_Exception_String("AG_ERR_REMO_004",0) + (m_usePsexec || local ? "" : NLocalMsg.Get_Exception_String("AG_ERR_REME_018")),
                                                                        remoteExecutionTaskInfoLanchError);
                            CreateActivityResultData(remoteExecutionTaskInfoLanchError);
                        }
                        else
                        {
                            setStartTimeAndFinishTimeForProcess(remoteExecutionTaskInfoLanchError);
                            addRemainingInfoToRemoteExecutionTaskInfo(target.URI,
                                                                        m_domain_and_user,
                                                                        202,
                                                                        wmie2.Message + (m_usePsexec || local ? "" : NLocalMsg.Get_Exception_String("AG_ERR_REME_018")),
                                                                        remoteExecutionTaskInfoLanchError);
                            CreateActivityResultData(remoteExecutionTaskInfoLanchError);
                        }

                    }
                    catch (Exception e1)
                    {
                        if (Logger.IsErrorEnabled)
                            Logger.ErrorFormat("[" + m_threadId + "] Launch: exception caught when executing task in {0}. Error = {1}", target.URI, e1.Message);

                        setStartTimeAndFinishTimeForProcess(remoteExecutionTaskInfoLanchError);
                        addRemainingInfoToRemoteExecutionTaskInfo(target.URI, m_domain_and_user, 201, e1.Message + (m_usePsexec || local ? "" : NLocalMsg.Get_Exception_String("AG_ERR_REME_018")), remoteExecutionTaskInfoLanchError);
                        CreateActivityResultData(remoteExecutionTaskInfoLanchError);
				    }
				}
				else
				{
                    setStartTimeAndFinishTimeForProcess(remoteExecutionTaskInfoLanchError);
                    addRemainingInfoToRemoteExecutionTaskInfo(target.URI, m_domain_and_user, 201, NLocalMsg.Get_Exception_String("AG_CPP_REMO_028") + ' ' + target.URI, remoteExecutionTaskInfoLanchError);
                    CreateActivityResultData(remoteExecutionTaskInfoLanchError);

                    if (Logger.IsInfoEnabled && target.InvalidMessage != null)
                        Logger.Info(target.InvalidMessage);
                    
				}
			}//end of foreach target

            if (Logger.IsDebugEnabled)
                Logger.DebugFormat(".Launch() end");
    	}//end of Launch

        private void addRemainingInfoToRemoteExecutionTaskInfo(String targetIP, String username, UInt32 statusCode, String description,
                                                        RemoteExecutionTaskInfo IN_remoteExecutionTaskInfo)
        {
            if (!String.IsNullOrEmpty(targetIP))
                IN_remoteExecutionTaskInfo.setTargetIP(targetIP);

            IN_remoteExecutionTaskInfo.setUserName(username);
            IN_remoteExecutionTaskInfo.setStatusCode(statusCode);
            if (!String.IsNullOrEmpty(description))
                IN_remoteExecutionTaskInfo.setDescription(description);

        }//end of addRemainingInfoToRemoteExecutionTaskInfo

        private void setStartTimeAndFinishTimeForProcess(RemoteExecutionTaskInfo IN_remoteExecutionTaskInfoLanchError)
        {
            DateTime endTime = System.DateTime.Now;

            IN_remoteExecutionTaskInfoLanchError.setStartTime(m_remoteExecutionTaskStartTime);
            IN_remoteExecutionTaskInfoLanchError.setFinishTime(endTime);
        }

		protected override void DoAfterLaunch()
		{
			base.DoAfterLaunch();

            if ( (ApplianceConfig.AgentDeployType.WINAGENT == ApplianceConfig.Instance.DeployType) && 
                (   m_scheduleType == Keys.SCHEDULER_RUN_ONCE
                 || m_scheduleType == Keys.SCHEDULER_RUN_ONCE_LATER) || m_useNetworkShare == true)
            {
                CleanUpDownloadedFiles(m_fileToTransfer);
            }

            timeoutWatcher.Stop();

		}

		/// <summary>
		/// build command line for SD
		/// </summary>
		/// <param name="command">(ref)command line</param>
		/// <param name="options">executable command line options</param>
		/// <returns>command line for SD</returns>
		private string BuildSDCommand(string command, string options)
		{
            String cmd = options;

            if (!String.IsNullOrEmpty(command) && (command.IndexOf(EXT_MSI, StringComparison.CurrentCultureIgnoreCase) == -1))
            {
                cmd = command + " " + options + " ";
            }
            else if (!String.IsNullOrEmpty(command) && (command.IndexOf(EXT_MSI, StringComparison.CurrentCultureIgnoreCase) != -1))
            {
                if (cmd.StartsWith(DOUBLE_QUOTE) && cmd.EndsWith(DOUBLE_QUOTE))
                {
                    cmd = cmd.Substring(1, cmd.Length - 1);
                    cmd = cmd.Substring(0, cmd.Length - 1);
                }

                String[] strCmds    = cmd.Trim().Split(new char[] {' '});
                String mandaFullArg = strCmds[0];

                if (Logger.IsInfoEnabled)
                    Logger.InfoFormat("Mandatory Args for MSIEXEC: {0}", mandaFullArg);


                String remainArgs = cmd.Replace(mandaFullArg, SPACE).Trim();

                if (Logger.IsInfoEnabled)
                    Logger.InfoFormat("RestOf Args for MSIEXEC: {0}", remainArgs);

                cmd = @"msiexec.exe" + SPACE + mandaFullArg + SPACE  + command + SPACE  + remainArgs + " ";

                if (Logger.IsInfoEnabled)
                    Logger.InfoFormat("Final Args for Psexec MSIEXEC: {0}", cmd);
            }

            if (!m_usePsexec)
            {
                cmd.Replace(DOUBLE_QUOTE, DOUBLE_QUOTE_ESCAPE);
            }

            return cmd;
		}

		private string GetPsexecOutputCaptureExpression()
		{
            return " > " + GetPsexecOutputCaptureLogName();
		}

        private string GetPsexecOutputCaptureLogName()
        {
            return "branovik" + this.TaskID.ToString() + ".log";
        }

		/// <summary>
		/// create windows cmd command line to run executablefile
		/// </summary>
		/// <param name="command">command</param>
		/// <param name="options">command line parameters</param>
		/// <returns>windows cmd command line</returns>
		private string BuildCommandBat(string command, string options)
		{
            String cmd = DOUBLE_QUOTE + DOUBLE_QUOTE + command + DOUBLE_QUOTE + SPACE + options + SPACE + GetPsexecOutputCaptureExpression() + DOUBLE_QUOTE;

            if (!m_usePsexec)
            {
                cmd.Replace(DOUBLE_QUOTE, DOUBLE_QUOTE_ESCAPE);
            }

            return CMD_BATCHEXEC + cmd;
        }

        private void GVBuildCommandBat(string command, string options, ref string exeName, ref string args, string remoteNativeDir)
        {
            exeName = "cmd.exe";
            String tempDir = remoteNativeDir;
            tempDir = tempDir.EndsWith(@"\") ? tempDir : tempDir + @"\";
            args = "/C ";
            args += @"""""" + command + @""" " + options + @""""; //adding redirect string messes this up
        }
		
        private string BuildCommandScript(string command, string options)
		{
            String cscriptEnv = ManagementTaskConfig.Instance.SuppressCscriptOutputCmdLine;
            String outFileCmd = DOUBLE_QUOTE
                                + ManagementTaskConfig.Instance.CSCRIPT + SPACE
                                + cscriptEnv + SPACE
                                + DOUBLE_QUOTE + command + DOUBLE_QUOTE + SPACE + options + SPACE + GetPsexecOutputCaptureExpression()
                                + DOUBLE_QUOTE;

            if (!m_usePsexec)
            {
                outFileCmd.Replace(DOUBLE_QUOTE, DOUBLE_QUOTE_ESCAPE);
            }

            return CMD_BATCHEXEC + outFileCmd;
        }

		
        private string BuildCommandPS(string command, string options)
		{
            String powershellPrefix   = "echo .|" + CMD_PSEXEC;
            String outFileCmd         = DOUBLE_QUOTE + powershellPrefix + DOUBLE_QUOTE + "& '" + command + @"' " + options + @" """ + GetPsexecOutputCaptureExpression();

            if (!m_usePsexec)
            {
                outFileCmd.Replace(DOUBLE_QUOTE, DOUBLE_QUOTE_ESCAPE);
            }

            return CMD_BATCHEXEC + outFileCmd;
		}

        private void GVBuildCommandPS(string command, string options, ref string exeName, ref string args, string remoteNativeDir)
        {
            exeName = "powershell.exe";

            // in the case where we don't have a working directory we use the default path
            if (String.IsNullOrEmpty(remoteNativeDir))
            {
                args = "-file " + command + " " + options;
            }
            else
            {
                args = "-file " + remoteNativeDir;
                
                // since we're using a directory have to append a '\'
                args = args.EndsWith(@"\") ? args : args + @"\";

                args = args + command + " " + options;
            }
        }

        private void GVBuildCommandScript(string command, string options, ref string exeName, ref string args, string pathToExe)
        {
            exeName = ManagementTaskConfig.Instance.CSCRIPT;

            //
            //  add silent switch when called for
            String scriptPath = System.IO.Path.Combine(pathToExe, command);
            String nologo = " //nologo ";
            String silentSwitchCmdLine = " ";
            if (WinScheduleTaskUtil.Instance.AddSilentSwitch(scriptPath, Logger))
                    silentSwitchCmdLine = ManagementTaskConfig.Instance.SuppressCscriptOutputCmdLine;


            args = silentSwitchCmdLine + nologo + DOUBLE_QUOTE + command + DOUBLE_QUOTE + SPACE + options;

            if (Logger.IsDebugEnabled)
                Logger.DebugFormat("GVBuildCommandScript:args[{0}]", args);
        }

		private uint ProcessValStatusReturn(RemoteExecutionTarget target, bool isLocal, RegistryCommand regCommand, ref String description)
		{
			string regkey = (m_64bit ? REGKEY_BRANOVIK64 : REGKEY_BRANOVIK32) + @"\" + REGKEY_REXEC + @"\" + m_uniqueID;

			uint statusCode = 104;
			description = NLocalMsg.Get_Exception_String("AG_ERR_REMO_032", 3); // Execution failed but failure description is unknown.

			uint? returnValue = null;
			if (!isLocal)
			{
				returnValue = regCommand.GetDWORDValue(H_KEY, regkey, REGVAL_LAUNCH);
			}
			else
			{
				returnValue = ReadLocalRegistryKey(regkey, REGVAL_LAUNCH).Value;
			}

            if (returnValue.HasValue && ((returnValue != 0) || !returnValue.HasValue))
			{
				if (!isLocal)
				{
					returnValue = regCommand.GetDWORDValue(H_KEY, regkey, REGVAL_RETURN);
				}
				else
				{
					returnValue = ReadLocalRegistryKey(regkey, REGVAL_RETURN);
				}

                if (returnValue.HasValue)
                {
                    if ((returnValue == 0) && returnValue.HasValue)
                    {
                        // execution succeeded

                        statusCode = 0;

                        // execution succeeded but we we had to use 
                        // explicit passed in credentials and those failed
                        if (target.providedCredsFailed)
                        {
                            description = NLocalMsg.Get_Exception_String("AG_ERR_REMO_047");
                        }
                        else
                        {
                            description = NLocalMsg.Get_Exception_String("AG_ERR_REMO_033");
                        }

                    }

                    // set process return code to timeout specific return code.
                    else if ((long)statusCode == TIMEOUT_ERROR_CODE)
                    {
                        statusCode = (uint)TIMEOUT_ERROR_CODE;
                        description = NLocalMsg.Get_Exception_String("AG_ERR_REMO_051", 3);
                    }
                    else // execution failed with exit code not zero
                    {
                        // ERROR_EXITCODE_FAILURE
                        description = NLocalMsg.Get_Exception_String("AG_ERR_REMO_043", 3);

                    }
                }
			}

			return statusCode;
		}


        /// <summary>
        /// Builds the status code and description from the exit code returned by a locally run script.
        /// </summary>
        /// <param name="target"></param>
        /// <param name="returnFromScript"> exit code returned by the script </param>
        /// <param name="description"></param>
        /// <returns></returns>
        private uint ProcessValStatusReturn(RemoteExecutionTarget target, int returnFromScript, ref String description)
        {
            if (returnFromScript < 0)
            {
                returnFromScript = 1;
            }

            // ERROR_EXITCODE_FAILURE
            uint taskReturnedCode = (uint)returnFromScript;

            if (taskReturnedCode == 0)
            {
                if (target.providedCredsFailed)
                {
                    description = NLocalMsg.Get_Exception_String("AG_ERR_REMO_047");
                }
                else
                {
                    description = NLocalMsg.Get_Exception_String("AG_ERR_REMO_033");
                }

                return taskReturnedCode;

            }

            // set process return code to timeout specific return code.
            if ((long)taskReturnedCode == TIMEOUT_ERROR_CODE)
            {
                description = NLocalMsg.Get_Exception_String("AG_ERR_REMO_051", 3);
                return taskReturnedCode;
            }

            description = NLocalMsg.Get_Exception_String("AG_ERR_REMO_043", 3);

            return taskReturnedCode;
        }

		private uint ProcessValStatusLaunch(bool isLocal, RegistryCommand regCommand, ref String description)
		{
			string regkey = (m_64bit ? REGKEY_BRANOVIK64 : REGKEY_BRANOVIK32) + @"\" + REGKEY_REXEC + @"\" + m_uniqueID;
			uint statusCode = 204;
			description = NLocalMsg.Get_Exception_String("AG_ERR_REMO_051", 3);

			uint? returnValue = null;
			if (!isLocal)
			{
				returnValue = regCommand.GetDWORDValue(H_KEY, regkey, REGVAL_LAUNCH);
			}
			else
			{
				returnValue = ReadLocalRegistryKey(regkey, REGVAL_LAUNCH);
			}

            if (returnValue.HasValue && ((returnValue == 0) && returnValue.HasValue))
			{
				description = NLocalMsg.Get_Exception_String("AG_ERR_REMO_032", 3); // Execution failed but failure description is unknown.
				statusCode = 104;
			}

			return statusCode;
		}

		private void TargetDeviceCleanup(RegistryCommand regCmd, WNetConnection wnetConnection, bool deleteDirectory, string targetPath)
		{
            if (Logger.IsDebugEnabled)
                Logger.DebugFormat("TargetDeviceCleanup(...) called with targetPath={0}", targetPath);

			string REGKEY_BRANOVIK = m_64bit ? REGKEY_BRANOVIK64 : REGKEY_BRANOVIK32;
			string regKeyRoot = REGKEY_BRANOVIK;
			string regKeyRexec = REGKEY_BRANOVIK + @"\" + REGKEY_REXEC;
			string regKeyRexecTask = REGKEY_BRANOVIK + @"\" + REGKEY_REXEC + @"\" + m_uniqueID;

			// remove the registry keys
			try
			{
				if (regCmd != null)
				{
					regCmd.DeleteKey(H_KEY, regKeyRexecTask);
				}
				else
				{
					Registry.LocalMachine.DeleteSubKeyTree(regKeyRexecTask);
				}
			}
			catch (Exception e)
			{
				if (Logger.IsDebugEnabled)
					Logger.Debug(e.Message);
			}

			try
			{
				if (regCmd != null)
				{
					regCmd.DeleteKey(H_KEY, regKeyRexec);
				}
				else
				{
					Registry.LocalMachine.DeleteSubKey(regKeyRexec);
				}
			}
			catch (Exception e)
			{
				if (Logger.IsDebugEnabled)
					Logger.Debug(e.Message);
			}

			try
			{
				if (regCmd != null)
				{
					regCmd.DeleteKey(H_KEY, regKeyRoot);
				}
				else
				{
					Registry.LocalMachine.DeleteSubKey(regKeyRoot);
				}
			}
			catch (Exception e)
			{
				if (Logger.IsDebugEnabled)
					Logger.Debug(e.Message);
			}

			if (m_bRemoteCleanup) // Delete remote files
			{
                if (Logger.IsDebugEnabled)
					Logger.Debug("Removing distribution files from target device...");

				// remove distribution(s) from target drive
				foreach (ExeFile xfile in m_fileToTransfer)
				{
					string filePath = targetPath + @"\" + xfile.Name;

					if (Logger.IsDebugEnabled)
						Logger.DebugFormat("Removing distribution file: {0}", filePath);

					try
					{
						if (FileIOHelper.FileExists(wnetConnection, filePath))
						{
							FileIOHelper.Delete(wnetConnection, filePath);
						}
					}
					catch { }
				}

				if (Logger.IsDebugEnabled)
					Logger.Debug("Done removing distribution files from target device.");

                //remove the captured output file
                try 
                {
                    FileIOHelper.Delete(wnetConnection, targetPath + "\\" + GetPsexecOutputCaptureLogName());
                }
                catch(Exception e)
                {
                    if (Logger.IsDebugEnabled)
                        Logger.Debug(e.Message);
                }

                //remove stub file.
                try
                {
                    FileIOHelper.Delete(wnetConnection, targetPath + "\\RemoteExecStub.EXE");
                }
                catch(Exception e)
                {
                    if (Logger.IsDebugEnabled)
                        Logger.Debug(e.Message);
                }

				if (deleteDirectory)
				{
					// remove working directory if it was created here
					try
					{
						FileIOHelper.DeleteDirectory(wnetConnection, targetPath);
					}
					catch(Exception e)
					{
                        if(Logger.IsDebugEnabled)
                            Logger.Debug(e.Message);
					}
				}
            }
		}

		/// <summary>
		/// Parses the parameters, launches the task on all targets and cleans up afterwards.
		/// Failures during launch are logged and reported through the activity results.
		/// </summary>
		/// <returns></returns>
		public override T_RemoteExecutionTaskResult Execute(Hashtable taskParameter)
		{
            this.ParseParameter(taskParameter);

            try
            {
                DoBeforeLaunch();
                Launch();
            }
            catch (Exception e1)
            {
                if (Logger.IsErrorEnabled)
                    Logger.ErrorFormat(" *** ERROR *** Failed to Execute the task. Error: {0}",
                        e1.Message);
            }//end of catch
            finally
		    {
		        //Check for type first and remove executed tasks from down time list only if it was a script task
                if (m_taskType == RemoteExecutionType.ScriptExec)
                {
                    removeTaskFromDownTimeList(m_taskID);
                }
                
                DoAfterLaunch();
                
		    }//end of finally

            return GenerateTaskResult();
        }//end of method
		
		

		public override void CleanUp(Hashtable taskParameter)
		{
			// Clean up the download files if possible

			ArrayList fileList = (ArrayList)taskParameter[Keys.Files];

			// something happened before the download
			// don't need to clean up
			if (fileList != null && fileList.Count > 0)
			{
				CleanUpDownloadedFiles(fileList);
			}
		}

		private void CleanUpDownloadedFiles(ArrayList fileList)
        {
            if (m_useNetworkShare)
            {
                bool gotForDelete = false;

                try
                {
                    Monitor.Enter(NetworkShareFileCopyManager.nsfcmLock,  ref gotForDelete);

                    Dictionary<String, String> sourceDestinationPath = buildUNCPathsForNetworkShareCopy();
                    foreach (String networkPath in sourceDestinationPath.Keys)
                    {
                        NetworkShareFileCopyManager.decrementFileReference(networkPath, this.TaskID);
                        //
                        // Delete is based on reference count
                        //
                        if (NetworkShareFileCopyManager.getFileReferenceCount(networkPath) == 0)
                        {
                            try
                            {
                                if (File.Exists(sourceDestinationPath[networkPath]))
                                {
                                    File.Delete(sourceDestinationPath[networkPath]);
                                }
                            }
                            catch (Exception ex)
                            {
                                if (Logger.IsErrorEnabled)
                                    Logger.Error("[" + m_threadId + "] Caught Exception deleting cached NetworkShare file", ex);
                            }
                        }
                    }
                }
                finally
                {
                    if (gotForDelete)
                    {
                        Monitor.Exit(NetworkShareFileCopyManager.nsfcmLock);
                    }
                }
            }
            else
            {
                bool gotOwnership = false;

                try
                {
                    Monitor.Enter(downloadedFileCounter, ref gotOwnership);
                
                    for (int i = 0; i < fileList.Count; i++)
                    {
                        try
                        {
                            ExeFile oFile = (ExeFile)fileList[i];

                            if (downloadedFileCounter.ContainsKey(oFile.Name))
                            {
                                int cnt = (int)downloadedFileCounter[oFile.Name];

                                if (cnt <= 1)
                                {
                                    downloadedFileCounter.Remove(oFile.Name);
                                    RemoveFile(oFile.Name);
                                }
                                else
                                {
                                    downloadedFileCounter[oFile.Name] = (int)(downloadedFileCounter[oFile.Name]) - 1;
                                }
                            }
                            else
                            {
                                RemoveFile(oFile.Name);
                            }
                        }
                        catch (Exception e)
                        {
                            if (Logger.IsDebugEnabled)
                                Logger.Debug(e.Message);

                        }//end of catch

                    }//end of for loop
                    
                }
                finally
                {
                    if (gotOwnership)
                    {
                        Monitor.Exit(downloadedFileCounter);
                    }
                }//end of finally
            }//end of network and download method
        }//end of method

        static SecureString MakeSecureString(string passwordString)
        {
            SecureString result = new SecureString();
            foreach (char c in passwordString)
                result.AppendChar(c);
            result.MakeReadOnly();
            return result;
        }

        private void process_Exited(object sender, EventArgs e)
        {
            try
            {
                Logger.Info("Exit event received for:" + process.Id);
                processExitEventHandlerCalled = true;
                processExitCodeEventHandler = process.ExitCode;
                Logger.Info("Process rc=" + processExitCodeEventHandler);
            }
            catch(Exception ex)
            {
                Logger.Error("Process eventHandler got exception.", ex);
            }

        }


        private int LaunchLocalProcess(String targetIP, String command, String arguments, String argumentsForLog,
                                    String workingDirectory, bool isScriptAndLocal)
        {
            bool dummy = false;
            return (LaunchLocalProcess(targetIP, command, arguments, argumentsForLog, workingDirectory, isScriptAndLocal, out dummy));
        }


        private int LaunchLocalProcess(String targetIP, String command, String arguments, String argumentsForLog,
                                    String workingDirectory, bool isScriptAndLocal, out bool timeout)
        {
            if (Logger.IsInfoEnabled)
                Logger.Info("LaunchLocalProcess - begin");

            RemoteExecutionTaskInfo remoteExecutionTaskInfoLanchError = new RemoteExecutionTaskInfo(Logger);

            remoteExecutionTaskInfoLanchError.ResultsOutputLimitSize = this.m_resultsOutputLimitSize;
            remoteExecutionTaskInfoLanchError.ResultsOutputFileUncompressedLimitSize = this.m_resultsOutputFileUncompressedLimitSize;
            timeout = false;

            int rc = -1;

            Thread th2 = null;
            Thread th1 = null;

            try
            {
                process = new Process();
                ProcessStartInfo psi = new ProcessStartInfo();

                process.EnableRaisingEvents = true;

                process.Exited += new EventHandler(process_Exited);

                // Impersonation options for Agent Deployed Devices
                if (dradaria.agent.framework.ApplianceConfig.Instance.DeployType == 
                        dradaria.agent.framework.ApplianceConfig.AgentDeployType.WINAGENT)
                {
                    psi.Domain = m_domain;
                    psi.UserName = m_userName;
                    psi.Password = MakeSecureString(m_password);
                }

                if (isScriptAndLocal)
                {
                    psi.FileName = "cmd";
                    psi.Arguments = "/c " + command + @"""" + workingDirectory + @"\" + arguments + @"""";
                }
                else
                {
                    psi.FileName = command;
                    psi.Arguments = arguments;
                }

                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = false;
                psi.RedirectStandardError = false;
                psi.ErrorDialog = false;

                if (!String.IsNullOrEmpty(workingDirectory))
                {
                    psi.WorkingDirectory = workingDirectory;
                }

                if (Logger.IsDebugEnabled)
                    Logger.Debug("[" + m_threadId + "] Local command: " + command);

                if (Logger.IsInfoEnabled)
                    Logger.Info("[" + m_threadId + "] Local arguments: " + argumentsForLog);

                try
                {
                    process.StartInfo = psi;

                    bool started = process.Start();

                    if (started)
                    {
                        if (Logger.IsWarnEnabled)
                        {
                            Logger.WarnFormat("[{0}] Process started", process.Id);
                        }
                        AddRecordForMaintenance(targetIP, process);

                    }
                    else
                    {

                        if (Logger.IsDebugEnabled)
                            Logger.Debug("[" + m_threadId + "] Process couldn't be started.");

                        throw new GenericException(NLocalMsg.Get_Exception_String("AG_ERR_REMO_044"));
                    }
                }
                catch (Exception e)
                {
                    if (Logger.IsDebugEnabled)
                        Logger.DebugFormat("[" + m_threadId + "] Failed to run {0}. Exception: {1}", m_remoteCommandLine, e.Message);

                    throw new GenericException(NLocalMsg.Get_Exception_String("AG_ERR_WMI_044") + " " + this.m_remoteCommandLine + ". " + NLocalMsg.Get_Exception_String("AG_ERR_CIRC_022") + e.Message);
                }

                //
                // Monitoring process exit code
                //
                timeout = MonitorProcessStatus(ref rc);

                if (timeout)
                {
                    Logger.WarnFormat("[{0}] Process timed out. Agent terminated process because it ran out of its allowed execution time: ", m_threadId);

                }
                else
                {
                    try
                    {
                        
                        if (th1 != null)
                        {
                            th1.Join(30 * 1000);
                        }

                        if (th2 != null)
                        {
                            th2.Join(30 * 1000);
                        }
                    
                    }
                    catch (Exception threadJoinException)
                    {
                        Logger.DebugFormat("Waiting for stderr/out threads to finish failed." + threadJoinException.Message);
                    }
                }
                Logger.DebugFormat("Before returning");

                return rc;
            }
            catch (Exception e)
            {
                if (Logger.IsInfoEnabled)
                    Logger.Info("Exception:" + e.Message);
                
                return rc;
            }
            finally
            {
                try
                {
                    if (Logger.IsInfoEnabled)
                        Logger.Info("calling Process close");

                    DeleteMaintenanceRecordWithDelay();

                    if (process != null)
                    {
                        process.Close();
                        process.Dispose();
                    }
                }
                catch (Exception)
                {
            
                }

                if (Logger.IsInfoEnabled)
                    Logger.Info("LaunchLocalProcess - end");
            }

        }//end of LaunchLocalProcess

        /// <summary>
        /// Function to run in its own thread.  Responsible for reading the StandardOut stream
        /// from the Process Object.
        /// </summary>
        /// <param name="p"> Object -> Process Object Returned from process.Run</param>
        protected virtual void ReadStdOut(Object p)
        {
            try
            {
                String line;
                StringBuilder buffer = new StringBuilder();
                Process myProc = (Process)p;

                String stdOutputCaptureFile = RemoteExecutionTaskUtil.GetScriptDir() + "\\" + RemoteExecutionTaskUtil.GetRemoteExecutionStdOutputFileName(this.TaskID);
                if (Logger.IsDebugEnabled)
                    Logger.DebugFormat("ReadStdOut: redirecting stdout to: {0}", stdOutputCaptureFile);

                try
                {
                    using (StreamWriter sw = new StreamWriter(stdOutputCaptureFile))
                    {
                        while ((line = myProc.StandardOutput.ReadLine()) != null)
                        {
                            Logger.DebugFormat("Process StdOut(file): {0} ", line);
                            sw.WriteLine(line);
                        }
                    }

                    if (Logger.IsDebugEnabled)
                    {
                        Logger.Debug("ReadStdOut: done reading");
                    }

                    Thread.Sleep(2 * 1000);

                    m_outputString = (new RemoteExecutionTaskUtil(Logger)).ReadTruncatedStdOut(stdOutputCaptureFile);
                }
                catch (Exception file)
                {
                    Logger.InfoFormat("Process StdOut(file) failed will write to memory: {0} ", file.Message);
                    while ((line = myProc.StandardOutput.ReadLine()) != null)
                    {
                        Logger.DebugFormat("Process StdOut: {0} ", line);
                        buffer.Append(line);
                    }
                    m_outputString = buffer.ToString();

                }
                Logger.InfoFormat("Process Result:stdout: [{0}] ", m_outputString);
            }
            catch (Exception e)
            {
                Logger.WarnFormat("ReadStdOut Error: {0} ", e.Message);
            }


        }

        public static string GetRemoteExecutionStdErrOutputFileName(int taskid)
        {
            return "Task-" + taskid + "-StdErr";
        }


        /// <summary>
        /// Function to run in its own thread.  Responsible for reading the StandardError stream
        /// from the Process Object.
        /// </summary>
        /// <param name="p"> Object -> Process Object Returned from process.Run</param>
        protected virtual void ReadStdErr(Object p)
        {
            try
            {
                String line;
                StringBuilder buffer = new StringBuilder();
                Process myProc = (Process)p;

                String stdErrorCaptureFile = RemoteExecutionTaskUtil.GetScriptDir() + "\\" + GetRemoteExecutionStdErrOutputFileName(TaskID);
                try
                {
                    using (StreamWriter sw = new StreamWriter(stdErrorCaptureFile))
                    {
                        while ((line = myProc.StandardError.ReadLine()) != null)
                        {
                            Logger.DebugFormat("Process StdErr(file): {0} ", line);

                            sw.WriteLine(line);
                        }
                    }

                    m_errorString = (new RemoteExecutionTaskUtil(Logger)).ReadTruncatedStdOut(stdErrorCaptureFile);
                }
                catch (Exception file)
                {
                    Logger.InfoFormat("Process StdErr(file) failed will write to memory: {0} ", file.Message);
                    while ((line = myProc.StandardError.ReadLine()) != null)
                    {
                        Logger.DebugFormat("Process StdErr: {0} ", line);
                        buffer.Append(line);
                    }
                    m_errorString = buffer.ToString();
                }
                Logger.InfoFormat("Process Result:stderr: [{0}] ", m_errorString);
            }
            catch (Exception e)
            {
                Logger.WarnFormat("ReadStdErr Error: {0} ", e.Message);
            }
        }
        /// <summary>
        /// Function to run in its own thread.  Responsible for reading the StandardError stream
        /// from the Process Object.
        /// </summary>
        /// <param name="p"> Object -> Process Object Returned from process.Run</param>
        protected virtual void ReadStdErrOLD(Object p)
        {
            try
            {
                String line;
                StringBuilder buffer = new StringBuilder();
                Process myProc = (Process)p;

                while ((line = myProc.StandardError.ReadLine()) != null)
                {
                    buffer.Append(line);
                }
                m_errorString = buffer.ToString();
                Logger.WarnFormat("Process Result: {0} ", m_errorString);
            }
            catch (Exception e)
            {
                Logger.WarnFormat("ReadStdErr Error: {0} ", e.Message);
            }
        }

        /// <summary>
        /// Function to run in its own thread.  Responsible for reading the StandardOut stream
        /// from the Process Object.
        /// </summary>
        /// <param name="p"> Object -> Process Object Returned from process.Run</param>
        protected virtual void ReadStdOut64(Object p)
        {
            try
            {
                Process myProc = (Process)p;
                String line = String.Empty;
                while ((line = myProc.StandardOutput.ReadLine()) != null)
                {
                    Logger.DebugFormat("Process StdOut64: {0} ", line);
                }
            }
            catch (Exception e)
            {
                Logger.WarnFormat("ReadStdOut64 Error: {0} ", e.Message);
            }
        }

        /// <summary>
        /// Function to run in its own thread.  Responsible for reading the StandardError stream
        /// from the Process Object.
        /// </summary>
        /// <param name="p"> Object -> Process Object Returned from process.Run</param>
        protected virtual void ReadStdErr64(Object p)
        {
            try
            {
                Process myProc = (Process)p;
                String line = String.Empty;
                while ((line = myProc.StandardError.ReadLine()) != null)
                {
                    Logger.DebugFormat("Process StdErr64: {0} ", line);
                }
            }
            catch (Exception e)
            {
                Logger.WarnFormat("ReadStdErr64 Error: {0} ", e.Message);
            }
        }

        #region local process launch

        /// <summary>
        /// Runs the script locally under the service account, redirecting stdout/stderr to files.
        /// </summary>
        /// <returns></returns>
        private RemoteExecutionTaskInfo Launch_New_LocalProcess_WithPSI(RemoteExecutionTarget target, String CommandExecutor, String arguments,
                                   String workingDirectory, FileType fileType)
        {
            if (Logger.IsWarnEnabled)
                Logger.Warn("Launch_New_LocalProcess_withPSI - begin");

            int rc = -1; //Initializing return code to "No Return Code"

            ArrayList fileList = m_fileToTransfer;
            String scriptName = ((ExeFile)fileList[0]).Name;
            if (Logger.IsWarnEnabled)
                Logger.Warn("The script is:" + scriptName);

            String scriptWorkDir = RemoteExecutionTaskUtil.GetScriptDir() + @"\";

            RemoteExecutionTaskInfo remoteExecutionTaskInfoLocalProc = new RemoteExecutionTaskInfo(Logger);

            remoteExecutionTaskInfoLocalProc.ResultsOutputLimitSize = this.m_resultsOutputLimitSize;
            remoteExecutionTaskInfoLocalProc.ResultsOutputFileUncompressedLimitSize = this.m_resultsOutputFileUncompressedLimitSize;

            try
            {
                //
                //  If working directory doesn't exist create it
                //  if it can't be created and files can't be copied, fall back to the working directory
                //

                if (!Directory.Exists(scriptWorkDir))
                {
                    Directory.CreateDirectory(scriptWorkDir);
                }

                // Copy script to the script directory

                String file = dradaria.agent.framework.util.Utility.ApplianceBaseDirectory + "\\" + Keys.AgentCacheDirectory + "\\" + scriptName;
                System.IO.File.Copy(file, scriptWorkDir + scriptName, true);

            }
            catch (Exception ex)
            {
                Logger.WarnFormat("copy to {0} failed for reason: {1}", scriptWorkDir, ex.Message);
                scriptWorkDir = workingDirectory;
            }

            //
            //  If there is an Aux File (MST or Parameter file) move it as well
            //
            try
            {
                if (fileList.Count == 2)
                {
                    String auxFilename = ((ExeFile)fileList[1]).Name;
                    String ausFullFile = dradaria.agent.framework.util.Utility.ApplianceBaseDirectory + "\\" + Keys.AgentCacheDirectory + "\\"
                                         + auxFilename;
                    String ausFullWorkFile = scriptWorkDir + auxFilename;
                    System.IO.File.Copy(ausFullFile, ausFullWorkFile, true);

                    if (Logger.IsDebugEnabled)
                        Logger.DebugFormat("Moved MST Parameters file: {0} From: {1} To: {2}", auxFilename, ausFullFile, ausFullWorkFile);

                }
            }
            catch (Exception ex)
            {

                if (Logger.IsErrorEnabled)
                    Logger.ErrorFormat(" *** ERROR Failed to move MST/Parameters file. Error: {0}", ex.Message);
            }


            // setup the files need to store output/error
            try
            {
                CreateOutputFile(string.Empty,
                                 RemoteExecutionTaskUtil.GetScriptDir() + "\\" + RemoteExecutionTaskUtil.GetRemoteExecutionStdOutputFileName(TaskID));
            }
            catch (Exception ex)
            {
                // the process will handle file existence gracefully
                Logger.WarnFormat("Failed to create StdOutput file", ex);
            }

            // spawn threads to read the stderr/stdout stream

            Thread th1 = null;
            Thread th2 = null;
            try
            {
                process = new Process();
                ProcessStartInfo psi = new ProcessStartInfo();

                process.EnableRaisingEvents = true;
                process.Exited += new EventHandler(process_Exited);

                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.ErrorDialog = false;
                psi.WorkingDirectory = scriptWorkDir;

                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;

                string cmdServer = GetArguments(CommandExecutor, ref arguments, scriptWorkDir, fileType);
                psi.FileName = cmdServer;
                psi.Arguments = arguments;

                if (Logger.IsWarnEnabled)
                {
                    Logger.WarnFormat("WorkingDirectory: {0} ", psi.WorkingDirectory);
                    Logger.WarnFormat("FileName: {0}", psi.FileName);
                    Logger.WarnFormat("Arguments: {0}", psi.Arguments);
                }

                bool started;
                try
                {
                    process.StartInfo = psi;
                    started = process.Start();

                    if (started)
                    {
                        if (Logger.IsWarnEnabled)
                            Logger.WarnFormat("Process started with pid:" + process.Id);

                        th1 = new Thread(new ParameterizedThreadStart(ReadStdErr));
                        th1.Name = "ReadStdErr";
                        th1.Start(process);
                        
                        th2 = new Thread(new ParameterizedThreadStart(ReadStdOut));
                        th2.Name = "ReadStdOut";
                        th2.Start(process);

                        //
                        // adding to DB for Maintenance.
                        // need to grab start time before deleting.
                        //
                        AddRecordForMaintenance(target.URI, process);
                    }
                    else
                    {

                        if (Logger.IsDebugEnabled)
                            Logger.Debug("[" + m_threadId + "] Process couldn't be started.");

                        throw new GenericException(NLocalMsg.Get_Exception_String("AG_ERR_REMO_044"));
                    }
                }
                catch (Exception e)
                {
                    if (Logger.IsWarnEnabled)
                        Logger.WarnFormat("[{0}] Failed to run {1}. Exception: {2}", m_threadId, (psi.FileName + " " + psi.Arguments), e);

                    throw new GenericException(NLocalMsg.Get_Exception_String("AG_ERR_WMI_044") + " " + psi.FileName + " " + psi.Arguments + ". " + NLocalMsg.Get_Exception_String("AG_ERR_CIRC_022") + e.Message);
                }

                if (process == null)
                {
                    if (Logger.IsWarnEnabled)
                        Logger.WarnFormat("[{0}] Process returned null", m_threadId);

                    throw new GenericException(NLocalMsg.Get_Exception_String("AG_ERR_REMO_044"));
                }

                //
                // Monitoring process exit code
                //
                bool timeout = MonitorProcessStatus(ref rc);
                if (timeout)
                {
                    Logger.WarnFormat("[{0}] Process timed out. Agent terminated process because it ran out of its allowed execution time: ", m_threadId);
                    remoteExecutionTaskInfoLocalProc.setReturnCode(TIMEOUT_ERROR_CODE);
                }
                else
                {
                    try
                    {
                        if (th2 != null)
                        {
                            th2.Join(30*1000);
                        }

                        if (th1 != null)
                        {
                            th1.Join(30*1000);
                        }
                    }
                    catch (Exception subThreadJoinE)
                    {
                        Logger.DebugFormat("Waiting for stderr/out threads to finish failed." + subThreadJoinE.Message);
                    }

                    // store in local task file
                    createPartialExecutionTaskInfo(rc, this.m_domain, this.m_userName, remoteExecutionTaskInfoLocalProc);
                }

                Logger.DebugFormat("Before returning");

                return remoteExecutionTaskInfoLocalProc;

            }
            catch (Exception e)
            {
                if (Logger.IsWarnEnabled)
                    Logger.WarnFormat("Exception: {0}", e.Message);

                remoteExecutionTaskInfoLocalProc.setReturnCode(rc);
                return remoteExecutionTaskInfoLocalProc;
            }
            finally
            {
                //
                // Cleaning up for the process etc.
                //
                try
                {
                    DeleteMaintenanceRecordWithDelay();

                    if (Logger.IsWarnEnabled)
                        Logger.Warn("Calling process close.");


                    if (process != null)
                    {
                        process.Close();
                        process.Dispose();
                    }
                }
                catch (Exception ptop)
                {
                    Logger.ErrorFormat("Launch_New_LocalProcess_withPSI: caught exception disposing of process: {0}", ptop.Message);
                }

                if (Logger.IsWarnEnabled)
                    Logger.Warn("Launch_New_LocalProcess_withPSI - end");
            }
        }
        //end of Launch_New_LocalProcess_withPSI



        private RemoteExecutionTaskInfo Launch_New_LocalProcess(RemoteExecutionTarget target, String CommandExecutor, String arguments,
                                   String workingDirectory, FileType fileType)
        {

            if (Logger.IsWarnEnabled)
                Logger.Warn("Launch_New_LocalProcess - begin");

            try
            {
                RemoteExecutionTaskInfo remoteExecutionTaskInfoLocalProc = new RemoteExecutionTaskInfo(Logger);

                remoteExecutionTaskInfoLocalProc.ResultsOutputLimitSize = this.m_resultsOutputLimitSize;
                remoteExecutionTaskInfoLocalProc.ResultsOutputFileUncompressedLimitSize = this.m_resultsOutputFileUncompressedLimitSize;

                int rc = -1; //Initializing return code to "No Return Code"

                String sendWorkDir = workingDirectory;
                String scriptWorkDir = workingDirectory;

                ArrayList fileList = m_fileToTransfer;
                String scriptName = ((ExeFile)fileList[0]).Name;

                //
                //  Create output file that all spawned off processes can write to
                //
                try
                {
                    CreateOutputFile(m_domain + @"\" + m_userName,
                                     RemoteExecutionTaskUtil.GetScriptDir() + "\\" + RemoteExecutionTaskUtil.GetRemoteExecutionStdOutputFileName(this.TaskID));
                }
                catch (Exception ex)
                {
                    // the process will handle file existence gracefully
                    Logger.WarnFormat("Failed to create StdOutput file", ex);
                }

                //
                // try and move the files to the user's temp directory
                // that CreateProcess() will accept as an ok place to execute interpreters
                //
                scriptWorkDir = GetUserTempPath(m_userName, m_domain, m_password);
                String scriptWorkDirFile = scriptWorkDir + @"\" + scriptName.Trim();
                String file;
                try
                {
                    file = dradaria.agent.framework.util.Utility.ApplianceBaseDirectory + "\\" + Keys.AgentCacheDirectory + "\\" + scriptName.Trim();
                    System.IO.File.Copy(file, scriptWorkDirFile, true);
                    
                }
                catch (Exception ex)
                {
                    Logger.WarnFormat("Failed to copy {0} from {1} to {2}, error:{3}", scriptName[0], sendWorkDir, scriptWorkDir, ex.Message);
                    scriptWorkDir = sendWorkDir;
                }
                //
                //  If there is an Aux File (MST or Parameter file) move it to user temp dir as well
                //
                try
                {
                    if (fileList.Count == 2)
                    {
                        String auxFilename = ((ExeFile)fileList[1]).Name;
                        String ausWorkFullFile = scriptWorkDir + @"\" + auxFilename.Trim();

                        String ausFullFile = dradaria.agent.framework.util.Utility.ApplianceBaseDirectory + "\\" + Keys.AgentCacheDirectory + "\\"
                                         + auxFilename.Trim();

                        System.IO.File.Copy(ausFullFile, ausWorkFullFile, true);

                        if (Logger.IsDebugEnabled)
                            Logger.DebugFormat("Moved MST Parameters file: {0} From: {1} To: {2}", auxFilename, ausFullFile, ausWorkFullFile);
                    }
                }
                catch (Exception ex)
                {

                    if (Logger.IsErrorEnabled)
                        Logger.ErrorFormat(" **** ERROR: Failed to move MST/Parameters file. Error: ", ex.Message);
                }
                //
                // Log debug information for arguments and directories.
                //

                String cmdServer = GetArguments(CommandExecutor, ref arguments, scriptWorkDir, fileType);

                if (Logger.IsWarnEnabled)
                {
                    Logger.WarnFormat("WorkingDirectory: {0} ", scriptWorkDir);
                    Logger.WarnFormat("FileName: {0}", cmdServer);
                    Logger.WarnFormat("Arguments: {0}", arguments);
                }

                try
                {
                    Impersonator impersonator = new Impersonator();

                    using (impersonator)
                    {
                        if (impersonator.ImpersonateValidUser(m_userName, m_domain, m_password))
                        {
                            try
                            {
                                //
                                // Process has launched
                                //
                                rc = impersonator.Launch(this.m_taskID, target.URI, cmdServer, arguments, scriptWorkDir, this.m_timeout, ref this.m_outputString, Logger);
                            }
                            catch (Exception e1)
                            {
                                if (Logger.IsWarnEnabled)
                                    Logger.WarnFormat("ProcessAsUser[{0}]", e1.Message);
                            }
                        }
                        else
                        {
                            if (Logger.IsErrorEnabled)
                                Logger.ErrorFormat("Unable to impersonate [{0}].", m_userName);
                        }
                    }//end using

                    bool useScheduleTask = false;
                    if (useScheduleTask
                        && rc != 0
                        && rc != TIMEOUT_ERROR_CODE
                        && ApplianceConfig.Instance.DeployType == ApplianceConfig.AgentDeployType.WINAGENT)
                    {
                        if (Logger.IsInfoEnabled)
                        {
                            Logger.Info(" -------------------------------------------------------------------------");
                            Logger.Info(" ***** Regular script execution failed. Will try windows scheduler. ***** ");
                        }
                        String commandWithoutScriptName = arguments;
                        commandWithoutScriptName = commandWithoutScriptName.Replace(scriptName, SPACE);
                        
                        bool errorCreatingTask = false;
                        remoteExecutionTaskInfoLocalProc = Launch_Task_With_WindowsScheduledTask(target, scriptWorkDir, 
                                                                                                scriptWorkDir + @"\" + scriptName.Trim(), 
                                                                                                commandWithoutScriptName, 
                                                                                                out errorCreatingTask);
                    }
                    else
                    {
                        
                        createPartialExecutionTaskInfo(rc, this.m_domain, this.m_userName, remoteExecutionTaskInfoLocalProc);
                        if (rc != 0)
                        {
                            if (rc == TIMEOUT_ERROR_CODE)
                            { 
                                Logger.WarnFormat("[{0}] Process timed out. Agent terminated process because it ran out of its allowed execution time: ", m_threadId);
                                remoteExecutionTaskInfoLocalProc.setReturnCode(TIMEOUT_ERROR_CODE);
                            }
                            else
                            {
                                Logger.WarnFormat("Failed to execute command [{0}] using arguments [{1}] in working dir [{2}], error message:{3}", cmdServer, arguments, sendWorkDir, m_errorString);
                                HandleErrorMessage(fileType);
                            }
                        }
                        
                    }
                    //
                    //  All done with file remove per file copied
                    //

                    try
                    {
                        Logger.WarnFormat("Deleting file: {0}", scriptWorkDirFile);

                        if (File.Exists(scriptWorkDirFile))
                            File.Delete(scriptWorkDirFile);

                    }
                    catch (Exception ex)
                    {
                        Logger.WarnFormat("Files Deletion failed:{0}", ex.Message);
                    }
                }
                catch (Exception e)
                {

                    if (Logger.IsWarnEnabled)
                        Logger.WarnFormat("[{0}] Failed to run {1}. Exception: {2}", m_threadId, (cmdServer + " " + arguments), e);

                    throw new GenericException(NLocalMsg.Get_Exception_String("AG_ERR_WMI_044") + " " + cmdServer + " " + arguments + ". " + NLocalMsg.Get_Exception_String("AG_ERR_CIRC_022") + e.Message);
                }

                return remoteExecutionTaskInfoLocalProc;
            }
            finally
            {
                if (Logger.IsWarnEnabled)
                    Logger.Warn("Launch_New_LocalProcess - end");
            }

        }

        public void SetPermissions(string dirPath)
        {
            DirectoryInfo myDirInfo   = new DirectoryInfo(dirPath);
            WindowsIdentity identify  = WindowsIdentity.GetCurrent();
            DirectorySecurity dirAcl  = myDirInfo.GetAccessControl();
            
            dirAcl.AddAccessRule(new FileSystemAccessRule(identify.Name, FileSystemRights.FullControl, 
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
            myDirInfo.SetAccessControl(dirAcl);
        }

        private String CreateLaunchAndOutputFile(String cmd, String arguments, String workingDirectory, String accountWithDomain)
        {
            try
            {
                // delete any files older than 4 hours
                string scriptDir = string.Empty;

                try
                {
                    scriptDir = RemoteExecutionTaskUtil.GetScriptDir();
                    if (!Directory.Exists(scriptDir))
                    {
                        Directory.CreateDirectory(scriptDir);
                    }
                    else
                    {
                        String[] files = System.IO.Directory.GetFiles(scriptDir, "Task-*");
                        foreach (String fileWithPath in files)
                        {
                            System.IO.FileInfo fa = new System.IO.FileInfo(fileWithPath);
                            DateTime dtAfter4Hr = fa.LastWriteTime + new TimeSpan(0, 4, 0, 0); 
                            if (DateTime.Compare(dtAfter4Hr, DateTime.Now) < 0)
                            {
                                Logger.Debug("Deleting file:" + fa);
                                try
                                {
                                    fa.Delete();
                                }
                                catch (Exception ex)
                                {
                                    Logger.Info("Failed to delete file.Exception: {0}", ex);
                                }
                            }
                        }
                    }
                }
                catch (Exception exx)
                {
                    Logger.Error("Failed to write the Launch file.Exception: {0}", exx);
                }

                try
                {
                    Thread.Sleep(30000);
                }
                catch (Exception)
                {
                }

                String launchedOutputFilename = scriptDir + @"\" + RemoteExecutionTaskUtil.GetRemoteExecutionInputFileName(this.TaskID);

                XmlTextWriter writer = new XmlTextWriter(launchedOutputFilename, null);
                writer.WriteStartDocument();
                writer.WriteComment("TaskID:" + this.TaskID);
                writer.WriteStartElement("TaskParameters"); //START TAG <TaskParameters>

                writer.WriteStartElement("TaskID", String.Empty);
                writer.WriteString(this.TaskID.ToString());
                writer.WriteEndElement();

                writer.WriteStartElement("CMD", String.Empty);
                writer.WriteString(Utility.Base64Encode(cmd));
                writer.WriteEndElement();

                writer.WriteStartElement("Arguments", String.Empty);
                writer.WriteString(Utility.Base64Encode(arguments));
                writer.WriteEndElement();

                writer.WriteStartElement("WorkingDirectory", String.Empty);
                writer.WriteString(Utility.Base64Encode(workingDirectory));
                writer.WriteEndElement();

                writer.WriteStartElement("Wait", "");
                int ticks = m_timeout * (int)1000;
                writer.WriteString(ticks.ToString());
                writer.WriteEndElement();

                int chunksize = 1024 * 1024 * 1024;
                writer.WriteStartElement("Chunksize", "");
                writer.WriteString(chunksize.ToString());
                writer.WriteEndElement();
               
                writer.WriteEndElement();//END TAG </TaskParameters>
                writer.WriteEndDocument();

                writer.Close();


                // create output file
                CreateOutputFile(accountWithDomain, scriptDir + "\\" + RemoteExecutionTaskUtil.GetRemoteExecutionOutputFileName(this.TaskID));

                // create stdout file
                CreateOutputFile(accountWithDomain, scriptDir + "\\" + RemoteExecutionTaskUtil.GetRemoteExecutionStdOutputFileName(this.TaskID));
                
                return launchedOutputFilename;
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to write the Launch file.Exception: {0}", ex);
                throw ex;
            }
        }

        private void CreateOutputFile(String accountWithDomain, String filename)
        {
            using (FileStream fs = File.Create(filename))
            {

            }
            Logger.InfoFormat("Created outputfile:{0}", filename);

            if (!String.IsNullOrEmpty(accountWithDomain))
            {
                FileSecurity fileSecurity = System.IO.File.GetAccessControl(filename);
                fileSecurity.AddAccessRule(new FileSystemAccessRule(accountWithDomain,
                                                                    FileSystemRights.FullControl,
                                                                    AccessControlType.Allow));

                System.IO.File.SetAccessControl(filename, fileSecurity);
            }
        }


        private int ReadOutputFile(String fileName)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.Load(fileName);

            XmlElement root = doc.DocumentElement;
            XmlNodeList nodeList = root.SelectNodes("/TaskOutput");

            int exitCode = -1;

            foreach (XmlNode node in nodeList)
            {
                m_errorString = node["ErrorOutput"].InnerText;
                m_outputString = node["ConsoleOutput"].InnerText;
                String exitCodeString = node["ExitCode"].InnerText;
                Logger.WarnFormat("ProcessHandler64 ExitCode:", exitCodeString);
                int.TryParse(exitCodeString, out exitCode);
            }
            return exitCode;
        }

        private RemoteExecutionTaskInfo Launch_New_LocalProcess_WithPSI_64(RemoteExecutionTarget target,
                                                              String CommandExecutor, String arguments,
                                   String workingDirectory, FileType fileType)
        {
            if (Logger.IsWarnEnabled)
                Logger.Warn("Launch_New_LocalProcess_withPSI_64 - begin");

            ArrayList fileList = m_fileToTransfer;
            String scriptName = ((ExeFile)fileList[0]).Name;
            if (Logger.IsWarnEnabled)
                Logger.Warn("The script is:" + scriptName);

            String scriptDir = RemoteExecutionTaskUtil.GetScriptDir() + @"\";

            // Copy script to the script directory
            try
            {
                String theFullScriptNamePath = dradaria.agent.framework.util.Utility.ApplianceBaseDirectory + "\\" + Keys.AgentCacheDirectory + "\\" + scriptName;

                    //
                    // Remove the readonly attribute of a previously copied script so it can be overwritten.
                    //
                    try
                    {
                        if (File.Exists(scriptDir + scriptName))
                        {
                            FileInfo fi = new FileInfo(scriptDir + scriptName);
                            if (fi.Exists)
                            {
                                fi.IsReadOnly = false;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        //
                        // Ignoring for first time execution or timing changed issue.
                        //
                    }

                    File.Copy(theFullScriptNamePath, scriptDir + scriptName, true);
            }
            catch (Exception ex)
            {
                Logger.WarnFormat("copy to {0} from {1} failed for reason {2}", scriptDir, workingDirectory, ex.Message);
                scriptDir = workingDirectory;

            }

            //
            //  Check and move MST or Parameters file as well
            //
            try
            {
                if (fileList.Count == 2)
                {
                    String MSTorParamFilename = ((ExeFile)fileList[1]).Name;
                    String MSTorParamFilenameFullWithPath = dradaria.agent.framework.util.Utility.ApplianceBaseDirectory + "\\" + Keys.AgentCacheDirectory
                                         + "\\" + MSTorParamFilename;
                    String MSTorParamFullWithPathDest = scriptDir + MSTorParamFilename;

                    File.Copy(MSTorParamFilenameFullWithPath, MSTorParamFullWithPathDest, true);

                    if (Logger.IsDebugEnabled)
                        Logger.DebugFormat("Moved MST Parameters File: {0} From: {1} To: {2}", MSTorParamFilename, MSTorParamFilenameFullWithPath, MSTorParamFullWithPathDest);

                }
            }
            catch (Exception ex)
            {
                if (Logger.IsErrorEnabled)
                    Logger.ErrorFormat(" *** ERROR: Failed to move MST/Parameters file. Error: {0}", ex.Message);
            }

            string scriptCMD = GetArguments(CommandExecutor, ref arguments, scriptDir, fileType);

            String launchFileName = CreateLaunchAndOutputFile(scriptCMD, arguments,
                scriptDir, string.Empty);

            return Launch_New_LocalProcess_WithPSI_64(target, CommandExecutor, arguments, workingDirectory, fileType, launchFileName, scriptName);

        }//end of method

        private RemoteExecutionTaskInfo Launch_New_LocalProcess_WithPSI_64(RemoteExecutionTarget target, String CommandExecutor, String arguments,
                                   String workingDirectory, FileType fileType, String launchFileName, String theScript)
        {
            try
            {
                RemoteExecutionTaskInfo remoteExecutionTaskInfoLocalProc = new RemoteExecutionTaskInfo(Logger);

                remoteExecutionTaskInfoLocalProc.ResultsOutputLimitSize = this.m_resultsOutputLimitSize;
                remoteExecutionTaskInfoLocalProc.ResultsOutputFileUncompressedLimitSize = this.m_resultsOutputFileUncompressedLimitSize;

                String test = RemoteExecutionTaskUtil.GetScriptDir() + @"\" + Create64BitLauncher.EXE;
                Logger.Info("AppPath:" + test);

                String launcherExeFile = workingDirectory + @"\" + Create64BitLauncher.EXE;
                try
                {
                    if (File.Exists(test))
                    {
                        File.Delete(test);
                    }

                    if (File.Exists(launcherExeFile))
                    {
                        File.Delete(test);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Info("Failed to delete:" + ex.Message);
                }

                Logger.Info("Calling compiler begin");
                Create64BitLauncher ck = new Create64BitLauncher();
                ck.Create64BitExe(RemoteExecutionTaskUtil.GetScriptDir(), Logger);
                Logger.Info("Calling compiler end");

                int rc = -1; //Initializing return code to "No Return Code"

                process = new Process();
                ProcessStartInfo psi = new ProcessStartInfo();

                process.EnableRaisingEvents = true;
                process.Exited += new EventHandler(process_Exited);

                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.ErrorDialog = false;

                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;

                if (File.Exists(test))
                {
                    psi.FileName = test.Replace(@"\", @"\\");
                }
                else
                {
                    psi.FileName = Create64BitLauncher.EXE;  
                }

                psi.Arguments = Utility.Base64Encode(launchFileName.Replace(@"\", @"\\"));
                if (Logger.IsWarnEnabled)
                {
                    Logger.WarnFormat("WorkingDirectory: {0} ", psi.WorkingDirectory);
                    Logger.WarnFormat("FileName: {0}", psi.FileName);
                    Logger.WarnFormat("Arguments: {0}", psi.Arguments);
                }

                try
                {
                    process.StartInfo = psi;
                    bool started = process.Start();

                    if (started)
                    {
                        if (Logger.IsWarnEnabled)
                        {
                            Logger.WarnFormat("[{0}] Process started", process.Id);
                        }

                        Thread th1 = new Thread(new ParameterizedThreadStart(ReadStdErr64));
                        th1.Name = "ReadStdErr64";
                        th1.Start(process);
                        Thread th2 = new Thread(new ParameterizedThreadStart(ReadStdOut64));
                        th2.Name = "ReadStdOut64";
                        th2.Start(process);
                        
                        //
                        // Adding record to DB for Maintenance
                        // need to grab start time before deleting.
                        //
                        AddRecordForMaintenance(target.URI, process);
                    }
                    else
                    {
                        if (Logger.IsWarnEnabled)
                            Logger.WarnFormat("[{0}] Process failed to start.", m_threadId);

                        throw new GenericException(NLocalMsg.Get_Exception_String("AG_ERR_REMO_044"));
                    }
                }
                catch (Exception e)
                {
                    if (Logger.IsWarnEnabled)
                        Logger.WarnFormat("[{0}] Failed to run {1}. Exception: {2}", m_threadId, (psi.FileName + " " + psi.Arguments), e);

                    throw new GenericException(NLocalMsg.Get_Exception_String("AG_ERR_WMI_044") + " " + psi.FileName + " " + psi.Arguments + ". " + NLocalMsg.Get_Exception_String("AG_ERR_CIRC_022") + e.Message);
                }
                //
                // Monitoring process and getting return value
                // 
                MonitorProcessStatus(ref rc);

                String outputfile = RemoteExecutionTaskUtil.GetScriptDir() + "\\" + RemoteExecutionTaskUtil.GetRemoteExecutionOutputFileName(this.TaskID);
                if (!System.IO.File.Exists(outputfile))
                {
                    outputfile = RemoteExecutionTaskUtil.GetRemoteExecutionOutputFileName(this.TaskID);
                }
                FileInfo file = new FileInfo(outputfile);
                remoteExecutionTaskInfoLocalProc.setProcessExecutionOutputFile(file, BuildAccountWithDomain());

                if (rc == TIMEOUT_ERROR_CODE)
                {
                    Logger.WarnFormat("[{0}] Process timed out. Agent terminated process because it ran out of its allowed execution time: ", m_threadId);

                    // set return code to timeout defined return code
                    remoteExecutionTaskInfoLocalProc.setReturnCode(TIMEOUT_ERROR_CODE);
                }

                try
                {
                    if (Logger.IsWarnEnabled)
                    {
                        Logger.WarnFormat("Deleting files: {0}, {1}", psi.FileName, theScript);
                    }
                    //
                    //Delete the created program and scripts etc.
                    //
                    if (File.Exists(psi.FileName))
                        File.Delete(psi.FileName);

                    if (File.Exists(theScript))
                        File.Delete(theScript);
                }
                catch (Exception ex)
                {
                    if (Logger.IsWarnEnabled)
                        Logger.Warn("File deletion failed:" + ex.Message); 
                }
                return remoteExecutionTaskInfoLocalProc;
            }
            catch (Exception e)
            {
                
                if (Logger.IsErrorEnabled)
                    Logger.ErrorFormat("Launch_New_LocalProcess_WithPSI_64: exception caught: {0}", e.Message);

                if (e.InnerException != null)
                {
                    if (Logger.IsErrorEnabled)
                        Logger.ErrorFormat("Launch_New_LocalProcess_WithPSI_64: inner exception: {0}", e.InnerException.Message);
                }
                
                throw new GenericException(NLocalMsg.Get_Exception_String("AG_ERR_REMO_044"));
            }
            finally
            {
                DeleteMaintenanceRecordWithDelay();

                //
                // Cleaning up the process only when it has exited.
                //
                try
                {
                    if (process != null && process.HasExited)
                    {
                        process.Close();
                        process.Dispose();
                    }
                }
                catch { }

                if (Logger.IsWarnEnabled)
                    Logger.Warn("Launch_New_LocalProcess_withPSI_64 - end");

            }
        }


        private String BuildAccountWithDomain()
        {
            String accountWithDomain = String.Empty;
 
            //
            // Generate the account name with domain
            //
            if (!String.IsNullOrEmpty(m_domain))
            {
                accountWithDomain = m_domain + "\\" + m_userName;
            }
            else
            {
                accountWithDomain = m_userName;
            }
            return accountWithDomain;
        }
        
        /// <summary>
        /// Addresses issue where re-entrant scripts were getting orphaned due to agent monitoring algorithm
        /// </summary>
        private void DeleteMaintenanceRecordWithDelay()
        {
            try
            {
                ThreadStart tsMaintRecord = delegate() {
                    int sleepTimeNumMs = 300000;
                    while (true)
                    {
                        sleepTimeNumMs = GetDelayForMaintenanceRecordDelete();

                        try
                        {
                            Thread.Sleep(sleepTimeNumMs);
                        }
                        catch (Exception)
                        {
                        }

                        ArrayList fileList = m_fileToTransfer;
                        String scriptName = ((ExeFile)fileList[0]).Name;
                        if (scriptName.Equals("Windows_Agent_Service_Control.bat"))
                        {
                            if (Logger.IsErrorEnabled)
                                Logger.InfoFormat("DeleteMaintenanceRecord: Skip deleting record for script: {0}", scriptName);

                            return;
                        }

                        if (StatusMachine.Instance.Status != AgentStatus.Stop &&
                            StatusMachine.Instance.Status == AgentStatus.Normal)
                        {
                            ManagementTaskMaintenanceConfig.Instance.DeleteRecord(m_taskID, Logger);

                            if (Logger.IsErrorEnabled)
                                Logger.ErrorFormat("DeleteMaintenanceRecord: Deleting record for Task ID: {0}", m_taskID);
                            
                            break;
                        }
                        else
                        {
                            if (Logger.IsErrorEnabled)
                                Logger.ErrorFormat("DeleteMaintenanceRecord: Did not delete record for Task ID: {0}. Waiting from {1} seconds before will try to delete it again.", m_taskID, sleepTimeNumMs);
                        }
                    }
                    return;
                };

                new Thread(tsMaintRecord) { Name = "DeleteMaintenanceRecordWithDelayThread" }.Start();

            }
            catch (Exception ex)
            {
                if (Logger.IsErrorEnabled)
                    Logger.ErrorFormat(" *** ERROR *** Failed to delete maintenance record with delay. Error: {0}", ex.Message);
            }
        }

        private int GetDelayForMaintenanceRecordDelete()
        {
            int numDelayTimeMs = 5 * 60 * 1000; // i.e. 5 minute

            try
            {
                //
                //Use reflection to find the PropertyInfo description
                //
                Type appConfigData = ApplianceConfig.Instance.GetType();

                if (appConfigData != null)
                {
                    PropertyInfo settingValue = appConfigData.GetProperty("DelayForMaintenanceRecordDeleteProperty");

                    if (settingValue != null)
                    {
                        object settingObject = settingValue.GetValue(ApplianceConfig.Instance, null);

                        if (settingObject != null)
                        {
                            numDelayTimeMs = (Int32)settingObject;

                            if (Logger.IsDebugEnabled)
                                Logger.DebugFormat("DeleteMaintenanceRecord: Read DelayForMaintenanceRecordDelete property. value: {0}", numDelayTimeMs);
                        }
                    }
                    else
                    {
                        if (Logger.IsDebugEnabled)
                            Logger.DebugFormat("DeleteMaintenanceRecord: Did not read DelayForMaintenanceRecordDelete property value. Will use default value of {0}", numDelayTimeMs);
                    }
                }
            }
            catch (Exception ex)
            {
                if (Logger.IsErrorEnabled)
                    Logger.ErrorFormat("DeleteMaintenanceRecord: *** ERROR *** Failed to read DelayForMaintenanceRecordDelete property. Error: {0}", ex.Message);
            }

            return numDelayTimeMs;
        }

        private void AddRecordForMaintenance(String uri, Process process)
        {
            ManagementTaskMaintenanceConfig.ProcessStatusInfo psi = new ManagementTaskMaintenanceConfig.ProcessStatusInfo();
            psi.ProcessID = process.Id;
            psi.RemoteExecutionID = this.m_taskID;
            psi.StartTime = process.StartTime.Ticks;
            psi.Timeout = m_timeout;
            psi.UserName = this.m_userName;
            psi.DeviceURI = uri;

            ManagementTaskMaintenanceConfig.Instance.AddRecord(psi, Logger);
        }

        private void KillProcess(Process process)
        {
            try
            {
                int processId = process.Id;
                System.Diagnostics.Process.Start(new ProcessStartInfo { UseShellExecute = false, CreateNoWindow = true, FileName = "taskkill.exe", Arguments = "/F /PID " + processId + " /T" });
                {
                    int retries = 6;
                    while (System.Diagnostics.Process.GetProcessById(processId) != null && retries > 0)
                    {
                        try
                        {
                            Thread.Sleep(10 * 1000);
                        }
                        catch (Exception)
                        {
                        }
                        retries--;
                        Logger.InfoFormat("{0} process has not exited after retry {1}", processId, retries);
                    }

                    Process pCheck = Process.GetProcessById(processId);
                    if (pCheck != null)
                    {
                        Logger.InfoFormat("Unable to kill process");
                    }
                }

            }
            catch (ArgumentException)
            {    // process no longer running
                Logger.InfoFormat("KillProcess result:success");
            }
            catch (Exception ex)
            {
                Logger.InfoFormat("KillProcess result:", ex.Message);

            }
          }

        private bool MonitorProcessStatus(ref int rc)
        {
            try
            {
                int processedTime = 0;
                int dwLeafWaitTime = m_timeout * 1000; // m_timeout is in seconds
                bool timeout = false;


                while (!processExitEventHandlerCalled && StatusMachine.Instance.Status != AgentStatus.Stop) //Poll Process wait for it to be complete
                {
                    Logger.DebugFormat("Evaluating process status.");

                    processedTime += 5 * 1000; // +5sec
                    if (process == null)
                    {
                        //
                        // Process closed unexpectedly before resolution was made of the script outcome
                        //
                        Logger.InfoFormat("Process was null when queried.");
                        break;
                    }

                    process.Refresh();
                    if (process.HasExited)
                    {
                        rc = process.ExitCode;

                        Logger.DebugFormat("process HasExited with code:" + rc);
                        break;
                    }
                    if (processedTime > dwLeafWaitTime)
                    {
                        Logger.DebugFormat("Process has timed out. Will attempt kill.");

                        timeout = true;
                        try
                        {
                            this.KillProcess(process);
                        }
                        catch (Exception ex)
                        {
                            Logger.WarnFormat("Process kill failed:" + ex.Message);
                        }
                        rc = TIMEOUT_ERROR_CODE;
                        break;
                    }

                    Logger.DebugFormat("Before Sleep(RCID:" + TaskID + ")");
                    Thread.Sleep(5000); // 5 seconds poll
                }

                Logger.InfoFormat("After Monitoring loop done.");

                //
                // Sometimes the process event gets captured before the loop monitoring, closing out the signal too fast for
                // the Exit code to be read in the HasExited condition.
                //
                if (processExitEventHandlerCalled)
                {
                    Logger.InfoFormat("Process has exited(eventHandlerFired)rc:" + processExitCodeEventHandler);
                    rc = processExitCodeEventHandler;
                }

                return timeout;
            }
            catch (Exception e)
            {
                Logger.ErrorFormat("Process Monitor exception:", e);
                rc = 1; // unable to determine outcome of callout assume failure
                return false;
            }

        }//end of MonitorProcessStatus

        /// <summary>
        /// For user provided Launch arguments this functions parses arguments and builds the command and actual argument to be called
        /// </summary>
        /// <param name="CommandExecutor"></param>
        /// <param name="arguments"></param>
        /// <param name="workingDirectory"></param>
        /// <param name="fileType"></param>
        /// <returns></returns>
        private String GetArguments(String CommandExecutor, ref String arguments,
                                    String workingDirectory, FileType fileType)
        {
            String cmd = string.Empty;

            ArrayList fileList = m_fileToTransfer;
            Logger.InfoFormat("FileList size: {0}", fileList.Count);

            String scriptName = ((ExeFile)fileList[0]).Name;

            Logger.InfoFormat("UserScript: {0}", scriptName);

            String currentargs = arguments.Replace(scriptName, SPACE);

            Logger.InfoFormat("ActualArgs: {0}", currentargs);

            switch (fileType)
            {
                case FileType.Executable:
                case FileType.MsiPackage:
                    cmd = "cmd";
                    if (!String.IsNullOrEmpty(CommandExecutor))
                    {
                        String quotedTGTSciriptFullPath = DOUBLE_QUOTE + workingDirectory + @"\" + scriptName + DOUBLE_QUOTE;

                        String[] strcmds = currentargs.Trim().Split(new char[] { ' ' });
                        String mandaFullArg    = strcmds[0];

                        Logger.InfoFormat("Mandatory Args for MSIEXEC: {0}", mandaFullArg);

                        //remove manda arg from the remaining arg list
                        String remainArgs = currentargs.Replace(mandaFullArg, SPACE).Trim();

                        Logger.InfoFormat("RestOf Args for MSIEXEC: {0}", remainArgs);

                        arguments = @"/c  " + CommandExecutor + SPACE + mandaFullArg + SPACE + quotedTGTSciriptFullPath + SPACE + remainArgs;

                        Logger.InfoFormat("FinalArgs for MSIEXEC: {0}", arguments);

                    }//end of executor is not null
                    else
                    {
                        String scriptFullPath = Path.Combine(workingDirectory, scriptName);

                        if (scriptFullPath.Contains(" "))
                        {
                            if (Logger.IsWarnEnabled)
                                Logger.WarnFormat("Space detected in full path of file. Converting to shortname.");
                            
                            uint length = 1024;
                            StringBuilder shortPath = new StringBuilder((int)length);
                            GetShortPathName(scriptFullPath, shortPath, length);
                            scriptFullPath = shortPath.ToString();

                            if (Logger.IsInfoEnabled)
                                Logger.InfoFormat("Full path to file: {0}", scriptFullPath);
                        }

                        if (!IsValidShortName(scriptFullPath))
                        {
                            //
                            // Get to here only if shortname fails conversion.
                            //
                            scriptFullPath = DOUBLE_QUOTE + Path.Combine(workingDirectory, scriptName) + DOUBLE_QUOTE;

                            if (Logger.IsDebugEnabled)
                                Logger.DebugFormat("Full path to file: {0}", scriptFullPath);

                            arguments = "/c \"" + scriptFullPath + SPACE + currentargs + "\"";
                        }
                        else
                        {
                            //
                            // Shortname was successful in getting the 8.3 format.
                            //
                            arguments = "/c " + scriptFullPath + SPACE + currentargs;
                        }
                    }
                    break;
                case FileType.PowerShell:
                    cmd = "cmd";
                   
                    String scriptFullPath2 = Path.Combine(workingDirectory, scriptName);
                    if (scriptFullPath2.Contains(" "))
                    {
                        if (Logger.IsWarnEnabled)
                            Logger.WarnFormat("Space detected in full path of file. Converting to shortname.");

                        uint length = 1024;
                        StringBuilder shortPath = new StringBuilder((int)length);
                        GetShortPathName(scriptFullPath2, shortPath, length);
                        scriptFullPath2 = shortPath.ToString();
                    }
                    
                    if (!IsValidShortName(scriptFullPath2))
                    {
                        arguments = @"/c " + CommandExecutor  + @" ""&'" + scriptFullPath2 + @"' " + currentargs + @"""";
                    }
                    else
                    {
                    arguments = @"/c " + CommandExecutor + " " + scriptFullPath2 + " " + currentargs;
                    }
                    break;
                case FileType.Script:
                    
                    cmd = ManagementTaskConfig.Instance.CSCRIPT;
                    String nologo = " //nologo ";
                    String silentSwitchCmdLine = string.Empty;

                    String scriptPath = System.IO.Path.Combine(workingDirectory, scriptName);
                    if (WinScheduleTaskUtil.Instance.AddSilentSwitch(scriptPath, Logger))
                        silentSwitchCmdLine = ManagementTaskConfig.Instance.SuppressCscriptOutputCmdLine;
                    
                    arguments = silentSwitchCmdLine + " " + nologo 
                                + @"""" + workingDirectory + @"\" + scriptName + @""" " + currentargs;
                    break;
            }

            return cmd;
        }//end of buildcommand

        private bool IsValidShortName(string fullPath)
        {
            bool bIsValidShortName = true;

            try
            {
                if (fullPath.Contains(" "))
                {
                    Logger.InfoFormat("IsValidShortName: {0}", "false, because it still contains spaces");
                    bIsValidShortName = false;
                }
            }
            catch (Exception)
            {
                bIsValidShortName = false;
            }
            return bIsValidShortName;
        }

        private RemoteExecutionTaskInfo Launch_New_LocalProcess_64(RemoteExecutionTarget target, String CommandExecutor, String arguments,
             String workingDirectory, FileType fileType)
        {
            if (Logger.IsWarnEnabled)
                Logger.Warn("Launch_New_LocalProcess_64 - begin");

            RemoteExecutionTaskInfo remoteExecutionTaskInfoLocalProc = new RemoteExecutionTaskInfo(Logger);
            remoteExecutionTaskInfoLocalProc.ResultsOutputLimitSize = this.m_resultsOutputLimitSize;
            remoteExecutionTaskInfoLocalProc.ResultsOutputFileUncompressedLimitSize = this.m_resultsOutputFileUncompressedLimitSize;

            try
            {
                Logger.Info("AppPath: " + new System.IO.FileInfo(Create64BitLauncher.EXE).FullName);
                String originalLauncherFile = new System.IO.FileInfo(Create64BitLauncher.EXE).FullName;
                String headless64ProcessNameAndPath = originalLauncherFile;
                String desiredUserTempLauncherPath  = workingDirectory;

                //
                // Determine the user's application directory
                //
                try
                {
                    using (Impersonator oImpersonator = new Impersonator())
                    {
                        if (oImpersonator.ImpersonateValidUser(m_userName, m_domain, m_password))
                        {
                            headless64ProcessNameAndPath = Path.Combine(oImpersonator.GetUserAppPath(), Create64BitLauncher.EXE);
                            Logger.InfoFormat("AppPath: {0}", headless64ProcessNameAndPath);

                            desiredUserTempLauncherPath = oImpersonator.GetUserAppPath();
                            Logger.InfoFormat("userWDir: {0}", desiredUserTempLauncherPath);
                        }
                    }
                }
                catch (Exception)
                {
                    // unable to get proper temp
                }

                ArrayList fileList             = m_fileToTransfer;
                String    scriptName           = ((ExeFile)fileList[0]).Name;
                Logger.Warn("Script to launch="+ scriptName);

                String rootScriptWorkDir       = workingDirectory;
                String userTempScriptWorkDir   = RemoteExecutionTaskUtil.GetScriptDir() + @"\";

                //
                //  Move Launcher
                //
                try
                {
                    if (userTempScriptWorkDir != desiredUserTempLauncherPath)
                    {
                        if ( System.IO.File.Exists(headless64ProcessNameAndPath))
                            System.IO.File.Delete(headless64ProcessNameAndPath);
                    }
                }
                catch (Exception tejEx)
                {
                     Logger.WarnFormat("Failed to move: {0} to {1}, error:{2}", originalLauncherFile,  headless64ProcessNameAndPath, tejEx.Message);
                     headless64ProcessNameAndPath = originalLauncherFile;
                }

                Logger.Info("Calling compiler begin");
                Create64BitLauncher ck = new Create64BitLauncher();
                ck.Create64BitExe(null, Logger);
                Logger.Info("Calling compiler end");

                try
                {
                    if (originalLauncherFile != headless64ProcessNameAndPath)
                    {
                        System.IO.File.Move(originalLauncherFile, headless64ProcessNameAndPath);
                    }
                }
                catch (Exception tejEx)
                {
                    Logger.WarnFormat("Failed to move: {0} to {1}, error:{2}",  originalLauncherFile, headless64ProcessNameAndPath, tejEx.Message);
                    headless64ProcessNameAndPath = originalLauncherFile;
                }

                if (System.IO.File.Exists(headless64ProcessNameAndPath))
                {
                    Logger.WarnFormat("File exists: {0}", headless64ProcessNameAndPath);
                }

                //
                //  Move Script
                // need to create full name and path for target location and then start with desired to original attempt.
                //
                String theutScriptWorkFullName = desiredUserTempLauncherPath + @"\" + scriptName.Trim();
                String theScriptWorkFullName = rootScriptWorkDir + @"\" + scriptName.Trim();
                    try
                    {
                        if (theScriptWorkFullName != theutScriptWorkFullName)
                        {
                            if (System.IO.File.Exists(theScriptWorkFullName))
                            {
                                if (System.IO.File.Exists(theutScriptWorkFullName))
                                    System.IO.File.Delete(theutScriptWorkFullName);

                                System.IO.File.Move(theScriptWorkFullName, theutScriptWorkFullName);

                                Logger.InfoFormat("Script Moved from {0} To {1} ", theScriptWorkFullName, theutScriptWorkFullName);

                            }
                        }
                    }
                    catch (Exception tejEx)
                    {
                        Logger.WarnFormat("Failed to move {0} from {1} to {2}, error:{3}", scriptName, rootScriptWorkDir, desiredUserTempLauncherPath, tejEx.Message);
                        desiredUserTempLauncherPath = rootScriptWorkDir;
                    }

                    if (System.IO.File.Exists(theutScriptWorkFullName))
                    {
                        Logger.InfoFormat("Script exists at: {0}", theutScriptWorkFullName);
                    }
                    else
                    {
                        Logger.ErrorFormat("Script not found at: {0}", theutScriptWorkFullName);
                    }

                    try
                    {
                        if (fileList.Count == 2)
                        {
                            String MSTorParamFilename = ((ExeFile)fileList[1]).Name;
                            String MSTorParamFilenamePathOld  = rootScriptWorkDir + @"\" + MSTorParamFilename.Trim();
                            String MSTorParamFilenamePathNew = desiredUserTempLauncherPath + @"\" + MSTorParamFilename.Trim();

                            System.IO.File.Copy(MSTorParamFilenamePathOld, MSTorParamFilenamePathNew, true);


                            if (Logger.IsDebugEnabled)
                                Logger.DebugFormat("Moved MST Parameters file: {0} From: {1} To: {2}", MSTorParamFilename, MSTorParamFilenamePathOld, MSTorParamFilenamePathNew);

                        }
                    }
                    catch (Exception ex)
                    {
                        if (Logger.IsErrorEnabled)
                            Logger.ErrorFormat(" *** ERROR Failed to copy MST/Parameter file. Error: {0}", ex.Message);
                    }

                    String scriptCMD = GetArguments(CommandExecutor, ref arguments, (desiredUserTempLauncherPath), fileType);

                    // setup the files need to store output/error
                    String launchFileName = CreateLaunchAndOutputFile(scriptCMD, arguments,
                        (desiredUserTempLauncherPath), m_domain + "\\" + m_userName);

                    int headlessExitCode = -1;
               
                    bool impersonateWithTokenSucceed = false;

                    using (Impersonator oImpersonator = new Impersonator())
                    {
                        if (oImpersonator.ImpersonateValidUser(m_userName, m_domain, m_password))
                        {
                            String credentialPayload            = string.Empty;
                            try
                            {
                                if (!String.IsNullOrEmpty(m_domain))
                                {
                                    credentialPayload = "\"" + Utility.Base64Encode(launchFileName.Replace(@"\", @"\\")) + "\" " + m_userName + " " + m_domain + " " + m_password;

                                }
                                else
                                {
                                    credentialPayload = "\"" + Utility.Base64Encode(launchFileName.Replace(@"\", @"\\")) + "\" " + m_userName + " " + m_password;
                                }

                                headlessExitCode = oImpersonator.Launch
                                                         (this.m_taskID, target.URI, headless64ProcessNameAndPath.Replace(@"\", @"\\"), 
                                                          credentialPayload,

                                                          desiredUserTempLauncherPath, this.m_timeout, ref this.m_outputString, Logger);
                                //
                                //  Log Pseudo Console Output
                                //
                                Logger.WarnFormat("ProcessHandler64 Launch RC:{0}", headlessExitCode);
                                if (!String.IsNullOrEmpty(m_outputString))
                                {
                                    Logger.WarnFormat("ProcessHandler64 Log:{0}", m_outputString);
                                }

                                try
                                {
                                    if (File.Exists(launchFileName) && headlessExitCode != TIMEOUT_ERROR_CODE)
                                    {
                                        headlessExitCode = ReadOutputFile(launchFileName);
                                    }
                                }
                                catch (Exception ioe)
                                {
                                    Logger.WarnFormat("ReadOutputFile failed:" + ioe.Message );
                                }
                                //
                                // Checking for timeout error code.
                                //
                                if (headlessExitCode == TIMEOUT_ERROR_CODE)
                                {
                                    Logger.WarnFormat("[{0}] Process timed out. Agent terminated process because it ran out of its allowed execution time: ", m_threadId);
                                    remoteExecutionTaskInfoLocalProc.setReturnCode(TIMEOUT_ERROR_CODE);
                                }
                            }
                            catch (Exception e1)
                            {
                                if (Logger.IsWarnEnabled)
                                {
                                    Logger.WarnFormat("ProcessAsUser[{0}]", e1.Message);
                                }
                            }
                            impersonateWithTokenSucceed = true;
                        }
                        else
                        {
                            if (Logger.IsErrorEnabled)
                            {
                                Logger.ErrorFormat("Unable to impersonate [{0}].", m_userName);
                            }
                        }
                    }

                    if (impersonateWithTokenSucceed)
                    {
                            String outputfile = RemoteExecutionTaskUtil.GetScriptDir() + "\\" + RemoteExecutionTaskUtil.GetRemoteExecutionOutputFileName(this.TaskID);
                            FileInfo file = new FileInfo(outputfile);
                            remoteExecutionTaskInfoLocalProc.setProcessExecutionOutputFile(file, BuildAccountWithDomain());
                    } //end of if (impersonateWithTokenSucceed)
                    else
                    {
                        Logger.ErrorFormat(" *** ERROR: Could not impersonate token for user [{0}].", m_userName);

                    }

                    //
                    //  All done with file remove per file copied
                    //
                    try
                    {
                        Logger.WarnFormat("Deleting files: {0}, {1}", headless64ProcessNameAndPath, theutScriptWorkFullName);

                        if ( System.IO.File.Exists(headless64ProcessNameAndPath))
                            System.IO.File.Delete(headless64ProcessNameAndPath);

                        if ( System.IO.File.Exists(theutScriptWorkFullName))
                            System.IO.File.Delete(theutScriptWorkFullName);
                    }
                    catch (Exception ex)
                    {
                        Logger.WarnFormat("Files Deletion failed:{0}", ex.Message);
                    }
                return remoteExecutionTaskInfoLocalProc;

            }
            finally
            {
                if (Logger.IsWarnEnabled)
                    Logger.Warn("Launch_New_LocalProcess_64 - end");
            }
        }

        private void HandleErrorMessage(FileType fileType)
        {
            if (!String.IsNullOrEmpty(m_errorString))
            {
                if (fileType == FileType.PowerShell)
                {
                    if (m_errorString.Contains("cannot be loaded because the execution of scripts is disabled"))
                    {
                        throw new Exception("PowerShell execution policy didn't allow script execution.");
                    }
                    return;
                }
                m_errorString = m_errorString.Replace(Environment.NewLine, "|||||");
                throw new Exception(m_errorString);
            }
        }

		#endregion

		#region others

        private void FixCommandLine()
		{
			if (m_taskType == RemoteExecutionType.SoftwareDistribute)
			{
				string command = m_command;
				m_remoteCommandLine = BuildSDCommand(command, m_commandLine);
			}
			else if (m_taskType == RemoteExecutionType.ScriptExec)
			{
				if (String.Compare(Path.GetExtension(m_command), EXT_BAT, true) == 0)
				{
					m_remoteCommandLine = BuildCommandBat(m_command, m_commandLine);
				}
                else if (String.Compare(Path.GetExtension(m_command), EXT_PS, true) == 0)
                {
                    m_remoteCommandLine = BuildCommandPS(m_command, m_commandLine);
                }
				else
				{
					m_remoteCommandLine = BuildCommandScript(m_command, m_commandLine);
				}
			}
			else
			{
				throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_REMO_001", 2));
			}
		}

        private void GVFixCommandLine(ref String exeName, ref String args, String remoteNativeDir, String pathToExe)
        {
            if (m_taskType == RemoteExecutionType.SoftwareDistribute)
            {
                String command = m_command;
                m_remoteCommandLine = BuildSDCommand(command, m_commandLine);
            }
            else if (m_taskType == RemoteExecutionType.ScriptExec)
            {
                if (String.Compare(Path.GetExtension(m_command), EXT_BAT, true) == 0)
                {
                    GVBuildCommandBat(m_command, m_commandLine, ref exeName, ref args, remoteNativeDir);
                }
                else if (String.Compare(Path.GetExtension(m_command), EXT_PS, true) == 0)
                {
                    GVBuildCommandPS(m_command, m_commandLine, ref exeName, ref args, remoteNativeDir);
                }
                else
                {
                    GVBuildCommandScript(m_command, m_commandLine, ref exeName, ref args, pathToExe);
                }
            }
            else
            {
                throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_REMO_001", 2));
            }
        }
		#endregion

        private Nullable<UInt32> ReadLocalRegistryKey(String regkey, String keyName)
        {
            Nullable<UInt32> returnValue = null;

            try
            {
                RegistryKey myKey = Microsoft.Win32.Registry.LocalMachine;
                RegistryKey keyNew = myKey.OpenSubKey(regkey);

                if (keyNew != null)
                {
                    Int32 value = (Int32)keyNew.GetValue(keyName);
                    returnValue = (uint)value;
                }


            }
            catch (Exception e)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error("[" + m_threadId + "] ReadLocalRegistryKey: caught exception:", e);
                }
            }

            return returnValue;
        }
	}
}
