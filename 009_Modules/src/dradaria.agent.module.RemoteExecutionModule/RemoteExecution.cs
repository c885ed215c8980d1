/*
 * Runs one remote-execution task request as an agent module. GetActionName reads the task
 * parameters and returns one of two things: a ready task object through its out parameter, or the
 * simple name of a factory class in this namespace. Execute uses that object, or loads the named
 * factory by reflection and asks it for a RemoteExecutionBase, then wraps the task's result in a
 * DTOResponse. CleanUp repeats the same selection and forwards to the task's CleanUp. In Execute,
 * every caught failure becomes a single failed result, except an SSH connect error, which is
 * reported as completed.
 */
using System;
using System.Collections;
using System.Threading;

using dradaria.agent.framework;
using dradaria.agent.framework.exception;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;
using System.IO;
using dradaria.agent.framework.wmi.common;
using WMIHelper = dradaria.agent.framework.wmi.common.WMIHelper;
using dradaria.agent.module.RemoteExecutionModule.LocalRC;

namespace dradaria.agent.module.RemoteExecutionModule
{
    /// <summary>
    /// Module entry point with no fields of its own; each Execute or CleanUp call resolves its task
    /// object from that request's parameters through GetActionName.
    /// </summary>
    public class RemoteExecution : NBaseModule 
    {
        /// <summary>
        /// On every path that does not throw, returns a response holding exactly one
        /// T_RemoteExecutionTaskResult: either the task's own result or one built in a catch block.
        /// The TASK_ID parse sits before the try, so a missing or non-numeric task ID escapes as an
        /// exception instead of becoming a failed result.
        /// </summary>
        public override DTOResponse Execute( DTORequest dTo )
        {
            #region Execute
            T_RemoteExecutionTaskResult result = null;
            ArrayList resultList = new ArrayList();
            int taskID = int.Parse(dTo.getTaskParameter()[Keys.TASK_ID].ToString());
            int threadID = Thread.CurrentThread.ManagedThreadId;
            if (Logger.IsInfoEnabled)
            {
                Logger.Info("[" + threadID + "]          >>>>>>>>>>>>>>>>>>>> RemoteExecution::Execute START (Taskid=" + taskID + ")");
            }

            // protect ourselves form an accidental Akihabara culture set; we must be using US or some other Gregorian calendar.
            System.Globalization.CultureInfo ci;
            // Sets en-US on the worker thread so that later date and number handling uses a
            // Gregorian calendar; the setting remains on this thread after Execute returns. If it
            // fails, only a warning is logged and the task runs under the thread's previous
            // culture.
            try {
                ci = System.Threading.Thread.CurrentThread.CurrentCulture;
                Logger.InfoFormat("Current Culture: {0}, {1}", ci.DisplayName, ci.EnglishName);
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
            }
            catch (System.Exception ex) {
                if (Logger.IsWarnEnabled)
                {
                    Logger.WarnFormat("RemoteExecution:CultureInfo failure: {0}", ex.Message);
                }
            }

            DTOResponse dtoResponse = null;
            try
            {
                RemoteExecutionBase remoteExecutionBaseInstance = null;
                // GetActionName either sets remoteExecutionBaseInstance and returns an empty name,
                // or leaves it null and returns a factory class name. The namespace prefix is
                // added in both cases but only matters in the factory branch. Unknown or missing
                // types throw here and end in the general catch below.
                string actionName = "dradaria.agent.module.RemoteExecutionModule." + GetActionName(dTo, out remoteExecutionBaseInstance);

                RemoteExecutionBase remoteExecutionBase = null;
                if (remoteExecutionBaseInstance == null)
                {
                    if (Logger.IsInfoEnabled)
                    {
                        Logger.Info("[" + threadID + "] RemoteExecution::Execute get class factory name=" + actionName);
                    }
                    // Type.GetType with a namespace-qualified name but no assembly name searches
                    // only the calling assembly and mscorlib, and returns null when nothing
                    // matches. Activator.CreateInstance then throws on null, and the cast throws
                    // if the class is not a RemoteFactory. Both become InvalidParameterException
                    // carrying the AG_ERR_REMO_002 text plus the name.
                    Type remoteTaskFactoryClass = Type.GetType(actionName);
                    try
                    {
                        RemoteFactory remoteTaskFactory = (RemoteFactory)Activator.CreateInstance(remoteTaskFactoryClass);
                        remoteExecutionBase = remoteTaskFactory.Create();
                    }
                    catch (System.Exception ex)
                    {
                        throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_REMO_002", 2) + actionName + " " + ex.Message);
                    }
                }
                else
                {
                    remoteExecutionBase = remoteExecutionBaseInstance;
                }

                if (Logger.IsInfoEnabled)
                {
                    Logger.InfoFormat("Using class: " + remoteExecutionBase.GetType().FullName);
                }

                //call execute function
                result = remoteExecutionBase.Execute(dTo.getTaskParameter());
                // A null task result skips the version step and the Add, so the empty-list branch
                // below throws and the task ends as a failed result.
                if (result != null)
                {
                    // Report the RSM version with the RC install/upgrade results.
                    // It is stored in the Message field of the first device result.
                    string strRemoteExecutionItemName = null;
                    // The item name is optional here: ParseParameter throws on a missing value, so
                    // it is called only when the key holds a non-null value. A whitespace-only
                    // value still throws and fails the whole task.
                    if (dTo.getTaskParameter().ContainsKey(Keys.RemoteExecutionItemName) && null != dTo.getTaskParameter()[Keys.RemoteExecutionItemName])
                        ParseParameter(dTo.getTaskParameter(), Keys.RemoteExecutionItemName, ref strRemoteExecutionItemName);
                    if (!string.IsNullOrEmpty(strRemoteExecutionItemName))
                    {
                        if (strRemoteExecutionItemName == "InstScriptLogic" || strRemoteExecutionItemName == "UpgradeScriptLogic")
                        {
                            T_ActivityResult[] resultsArray = result.DeviceResults;
                            // The version lookup runs only when there is at least one device
                            // result and the first one has Status "0". That entry's Message is
                            // then replaced by GetRSMVersionInfo's string, which is empty when the
                            // lookup finds nothing or fails.
                            if (resultsArray.Length > 0 && resultsArray[0].Status == "0")
                            {
                                // TargetIPs is passed as a whole string; GetRSMVersionInfo removes
                                // ';' characters from it, so "host1;" is looked up as "host1".
                                resultsArray[0].Message = GetRSMVersionInfo(dTo.getTaskParameter()[Keys.TargetIPs].ToString());
                                result.DeviceResults = resultsArray;
                            }
                        }
                    }
                    resultList.Add(result);
                }
                if (resultList.Count > 0)
                {
                    // The response's task ID comes from the task object, whereas the catch blocks
                    // below use the ID parsed from the request.
                    dtoResponse = new DTOResponse((T_RemoteExecutionTaskResult[])
                         resultList.ToArray(typeof(T_RemoteExecutionTaskResult)),
                        remoteExecutionBase.TaskID);
                }
                else
                {
                    // Only reached when the task returned null, since a non-null result is always
                    // added above.
                    throw new Exception(NLocalMsg.Get_Exception_String("AG_ERR_INV_019"));
                }

            }
            catch (RemoteControl.SSHConnectException ex)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error(string.Format("[{0}] RemoteExecution.Execute Caught Exception:", threadID), ex);
                }
                // Builds a replacement result carrying only the request's task ID. The catch order
                // matters: if this handler came after the general Exception handler, an SSH
                // connect error would be marked failed instead.
                result = new T_RemoteExecutionTaskResult();
                result.RemoteExecutionTaskID = taskID;
                // A disconnected connection is reported as completed
                result.Status = RemoteExecutionTaskKeys.REMOTE_EXECUTION_TASK_COMPLETED;
                result.StatusMessage = "";
                result.DeviceResults = null;
                // Clearing drops any result added before the exception, so the response always
                // carries exactly this one entry.
                resultList.Clear();
                resultList.Add(result);
                dtoResponse = new DTOResponse((T_RemoteExecutionTaskResult[])
                     resultList.ToArray(typeof(T_RemoteExecutionTaskResult)),
                    taskID);
            }
            catch (Exception ex)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error(string.Format("[{0}] RemoteExecution.Execute Caught Exception:", threadID), ex);
                }
                // Every other exception ends here, including parameter errors from GetActionName
                // and ParseParameter, factory load errors and a null task result. Each becomes one
                // failed result whose StatusMessage is the exception message.
                result = new T_RemoteExecutionTaskResult();
                result.RemoteExecutionTaskID = taskID;
                result.Status = RemoteExecutionTaskKeys.REMOTE_EXECUTION_TASK_FAILED;
                result.StatusMessage = ex.Message;
                result.DeviceResults = null;
                resultList.Clear();
                resultList.Add(result);
                dtoResponse = new DTOResponse((T_RemoteExecutionTaskResult[])
                     resultList.ToArray(typeof(T_RemoteExecutionTaskResult)),
                    taskID);
            }
            return dtoResponse;
            #endregion
        }

        /// <summary>
        /// Resolves a task object the same way Execute does, differing only in the AG_ERR_REMO_003
        /// error text, and calls its CleanUp with the same parameters. Selection has the same side
        /// effects as in Execute, so a non-local VNC request may run DownloadVNC again. Errors
        /// inside the try are only logged, but as in Execute the TASK_ID parse sits outside it.
        /// </summary>
        public override void CleanUp(DTORequest dTo)
        {
            #region CleanUp

            int taskID = int.Parse(dTo.getTaskParameter()[Keys.TASK_ID].ToString());
            int threadID = Thread.CurrentThread.ManagedThreadId;
            if (Logger.IsInfoEnabled)
            {
                Logger.Info("[" + threadID + "] RemoteExecution::CleanUp started taskid=" + taskID );
            }
            try
            {
                RemoteExecutionBase remoteExecutionBaseInstance = null;
                string actionName = "dradaria.agent.module.RemoteExecutionModule." + GetActionName(dTo, out remoteExecutionBaseInstance);

                RemoteExecutionBase remoteExecutionBase = null;
                if (remoteExecutionBaseInstance == null)
                {
                    if (Logger.IsInfoEnabled)
                    {
                        Logger.Info("[" + threadID + "] RemoteExecution::Cleanup get class factory name=" + actionName);
                    }
                    Type remoteTaskFactoryClass = Type.GetType(actionName);
                    try
                    {
                        RemoteFactory remoteTaskFactory = (RemoteFactory)Activator.CreateInstance(remoteTaskFactoryClass);
                        remoteExecutionBase = remoteTaskFactory.Create();
                    }
                    catch (System.Exception ex)
                    {
                        throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_REMO_003", 2) + actionName + " " + ex.Message);
                    }
                }
                else
                {
                    remoteExecutionBase = remoteExecutionBaseInstance;
                }
                //call clean up function
                remoteExecutionBase.CleanUp(dTo.getTaskParameter());
            }
            catch (Exception ex)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.Error("[" + threadID + "] RemoteExecution::CleanUp Caught Error=" + ex.Message);
                }
            }
            #endregion
        }

        /// <summary>
        /// Maps RemoteExecutionType to a task. Most types get the simple name of a factory class,
        /// while some remote-control requests get a task object through the out parameter and an
        /// empty name. Within the remote-control block the first matching condition wins, so branch
        /// order decides the result; an unknown or missing type throws.
        /// </summary>
        private string GetActionName(DTORequest dTo, out RemoteExecutionBase remoteExecutionBaseInstance)
        #region GetActionName
        {
            remoteExecutionBaseInstance = null;
            Hashtable ht = dTo.getTaskParameter();
            string strRemoteExecutionType = "";
            ParseParameter(ht, "RemoteExecutionType", ref strRemoteExecutionType);

            //distintion between all the remote tasks
            string actionName = "";
            if (string.Compare(strRemoteExecutionType, "Script") == 0 || string.Compare(strRemoteExecutionType, "SoftwareDistribution") == 0)
            {
                actionName = "RemoteExcutionTaskFactory";
            }
            else if (string.Compare(strRemoteExecutionType, "RemoteControl") == 0)
            {
                string strRCTask = "";
                string strRCType = "";
                ParseParameter(ht, "RemoteControlTask", ref strRCTask);

                // RemoteControlType is read only for task names containing "Unattended", and then
                // it is required. For other tasks strRCType stays empty, so only the install and
                // uninstall branches or the final "RC" + task + "Factory" name can match.
                if (strRCTask.Contains("Unattended"))
                {
                    ParseParameter(ht, "RemoteControlType", ref strRCType);
                }
                string ipaddress;
                // Reports whether the request targets a single address and returns it. Only the
                // remote web branches use it, together with Utility.IsLocalHost, to pick a task
                // for one non-local target.
                bool isSingleTargetIP = LocalRCTask.ExtractSingleTargetIP(dTo.getTaskParameter(), out ipaddress);
                // True only for the WINAGENT deploy type. Every branch that creates a Local*
                // object requires it, except the disconnect case for one non-local web target.
                bool isLocalAgent = ApplianceConfig.Instance.DeployType == ApplianceConfig.AgentDeployType.WINAGENT;

                if (Logger.IsDebugEnabled) Logger.DebugFormat("GetActionName: strRCType = {0}", strRCType);
                if (Logger.IsDebugEnabled) Logger.DebugFormat("GetActionName: strControlType = {0}", strRCTask);

                if (strRCTask == "ConnectUnattended" && strRCType == "NTRcloud" && isLocalAgent)
                {
                    remoteExecutionBaseInstance = new LocalNTRCloudConnectionTask();
                }
                else if (strRCTask == "ConnectUnattended" && strRCType == "RemoteDesktop" && isLocalAgent)
                {
                    remoteExecutionBaseInstance = new LocalRemoteDesktopTask();
                }
                else if (strRCTask == "ConnectUnattended" && strRCType == "Remote Support Manager" && isLocalAgent)
                {
                    remoteExecutionBaseInstance = new LocalRSMConnectionTask();
                }
                else if (strRCTask == "ConnectUnattended" && 
                    strRCType == "VNC" && isLocalAgent &&
                    ApplianceConfig.Instance.UseNewVNC)
                {
                    // Without UseNewVNC, a local VNC connect skips this branch. The later VNC
                    // branch needs a non-local agent and the generic list has no "VNC", so the
                    // request ends at the fallback name "RCConnectUnattendedFactory".
                    remoteExecutionBaseInstance = new LocalVNCConnectionTask();
                }
                else if (strRCTask == "ConnectUnattended" && strRCType == "Web" && isLocalAgent)
                {
                    remoteExecutionBaseInstance = new LocalWebPageRCConnectionTask();
                }
                else if (strRCTask == "ConnectUnattended" && strRCType.Equals("Generic", StringComparison.OrdinalIgnoreCase)
                    && isLocalAgent)
                {
                    // Generic matches case-insensitively here and in the local disconnect branch,
                    // but the later generic-factory list compares it exactly. A non-local
                    // "generic" connect therefore falls through to "RCConnectUnattendedFactory".
                    remoteExecutionBaseInstance = new LocalGenericRCConnectionTask();
                }
                else if (strRCTask == "ConnectUnattended" && strRCType == "Web" && isSingleTargetIP && !Utility.IsLocalHost(ipaddress))
                {
                    remoteExecutionBaseInstance = new RemoteWebPageRCConnectionTask();
                }
                else if (strRCTask == "InstScriptLogic" && isLocalAgent)
                {
                    remoteExecutionBaseInstance = new LocalRSMInstallationTask();
                }
                else if (strRCTask == "UnInstScriptLogic" && isLocalAgent)
                {
                    // Install and uninstall map to the same class, and neither branch depends on
                    // RemoteControlType.
                    remoteExecutionBaseInstance = new LocalRSMInstallationTask();
                }
                else if (strRCTask == "DisconnectUnattended" && isLocalAgent && strRCType == "NTRcloud")
                {
                    remoteExecutionBaseInstance = new LocalNTRCloudDisConnectionTask();
                }
                else if ((strRCTask == "DisconnectUnattended" && 
                    isLocalAgent && 
                    (strRCType == "Remote Support Manager" || 
                     strRCType == "RemoteDesktop" ||
                     strRCType == "VNC" ||
                     strRCType.Equals("Generic", StringComparison.OrdinalIgnoreCase) || strRCType == "Web"))
                    || (strRCTask == "DisconnectUnattended" && strRCType == "Web" && isSingleTargetIP && !Utility.IsLocalHost(ipaddress))
                    )
                {
                    // One class handles disconnects for all the listed local types. A non-local
                    // agent whose single web target is not the local host also gets it.
                    remoteExecutionBaseInstance = new LocalRCDisconnectionTask();
                }
                else if (!isLocalAgent && strRCType == "RemoteDesktop")
                {
                    // Any task name without "Disconnect" gets the connect factory, not only names
                    // containing "Connect".
                    if (strRCTask.Contains("Disconnect"))
                    {
                        actionName = "RCDisconnectGenericFactory";
                    }
                    else
                    {
                        actionName = "RCConnectGenericFactory";
                    }
                }
                else if (!isLocalAgent && strRCType.Trim() == "VNC")
                {
                    // Makes sure the installer is cached before the factory name is built.
                    // DownloadVNC logs its copy and download errors instead of throwing, so
                    // selection continues even when no installer was obtained.
                    DownloadVNC();
                    actionName = "RC" + strRCTask + "Factory";
                }
                else if (strRCType == "SOLIDER" ||
                    strRCType == "Telnet" ||
                    strRCType == "SSH" ||
                    strRCType == "Web" ||
				    strRCType == "Generic" ||
                    strRCType == "GenericVNC")
                {
                    if (strRCTask.Contains("Disconnect"))
                    {
                        actionName = "RCDisconnectGenericFactory";
                    }
                    else
                    {
                        actionName = "RCConnectGenericFactory";
                    }
                }
                else
                {
                    // Builds the name from the task string; for example, task "Reboot" gives
                    // "RCRebootFactory". If no such class exists, Execute reports it through
                    // AG_ERR_REMO_002.
                    actionName = "RC" + strRCTask + "Factory";
                }
            }
            else if (string.Compare(strRemoteExecutionType, "PowerControl") == 0 || string.Compare(strRemoteExecutionType, "BulkPowerControl") == 0)
            {
                // Files must be an ArrayList when present, or the cast throws. The scriptable
                // factory is chosen only when there is exactly one file and its Type equals the
                // string checked here; anything else, including no files, gets
                // PowerControlFactory.
                ArrayList files = (ArrayList)ht[Keys.Files];
                if (null != files && files.Count == 1 && ((ExeFile)files[0]).Type == "IntelScript")
                {
                    actionName = "ScriptableAMTPowerControlFactory";
                }
                else
                {
                    actionName = "PowerControlFactory";
                }
            }
            else if (string.Compare(strRemoteExecutionType, "SystemDefence") == 0)
            {
                actionName = "SystemDefenseFactory";
            }
            else if (string.Compare(strRemoteExecutionType, "FileTransfer") == 0)
            {
                actionName = "FileTransferFactory";
            }
            else if (string.Compare(strRemoteExecutionType, "AutomationPolicy") == 0)
            {
                actionName = "AutomationManagerTaskFactory";
            }
            else if (string.Compare(strRemoteExecutionType, "CentrinoWirelessUpdate") == 0)
            {
                actionName = "AMTWirelessManagementFactory";
            }
            else if (string.Compare(strRemoteExecutionType, "Backup") == 0)
            {
                actionName = "BackupManagerFactory";
            }
            else if (string.Compare(strRemoteExecutionType, "RecoveryPointExport") == 0)
            {
                actionName = "ExportLastRecoveryPointFactory";
            }
            else
            {
                // An unmatched type throws with AG_ERR_REMO_046 followed by the given type, which
                // Execute turns into a failed result.
                throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_REMO_046", 2) + strRemoteExecutionType);
            }

            return actionName;
        }
        #endregion

        /// <summary>
        /// Ensures VNCSetup.EXE is present in the cache folder. An existing cached copy is kept.
        /// Otherwise the first match found under the repository's GenericFiles folder and its
        /// subfolders is copied, and a download from a fixed server address is tried only when no
        /// match exists. Errors are logged as warnings, so callers cannot tell whether the file
        /// arrived.
        /// </summary>
        private void DownloadVNC()
        {
            //	if it exists in cache, don't re-download it
            string cachedVNC = Path.Combine(Utility.GetCacheFolder(), "VNCSetup.EXE");
            if (!File.Exists(cachedVNC))
            {
                string strLocalFolder = Path.Combine(Utility.GetRepositoryFolder(), "GenericFiles");

                try
                {
                    string[] foundFiles = null;
                    //scan repository folder
                    if (System.IO.Directory.Exists(strLocalFolder))
                    {
                        // Searches all subfolders but only the first match is used, and GetFiles
                        // does not define the order of its results.
                        foundFiles = System.IO.Directory.GetFiles(strLocalFolder, "VNCSetup.EXE", System.IO.SearchOption.AllDirectories);                        
                    }
                    // cannot find it in repository folder, try to load from SIS
                    if (foundFiles == null || foundFiles.Length == 0)
                    {
                        try
                        {
                            if(Logger.IsWarnEnabled) Logger.WarnFormat("VNC Installer not found in Repository or Cache folder; downloading from SIS.");
                            dradaria.agent.framework.FileDownloader.DownloadFromServer("https://sis.example/GenericFiles/All/VNCSetup.EXE", cachedVNC);
                        }
                        catch (Exception dex)
                        {
                            if(Logger.IsWarnEnabled) Logger.WarnFormat("Failed to download VNCSetup.EXE from SIS: {0}",dex.Message);
                        }
                    }	
                    else
                    {
                        FileInfo fileInfo = new FileInfo(foundFiles[0]);
                        // A zero-length repository file is skipped without falling back to the
                        // download, so the cache stays without the installer in that case.
                        if (fileInfo.Length > 0)
						{
                            File.Copy(foundFiles[0], cachedVNC);
						}
					
                    }
                }
                catch (Exception ex)
                {
                    if (Logger.IsWarnEnabled)
                    {
                        Logger.WarnFormat("Failed to locate {0}: {1}", "VNCSetup.EXE", ex.Message);
                    }
                }
            }

            // Only logs the outcome; a missing file produces no message here.
            if (File.Exists(cachedVNC))
            {
                if (Logger.IsWarnEnabled)
                {
                    Logger.InfoFormat("VNC Installer exists at: {0}.", cachedVNC);
                }
            }
        }

        /// <summary>
        /// Reads a required string parameter. A missing key or null value throws
        /// MissingParameterException; a blank or whitespace-only value throws
        /// InvalidParameterException. Otherwise the trimmed text is stored in value, so "  Script "
        /// becomes "Script". The cast throws InvalidCastException if the stored object is not a
        /// string.
        /// </summary>
        private void ParseParameter(Hashtable taskParameter, string key, ref string value)
        {
            string strValue = (string)taskParameter[key];
            if (strValue == null)
            {
                throw new MissingParameterException(NLocalMsg.Get_Exception_String("AG_ERR_DEF_002", 2) + ": " + key);
            }
            else
            {
                strValue = strValue.Trim();
                if (string.IsNullOrEmpty(strValue))
                {
                    throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_DEF_001", 2) + ": " + key);
                }
            }
            value = strValue;
        }
        /// <summary>
		/// GetRSMVersionInfo()
		/// </summary>
		/// <param name="hostname">hostname or ip of the remote machine</param>
        private string GetRSMVersionInfo(string hostname)
        {
            // Looks for an uninstall registry entry whose DisplayName equals DISPLAY_NAME and
            // returns "VERSION:" plus its trimmed DisplayVersion; a version of " 7.1 " gives
            // "VERSION:7.1". Later matching subkeys overwrite earlier ones. The result is empty
            // when nothing matches or the lookup fails before a match.
            const string DISPLAY_NAME = "Remote Support Manager";
            const string KEY_GROUP = "HKEY_LOCAL_MACHINE";
            string KEY_ROOT = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
            const string KEY_64BitLOC = "Software\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall";

            string RSMVersion = "";
            string username;
            string password;
            bool isLocalMachine;
            bool is64BitOS;
            WMIConnection wmic = null;
            try
            {
                username = CredentialsConfig.Instance.AgentUserName;
                password = CredentialsConfig.Instance.AgentPassword;
                // Hostname can contain ';' so we will remove that
                hostname = hostname.Replace(";", "");
                isLocalMachine = Utility.IsLocalHost(hostname);
                if (Logger.IsDebugEnabled) Logger.DebugFormat("GetRSMVersionInfo(): IsLocalHost: {0}", isLocalMachine);
                // check if is 64bits
                if (!isLocalMachine)
                {
                    // A remote host's architecture is queried over WMI with the agent credentials;
                    // the local host uses Utility.Is64BitWindows instead.
                    WMIHelper.OSArchitecture osa = WMIHelper.GetOSArchitecture(hostname, username, password);
                    is64BitOS = osa == WMIHelper.OSArchitecture.X64 ? true : false;
                }
                else
                {
                    is64BitOS = Utility.Is64BitWindows();
                }

                if (is64BitOS)
                {
                    // use the 32bit registry location
                     if (Logger.IsDebugEnabled) Logger.Debug("GetRSMVersionInfo(): Target OS is x64 based ");
                    KEY_ROOT = KEY_64BitLOC;
                }
                // Seek Display Name
                wmic = new WMIConnection(hostname, "root\\default", username, password);
                // Connect runs inside the try, and the finally disconnects whenever the connection
                // object was created, even if Connect or a query threw.
                wmic.Connect();
                RegistryCommand registryCommand = new RegistryCommand(wmic);
                ArrayList subKeys = registryCommand.ListSubKeys(KEY_GROUP, KEY_ROOT, true);
                // Process the subkeys to get the data needed
                subKeys.Add(string.Empty);   // some versions install value under the main key
                if (Logger.IsDebugEnabled) Logger.DebugFormat("GetRSMVersionInfo(): {0} sub keys found. ", subKeys.Count);
                // The empty entry appended above makes the last pass query KEY_ROOT itself, with a
                // trailing backslash.
                for (int i = 0; i < subKeys.Count; i++)
                {
                    // Build a subkey
                    string key = string.Concat(KEY_ROOT, "\\", subKeys[i]);
                    if (Logger.IsDebugEnabled) Logger.DebugFormat("FetchData: Start query sub key {0}", key);
                    // We look here only available information
                    var valueName = registryCommand.GetData(KEY_GROUP, key, "DisplayName",
                                            "GetStringValue", null);
                    // The comparison is exact and case-sensitive. Any exception in the loop ends
                    // it, and the method returns whatever RSMVersion held at that point.
                    if (valueName.DataValue == DISPLAY_NAME)
                    {
                        var value = registryCommand.GetData(KEY_GROUP, key, "DisplayVersion",
                                                "GetStringValue", null);

                        RSMVersion = value.DataValue.Trim();
                        RSMVersion = "VERSION:" + RSMVersion;
                    }
                }
                if (Logger.IsDebugEnabled) Logger.DebugFormat("GetRSMVersionInfo() - RSM Version:{0}", RSMVersion);
            }
            catch (Exception e)
            {
                if (Logger.IsErrorEnabled) Logger.ErrorFormat("GetRSMVersionInfo:{0}", e);
            }
            finally
            {
                if (null != wmic)
                {
                    wmic.Disconnect();
                }
            }
            return RSMVersion;
        }

        /// <summary>
        /// Console harness that builds a ConnectUnattended request of type RemoteDesktop with task
        /// ID 123 and runs Execute, then waits for Enter. A local agent gets
        /// LocalRemoteDesktopTask, and any other deploy type gets RCConnectGenericFactory.
        /// </summary>
        private class TestGetActionNameForNewLocalTerminalServices
        {
            static void Main(string[] args)
            {
                DTORequest dTO = new DTORequest();
                dTO.AddParameter("TargetIPs", "192.168.20.211");
                dTO.AddParameter(Keys.TASK_ID, "123");
                dTO.AddParameter("RemoteExecutionType", "RemoteControl");
                dTO.AddParameter("RemoteControlTask", "ConnectUnattended");
                dTO.AddParameter("RemoteControlType", "RemoteDesktop");
                RemoteExecution re = new RemoteExecution();
                re.Execute(dTO);
                System.Console.WriteLine("Done");
                System.Console.ReadLine();
            }
        }
    }
}
