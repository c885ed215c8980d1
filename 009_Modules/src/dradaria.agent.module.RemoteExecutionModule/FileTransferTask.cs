/*
 * Distributes a set of cached files to remote or local target machines and reports one activity
 * result per target. Execute parses the parameters. DoBeforeLaunch fetches each file into the
 * agent cache, either by download or from a network share, and counts its users. Launch then works
 * through the targets one at a time, each on a worker thread with its own timeout, and
 * DoAfterLaunch or CleanUp releases the cache entries. While Launch runs, one timer sends the
 * accumulated activity results to the server and another aborts the worker when the agent is
 * stopping; lockActivityResultList guards the shared result list, and lockProgressTimer guards
 * m_jobCompleted and the timers' enabled state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using dradaria.agent.framework;
using System.IO;
using dradaria.agent.framework.serverproxy;
using System.Threading;
using dradaria.agent.framework.util;
using dradaria.agent.framework.rpc;
using dradaria.agent.framework.exception;
using dradaria.agent.module.RemoteExecutionModule;

namespace dradaria.agent.module.RemoteExecutionModule {
    public class FileTransferTask : RemoteExecutionBase {
        private const string DOUBLE_QUOTE = "\"";
        private const string SPACE = " ";
        private string m_downloadURI;
        /// <summary>
        /// Per-target timeout in seconds, since Launch turns it into a TimeSpan of seconds;
        /// ParseParameter accepts only 1 to MAX_TIMEOUT.
        /// </summary>
        private int m_timeout = 0;
        private const string DOUBLE_QUOTE_ESCAPE = "\\\"";
        /// <summary>
        /// Reporting interval in minutes, read from ApplianceConfig; Launch multiplies it by 60000
        /// to get the progress timer period in milliseconds.
        /// </summary>
        private int m_responseInterval;
        private const string CMD_MAKEDIRECTORY = "cmd /c mkdir ";
        /// <summary>
        /// Defaults to overwriting; only a KEY_OVERWRITE value equal to "False", ignoring case,
        /// clears it.
        /// </summary>
        private bool m_bOverwrite = true;
        private bool m_readonly = false;
        protected const string KEY_FILETRANSFER_TIMEOUT = "RemoteExecutionTimeout";
        protected const string KEY_READONLY = "FileReadOnly";

        /// <summary>
        /// Shared with the worker thread: TransferFile reads it to choose local or remote copying
        /// and to key its activity results, so Launch assigns it before starting each thread.
        /// </summary>
        private string m_currentTargetIP = ""; //set before execution of each launch.
        /// <summary>
        /// Worker for the current target; CheckAgentStatusTimerCallback also reads it on a timer
        /// thread so it can abort the worker when the agent stops.
        /// </summary>
        private Thread fileTransferThread;
        private System.Timers.Timer progressTimer;
        private System.Timers.Timer checkAgentStatusTimer;
        /// <summary>
        /// Set once Launch has finished all targets; both timer callbacks read it under
        /// lockProgressTimer so that neither re-arms its timer afterwards.
        /// </summary>
        private bool m_jobCompleted;
        private object lockProgressTimer = new object();
        /// <summary>
        /// Set at the start of Execute; every final activity result uses it as start_time, so all
        /// targets share the task's start rather than their own.
        /// </summary>
        private DateTime fileTransferTaskStartTime;
        private object lockActivityResultList = new object();

        /// <summary>
        /// Reads the server path, timeout, overwrite and read-only flags and schedule type from the
        /// task parameters, and throws InvalidParameterException when the timeout is out of range.
        /// </summary>
        protected override void ParseParameter(Hashtable taskParameter) {
            base.ParseParameter(taskParameter);
            ParseParameter(taskParameter, KEY_SERVERPATH, ref m_downloadURI);

            // Reset to 0 first; a value of 0 fails the range check below.
            m_timeout = 0;//default
            ParseParameter(taskParameter, KEY_FILETRANSFER_TIMEOUT, ref m_timeout);
            // Example: a timeout of 0, a negative one or one above MAX_TIMEOUT throws here;
            // Execute calls ParseParameter outside its try block, so this exception reaches
            // Execute's caller.
            if (m_timeout <=0 || m_timeout > MAX_TIMEOUT) {
                throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_INV_017", new string[] { KEY_FILETRANSFER_TIMEOUT }) + ":" + m_timeout);
            }
            string str_overwrite=null;
            string str_readonly=null;
            ParseParameter(taskParameter, KEY_OVERWRITE, ref str_overwrite);
            ParseParameter(taskParameter, KEY_READONLY, ref str_readonly);
            // String.Compare treats null as less than any string, so a missing overwrite or
            // read-only parameter keeps the field's default (overwrite true, read-only false).
            if (String.Compare(str_overwrite, "False", true) == 0)
            {
                m_bOverwrite = false;
            }
            if (String.Compare(str_readonly, "True", true) == 0)
            {
                m_readonly = true;
            }
            ParseParameter(taskParameter, KEY_SCHEDULETYPE, ref m_scheduleType);
            // read this response interval value from ApplianceConfig
            m_responseInterval = ApplianceConfig.Instance.FileTransferResponseInterval;            
        }

        /// <summary>
        /// This method is called before Launch.
        /// Download the file to local disk
        /// </summary>
        protected override void DoBeforeLaunch() {
            base.DoBeforeLaunch();

            // Need to download files once per key. 
            lock (downloadedFileCounter)
            {
                // Each file is fetched into the cache, and then the counter for its name in
                // downloadedFileCounter goes up by one; CleanUpDownloadedFiles lowers it and
                // deletes the cached file when the last user lets go. Example: two tasks sharing
                // "a.exe" leave a count of 2; the first cleanup lowers it to 1 and the second
                // deletes the file. The whole loop holds the lock, so counting for a name never
                // interleaves with another task's cleanup of it.
                for (int i = 0; i < m_fileToTransfer.Count; i++)
                {
                    ExeFile file = (ExeFile)m_fileToTransfer[i];
                    
                    if (m_useNetworkShare)
                    {
                        try
                        {
                            // On failure every listed target IP gets a failed result carrying the
                            // network share account, and then the exception is rethrown; Launch is
                            // skipped, but Execute swallows the exception and still runs
                            // DoAfterLaunch.
                            CopyFilesFromNetworkShareToCache();
                        }
                        catch (Exception networkShareException)
                        {
                            foreach (String targetIP in m_targetIPs)
                            {
                                CreateActivityResultDataLocal(targetIP, RemoteExecutionTaskKeys.T_ACTIVITY_FAILED, m_taskNetworkShareDomainAndUser, NLocalMsg.Get_MultilineException_String(networkShareException.Message));
                            }
                            throw networkShareException;
                        }
                    }
                    else
                    {
                        try
                        {
                            // Downloads by server URI, file name and digest; on failure each entry
                            // in m_Target2List gets a failed result with its own account before
                            // the exception is rethrown.
                            DownloadFile(m_downloadURI, file.Name, file.Digest);
                        }
                        catch (Exception e)
                        {
                            foreach (RemoteExecutionTarget target in m_Target2List)
                            {
                                CreateActivityResultDataLocal(target.IP, RemoteExecutionTaskKeys.T_ACTIVITY_FAILED, target.TaskDomainAndUserName, NLocalMsg.Get_MultilineException_String(e.Message));
                            }
                            throw e;
                        }
                    }
                    if (downloadedFileCounter.ContainsKey(file.Name))
                    {
                        downloadedFileCounter[file.Name] = (int)downloadedFileCounter[file.Name] + 1;
                    }
                    else
                    {
                        downloadedFileCounter.Add(file.Name, 1);
                    }                    
                }
            }
        }

        /// <summary>
        /// Worker-thread body for one target: copies every file to it, then replaces that target's
        /// in-progress entry with a success or failure result. Exceptions raised while connecting
        /// or copying are caught and turned into failed results rather than escaping the thread.
        /// </summary>
        private void TransferFile(object param) {
            RemoteExecutionTarget target = (RemoteExecutionTarget)param;
            // The local or remote choice uses the shared m_currentTargetIP rather than the target
            // argument; Launch sets it to this target's URI just before starting the thread.
            bool isLocal = Utility.IsLocalHost(m_currentTargetIP);
            if (!isLocal) {
                WNetConnection wnetConnection = null;

                try {
                    // Without a task account the connection is opened with a null password.
                    if (target.TaskAccount != null)
                    {
                        wnetConnection = new WNetConnection(target.TaskDomainAndUserName, target.TaskAccount.Password, target.URI, target.Drive);
                    }
                    else
                    {
                        wnetConnection = new WNetConnection(target.TaskDomainAndUserName, null, target.URI, target.Drive);
                    }
                                           

                    wnetConnection.Connect();

                    // Checked after connecting, because the check goes through the open
                    // connection.
                    target.CheckTargetDirectoryExists(wnetConnection);
                                        
                    // Source files sit under the parent of the agent's base directory, which is
                    // the root of the cache path built in SendDistributionFiles.
                    DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                    DirectoryInfo parentDir = dir.Parent;
                    string strCurPath = parentDir.FullName;                    

                    SendDistributionFiles(isLocal, wnetConnection, strCurPath, target);

                    lock (lockActivityResultList)
                    { 
                        // The in-progress entry added by Launch is removed and the final one is
                        // added under the same lock, so a progress report taken by the timer never
                        // holds both entries or neither.
                        RemoveInProgressState(m_currentTargetIP);

                        // providedCredsFailed only selects a different success message; both cases
                        // are reported as success.
                        if(target.providedCredsFailed)
                            CreateActivityResultDataLocal(m_currentTargetIP, RemoteExecutionTaskKeys.T_ACTIVITY_SUCCESS, target.TaskDomainAndUserName, NLocalMsg.Get_Exception_String("AG_ERR_REMO_048"));                                        
                        else
                            CreateActivityResultDataLocal(m_currentTargetIP, RemoteExecutionTaskKeys.T_ACTIVITY_SUCCESS, target.TaskDomainAndUserName, NLocalMsg.Get_Exception_String("AG_ERR_REMO_035"));                        
                    }

										} catch (WMIAccessDenyException ae) {
                    lock (lockActivityResultList) {
                        RemoveInProgressState(m_currentTargetIP);
                        // When the task has no user name or password of its own, a fixed localized
                        // message replaces the exception text.
                        if(string.IsNullOrEmpty(m_userName)||string.IsNullOrEmpty(m_password))
                            CreateActivityResultDataLocal(m_currentTargetIP,RemoteExecutionTaskKeys.T_ACTIVITY_FAILED, target.TaskDomainAndUserName, 
                                                        NLocalMsg.Get_Exception_String("AG_ERR_REMO_004"));
                        else
                            CreateActivityResultDataLocal(m_currentTargetIP,RemoteExecutionTaskKeys.T_ACTIVITY_FAILED, target.TaskDomainAndUserName, 
                                                        ae.Message);
                    }
                        
                	} catch (WMIUnreachableException ue) {
                        // Same message rule as for access-denied errors.
                        lock (lockActivityResultList) {
                        RemoveInProgressState(m_currentTargetIP);
                        if(string.IsNullOrEmpty(m_userName)||string.IsNullOrEmpty(m_password))
                            CreateActivityResultDataLocal(m_currentTargetIP,RemoteExecutionTaskKeys.T_ACTIVITY_FAILED, target.TaskDomainAndUserName, 
                                                        NLocalMsg.Get_Exception_String("AG_ERR_REMO_004"));
                        else
                            CreateActivityResultDataLocal(m_currentTargetIP,RemoteExecutionTaskKeys.T_ACTIVITY_FAILED, target.TaskDomainAndUserName, 
                                                        ue.Message);
                       
                    }
                } catch (Exception e) {
                    // Any other failure is logged, and its exception message becomes the failed
                    // result.
                    if (Logger.IsErrorEnabled)
                        Logger.ErrorFormat("[" + m_threadId + "] Launch: exception caught when executing task in {0}. Error = {1}", m_currentTargetIP, e.Message);

                    lock (lockActivityResultList) {
                        RemoveInProgressState(m_currentTargetIP);
                        CreateActivityResultDataLocal(m_currentTargetIP, RemoteExecutionTaskKeys.T_ACTIVITY_FAILED, target.TaskDomainAndUserName, e.Message);
                    }
                }
                finally {
                    // Runs on success and failure alike, so the connection opened above is
                    // released.
                    if (wnetConnection != null) {
                        wnetConnection.Disconnect();
                    }
                }
            }
            else {
                try {
                    // Local targets skip the network connection and directory check and copy with
                    // System.IO directly.
                    DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                    DirectoryInfo parentDir = dir.Parent;
                    string strCurPath = parentDir.FullName;
                    SendDistributionFiles(isLocal, null, strCurPath, target);
                    lock (lockActivityResultList) {
                        RemoveInProgressState(m_currentTargetIP);
                        if(target.providedCredsFailed)
                            CreateActivityResultDataLocal(m_currentTargetIP, RemoteExecutionTaskKeys.T_ACTIVITY_SUCCESS, target.TaskDomainAndUserName,
                                                            NLocalMsg.Get_Exception_String("AG_ERR_REMO_048"));
                        else
                            CreateActivityResultDataLocal(m_currentTargetIP, RemoteExecutionTaskKeys.T_ACTIVITY_SUCCESS, target.TaskDomainAndUserName,
                                                            NLocalMsg.Get_Exception_String("AG_ERR_REMO_035"));
                    }

								} catch (Exception e) {
									if (Logger.IsErrorEnabled)
											Logger.ErrorFormat("[" + m_threadId + "] Launch: exception caught when executing task in {0}. Error = {1}", m_currentTargetIP, e.Message);

                    lock (lockActivityResultList) {
                        RemoveInProgressState(m_currentTargetIP);
                        CreateActivityResultDataLocal(m_currentTargetIP, RemoteExecutionTaskKeys.T_ACTIVITY_FAILED, target.TaskDomainAndUserName, e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Copies each file in m_fileToTransfer from the agent cache to target.FullTargetDir, over
        /// the network connection for remote targets or with File.Copy for the local machine. The
        /// first failure throws and ends the loop, so files earlier in the list stay copied.
        /// </summary>
        private void SendDistributionFiles(bool isLocal, WNetConnection wnetConnection, string strCurPath, RemoteExecutionTarget target)
        {
            for (int i = 0; i < m_fileToTransfer.Count; i++)
            {
                ExeFile file = (ExeFile)m_fileToTransfer[i];

                // Example: with strCurPath "C:\Agent" and the file "tool.exe", the source is
                // "C:\Agent\" + Keys.AgentCacheDirectory + "\tool.exe" and the destination is
                // FullTargetDir + "\tool.exe".
                string localPath = strCurPath + "\\" + Keys.AgentCacheDirectory + "\\" + file.Name;
                string remotePath = target.FullTargetDir + "\\" + file.Name;

                if (Logger.IsDebugEnabled)
                    Logger.DebugFormat("[" + m_threadId + "] Launch: Copy file. Source = {0}. Target = {1}.", localPath, remotePath);
                // With overwrite off, an existing destination file raises a GenericException
                // naming the file, which TransferFile reports as that target's failure.
                if (m_bOverwrite == false)
                {
                    if (!isLocal)
                    {
                        if (FileIOHelper.FileExists(wnetConnection, remotePath) == false)
                        {
                            FileIOHelper.Copy(wnetConnection, localPath, remotePath, m_readonly);
                        }
                        else
                        {
                            throw new GenericException(NLocalMsg.Get_Exception_String("AG_ERR_REMO_042", new string[] { file.Name }));
                        }
                    }
                    else
                    {
                        if (File.Exists(remotePath) == false)
                        {
                            File.Copy(localPath, remotePath);
                            if (m_readonly)
                            {
                                // SetAttributes replaces all the file's attributes with ReadOnly
                                // rather than adding the flag.
                                File.SetAttributes(remotePath, FileAttributes.ReadOnly);
                            }
                        }
                        else
                        {
                            throw new GenericException(NLocalMsg.Get_Exception_String("AG_ERR_REMO_042", new string[] { file.Name }));
                        }
                    }
                }
                else
                {
                    if (!isLocal)
                    {
                        FileIOHelper.Copy(wnetConnection, localPath, remotePath, m_readonly);
                    }
                    else
                    {
                        // m_bOverwrite is true in this branch, so an existing file is replaced; a
                        // destination that is itself read-only makes File.Copy throw
                        // UnauthorizedAccessException, which TransferFile reports as a failure.
                        File.Copy(localPath, remotePath, m_bOverwrite);
                        if(m_readonly)
                        {
                            File.SetAttributes(remotePath, FileAttributes.ReadOnly);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles the targets strictly one after another: each gets an in-progress result, a
        /// worker thread running TransferFile, and a polling wait bounded by m_timeout seconds and
        /// by agent shutdown. Afterwards it marks the job complete and stops both timers under
        /// lockProgressTimer.
        /// </summary>
        protected override void Launch() {
            base.Launch();

            //call back timer for asynchronous timeout feedback
            progressTimer = new System.Timers.Timer();

            progressTimer.AutoReset = true;
            progressTimer.Enabled = true;
            // Example: a response interval of 2 minutes gives 2 × 60000 = 120000 ms between
            // progress reports.
            progressTimer.Interval = m_responseInterval * 60000;//response interval.
            progressTimer.Elapsed += new System.Timers.ElapsedEventHandler(ProgressTimerCallback);

            // time to check if agent wants to shutdown / is no longer connected
            checkAgentStatusTimer = new System.Timers.Timer();

            checkAgentStatusTimer.AutoReset = true;
            checkAgentStatusTimer.Enabled = true;
            // The agent status is checked every 5 seconds.
            checkAgentStatusTimer.Interval = 5000;
            checkAgentStatusTimer.Elapsed += new System.Timers.ElapsedEventHandler(CheckAgentStatusTimerCallback);
            

            foreach (RemoteExecutionTarget target in m_Target2List) {
                m_currentTargetIP = target.URI;
                if (Logger.IsInfoEnabled)
                    Logger.InfoFormat("******Running FileTransferTask({0} for IP:{1}", m_taskID, m_currentTargetIP);

                // Once the agent is stopping, the remaining targets are skipped and get no result
                // at all.
                if (StatusMachine.Instance.Status == AgentStatus.Stop)
                    break;

                m_currentTargetIP = target.URI;
                CreateActivityResultDataLocal(m_currentTargetIP, RemoteExecutionTaskKeys.T_ACTIVITY_IN_PROGRESS, target.TaskDomainAndUserName,
                                                NLocalMsg.Get_Exception_String("AG_ERR_REMO_040"));
                
				fileTransferThread = new Thread(TransferFile);
                fileTransferThread.Start(target);
                fileTransferThread.Name = "FileTransferThread-" + m_currentTargetIP;
                DateTime now = DateTime.Now;
                // Example: an m_timeout of 120 puts the deadline 120 s after the thread starts;
                // with 3 s polling, the wait ends between 120 s and about 123 s later.
                DateTime BreakTime = now.Add(new System.TimeSpan(0, 0, m_timeout));
                int sleepInterval = 3000;
                // Leaves the loop when the worker finishes, the deadline passes or the agent is
                // stopping; the check follows each sleep, so a finished worker can be noticed up
                // to 3 s late.
                while (fileTransferThread.IsAlive) {
                    Thread.Sleep(sleepInterval);
                    now = DateTime.Now;

                    if ((now.CompareTo(BreakTime) >= 0) || StatusMachine.Instance.Status == AgentStatus.Stop)
                        break;
                }

                // A worker still running after the wait is aborted, and its in-progress entry is
                // replaced with a failed result.
                if (fileTransferThread.IsAlive) {
                    fileTransferThread.Abort();
                    lock (lockActivityResultList)
                    {
                        RemoveInProgressState(m_currentTargetIP);
                        CreateActivityResultDataLocal(m_currentTargetIP, RemoteExecutionTaskKeys.T_ACTIVITY_FAILED, target.TaskDomainAndUserName, 
                                                         NLocalMsg.Get_Exception_String("AG_ERR_REMO_041"));
                    }
                }
                // Cleared so that between targets CheckAgentStatusTimerCallback has no thread to
                // abort.
                fileTransferThread = null;
            }

            //Job completed, stop timer
            lock (lockProgressTimer) {
                // Done under lockProgressTimer, so a progress callback waiting on the lock finds
                // the timer disabled and returns, and the status callback does not re-enable
                // itself.
                m_jobCompleted = true;
                progressTimer.Enabled = false;
                checkAgentStatusTimer.Enabled = false;
                checkAgentStatusTimer.Dispose();
            }
        }

        protected override void DoAfterLaunch() {
            base.DoAfterLaunch();
            // Cached files are released right after the run only for the Windows agent deployment
            // type with a run-once or run-once-later schedule; in every other case this method
            // leaves them in the cache.
            if (ApplianceConfig.Instance.DeployType == ApplianceConfig.AgentDeployType.WINAGENT) {
                if (m_scheduleType == Keys.SCHEDULER_RUN_ONCE || m_scheduleType == Keys.SCHEDULER_RUN_ONCE_LATER) {
                    CleanUpDownloadedFiles(m_fileToTransfer);
                }
            }
        }

        /// <summary>
        /// Runs ParseParameter, DoBeforeLaunch, Launch and DoAfterLaunch in order and returns
        /// GenerateTaskResult. Exceptions from the two launch steps are discarded here;
        /// DoBeforeLaunch records failed results before rethrowing.
        /// </summary>
        public override T_RemoteExecutionTaskResult Execute(Hashtable taskParameter) {
            // Taken before parsing, so start_time in every final result is the start of the whole
            // task.
            fileTransferTaskStartTime = DateTime.Now;
            ParseParameter(taskParameter);
            try {
                DoBeforeLaunch();
                Launch();
            }
            catch (Exception) {
            }
            finally {
                // Runs even when launching fails, so DoAfterLaunch's cleanup still happens.
                DoAfterLaunch();
            }

            return GenerateTaskResult();
        }
        /// <summary>
        /// Builds one activity result and appends it to activityResultList. It takes no lock
        /// itself; TransferFile and the timeout branch of Launch call it inside
        /// lockActivityResultList.
        /// </summary>
        private void CreateActivityResultDataLocal(string targetIP, string status, string username, string description) {
            T_ActivityResult3 activityResultData = new T_ActivityResult3();

            activityResultData.DeviceURI = targetIP;
            activityResultData.Status = status;
            activityResultData.Message = description;
            activityResultData.Username = username;

            //The first two are for ADRM's compatiability, the desc has all the information
            if (status.Equals(RemoteExecutionTaskKeys.T_ACTIVITY_SUCCESS) || status.Equals(RemoteExecutionTaskKeys.T_ACTIVITY_IN_PROGRESS)) {
                activityResultData.return_code = RemoteExecutionTaskKeys.T_ACTIVITY_SUCCESS_CODE;
            }
            else if (status.Equals(RemoteExecutionTaskKeys.T_ACTIVITY_FAILED)) {
                activityResultData.return_code = RemoteExecutionTaskKeys.T_ACTIVITY_FAILURE_CODE;
            }

            // Only final states carry times: start_time is the task start recorded by Execute,
            // finish_time is now, and both are in UTC.
            if (status.Equals(RemoteExecutionTaskKeys.T_ACTIVITY_SUCCESS) || status.Equals(RemoteExecutionTaskKeys.T_ACTIVITY_FAILED)) {
                DateTime fileTransferTaskEndTime = DateTime.Now;
                activityResultData.start_time = fileTransferTaskStartTime.ToUniversalTime();
                activityResultData.finish_time = fileTransferTaskEndTime.ToUniversalTime();
            }

            activityResultList.Add(activityResultData);
        }

        /// <summary>
        /// Perform the task cleanup for file tansfer tasks after it has completed
        /// </summary>
        /// <param name="taskParameter">Task parameters</param>
        public override void CleanUp(Hashtable taskParameter) {
            ArrayList fileList;

            // For network share tasks the list holds a single placeholder built from the
            // networkShareFile parameter; in that mode CleanUpDownloadedFiles ignores the list and
            // works from buildUNCPathsForNetworkShareCopy instead.
            if (m_useNetworkShare)
            {
                ExeFile file = new ExeFile((String)taskParameter[Keys.networkShareFile], String.Empty, 0, String.Empty);

                fileList = new ArrayList();

                fileList.Add(file);
            }
            else
            {
                fileList = (ArrayList)taskParameter[Keys.Files];
            }
                            
            // Without a file list in the parameters, nothing is released.
            if (fileList != null)
            {
                CleanUpDownloadedFiles(fileList);                
            }
        }

        /// <summary>
        /// Cleans up the files that were downloaded for an instance of a remote execution task
        /// File clean up is only performed if this instance is the last remote execution task using
        /// these files i.e. there is no other remote execution task using the same file or if the
        /// file is downloaded from a networkShare and no other encapsulated task instance is using it
        /// </summary>
        private void CleanUpDownloadedFiles(ArrayList fileList) {
            // NetworkShareFileCopyManager keeps reference counts for network share files per task
            // ID. This task drops its reference to each path and deletes the local copy when the
            // count reaches 0, holding the manager's lock across both the decrement and the
            // delete.
            if (m_useNetworkShare)
            {
                // new cleanup mechanism using the NetworkShareFileCopyManager and referencing the encapsulated MSTaskIDs
                lock (NetworkShareFileCopyManager.nsfcmLock)
                {
                    Dictionary<String, String> localPaths = buildUNCPathsForNetworkShareCopy();

                    foreach (String uncPath in localPaths.Keys)
                    {
                        NetworkShareFileCopyManager.decrementFileReference(uncPath, TaskID);

                        if (NetworkShareFileCopyManager.getFileReferenceCount(uncPath) == 0)
                        {
                            // A failed delete is logged, and the loop goes on with the next path.
                            try {
                                if (File.Exists(localPaths[uncPath]))
                                    File.Delete(localPaths[uncPath]);
                            }
                            catch (Exception e) {
                                if (Logger.IsErrorEnabled)
                                    Logger.Error("[" + m_threadId + "] Caught Exception deleting cached NetworkShare file", e);
                            }
                        }
                    }
                }
            }
            else
            {                
                lock(downloadedFileCounter)
                {
                    for (int i = 0; i < fileList.Count; i++)
                    {
                        ExeFile file = (ExeFile)fileList[i];

                        // if the key is there, find the counter corresponding to
                        // it and decrement it by 1, removing if the resultant
                        // is zero
                        if (downloadedFileCounter.ContainsKey(file.Name))
                        {
                            // get current value of counter
                            int counterValue = (int)downloadedFileCounter[file.Name];
                            // Example: a count of 3 becomes 2 and the file stays; a count of 1 or
                            // less removes the key and deletes the cached file.
                            if (counterValue <= 1)
                            {
                                // no more usage of the file. Remove the key in
                                // the hashtable and remove the file, too

                                downloadedFileCounter.Remove(file.Name);
                                RemoveFile(file.Name);
                            }
                            else
                            {
                                // just decrement the counter
                                downloadedFileCounter[file.Name]
                                        = (int)downloadedFileCounter[file.Name] - 1;
                            }
                        }
                        else
                        {
                            // no corresponding key in hashtable; remove the file, too

                            RemoveFile(file.Name);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Removes the first in-progress entry for targetIP, if there is one, and stops; finished
        /// entries for the same target are kept. Any exception, including a failed cast of a list
        /// item, is swallowed. The callers hold lockActivityResultList.
        /// </summary>
        private void RemoveInProgressState(string targetIP) {
            try {
                for (int i = 0; i < activityResultList.Count; ++i) {
                    T_ActivityResult2 curData = (T_ActivityResult2)activityResultList[i];
                    if (curData.DeviceURI == targetIP && curData.Status.Equals(RemoteExecutionTaskKeys.T_ACTIVITY_IN_PROGRESS)) {
                        activityResultList.RemoveAt(i);
                        break;
                    }
                }
            }
            catch {
            }
        }

        /// <summary>
        /// Sends the progress report back to the server i.e. for timeout
        /// </summary>
        /// <param name="sender">The object that called this</param>
        /// <param name="e">The event parameters</param>
        public void ProgressTimerCallback(object sender, System.Timers.ElapsedEventArgs e) {
            // lock and need to check if the progressTimer has been
            // stopped! if it is, it means that the job has completed
            // and the task is in its cleanup state
            lock (lockProgressTimer) {
                if (!progressTimer.Enabled) {
                    // if progressTimer has been stopped i.e. Enabled == false
                    // just return quickly without resetting any result
                    return;
                }

                // need to stop the timer first
                progressTimer.Enabled = false;

                // setup the status for the job
                if (m_jobCompleted == true) {
                    // job is in cleanup state
                    remoteExecutionTaskResult.Status = RemoteExecutionTaskKeys.T_ACTIVITY_SUCCESS;
                }
                else {
                    // Until Launch sets m_jobCompleted, the task is reported as in progress.
                    remoteExecutionTaskResult.Status = RemoteExecutionTaskKeys.T_ACTIVITY_IN_PROGRESS;
                }

                remoteExecutionTaskResult.RemoteExecutionTaskID = m_taskID;
                remoteExecutionTaskResult.StatusMessage = "";

                remoteExecutionTaskResult.DeviceResults = null;

                // The accumulated results are moved into the report and the list is cleared, so
                // each activity result is sent to the server once; DeviceResults stays null when
                // nothing new has accumulated.
                lock (lockActivityResultList) {
                    if (activityResultList.Count != 0) {
                        remoteExecutionTaskResult.DeviceResults = (T_ActivityResult[])activityResultList.ToArray(typeof(T_ActivityResult));
                    }

                    activityResultList.Clear();
                }

                ArrayList remoteExecutionTaskResults = new ArrayList();
                remoteExecutionTaskResults.Add(remoteExecutionTaskResult);
                DTOResponse response = new DTOResponse((T_RemoteExecutionTaskResult[])remoteExecutionTaskResults.ToArray(typeof(T_RemoteExecutionTaskResult)), m_taskID);
                // Queued through DataSender rather than sent inline, tagged with the task ID.
                DataSender.getInstance().EnqueueForSubmit(response, m_taskID);

                // restart the timer
                progressTimer.Enabled = true;
            }
        }
        /// <summary>
        /// Disables itself while checking, aborts the current worker if the agent is stopping, and
        /// re-enables only while m_jobCompleted is false. That flag is read under
        /// lockProgressTimer, so the timer does not re-arm after Launch finishes.
        /// </summary>
        public void CheckAgentStatusTimerCallback(object sender, System.Timers.ElapsedEventArgs e) {
            checkAgentStatusTimer.Enabled = false;
            if (StatusMachine.Instance.Status == AgentStatus.Stop && fileTransferThread!=null) {
                {
                    fileTransferThread.Abort();
                    fileTransferThread = null;
                }
            }
            lock (lockProgressTimer) {
                if (!m_jobCompleted)
                    checkAgentStatusTimer.Enabled = true;
            }
        }
    }
}
