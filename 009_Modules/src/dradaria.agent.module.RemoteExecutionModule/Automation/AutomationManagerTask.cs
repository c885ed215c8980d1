/*
 * Runs an automation policy on the local agent for a remote execution request and reports how it
 * ended as activity results. Execute first has ParseParameter fill the fields from the task
 * hashtable: decoded policy parameters, policy ID, timeout, output limits, credential mode and
 * policy file. Launch then checks that there is a single target and resolves credentials, and
 * ExecuteAutomationPolicy checks prerequisites, starts the policy through the AutomationManager
 * singleton and records it in ManagementTaskMaintenanceConfig. MonitorAutomationTaskExecution
 * polls the started instance until it finishes, fails, times out or the agent stops, and attaches
 * the policy log to the final result. Every result built here reads fields set by the earlier
 * steps, so ParseParameter must run before Launch.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading;
using dradaria.agent.framework.exception;
using dradaria.agent.framework.rpc;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;
using dradaria.agent.framework;
using System.ServiceProcess;
using AutomationManager;
using dradaria.agent;
using dradaria.agent.Reboot;

namespace dradaria.agent.module.RemoteExecutionModule.Automation
{
    /// <summary>
    /// Fields are filled by ParseParameter and Launch and then read by every result builder, so
    /// each result reflects the state left by the earlier steps of the same Execute call.
    /// </summary>
    public class AutomationManagerTask : RemoteExecutionBase
    {
        // Logging
        private AgentLog automationMngLogger;

        // Secure configuration taskParameters
        string m_taskDomainAndUserName = String.Empty;
        string m_targetURI = String.Empty; //target address,

        /// <summary>
        /// Decoded UTF-8 text of the Base64 AutomationManagerTaskParameters value; it stays empty
        /// when the value is empty or decoding throws, and is handed unchanged to the policy
        /// execution parameters.
        /// </summary>
        string m_automationManagerTaskParameters = String.Empty;
        private string KEY_AUTOMATIONMANAGERTASKPARAMETERS = "AutomationManagerTaskParameters";

        /// <summary>
        /// Its value decides LocalSystem mode; only the exact, case-sensitive text LocalSystem
        /// switches that mode on.
        /// </summary>
        private string KEY_USECUSTOM_CREDENTIALS = "useCustomCredentials";

        string m_automationManagerTaskID = String.Empty;
        /// <summary>
        /// The value read under this key becomes both the PolicyID passed to the execution and the
        /// AutomationManagerTaskID of the stored maintenance record.
        /// </summary>
        private string KEY_AUTOMATIONMANAGERTASKID = "RepositoryItemUUID";

        /// <summary>
        /// Timeout in seconds: ParseParameter rejects values outside 1..MAX_TIMEOUT, and the
        /// monitor multiplies it by 1000 to compare it with its millisecond counter.
        /// </summary>
        private int m_timeOut;
        /// <summary>
        /// Holds the same key text as KEY_USECUSTOM_CREDENTIALS, so one request value drives both
        /// the LocalSystem check and the logged-on-user check.
        /// </summary>
        private string KEY_RUN_AS_LOGGED_ON_USER = "useCustomCredentials";
        private string VALUE_RUN_AS_LOGGED_ON_USER = "LoggedOnUser";// Remote Monitoring Manager BUI parameter value.

        /// <summary>
        /// Set only when the Files parameter holds exactly one entry; while it is null, no digest
        /// or length is passed to the policy execution.
        /// </summary>
        ExeFile executionFile;

        /// <summary>
        /// Set in Launch when the supplied account fails validation; the policy still runs without
        /// credentials, and a successful finish then gets the incorrect-credentials message instead
        /// of the plain success message.
        /// </summary>
        private bool m_providedCredsFailed;

        private bool    m_useLocalSystemCredentials;
        private bool    m_runAsLoggedOnUser;

        /// <summary>
        /// These output size limits are copied onto every result built here and stored as strings
        /// in the maintenance record.
        /// </summary>
        private int     m_resultsOutputLimitSize;
        private int     m_resultsOutputFileUncompressedLimitSize;
        private int     AUTOMATION_TASK_WAIT_TIME = Keys._10SEC;    // Wait time to detect execution state.

        /// <summary>
        /// Used as the start time of every result, including results for runs that never start, and
        /// stored as ticks in the maintenance record.
        /// </summary>
        private DateTime automationManagerTaskStartTime;

        #region Constructors

        public AutomationManagerTask()
        {
            automationMngLogger = new AgentLog(log4net.LogManager.GetLogger(typeof(AutomationManagerTask)), null, null);

            // Set the Start DateTime for the Execution-result. We want to catch the
            // case that the AutomationManager actually FAILS and THROWS an Exception.
            // Apparently even in that case the Start time of execution is non-zero.
            this.automationManagerTaskStartTime = System.DateTime.Now;
        }
        #endregion

        // This executes at the beginning of Execute, preceeding the Launch() method.
        protected override void ParseParameter(Hashtable taskParameter)
        {
            // Parse common parameters.
            base.ParseParameter(taskParameter);

            string automationManagerTaskParametersAsBase64;

            // Get params.
            try
            {
                automationManagerTaskParametersAsBase64 = String.Empty;
                ParseParameter(taskParameter, KEY_AUTOMATIONMANAGERTASKPARAMETERS, ref automationManagerTaskParametersAsBase64);
                this.automationMngLogger.InfoFormat("automationManagerTaskParametersAsBase64=" + automationManagerTaskParametersAsBase64);

                // Only a non-empty value is decoded; a decoding failure throws into the catch
                // below, which logs it and leaves m_automationManagerTaskParameters empty, so an
                // empty string is passed on.
                if (!String.IsNullOrEmpty(automationManagerTaskParametersAsBase64))
                {
                    m_automationManagerTaskParameters = Utility.Base64DecodeUTF8(automationManagerTaskParametersAsBase64);
                }
                else
                {
                    if (this.automationMngLogger.IsInfoEnabled)
                    {
                        this.automationMngLogger.InfoFormat(" *** AutomationManagerTaskParameters parameter was not provided for taskID: {0} ", m_taskID);
                    }
                }
            }
            catch(Exception exc)
            {
                if (this.automationMngLogger.IsInfoEnabled)
                {
                    this.automationMngLogger.InfoFormat(" *** Parameter decode failed for reason:{0} for taskID: {1}, this maybe because no params were set", exc.Message,m_taskID);
                }
            }

            // These reads sit outside any try, so anything the base helper throws for them leaves
            // ParseParameter, and because Execute calls it outside its own try, it leaves Execute
            // too.
            ParseParameter(taskParameter, KEY_AUTOMATIONMANAGERTASKID, ref m_automationManagerTaskID);
            ParseParameter(taskParameter, RESULTS_OUTPUT_LIMIT_SIZE, ref m_resultsOutputLimitSize);
            ParseParameter(taskParameter, RESULTS_OUTPUT_FILE_UNCOMPRESSEDLIMIT_SIZE, ref m_resultsOutputFileUncompressedLimitSize);

            string p_logged_on_user = String.Empty;
            ParseParameter(taskParameter, KEY_RUN_AS_LOGGED_ON_USER, ref p_logged_on_user, String.Empty);
            // The match ignores case, so LOGGEDONUSER or loggedonuser both select running as the
            // logged-on user; any other value, including an empty one, leaves the flag false.
            m_runAsLoggedOnUser = p_logged_on_user.Equals(VALUE_RUN_AS_LOGGED_ON_USER, StringComparison.OrdinalIgnoreCase);

            ParseParameter(taskParameter, KEY_TIMEOUT, ref m_timeOut);
            // For example, if MAX_TIMEOUT were 3600, a timeout of 0 or 3601 would throw
            // InvalidParameterException here while 1 and 3600 would pass; the exception escapes
            // Execute before any activity result is built.
            if (m_timeOut <= 0 || m_timeOut > MAX_TIMEOUT)
            {
                string strErr = NLocalMsg.Get_Exception_String(NLocalMsg.AG_CPP_REMO_030, 2) + ": " + m_timeOut.ToString();
                if (this.automationMngLogger.IsErrorEnabled)
                {
                    this.automationMngLogger.Error(strErr);
                }
                throw new InvalidParameterException(strErr);
            }

            // This is a handler case that is sent in every request.
            try
            {
                // Starts as true. Only the exact text LocalSystem sets
                // m_useLocalSystemCredentials, and nothing in this class resets it to false.
                string customCredentialsString = "true";
                ParseParameter(taskParameter, KEY_USECUSTOM_CREDENTIALS, ref customCredentialsString);

                if (this.automationMngLogger.IsInfoEnabled)
                {
                    this.automationMngLogger.InfoFormat(" *** Parameter key:{0} Value:{1} ", KEY_USECUSTOM_CREDENTIALS, customCredentialsString);
                }
                // If the LocalSystem keyword is passed then we skip the cred verification.
                if (customCredentialsString == "LocalSystem")
                {
                    m_useLocalSystemCredentials = true;
                }
            }
            catch (Exception exc)
            {
                if (this.automationMngLogger.IsInfoEnabled)
                {
                    this.automationMngLogger.InfoFormat(" *** Parameter retrieval failed for reason:{0} for taskID: {1}", exc.Message, m_taskID);
                }
            }

            // Get the Automation Manager "FilesTab" parameter.
            try
            {
                // A value that is not an ArrayList makes the cast throw into the catch below, and
                // so does a single entry that is not an ExeFile; lists with zero or several
                // entries leave executionFile null without any log.
                ArrayList filesValueTable = (ArrayList)taskParameter[Keys.Files];

                if (filesValueTable != null)
                {
                    if (filesValueTable.Count == 1)
                    {
                        this.executionFile = (ExeFile)filesValueTable[0];
                    }
                }
            }
            catch (Exception exc)
            {
                if (this.automationMngLogger.IsInfoEnabled)
                {
                    this.automationMngLogger.InfoFormat(" *** Parameter retrieval failed for reason:{0} for taskID: {1}", exc.Message, m_taskID);
                }
            }
        }

        /// <summary>
        /// Runs the policy only when the target list has exactly one entry. With more entries the
        /// first pass logs and breaks, and with none the loop body never runs, so no activity
        /// result is created either way. Credentials come from the target's first task account
        /// unless LocalSystem or logged-on-user mode was parsed. Exceptions are logged here and not
        /// rethrown, so Execute still returns its task result.
        /// </summary>
        protected override void Launch()
        {
            try
            {
                foreach (RemoteExecutionTarget target in m_Target2List)
                {
                    if (m_Target2List.Count == 1)
                    {
                        // A stopping agent skips the run entirely, without creating any activity
                        // result.
                        if (StatusMachine.Instance.Status == AgentStatus.Stop)
                        {
                            if (this.automationMngLogger.IsErrorEnabled)
                            {
                                this.automationMngLogger.ErrorFormat(" *** WARN Automation Manger task was not executed because agent was in state: {0}", StatusMachine.Instance.Status);
                            }
                            break;
                        }

                        this.m_targetURI = target.URI;

                        if (!m_useLocalSystemCredentials && !m_runAsLoggedOnUser)
                        {
                            // The branch below reads target.providedCredsFailed after this call;
                            // the account fields are read from TaskAccounts[0] only when it
                            // reports no failure.
                            ValidateCredentials(target);

                            if (!target.providedCredsFailed)
                            {
                                this.m_userName = target.TaskAccounts[0].UserName;
                                this.m_password = target.TaskAccounts[0].Password;
                                this.m_domain = target.TaskAccounts[0].Domain;

                                if (!String.IsNullOrEmpty(this.m_domain))
                                {
                                    // Example: domain D and user U give D\U. This combined name is
                                    // the user shown on results and stored in the maintenance
                                    // record.
                                    m_taskDomainAndUserName = m_domain + @"\" + m_userName;
                                }
                                else
                                {
                                    m_taskDomainAndUserName = m_userName;
                                }

                                if (this.automationMngLogger.IsInfoEnabled)
                                {
                                    this.automationMngLogger.InfoFormat("Credentials Received={0}", m_taskDomainAndUserName);
                                }
                            }
                            else
                            {
                                m_providedCredsFailed = true;
                                // Clearing the user name makes ExecuteAutomationPolicy skip
                                // building Credentials, so the policy runs without the supplied
                                // account, while m_providedCredsFailed changes the later success
                                // message and m_taskDomainAndUserName stays empty.
                                m_userName = null;
                                if (this.automationMngLogger.IsInfoEnabled)
                                {
                                    this.automationMngLogger.InfoFormat("Credentials were invalid");
                                }
                            }
                        }
                        else
                        {
                            if (m_runAsLoggedOnUser)
                            {
                                this.automationMngLogger.InfoFormat("Run as current logged on user.");
                            }
                            else
                            {
                                if (this.automationMngLogger.IsInfoEnabled)
                                {
                                    this.automationMngLogger.InfoFormat("Using LocalSystem Credentials.");
                                }
                            }
                        }

                        // Reached for the first target in every credential branch, including the
                        // one where validation failed.
                        ExecuteAutomationPolicy();
                    }
                    else
                    {
                        if (this.automationMngLogger.IsErrorEnabled)
                        {
                            this.automationMngLogger.ErrorFormat(" *** ERROR m_Target2List tad targets {0} where it should have had only a single target. This is because Automation Policies are only allowed to run on the Agent.", m_Target2List.Count);
                        }
                        break;
                    }
                }
            } // end - try
            catch (Exception exc)
            {
                if (this.automationMngLogger.IsErrorEnabled)
                {
                    this.automationMngLogger.ErrorFormat(" *** ERROR: Failed to launch Automation Manager Task: {0}", exc.Message);
                }
            }

        }

        /// <summary>
        /// Checks for a pending .NET reboot, PowerShell and .NET 4, and submits a failed result
        /// without starting anything when one is missing. Otherwise it builds the execution
        /// parameters and starts the policy. It writes a maintenance record and then either
        /// monitors the returned instance or submits a failed result and deletes the record.
        /// </summary>
        private void ExecuteAutomationPolicy()
        {

        // When a .NET patch reboot is pending, the check has already submitted a failed result, so
        // nothing more is done.
        if (IsNet4StalledDueToReboot()) return;

            bool isAutomationTaskNonExecutable = false;   // Do we need to continue to try to run this Automation Task.
            string errorKeyStr = null;              // only populated if the task can not be executed
            int retError = 1;                       // Return code used for the failure result.

            AutomationManager.AutomationPolicyUtil powerShellTest = new AutomationManager.AutomationPolicyUtil();
            if (!powerShellTest.IsPowerShelllInstalled(this.automationMngLogger))
            {
                isAutomationTaskNonExecutable = true;
                errorKeyStr = NLocalMsg.AG_ERR_REMO_050;
                // Example: with PowerShell missing, retError becomes 20. If .NET 4 is also
                // missing, errorKeyStr is replaced by the .NET message but the return code stays
                // 20, while a missing .NET 4 on its own keeps the code at 1.
                retError = 20; // failed to run ps1 file

                if (this.automationMngLogger.IsErrorEnabled)
                {
                    this.automationMngLogger.Error(" *** PowerShell x86 or x64 is not installed. Automation Manager Task will not be executed.");
                }
            }

            bool isDotNet4Installed = false;
            // Counts as missing when the check itself reports failure or when it reports .NET 4
            // absent.
            if (!AutomationManager.AutomationPolicyUtil.IsDotNet4Installed(ref isDotNet4Installed) || !isDotNet4Installed)
            {

                isAutomationTaskNonExecutable = true;
                errorKeyStr = NLocalMsg.AG_ERR_REMO_058;

                if (this.automationMngLogger.IsErrorEnabled)
                {
                    this.automationMngLogger.Error(" *** .NET Framework 4 is not installed. Automation Manager Task will not be executed.");
                }
            }

            RemoteExecutionTaskInfo remExeTaskInfo;

            if (isAutomationTaskNonExecutable) // Can not run this Automation Task,because we are missing some support codes.
            {
                // The failed result is built directly here and no maintenance record is written,
                // because the policy was never started.
                remExeTaskInfo = new RemoteExecutionTaskInfo(this.automationMngLogger, TaskID, true);

                // Ideally we know the execution starttime, but this execution has never started.
                // At the very least this TimeStamp represents when we realized the failure.
                remExeTaskInfo.setStartTime(this.automationManagerTaskStartTime);

                remExeTaskInfo.ResultsOutputFileUncompressedLimitSize = m_resultsOutputFileUncompressedLimitSize;
                remExeTaskInfo.ResultsOutputLimitSize = m_resultsOutputLimitSize;
                remExeTaskInfo.setTargetIP(m_targetURI);
                remExeTaskInfo.setUserName(m_taskDomainAndUserName);
                remExeTaskInfo.setTaskId(m_taskID);
                remExeTaskInfo.setFinishTime(DateTime.Now);
                remExeTaskInfo.setStatusString(RemoteExecutionTaskKeys.T_ACTIVITY_FAILED);
                remExeTaskInfo.setDescription(NLocalMsg.Get_Exception_String(errorKeyStr));
                remExeTaskInfo.setReturnCode(retError);
                // Status code 1 together with retError as the return code marks this prerequisite
                // failure.
                remExeTaskInfo.setStatusCode((uint)1);
                CreateActivityResultData(remExeTaskInfo);

                return; // bail.
            }

            string policyID = string.Empty;

            AMExecutionParameters executionparams = new AMExecutionParameters();
            // The three values below come straight from ParseParameter, and RunAsLoggedOnUser is
            // passed even when credentials are set.
            executionparams.Parameters = m_automationManagerTaskParameters;
            executionparams.PolicyID = m_automationManagerTaskID;
            executionparams.RunAsLoggedOnUser = m_runAsLoggedOnUser;

            if (this.executionFile !=null)
            {
                // These stay unset when the Files parameter did not hold exactly one entry.
                executionparams.PolicyFileDigest = this.executionFile.Digest;
                executionparams.PolicyFileLength = this.executionFile.Length;

            }

            if (!string.IsNullOrEmpty(m_userName))
            {
                string tempUserName = null;
                string tempDomain = null;
                // The user part of the split is what gets passed. The domain part fills m_domain
                // only when the account brought no domain, so an explicit domain wins.
                Utility.SplitUserNameIfRequired(this.m_userName, out tempDomain, out tempUserName);
                if (String.IsNullOrEmpty(this.m_domain))
                {
                    this.m_domain = tempDomain;
                }
                this.automationMngLogger.InfoFormat("DEC8 Using credentials for domain:{0} user: {1}", this.m_domain, tempUserName);
                // The field m_domain keeps any domain filled in from the split for the rest of the
                // run.
                executionparams.Credential = new Credentials(this.m_domain, tempUserName, this.m_password);
            }
            else
            {
                this.automationMngLogger.InfoFormat("No credentials available using local system");
            }

            // Starts the policy; the instance ID in the result is the key used by all later
            // status, log and stop calls.
            var amResult =  AutomationManager.AutomationManager.Instance.Execute(executionparams);

            // we need to write this info into the ManagementTaskMaintenanceConfig
            //so that its status can be checked consistently after an agent recycle

            ManagementTaskMaintenanceConfig.AutomationManagerTaskStatusInfo automationManagerTaskStatusInfo = new ManagementTaskMaintenanceConfig.AutomationManagerTaskStatusInfo();
            // The record is written before success is checked, so a failed start is recorded and
            // then removed below, while a started policy keeps its record until
            // MonitorAutomationTaskExecution ends.
            automationManagerTaskStatusInfo.AutomationManagerTaskID = m_automationManagerTaskID;
            automationManagerTaskStatusInfo.AutomationManagerTaskInstanceID = amResult.GetPolicyInstanceID();
            automationManagerTaskStatusInfo.RemoteExecutionID = m_taskID;
            // Stores the construction-time start as ticks, so the DateTime can be rebuilt from the
            // record.
            automationManagerTaskStatusInfo.StartTime = automationManagerTaskStartTime.Ticks;
            automationManagerTaskStatusInfo.Timeout = m_timeOut;
            automationManagerTaskStatusInfo.UserName = m_taskDomainAndUserName;
            automationManagerTaskStatusInfo.DeviceURI = m_targetURI;
            automationManagerTaskStatusInfo.ResultsOutputFileUncompressedLimitSize = m_resultsOutputFileUncompressedLimitSize.ToString();
            automationManagerTaskStatusInfo.ResultsOutputLimitSize = m_resultsOutputLimitSize.ToString();
            automationManagerTaskStatusInfo.ProvidedCredsFailed = m_providedCredsFailed.ToString();

           ManagementTaskMaintenanceConfig.Instance.AddAutomationManagerTaskRecord(automationManagerTaskStatusInfo, automationMngLogger);
            bool submitFailedResult = false;
            // Success with an empty instance ID is treated like a failed start, since there is no
            // instance to monitor.
            if (amResult.IsSuccess())
            {
                policyID = amResult.GetPolicyInstanceID();
                if (!string.IsNullOrEmpty(policyID))
                {
                    MonitorAutomationTaskExecution(policyID);
                }
                else
                {
                    submitFailedResult = true;
                }
            }
            else
            {
                if (this.automationMngLogger.IsErrorEnabled)
                {
                    this.automationMngLogger.Error("Most likely the Initialization failed. ErrorCode=" + amResult.ReturnCode());
                }
                submitFailedResult = true;
            }

            if (submitFailedResult)
            {
                // The description is mapped from the return code of the start call, and the record
                // is deleted under m_taskID, the value stored as RemoteExecutionID.
                CreateFailedActivityResultData(AutomationManagerErrorMapping.Instance.GetErrorDescription(amResult.ReturnCode(), this.automationMngLogger));
                ManagementTaskMaintenanceConfig.Instance.DeleteAutomationManagerTaskRecord(m_taskID, this.automationMngLogger);
            }
        }

        /// <summary>
        /// Builds and submits a failed result with the given description. The return code and the
        /// status code both take Keys.EXECUTION_FAILED, and the finish time is the moment of the
        /// call. It serves failed starts and exceptions during monitoring.
        /// </summary>
        private void CreateFailedActivityResultData(string description)
        {
            RemoteExecutionTaskInfo remoteExecutionTaskInfo = new RemoteExecutionTaskInfo(this.automationMngLogger, TaskID, true);
            remoteExecutionTaskInfo.setStartTime(automationManagerTaskStartTime);
            remoteExecutionTaskInfo.ResultsOutputFileUncompressedLimitSize = m_resultsOutputFileUncompressedLimitSize;
            remoteExecutionTaskInfo.ResultsOutputLimitSize = m_resultsOutputLimitSize;
            remoteExecutionTaskInfo.setTargetIP(m_targetURI);
            remoteExecutionTaskInfo.setUserName(m_taskDomainAndUserName);
            remoteExecutionTaskInfo.setTaskId(m_taskID);
            remoteExecutionTaskInfo.setFinishTime(System.DateTime.Now);
            remoteExecutionTaskInfo.setStatusString(RemoteExecutionTaskKeys.T_ACTIVITY_FAILED);
            remoteExecutionTaskInfo.setDescription(description);
            remoteExecutionTaskInfo.setReturnCode(Keys.EXECUTION_FAILED);
            remoteExecutionTaskInfo.setStatusCode(Convert.ToUInt32(Keys.EXECUTION_FAILED));
            CreateActivityResultData(remoteExecutionTaskInfo);
        }

        /// <summary>
        /// Returns true after submitting a failed result with return and status code 1 when a .NET
        /// patch reboot is pending, so callers only need to stop. Otherwise it returns false
        /// without creating any result.
        /// </summary>
        private bool IsNet4StalledDueToReboot()
        {
            RebootManager rb = dradaria.agent.Reboot.RebootManager.Instance;
            bool isNet4Pending = rb.IsRebootPending(MaintenanceDataType.DotNetPatch);
            if (isNet4Pending)
            {
                if (automationMngLogger.IsErrorEnabled)
                    automationMngLogger.Error(" *** Net4.0 is installed but awaiting reboot. Automation Manager Task will not be executed.");

                // Manufacture a failed  result.
                RemoteExecutionTaskInfo remExeTaskInfo = new RemoteExecutionTaskInfo(this.automationMngLogger, TaskID, true);

                // Ideally we know the execution starttime, but this execution has never started.
                // At the very least this TimeStamp represents when we realized the failure.
                remExeTaskInfo.setStartTime(this.automationManagerTaskStartTime);

                remExeTaskInfo.ResultsOutputFileUncompressedLimitSize = m_resultsOutputFileUncompressedLimitSize;
                remExeTaskInfo.ResultsOutputLimitSize = m_resultsOutputLimitSize;
                remExeTaskInfo.setTargetIP(m_targetURI);
                remExeTaskInfo.setUserName(m_taskDomainAndUserName);
                remExeTaskInfo.setTaskId(m_taskID);
                remExeTaskInfo.setFinishTime(DateTime.Now);
                remExeTaskInfo.setStatusString(RemoteExecutionTaskKeys.T_ACTIVITY_FAILED);
                remExeTaskInfo.setDescription(NLocalMsg.Get_Exception_String(NLocalMsg.AG_ERR_REMO_054));
                remExeTaskInfo.setReturnCode(1);
                remExeTaskInfo.setStatusCode((uint)1);
                CreateActivityResultData(remExeTaskInfo);

                return true;
            }
            return false;
        }

        /// <summary>
        /// Polls the started instance and submits at most one in-progress result before a final,
        /// timeout or exception result. Time is counted by adding 5000 per pass rather than reading
        /// the clock. With m_timeOut 60, maxTimeOutSecond is 60000 and the counter passes it on the
        /// thirteenth pass at 65000, after twelve sleeps of Keys._5SEC. If the agent stops, the
        /// loop ends without a final result.
        /// </summary>
        private void MonitorAutomationTaskExecution(string policyInstanceID)
        {
            int currentTimeOutInMillisecond = 0;
            // Holds m_timeOut times 1000, the same unit as currentTimeOutInMillisecond.
            int maxTimeOutSecond = m_timeOut * 1000;

            // Passed by ref to IsPolicyRunning, and its value after that call decides below
            // whether a start timestamp exists.
            DateTime executionStartTimeInGVA = System.DateTime.Now;
            bool isRunning = false;
            bool hasSentInProgressnResult = false;
            // Once a start timestamp is seen, this turns false and IsPolicyRunning is not called
            // again. The result variable keeps its last value, so every later pass goes straight
            // to GetStatus.
            bool shouldGetStatus = true;
            AutomationManagerResult result = null;
            bool HasFailedToExecute = false;

            try
            {
                // One task info object carries both the in-progress and the final result, so the
                // final result reuses the same start time, target, user and task ID.
                RemoteExecutionTaskInfo remoteExecutionTaskInfo = new RemoteExecutionTaskInfo(this.automationMngLogger, TaskID, true);
                remoteExecutionTaskInfo.setStartTime(automationManagerTaskStartTime);
                remoteExecutionTaskInfo.ResultsOutputFileUncompressedLimitSize = m_resultsOutputFileUncompressedLimitSize;
                remoteExecutionTaskInfo.ResultsOutputLimitSize = m_resultsOutputLimitSize;
                remoteExecutionTaskInfo.setTargetIP(m_targetURI);
                remoteExecutionTaskInfo.setUserName(m_taskDomainAndUserName);
                remoteExecutionTaskInfo.setTaskId(m_taskID);

                while (StatusMachine.Instance.Status != AgentStatus.Stop)
                {
                    currentTimeOutInMillisecond = currentTimeOutInMillisecond + 5000;

                    // Bug62443 - If we fail to execute an Automation Policy, this call will cause us to get an
                    // Execution Status from the Last Executed Policy -> This causes the interpretation of the last known result
                    // to get converted to the parameters that are being passed in. 
                    if (shouldGetStatus)
                    {
                        // We are goning to progressivly check and the see if the Automation Manager task
                        // is still present based on parameter DateTime (as opposed to Running)
                        // When Not present we can not determine if this policyInstanceID has finished.
                        // Certain bad Parameters (P65449) cause it to fail
                        result = AutomationManager.AutomationManager.Instance.IsPolicyRunning(policyInstanceID,
                                                                                               ref executionStartTimeInGVA,
                                                                                               ref isRunning);
                    }
                    // The variable result is never null here, because the first pass always calls
                    // IsPolicyRunning.
                    this.automationMngLogger.InfoFormat("[PolicyID:{0}]IsPolicyRunning result: executionStartTimeInGVA: {1}, returnCode: {2}",
                        policyInstanceID, executionStartTimeInGVA, result.ReturnCode());
                    //BUG42001 - when the Automation Manager task is Running, Monitoring Manager has returned this OK but no policy id
                    if (result.IsSuccess())
                    {
                        if (result.ReturnCode() == 0)  // The DateTime Stamp exists.
                        {
                            // Not all failures return a Timestamp value
                            DateTime gvaExecReturnTime = DateTime.MinValue;

                            // A value equal to DateTime.MinValue converted to UTC counts as no
                            // timestamp, so the loop keeps calling IsPolicyRunning and relies on
                            // its isRunning instead of GetStatus.
                            if (!executionStartTimeInGVA.Equals(gvaExecReturnTime.ToUniversalTime()))
                            {
                                shouldGetStatus = false; // The DateTime Stamp exists so just keep checking TIMEOUTS and isRunning etc....

                                //BUG29783.
                                AutomationManagerStatusResult automationManagerStatusResult = AutomationManager.AutomationManager.Instance.GetStatus(policyInstanceID);

                                // A NotRunning status or a failed status call both end monitoring.
                                // Only the failed call marks a failure, so NotRunning with success
                                // reports success unless the log's return code says otherwise.
                                if (automationManagerStatusResult.GetStatus() == AutomationManagerStatusResult.AutomationManagerJobStatus.NotRunning
                                        || !automationManagerStatusResult.IsSuccess())
                                {   // Note some errors while executing return Failed status with an error.ReturnCode() = 35505
                                    isRunning = false; // Shift into finishing.
                                    if (!automationManagerStatusResult.IsSuccess())
                                        HasFailedToExecute = true;
                                }
                                if (this.automationMngLogger.IsInfoEnabled)
                                {
                                    this.automationMngLogger.InfoFormat("AutomationManagerStatusResult:{0} for task:{1}",
                                        automationManagerStatusResult.GetStatus(), policyInstanceID);
                                }
                            }
                        }

                        // A return code of 7 from a successful IsPolicyRunning ends monitoring
                        // without marking a failure.
                        if (result.ReturnCode() == 7)// bit of a hack: see the comment in AutomationManager::IsPolicyRunning.
                        {
                            isRunning = false;// Shift into finishing.
                        }
                    }
                    else
                    {
                        this.automationMngLogger.InfoFormat("AutomationManagerStatusResult:Failed");
                        // A failed IsPolicyRunning ends monitoring as a failure on the same pass.
                        isRunning = false; // Shift into finishing.
                        HasFailedToExecute = true;
                    }

                    // The in-progress result is sent once, on the first pass that sees the policy
                    // running.
                    if (isRunning && !hasSentInProgressnResult)
                    {
                        if (this.automationMngLogger.IsInfoEnabled)
                        {
                            this.automationMngLogger.InfoFormat("Automation Manager Task is still running. Submitting In-Progress result.");
                        }
                        // Submit the In-progress Task
                        remoteExecutionTaskInfo.setStatusString(RemoteExecutionTaskKeys.T_ACTIVITY_IN_PROGRESS);
                        remoteExecutionTaskInfo.setDescription(NLocalMsg.Get_Exception_String(NLocalMsg.AG_ERR_REMO_040));
                        remoteExecutionTaskInfo.setReturnCode(Keys.SUCCESSFUL_EXECUTION);
                        SubmitInProgresssRemoteExecutionTaskResult(remoteExecutionTaskInfo);
                        hasSentInProgressnResult = true; // Now change to waiting.
                    }

                    // Submit the FINAL Result as we have finished.
                    if (!isRunning)
                    {
                        if (this.automationMngLogger.IsInfoEnabled)
                        {
                            this.automationMngLogger.Info("Automation Manager Task has finished executing. Submitting final result.");
                        }

                        // Sets the finish time and tries to attach the policy log. Without a log,
                        // the outcome rests only on HasFailedToExecute from the status calls.
                        if (!GetGridVisionExecutionResultFile(remoteExecutionTaskInfo, policyInstanceID))
                        {
                            if (this.automationMngLogger.IsInfoEnabled)
                            {
                                this.automationMngLogger.Info("Automation Manager GV ResultFile was null using API result.");
                            }
                        }
                        else
                        {
                            // Whatever return code the task info holds after the log is attached
                            // decides this; a nonzero value turns an otherwise successful run into
                            // a failure.
                            if (remoteExecutionTaskInfo.getReturnCode() != 0)
                            {
                                if (this.automationMngLogger.IsInfoEnabled)
                                {
                                    this.automationMngLogger.Info("Automation Manager GV ResultFile had a non zero exitcode.");
                                }
                                
                                    HasFailedToExecute = true;
                            }
                        }
                        // Bug62443: treate the failures as failures (Remote Executions Details -> MRemoteExecutionDeviceResultJobDetailCallback(ref responseMessage);
                        //                  what parse and presents the task details)
                        if (HasFailedToExecute)
                        {
                            remoteExecutionTaskInfo.setStatusString(RemoteExecutionTaskKeys.T_ACTIVITY_FAILED);
                            // The description must be mapped here, before the next line overwrites
                            // the return code with Keys.EXECUTION_FAILED, or every failure would
                            // map that same code.
                            remoteExecutionTaskInfo.setDescription(AutomationManagerErrorMapping.Instance.GetErrorDescription(remoteExecutionTaskInfo.getReturnCode(), this.automationMngLogger));
                            remoteExecutionTaskInfo.setReturnCode(Keys.EXECUTION_FAILED);
                            remoteExecutionTaskInfo.setStatusCode(Convert.ToUInt32(Keys.EXECUTION_FAILED));
                        }
                        else
                        {
                            remoteExecutionTaskInfo.setStatusString(RemoteExecutionTaskKeys.T_ACTIVITY_SUCCESS);
                            // A bad supplied account does not fail the run; it only changes the
                            // success message.
                            if (m_providedCredsFailed)
                            {
                                remoteExecutionTaskInfo.setDescription(NLocalMsg.Get_Exception_String(NLocalMsg.AG_ERR_REMO_047)); //Policy was successfully executed, but Automation services provided credentials were incorrect.
                            }
                            else
                            {
                                remoteExecutionTaskInfo.setDescription(NLocalMsg.Get_Exception_String(NLocalMsg.AG_ERR_REMO_033));
                            }

                            remoteExecutionTaskInfo.setReturnCode(Keys.SUCCESSFUL_EXECUTION);
                        }

                        CreateActivityResultData(remoteExecutionTaskInfo);
                        break;
                    }

                    // Stop after time out
                    if (currentTimeOutInMillisecond > maxTimeOutSecond)
                    {
                        if (this.automationMngLogger.IsInfoEnabled)
                        {
                            this.automationMngLogger.Info("Automation Manager Task has timed out. Will attempt to Stop.");
                        }
                        // Reached only while the policy is still running. The stop request's
                        // failure or exception is just logged, and the timeout result follows
                        // either way.
                        try
                        {
                            var amResult = AutomationManager.AutomationManager.Instance.Stop(policyInstanceID);
                            if (!amResult.IsSuccess())
                            {
                                if (this.automationMngLogger.IsWarnEnabled)
                                {
                                    this.automationMngLogger.WarnFormat("Failed to stop execution of the Automation Task");
                                }
                            }
                        }
                        catch (Exception exc)
                        {
                            if (this.automationMngLogger.IsWarnEnabled)
                            {
                                this.automationMngLogger.WarnFormat(" *** WARN: Failed to stop execution of the Automation Task" + exc.Message);
                            }
                        }
                        // The timeout result is a failure whether or not the stop succeeded.
                        remoteExecutionTaskInfo.setStatusString(RemoteExecutionTaskKeys.T_ACTIVITY_FAILED);
                        remoteExecutionTaskInfo.setDescription(NLocalMsg.Get_Exception_String(NLocalMsg.AG_ERR_REMO_041)); // TIME OUT
                        remoteExecutionTaskInfo.setReturnCode(Keys.EXECUTION_FAILED);
                        remoteExecutionTaskInfo.setStatusCode(Convert.ToUInt32(Keys.EXECUTION_FAILED));
                        CreateActivityResultData(remoteExecutionTaskInfo);
                        break;
                    }
                    else
                    {
                        if (this.automationMngLogger.IsInfoEnabled)
                        {
                            this.automationMngLogger.Info("Sleeping for some time .... (RCID: " + m_taskID + ")");
                        }
                        // The sleep happens only when neither a final result nor a timeout ended
                        // this pass.
                        System.Threading.Thread.Sleep(Keys._5SEC);
                    }
                }

                if (this.automationMngLogger.IsInfoEnabled)
                {
                    this.automationMngLogger.InfoFormat("After MonitorAutomationTaskExecution loop done.");
                }
            } // end - try
            catch (Exception exc)
            {
                if (this.automationMngLogger.IsErrorEnabled)
                {
                    this.automationMngLogger.ErrorFormat("MonitorAutomationTaskExecution threw exception. Exception:" + exc.Message);
                }
                // Any exception raised inside the loop produces a failed result that carries the
                // exception message as its description.
                CreateFailedActivityResultData(exc.Message);
            }
            finally
            {
                // Bug76224 - MonitorAutomationTaskExecution -> exits -> Agent Registers due MsgRemoteManagementRequest -> Agent is Stopping -> Task Never removed
                // This prevents the Task from being removed incase it was set to "Stopping" by the Agent.
                if (StatusMachine.Instance.Status != AgentStatus.Stop)
                {
                    // Removal is keyed by m_taskID, the value stored as RemoteExecutionID, and
                    // runs on every exit path while the agent is not stopping.
                    ManagementTaskMaintenanceConfig.Instance.DeleteAutomationManagerTaskRecord(m_taskID, this.automationMngLogger);
                }
                else
                {
                    if (this.automationMngLogger.IsInfoEnabled)
                        this.automationMngLogger.InfoFormat("MonitorAutomationTaskExecution : Agent is Stopping..will let Maint. Thread take care of removal of the Task from ManagementTaskMaintenanceConfig");
                }
            }

        }


        /// <summary>
        /// Returns true and attaches the log file to the task info when GetLog succeeds, and false
        /// when it fails. The finish time is set first, so both outcomes carry it.
        /// </summary>
        private bool GetGridVisionExecutionResultFile(RemoteExecutionTaskInfo remoteExecutionTaskInfo, string policyInstanceID)
        {
            remoteExecutionTaskInfo.setFinishTime(System.DateTime.Now);

            AutomationManagerLogResult result = AutomationManager.AutomationManager.Instance.GetLog(policyInstanceID);

            if (result.IsSuccess())
            {
                FileInfo gvLogFile = result.GetLog();
                this.automationMngLogger.DebugFormat("Retrieved the GV Results file:{0}", gvLogFile.FullName);
                remoteExecutionTaskInfo.SetAutomationManagerTaskOutputFile(gvLogFile, true);
                return true;
            }
            else
            {
                this.automationMngLogger.InfoFormat("Unable to get GV Results file from AutomationManager due to error:" + result.getException());
                return false;
            }
        }


        /// <summary>
        /// This will hand-off all Execute commands for Automation Manager to Launch
        /// </summary>
        /// <param name="taskParameter"></param>
        /// <returns> Task Result parameter structure.</returns>
        public override T_RemoteExecutionTaskResult Execute(Hashtable taskParameter)
        {
            // Exceptions from ParseParameter, such as an invalid timeout, are not caught here and
            // leave Execute before any result is built. Exceptions from Launch are logged, and
            // GenerateTaskResult still runs.
            if (this.automationMngLogger.IsInfoEnabled)
            {
                this.automationMngLogger.Info("  ***** STARTING to execute Automation Manager Task. ***** ");
            }

            //Parse all local params.
            ParseParameter(taskParameter);

            try
            {
                DoBeforeLaunch(); // IS a NOP
                Launch(); // Hands off to ExecuteAutomationPolicy
            }
            catch (Exception exc)
            {
                if (this.automationMngLogger.IsErrorEnabled)
                {
                    this.automationMngLogger.ErrorFormat("Failed to Launch Automation Manager Task: {0}", exc.Message);
                }
            }
            finally
            {
                 DoAfterLaunch(); // IS a NOP
            }

            if (this.automationMngLogger.IsInfoEnabled)
            {
                this.automationMngLogger.Info("  ***** FINISHED executing Automation Manager Task.  ***** ");

            }
            // The activity results were already built through CreateActivityResultData by the
            // methods above; this returns the base task result structure.
            return GenerateTaskResult();
        }


        protected override void DoBeforeLaunch()
        {
        }

        /// <summary>
        /// Nothing runs after Launch here; record cleanup happens in ExecuteAutomationPolicy and
        /// MonitorAutomationTaskExecution instead.
        /// </summary>
        protected override void DoAfterLaunch()
        {
        }

    }
}
