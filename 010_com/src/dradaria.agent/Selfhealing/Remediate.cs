using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization.Formatters.Binary;
using System.ServiceProcess;
using System.Threading;
using dradaria.agent.execution;
using dradaria.agent.framework;
using dradaria.agent.framework.rpc;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;
using log4net;

namespace dradaria.agent.Selfhealing
{
    // Class remediate
    public class Remediate
    {
        /// <summary>
        /// Request for the current task, assigned in LaunchHealing; SHPostRetry and the executors
        /// read and change its counters, flags, scan interval and status through this field.
        /// </summary>
        private DTORequest m_dtoRequest;
        /// <summary>
        /// Response whose first T_DataWithState entry receives first the in-progress status and
        /// then the final self-heal status.
        /// </summary>
        private DTOResponse m_dtoResponse;
        /// <summary>
        /// Task ID as text, used in log messages and passed to the script runner.
        /// </summary>
        private string TaskID;
        private string TargetIP;
        /// <summary>
        /// Static logger shared by all instances; the static IsLocalIpAddress writes to it as well.
        /// </summary>
        private static AgentLog Logger = new AgentLog(LogManager.GetLogger(typeof(Remediate)), null, null);

        // Checks whether is the given ip address is local ip
        public static bool IsLocalIpAddress(string host, AgentLog logger)
        {
            try
            {
                IPAddress[] hostIPs = Dns.GetHostAddresses(host);
                // Local addresses are resolved once and reused for every host address in the
                // nested loop.
                IPAddress[] localIPs = Dns.GetHostAddresses(Dns.GetHostName());

                // iterate hostIPs address
                foreach (IPAddress hostIP in hostIPs)
                {
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat(
                            "IsLocalIpAddress: inspecting: {0}", 
                            hostIP.ToString());
                    }

                    // set return to true if loopback address
                    if (IPAddress.IsLoopback(hostIP))
                    {
                        return true;
                    }

                    // iterate local IPs address
                    foreach (IPAddress localIP in localIPs)
                    {
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat(
                                "IsLocalIpAddress: local: {0}", 
                                localIP.ToString());
                        }

                        // Local IPv6 addresses of these four kinds are compared only in their
                        // IPv4-mapped form. The continue statements below skip the direct
                        // comparison for them, so a host address is never matched against these
                        // IPv6 values as they stand.
                        if (localIP.IsIPv6LinkLocal ||
                            localIP.IsIPv6Multicast ||
                            localIP.IsIPv6SiteLocal ||
                            localIP.IsIPv6Teredo)
                        {
                            try
                            {
                                var mappedIp = localIP.MapToIPv4();
                                if (mappedIp != null)
                                {
                                    if (Logger.IsDebugEnabled)
                                    {
                                        Logger.DebugFormat(
                                            "IsLocalIpAddress: mapped ipv6:{0} to ipv4:{1}", 
                                            localIP.ToString(),
                                            mappedIp.ToString());
                                    }

                                    // The mapped IPv4 value is compared with the host address, and
                                    // a match counts as local.
                                    if (hostIP.Equals(mappedIp))
                                    {
                                        return true;
                                    }
                                }
                                else
                                {
                                    // unable to map ipv6 to ipv4
                                    if (Logger.IsDebugEnabled)
                                    {
                                        Logger.DebugFormat(
                                            "IsLocalIpAddress: unable to map ipv6:{0} to ipv4",
                                            localIP.ToString());
                                    }
                                }

                                continue;
                            }
                            catch (Exception e)
                            {
                                // One specific HResult is logged at debug level only and any other
                                // at error level; in both cases this local address is skipped and
                                // the loop moves on.
                                if (e.HResult == -2146233086)
                                {
                                    if (Logger.IsDebugEnabled)
                                    {
                                        Logger.DebugFormat(
                                            "IsLocalIpAddress(IPv6) this is a known .net4 bug: exception caught: {0}",
                                            e.Message);
                                    }
                                }
                                else
                                {
                                    if (Logger.IsErrorEnabled)
                                    {
                                        Logger.ErrorFormat(
                                            "IsLocalIpAddress(IPv6): exception caught: {0}",
                                            e.Message);
                                    }
                                }

                                continue;
                            }
                        }

                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat(
                                "IsLocalIpAddress: inspecting local: {0}", 
                                localIP.ToString());
                        }

                        // Plain comparison for every other local address, IPv4 or IPv6;
                        // IPAddress.Equals also requires the same address family.
                        if (hostIP.Equals(localIP))
                        {
                            // found it!
                            return true;
                        }
                    }
                }

                // Reached only when no pair matched after every host address was checked.
                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("IsLocalIpAddress: no IPs match");
                }
            }
            catch (Exception e)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat(
                        "IsLocalIpAddress: exception caught: {0}", 
                        e.Message);
                }
            }

            // Both the no-match path and the exception path end here with false.
            return false;
        }

        /// <summary>
        /// Entry point for one healing attempt. It copies the request and response into fields,
        /// settles the target address, applies the batch window and, on both normal paths, calls
        /// SHPostRetry. It returns false only while the batch window is still open. Exceptions are
        /// not caught here; they pass to the caller after the finally block logs the exit.
        /// </summary>
        public bool LaunchHealing(DTORequest dtoRequest, DTOResponse dtoResponse)
        {
            if (Logger.IsDebugEnabled)
            {
                Logger.Debug("LaunchHealing: in");
            }

            try
            {
                m_dtoRequest = dtoRequest;
                m_dtoResponse = dtoResponse;
                TaskID = m_dtoRequest.TaskID.ToString();
                // The cast requires the TARGET_URI task parameter to hold a string.
                TargetIP = (string)m_dtoRequest.getTaskParameter()[Keys.TARGET_URI];

                if(Logger.IsWarnEnabled)
                {
                    Logger.WarnFormat(
                        "LaunchHealing: initial targetID:{0}", 
                        TargetIP);
                }

                // Only restartservice keeps the configured address, because ServiceRestart chooses
                // between a local and a remote ServiceController itself. Script and policy heals
                // aimed at this machine, and any of them on a WINAGENT deployment, are redirected
                // to 127.0.0.1.
                if (m_dtoRequest.SHType != "restartservice")
                {
                    // using the desired target just because it is cleaner for the user to
                    // think of running the heals 'AT' the device to be healed, yet 
                    // when is is local then script execution should be performed
                    // with the ingore of impersonations (which is a bug..)
                    //   normally (for proper tasks) we would force impersonation on localhost
                    //   but in this case we just want the service account
                    //   ( things will not function properly if he account has no desktop-access .. )
                    if (IsLocalIpAddress(TargetIP, Logger) || 
                        ApplianceConfig.Instance.DeployType == ApplianceConfig.AgentDeployType.WINAGENT)
                    {
                        TargetIP = "127.0.0.1";
                    }
                }

                if (Logger.IsWarnEnabled)
                {
                    Logger.WarnFormat(
                        "LaunchHealing: final targetID:{0}",
                        TargetIP);
                }

                // A non-null SHBatchStartTm means a batch of heals is open; SHPostRetry sets it on
                // the first heal of a batch.
                if (dtoRequest.SHBatchStartTm != null)
                {
                    // Elapsed time uses local DateTime.Now, the same clock SHPostRetry uses to
                    // stamp the batch start.
                    TimeSpan diffTime = DateTime.Now.Subtract(m_dtoRequest.SHBatchStartTm.Value);

                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat(
                            "LaunchHealing: taskID:{0} SHBatchStartTm:{1} SHMaxCountInterval:{2} diff:{3}",
                            TaskID,
                            m_dtoRequest.SHBatchStartTm,
                            m_dtoRequest.SHMaxCountInterval,
                            diffTime.TotalSeconds);
                    }

                    //If the time differnece is > max batch time, then reset SH params and proceed with SH execution
                    if (diffTime.TotalSeconds >= m_dtoRequest.SHMaxCountInterval)
                    {
                        // Window expired: clearing the count and start time lets SHPostRetry open
                        // a new batch with a fresh start time and count 1. Example: with
                        // SHMaxCountInterval 3600 and a batch opened 4000 seconds ago, diff is
                        // 4000, which is at least 3600, so the batch resets.
                        m_dtoRequest.SHCurrentCount = 0;
                        m_dtoRequest.SHBatchStartTm = null;

                        if (Logger.IsInfoEnabled)
                        {
                            Logger.InfoFormat(
                                "LaunchHealing: TaskId:{0} SH can proceed: SHTmDiff:{1} exceeds SHMaxCountInterval:{2}",
                                TaskID,
                                diffTime.TotalSeconds,
                                m_dtoRequest.SHMaxCountInterval);
                        }
                    }
                    else
                    {
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat(
                                "LaunchHealing: TaskId:{0} SH not done because of limits. Allowing task submition",
                                TaskID);
                        }
                        // Window still open, for example a batch opened 600 seconds ago against an
                        // interval of 3600. Submit is set here, but SHPostRetry still runs to
                        // advance or reset the post-retry counters, and any branch of it that
                        // clears Submit overrides this value. The false result reports that the
                        // heal path was limited.
                        m_dtoRequest.Submit = true;
                        SHPostRetry();
                        return false;
                    }
                }

                // No batch is open, or one was just reset; SHPostRetry decides whether to heal now
                // or wait.
                SHPostRetry();
            }
            finally
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("LaunchHealing: out");
                }
            }
            // Reached after a normal pass without an open window.
            return true;
        }

        /// <summary>
        /// State machine driven by PostRetryCount and RemediationInProgress on the request. All
        /// exceptions are caught and logged at debug level only, and any counters and flags already
        /// changed stay changed. Example with MaxPostRetries 3: call 1 (count 0, not in progress)
        /// heals and marks the request in progress; calls 2 to 4 raise the count to 1, 2 and 3;
        /// call 5 sees that 3 is not below 3, resets the count to 0 and clears the flag, so call 6
        /// can heal again.
        /// </summary>
        private void SHPostRetry()
        {
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat(
                    "SHPostRetry: in. TaskId:{0} SHType:{1}", 
                    TaskID, 
                    m_dtoRequest.SHType);
            }

            try
            {
                // This branch only logs; the decision to heal or wait is made below.
                if (m_dtoRequest.PostRetryCount < m_dtoRequest.MaxPostRetries)
                {
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat(
                            "SH: SHPostRetry taskID:{0} Post re-try count:{1} max:{2} SHBatchStartTm:{3}",
                            TaskID,
                            m_dtoRequest.PostRetryCount,
                            m_dtoRequest.MaxPostRetries,
                            (m_dtoRequest.SHBatchStartTm == null) ? "null" : m_dtoRequest.SHBatchStartTm.Value.ToString());
                    }
                }
                else
                {
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat(
                            "SH: SHPostRetry taskID:{0} Post re-try count:{1} max:{2} RESETTING SH MONITORING",
                            TaskID,
                            m_dtoRequest.PostRetryCount,
                            m_dtoRequest.MaxPostRetries);
                    }

                    // Counter exhausted: the count and flag are reset and the method returns
                    // without healing or changing the scan interval, so the next call is eligible
                    // to heal.
                    m_dtoRequest.PostRetryCount = 0;
                    m_dtoRequest.RemediationInProgress = false;
                    return;
                }

                // Heals only when no post-retry wait has begun and no earlier heal is still marked
                // in progress. RemediationInProgress stays true after the heal and is cleared only
                // by the exhausted-counter branch above.
                if (m_dtoRequest.PostRetryCount < 1 && !m_dtoRequest.RemediationInProgress)
                {
                    if (Logger.IsInfoEnabled)
                    {
                        Logger.Info("*****************************************************");
                        Logger.InfoFormat(
                            "Starting to execute self-healing action: {0}", 
                            TaskID);
                        Logger.Info("*****************************************************");

                        Logger.InfoFormat(
                            "SHPostRetry: TaskId:{0} Execute_script/Restart_service ", 
                            TaskID);
                        Logger.InfoFormat(
                            "Target: {0}",
                            TargetIP); 
                    }

                    // The flag is set before SH_TaskSubmit, so every later call sees this heal as
                    // in progress.
                    m_dtoRequest.RemediationInProgress = true;
                    // Queues an in-progress status before the action runs. That status carries
                    // SHCurrentCount from before the update just below.
                    SH_TaskSubmit(m_dtoRequest.SHType);
                    string ErrorMsg = "";

                    // The first heal of a batch stamps the start time that LaunchHealing's window
                    // check uses; later heals within the window only increment the count.
                    if (m_dtoRequest.SHBatchStartTm == null)
                    {
                        m_dtoRequest.SHBatchStartTm = DateTime.Now;
                        m_dtoRequest.SHCurrentCount = 1;
                        Logger.Info("SHBatchStartTm started");
                    }
                    else
                    {
                        m_dtoRequest.SHCurrentCount++;
                    }

                    T_DataWithState[] tDataWithStateArry = m_dtoResponse.GetDataWithState();
                    // Assumes the response holds at least one data-with-state entry; an empty
                    // array throws, and the outer catch absorbs the exception.
                    T_DataWithState tDataWithState = tDataWithStateArry[0];
                    T_SelfHealStatus tSHstatus = new T_SelfHealStatus();
                    T_ActivityResult ActivityResult = new T_ActivityResult();
                    ActivityResult.Start_time = DateTime.Now.ToUniversalTime();
                    ActivityResult.DeviceURI = TargetIP;
                    // Attaches the cached, non-empty key/value parameters to the activity result
                    // as Parameter_input.
                    PopulateSelfHealingParametersForResultsSubmission(ActivityResult, m_dtoRequest.CachedSelfHealingParameters);
                    
                    ActivityResult.Username = "Local System";
                    RemediationParameters remediationParameters = new RemediationParameters();
                    // ActivityResult is filled in by the executor and by
                    // PrepopulateActivityResultStatus below, then stored as the status's
                    // DeviceResult.
                    remediationParameters.ActivityResult = ActivityResult; // out
                    remediationParameters.DtoRequest = m_dtoRequest;
                    remediationParameters.ExecutionTypeSelection = RemediationParameters.ExecutionType.SelfHealingExecution;
                    remediationParameters.ResultsOutputFileUncompressedLimitSize = m_dtoRequest.SHResultsOutputFileUncompressedLimitSize;
                    remediationParameters.ResultsOutputLimitSize = m_dtoRequest.SHResultsOutputLimitSize;
                    // Converts hours to minutes, for example 2 hours gives 120.
                    remediationParameters.ExecutionTimeOutInMinutes = m_dtoRequest.SHExecutionTimeOutInHours * 60;
                    
                    // Add two more minutes before total execution time out to delay further thread continuation
                    TimeSpan elapsedTime = DateTime.Now.AddHours(m_dtoRequest.SHExecutionTimeOutInHours) - DateTime.Now;
                    // elapsedTime is the timeout expressed in seconds, for example 7200 for 2
                    // hours. If the current scan interval is shorter, it is raised to 7200 + 120 =
                    // 7320 seconds.
                    if (m_dtoRequest.ActualScanInterval < elapsedTime.TotalSeconds)
                    {
                        m_dtoRequest.setScanInterval(elapsedTime.TotalSeconds + 120, DTORequest.ScanIntervalType.TIMER);
                    }

                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat(
                            "SHPostRetry: TaskId:{0}, SHType:{1}",
                            TaskID, 
                            m_dtoRequest.SHType);
                    }

                    ExecutionUtility executionUtility = new ExecutionUtility();
                    // The SHType string selects the executor. An unknown type falls to default and
                    // leaves the status and activity result without an outcome, but the status is
                    // still stored and the scan interval still updated below.
                    switch (m_dtoRequest.SHType)
                    {
                        case "restartservice":                            
                            // Outcome mapping shared by all three cases: true with an empty
                            // ErrorMsg is completed with a success code; true with a message is
                            // completed with errors and a failure code; false is failed. A
                            // dependent service that fails to start after the main service started
                            // lands in the completed-with-errors branch.
                            if (ServiceRestartWithImpersonation(remediationParameters, m_dtoRequest.SHServiceName, m_dtoRequest.SHExecutionTimeOutInHours, TaskID.ToString(), executionUtility, out ErrorMsg))
                            {
                                if (string.IsNullOrEmpty(ErrorMsg))
                                {
                                    tSHstatus.SelfHealStatus = RemediationKeys.SH_COMPLETED;
                                    executionUtility.PrepopulateActivityResultStatus(ActivityResult, RemoteExecutionTaskKeys.T_ACTIVITY_SUCCESS, RemoteExecutionTaskKeys.T_ACTIVITY_SUCCESS_CODE, ErrorMsg, Logger);
                                }
                                else
                                {
                                    tSHstatus.SelfHealStatus = RemediationKeys.SH_COMPLETEDWITHERRORS;
                                    tSHstatus.Message = ErrorMsg;
                                    executionUtility.PrepopulateActivityResultStatus(ActivityResult, RemediationKeys.SH_COMPLETEDWITHERRORS, RemoteExecutionTaskKeys.T_ACTIVITY_FAILURE_CODE, ErrorMsg, Logger);
                                }
                            }
                            else
                            {
                                tSHstatus.SelfHealStatus = RemediationKeys.SH_FAILED;
                                tSHstatus.Message = ErrorMsg;
                                executionUtility.PrepopulateActivityResultStatus(ActivityResult, RemoteExecutionTaskKeys.T_ACTIVITY_FAILED, RemoteExecutionTaskKeys.T_ACTIVITY_FAILURE_CODE, ErrorMsg, Logger);
                            }

                            tSHstatus.SelfHealTypeDetail = m_dtoRequest.SHServiceName;
                            break;

                        case "runscript":
                            if (ExecuteScript(remediationParameters, executionUtility, out ErrorMsg))
                            {
                                if (string.IsNullOrEmpty(ErrorMsg))
                                {
                                    tSHstatus.SelfHealStatus = RemediationKeys.SH_COMPLETED;
                                    executionUtility.PrepopulateActivityResultStatus(ActivityResult, RemoteExecutionTaskKeys.T_ACTIVITY_SUCCESS, RemoteExecutionTaskKeys.T_ACTIVITY_SUCCESS_CODE, ErrorMsg, Logger);
                                }
                                else
                                {
                                    tSHstatus.SelfHealStatus = RemediationKeys.SH_COMPLETEDWITHERRORS;
                                    tSHstatus.Message = ErrorMsg;
                                    executionUtility.PrepopulateActivityResultStatus(ActivityResult, RemediationKeys.SH_COMPLETEDWITHERRORS, RemoteExecutionTaskKeys.T_ACTIVITY_FAILURE_CODE, ErrorMsg, Logger);
                                }
                            }
                            else
                            {
                                tSHstatus.SelfHealStatus = RemediationKeys.SH_FAILED;
                                tSHstatus.Message = ErrorMsg;
                                // A timeout is recognised by exact equality with the known message
                                // and gets its own error code; any other failure gets the generic
                                // failure code.
                                if (ErrorMsg == RemediationKeys.SCRIPT_EXECUTION_TIME_OUT_MESSAGE)
                                {
                                    executionUtility.PrepopulateActivityResultStatus(ActivityResult, RemoteExecutionTaskKeys.T_ACTIVITY_FAILED, RemediationKeys.TIMEOUT_ERROR_CODE, ErrorMsg, Logger);
                                }
                                else
                                {
                                    executionUtility.PrepopulateActivityResultStatus(ActivityResult, RemoteExecutionTaskKeys.T_ACTIVITY_FAILED, RemoteExecutionTaskKeys.T_ACTIVITY_FAILURE_CODE, ErrorMsg, Logger);
                                }
                            }

                            // For scripts the detail is the selected script name.
                            tSHstatus.SelfHealTypeDetail = m_dtoRequest.SHSelectedScript;
                            break;

                        case "automationpolicy":
                            if (executionUtility.ExecuteAutomationPolicy(remediationParameters, m_dtoRequest, Logger, out ErrorMsg))
                            {
                                if (string.IsNullOrEmpty(ErrorMsg))
                                {
                                    tSHstatus.SelfHealStatus = RemediationKeys.SH_COMPLETED;
                                    executionUtility.PrepopulateActivityResultStatus(ActivityResult, RemoteExecutionTaskKeys.T_ACTIVITY_SUCCESS, RemoteExecutionTaskKeys.T_ACTIVITY_SUCCESS_CODE, ErrorMsg, Logger);
                                }
                                else
                                {
                                    tSHstatus.SelfHealStatus = RemediationKeys.SH_COMPLETEDWITHERRORS;
                                    tSHstatus.Message = ErrorMsg;
                                    executionUtility.PrepopulateActivityResultStatus(ActivityResult, RemediationKeys.SH_COMPLETEDWITHERRORS, RemoteExecutionTaskKeys.T_ACTIVITY_FAILURE_CODE, ErrorMsg, Logger);
                                }
                            }
                            else
                            {
                                tSHstatus.SelfHealStatus = RemediationKeys.SH_FAILED;
                                tSHstatus.Message = ErrorMsg;
                                // Same timeout handling as for scripts, keyed on the policy
                                // timeout message.
                                if (ErrorMsg == RemediationKeys.AUTOMATION_POLICY_TIMED_OUT)
                                {
                                    executionUtility.PrepopulateActivityResultStatus(ActivityResult, RemoteExecutionTaskKeys.T_ACTIVITY_FAILED, RemediationKeys.TIMEOUT_ERROR_CODE, ErrorMsg, Logger);
                                }
                                else
                                {
                                    executionUtility.PrepopulateActivityResultStatus(ActivityResult, RemoteExecutionTaskKeys.T_ACTIVITY_FAILED, RemoteExecutionTaskKeys.T_ACTIVITY_FAILURE_CODE, ErrorMsg, Logger);
                                }
                            }

                            tSHstatus.SelfHealTypeDetail = m_dtoRequest.SHServiceName; // populating with Policy name here because SelfHealTypeDetail is used as of now
                            break;
                        
                        default:
                            break;
                    }

                    // These fields are written for every SHType, including unknown ones.
                    tSHstatus.DeviceResult = ActivityResult;
                    // Reports the count as updated above, for example 1 for the first heal of a
                    // batch.
                    tSHstatus.NumberOfRetries = m_dtoRequest.SHCurrentCount;
                    tSHstatus.SelfHealType = m_dtoRequest.SHType;
                    // Copies onto the status the cooked scan details whose state is among the
                    // configured target states.
                    AddScanDetailsWhichCausedSelfHealingAction(tSHstatus, tDataWithState, m_dtoRequest.SHTargetStates);
                    tDataWithState.SelfHealing = tSHstatus;
                    m_dtoRequest.SelfhealStatus = tSHstatus;
                    m_dtoRequest.Submit = false;
                    // Writes the updated entry back into the response. Submit is cleared here, the
                    // opposite of LaunchHealing's window-limited path.
                    m_dtoResponse.Tdata_2_TdataWithState(tDataWithState);
                    // The post-heal pause replaces the timeout-based interval set before
                    // execution. PauseAfterSH is in minutes, so 15 becomes 900 seconds.
                    m_dtoRequest.setScanInterval(m_dtoRequest.PauseAfterSH * 60, DTORequest.ScanIntervalType.TIMER);
                    
                    if (Logger.IsInfoEnabled)
                    {
                        Logger.InfoFormat(
                            "Setting Scan Interval (After executing Self-Healing wait:) {1} minutes.",
                            TaskID,
                            m_dtoRequest.PauseAfterSH);

                        Logger.InfoFormat(
                            "Self Healing Status: {0}",
                            tSHstatus.SelfHealStatus);

                        Logger.InfoFormat(
                            "Self Healing Error:  {0}",
                            tSHstatus.Message);

                        Logger.InfoFormat(
                            "Self Healing Activity Result Username:       {0}",
                            ActivityResult.Username);

                        Logger.InfoFormat(
                            "Self Healing Activity Result Return Code:    {0}",
                            ActivityResult.Return_code);

                        Logger.InfoFormat(
                            "Self Healing Activity Result Status:         {0}",
                            ActivityResult.Status);

                        Logger.InfoFormat(
                            "Self Healing Activity Result Limited Output: {0}",
                            ActivityResult.Limited_output);

                        Logger.InfoFormat(
                            "Self Healing Activity Result Error:          {0}",
                            ActivityResult.Message);

                        Logger.Info("*****************************************************");
                        Logger.InfoFormat(
                            "Finished executing self-healing action: {0}", 
                            TaskID);
                        Logger.Info("*****************************************************");
                    }
                }
                else if (m_dtoRequest.PostRetryCount < m_dtoRequest.MaxPostRetries)
                {
                    // Wait branch: either a heal is in progress or a wait has already started.
                    // Each call adds one to the count and schedules the next call after
                    // PostRetryInterval, until the count reaches MaxPostRetries and the reset
                    // branch above takes over.
                    m_dtoRequest.PostRetryCount++;
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat(
                            "SH: taskID:{0} Post re-try count:{1} max:{2}", 
                            TaskID, 
                            m_dtoRequest.PostRetryCount, 
                            m_dtoRequest.MaxPostRetries);
                    }

                    m_dtoRequest.setScanInterval(m_dtoRequest.PostRetryInterval, DTORequest.ScanIntervalType.TIMER);
                    
                    // Validate if needed to submit the data or not
                    m_dtoRequest.Submit = false;
                }
            }
            catch (Exception e)
            {
                // Failures anywhere above, including in the executors and status updates, are
                // reported only when debug logging is on.
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat(
                        "SHPostRetry: exception caught:{0}",
                        e.Message);
                }
            }
            finally
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat(
                        "SHPostRetry: out. TaskId:{0} SHType:{1}", 
                        TaskID, 
                        m_dtoRequest.SHType);
                }
            }
        }

        /// <summary>
        /// Add up to 4 scandetails which caused the self healing action to occur.
        /// </summary>
        /// <param name="tSHstatus">T_SelfHealStatus</param>
        /// <param name="dataWithState">T_DataWithState</param>
        /// <param name="SHTargetStates">string[]</param>
        public void AddScanDetailsWhichCausedSelfHealingAction(T_SelfHealStatus tSHstatus, T_DataWithState dataWithState, string[] SHTargetStates)
        {
            // Collects nothing unless the task-level state is itself a target state. In that case
            // every cooked detail whose state string is in SHTargetStates is kept, with no cap on
            // the number. Example: with targets ["A","B"], a task in state A and cooked details in
            // states A, C and B, two details are kept.
            try
            {
                // Null inputs log an error and leave TriggeredByScanDetails unset.
                if (tSHstatus != null && dataWithState != null && SHTargetStates != null)
                {
                    var scanDetails = new System.Collections.Generic.List<T_CookedWithState>();

                    if (SHTargetStates.Contains(dataWithState.TaskState.ToString()))
                    {
                        foreach (var scanDetail in dataWithState.Cooked)
                        {
                            if (SHTargetStates.Contains(scanDetail.State.ToString()))
                            {
                                scanDetails.Add(scanDetail);
                            }
                        }
                    }

                    // With no match, the status keeps whatever TriggeredByScanDetails it already
                    // had; a freshly created status leaves it unset.
                    if (scanDetails.Count > 0)
                    {
                        tSHstatus.TriggeredByScanDetails = scanDetails.ToArray();

                        if (Logger.IsDebugEnabled)
                        {
                            // Logging failures are caught separately, so they cannot undo the
                            // assignment above.
                            try
                            {
                                string selfHealingTargetStates = ObjectPrinter.PrintObjectValues(SHTargetStates, null);
                                Logger.DebugFormat(" User configured self healing target states: {0}", selfHealingTargetStates);
                                Logger.Debug(" *** Scan details which caused self healing action to occur. *** ");
                                Utility.LogObjectVerbosely(tSHstatus.TriggeredByScanDetails, Logger);
                            }
                            catch (Exception e)
                            {
                                if (Logger.IsErrorEnabled)
                                {
                                    Logger.ErrorFormat(" *** ERROR *** Failed during logging. Error: {0}", e.StackTrace);
                                }
                            }
                        }
                    }
                }
                else
                {
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.Error(" *** ERROR *** Failed to add scan details which caused self-healing action, because of invalid parameters.");
                    }
                }
            }
            catch (Exception e)
            {
                // Any other failure, such as a null Cooked collection in the foreach, is logged
                // with its stack trace and ignored.
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat(" *** ERROR *** Failed to add scan details which caused self-healing action. Error: {0}", e.StackTrace);
                }
            }
        }

        private void PopulateSelfHealingParametersForResultsSubmission(T_ActivityResult activityResult, T_KeyValuePair[] cachedSelfHealingParameters)
        {
            // Converts cached key/value pairs into T_ConfigValue entries on the activity result,
            // skipping null entries and pairs with an empty key or value. Errors are logged and
            // ignored.
            try
            {
                if (activityResult != null && cachedSelfHealingParameters != null)
                {
                    var configValues = new System.Collections.Generic.List<T_ConfigValue>();

                    if (Logger.IsInfoEnabled)
                    {
                        Logger.Info("------------------------------------------------------");
                        Logger.Info("Self-healing parameters which will be returned to DMS.");
                        Logger.Info("They will be used in notifications.");
                        Logger.Info("------------------------------------------------------");
                    }

                    foreach (var selfHealingParameter in cachedSelfHealingParameters)
                    {
                        if (selfHealingParameter != null && !string.IsNullOrEmpty(selfHealingParameter.Key) && !string.IsNullOrEmpty(selfHealingParameter.Value))
                        {
                            T_ConfigValue configValue = new T_ConfigValue();
                            configValue.PKey = selfHealingParameter.Key;
                            configValue.PValue = selfHealingParameter.Value;
                            configValues.Add(configValue);

                            if (Logger.IsInfoEnabled)
                            {
                                var parameter = string.Format(
                                    "{0} {1} {2} {3}",
                                    "Key: ",
                                    configValue.PKey.PadRight(45),
                                    "Value: ",
                                    Utility.ParamObfuscator(null, selfHealingParameter.Key, selfHealingParameter.Value).ToString().PadRight(30));

                                Logger.InfoFormat("SH: {0}", parameter);
                            }
                        }
                    }

                    // Parameter_input is left untouched when no pair qualifies.
                    if (configValues.Count > 0)
                    {
                        activityResult.Parameter_input = configValues.ToArray();
                    }
                }
            }
            catch (Exception e)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat(" *** ERROR *** Failed to populate self healing parameters for results submission. Error: {0}", e.StackTrace);
                }
            }
        }

        /// <summary>
        /// Chooses the account for a restart and delegates to ServiceRestart. The result and
        /// ErrorMsg come from ServiceRestart, unless credential selection fails or the second
        /// impersonation attempt fails.
        /// </summary>
        private bool ServiceRestartWithImpersonation(RemediationParameters remediationParameters, string ServiceName, double TimoutInHours, string TaskID, ExecutionUtility executionUtility, out string ErrorMsg)
        {
            string userName = string.Empty;
            string password = string.Empty;

            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat(
                    "ServiceRestartWithImpersonation: in. taskID:{0} service:{1}", 
                    TaskID, 
                    ServiceName); 
            }

            // SelectCredentialsAndValidateUser fills userName, password and ErrorMsg; if it fails,
            // the restart ends before any service is touched.
            if (!executionUtility.SelectCredentialsAndValidateUser(remediationParameters, Logger, out userName, out password, out ErrorMsg))
            {
                // on fail assume other user, or not at all
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat(
                        "ServiceRestartWithImpersonation: out. no creds"); 
                }
                return false;
            }

            // Check if credentials have been found, otherwise execute script using
            // Agent LocalSystem account
            if (!string.IsNullOrEmpty(userName) && !string.IsNullOrEmpty(password))
            {
                // ignore the impersonation in case the service is already running under that account 
                if (userName.Equals(CredentialsConfig.Instance.AgentUserName) &&
                    password.Equals(CredentialsConfig.Instance.AgentPassword) &&
                    ApplianceConfig.Instance.DeployType != ApplianceConfig.AgentDeployType.WINAGENT)
                {
                    // Credentials equal to the agent's own on a non-WINAGENT deployment skip
                    // impersonation, but they are still passed on for the remote share connection.
                    if (Logger.IsInfoEnabled)
                    {
                        Logger.InfoFormat(
                            "Probe is already running with selected/provide credentials, so there is no need to impersonate. User Name: {0}", 
                            CredentialsConfig.Instance.AgentUserName);
                    }

                    return ServiceRestart(remediationParameters, ServiceName, TimoutInHours, TaskID.ToString(), userName, password, out ErrorMsg);
                }

                // impersonate
                string userNameOnly = string.Empty;
                string domain = string.Empty;

                // Fills domain and userNameOnly from userName for the impersonation calls.
                Utility.SplitUserNameIfRequired(userName, out domain, out userNameOnly);

                // The Impersonator is disposed when the block exits, on every path, including the
                // returns inside it.
                using (Impersonator impersonator = new Impersonator())
                {
                    bool impersonationIsSuccess = false;
                    if (Logger.IsInfoEnabled)
                    {
                        Logger.InfoFormat(
                            "Execution will occur with impersonation. Trying to impersonate account with user name: {0}",
                            userName);
                    }

                    // The first attempt uses ImpersonateValidUserService. If that call returns
                    // false, control leaves the using block and the restart runs below without
                    // impersonation.
                    if (impersonator.ImpersonateValidUserService(userNameOnly, domain, password))
                    {
                        if (Logger.IsInfoEnabled)
                        {
                            Logger.InfoFormat(
                                "Impersonation was successful for user name: {0}",
                                userName);
                        }

                        // A failed restart under the first impersonation triggers a second
                        // attempt: the impersonation is undone, ImpersonateValidUser is tried, and
                        // the whole restart sequence runs again.
                        impersonationIsSuccess = ServiceRestart(remediationParameters, ServiceName, TimoutInHours, TaskID.ToString(), userName, password, out ErrorMsg);

                        if (!impersonationIsSuccess)
                        {
                            if (Logger.IsInfoEnabled)
                            {
                                Logger.InfoFormat(
                                    "Execution will occur with impersonation(service). Trying to impersonate account with user name: {0}",
                                    userName);
                            }

                        // if Impersonator Domain=="NT AUTHORITY", then it doesn't work
                        // so try Impersonator .ImpersonateValidUser()

                            impersonator.UndoImpersonation();

                            // If this second impersonation fails, ErrorMsg is replaced with the
                            // invalid-credentials key and the first restart's message is
                            // discarded.
                            if (impersonator.ImpersonateValidUser(userNameOnly, domain, password))
                            {
                                if (Logger.IsInfoEnabled)
                                {
                                    Logger.InfoFormat(
                                        "Impersonation(service) was successful for user name: {0}",
                                        userName);
                                }

                                return ServiceRestart(remediationParameters, ServiceName, TimoutInHours, TaskID.ToString(), userName, password, out ErrorMsg);
                            }
                            else
                            {
                                if (Logger.IsErrorEnabled)
                                {
                                    Logger.ErrorFormat(
                                        " *** ERROR *** Self healing Execution failed. Impersonation failed.  Error: {0}",
                                        Keys.ERRRO_INVALID_CREDENTIALS);
                                }

                                ErrorMsg = Keys.ERRRO_INVALID_CREDENTIALS;

                                return false;
                            }
                        }

                        // Reached only after a successful first restart, so this returns true.
                        return impersonationIsSuccess;
                    }
                }
            }

            if (Logger.IsInfoEnabled)
            {
                Logger.InfoFormat(
                    "Execution will occur with Agent Local System account. Execution will not be impersonated.");
            }

            // Also reached with empty credentials, in which case the empty strings are passed on
            // to ServiceRestart.
            return ServiceRestart(remediationParameters, ServiceName, TimoutInHours, TaskID.ToString(), userName, password, out ErrorMsg);
        }

        /// <summary>
        /// Appends msg, adding a ", " separator only when there is earlier text: ("", "A") gives
        /// "A" and ("A", "B") gives "A, B".
        /// </summary>
        private string UpdateErrorMessage(string oldErrorMessage, string msg)
        {
            string commaSeparator = string.Empty;

            if (!string.IsNullOrEmpty(oldErrorMessage))
            {
                commaSeparator = ", ";
            }

            string newMsg = oldErrorMessage + commaSeparator + msg;
           
            return newMsg;
        }

        // Returns all exception messages with inner exception
        private static string GetAllExceptionMessages(Exception ex)
        {
            // Joins the message chain with " : ", so an outer "x" with inner "y" gives "x : y"; a
            // null exception gives an empty string.
            string allMessage = string.Empty;

            if (ex != null)
            {
                allMessage = ex.Message;

                // The walk stops at the first inner exception whose Message is null.
                for (Exception innerEx = ex.InnerException; innerEx != null && innerEx.Message != null; innerEx = innerEx.InnerException)
                {
                    allMessage = allMessage + " : " + innerEx.Message;
                }
            }

            return allMessage;
        }

        private bool StopOneService(ServiceController service, TimeSpan timeout, ref string msg)
        {
            // Single attempt. Stop is skipped when the service is already stopped or stopping,
            // then the method waits up to timeout for Stopped. msg is cleared on entry and set
            // only on failure.
            bool isSuccess = false;
            msg = string.Empty;
            try
            {
                if ((service.Status != ServiceControllerStatus.Stopped) &&
                     (service.Status != ServiceControllerStatus.StopPending))
                {
                    service.Stop();
                }

                // WaitForStatus throws a System.ServiceProcess.TimeoutException when the timeout
                // elapses, which lands in the catch below.
                service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);

                if (service.Status == ServiceControllerStatus.Stopped)
                {
                    isSuccess = true;
                }
                else
                {
                    msg = string.Format("{0} Service not in stopped state. Current State:{1}", service.DisplayName, service.Status);
                }
            }
            catch (Exception ex)
            {
                // In the catch, a service that is stopped or still stopping counts as success, so
                // a stop that outlasts the timeout while still pending is not reported.
                if ((service.Status == ServiceControllerStatus.Stopped) ||
                     (service.Status == ServiceControllerStatus.StopPending))
                {
                    isSuccess = true;
                }
                else
                {
                    string exceptionMsg = GetAllExceptionMessages(ex); ;

                    msg = string.Format("{0} Error:{1}. Current State:{2}", service.DisplayName, exceptionMsg, service.Status);
                }
            }

            return isSuccess;
        }

        private bool StartOneService(ServiceController service, TimeSpan timeout, ref string msg)
        {
            // Up to two passes. isSuccess is never cleared once set.
            bool isSuccess = false;
            msg = string.Empty;

            // try to start 2x , with two errors
            for (int retry = 0; retry < 2; retry++)
            {
                // Each pass calls Start only when the service is neither running nor starting,
                // waits up to timeout, then checks the status, so a full failure takes up to two
                // waits. A success reached through the catch does not break the loop, so a second
                // pass still runs.
                try
                {
                    if ((service.Status != ServiceControllerStatus.Running) &&
                         (service.Status != ServiceControllerStatus.StartPending))
                    {
                        Logger.Debug("StartOneService: start attempt");
                        service.Start();
                    }

                    service.WaitForStatus(ServiceControllerStatus.Running, timeout);
                    // Refresh reloads the status before the check below.
                    service.Refresh();

                    if (service.Status == ServiceControllerStatus.Running)
                    {
                        isSuccess = true;
                        break;
                    }
                    else
                    {
                        msg = string.Format("{0} Service not in running state. Current State:{1}", service.DisplayName, service.Status);
                    }
                }
                catch (Exception ex)
                {
                    Logger.ErrorFormat(
                        "StartOneService: retry:{0}, exception caught:{1}",
                        retry,
                        ex.Message);

                    for (var inner = ex.InnerException; inner != null; inner = inner.InnerException)
                    {
                        Logger.ErrorFormat(
                            "StartOneService: iner exception:{0}",
                            inner.Message);
                    }

                    // A service that is running or still starting after an exception counts as
                    // success.
                    if ((service.Status == ServiceControllerStatus.Running) ||
                         (service.Status == ServiceControllerStatus.StartPending))
                    {
                        isSuccess = true;
                    }
                    else
                    {
                        // Only the top-level message goes into msg; the inner messages are logged
                        // above.
                        msg = string.Format("{0} Error:{1}. Current State:{2}", service.DisplayName, ex.Message, service.Status);
                    }
                }
            }

            return isSuccess;
        }

        /// <summary>
        /// Restarts ServiceName and its dependents on the TargetIP field. It returns false only
        /// when the target is this agent's own service, the main service fails to start, or an
        /// exception escapes; dependent failures only add to ErrorMsg. Order matters: dependents
        /// stop before the main service, and the main service starts before them.
        /// </summary>
        public bool ServiceRestart(
            RemediationParameters remediationParameters, 
            string ServiceName, 
            double TimoutInHours, 
            string TaskID, 
            string userName, 
            string password, 
            out string ErrorMsg)
        {
            int WaitingTimeinms = 20 * 1000; //Maintaining the 20 secs time for which execution will wait
            ErrorMsg = string.Empty;

            if (Logger.IsInfoEnabled)
            {
                Logger.InfoFormat(
                    "TaskId : {0}, Selfhealing : ServiceRestart for service {1} started.",
                    TaskID,
                    ServiceName);
            }

            // The agent refuses to restart its own service; which name counts as its own depends
            // on the deployment type.
            if (ApplianceConfig.Instance.DeployType != ApplianceConfig.AgentDeployType.WINAGENT && ServiceName.Contains("Windows Software Probe Service"))
            {
                if (Logger.IsInfoEnabled)
                {
                    Logger.InfoFormat(
                        "TaskId : {0}, Selfhealing : ServiceRestart for service {1} skipped. Probe service cannot be restarted by itself",
                        TaskID,
                        ServiceName);
                }
                ErrorMsg = "Probe service cannot be restarted by itself";
                return false;
            }

            if (ApplianceConfig.Instance.DeployType == ApplianceConfig.AgentDeployType.WINAGENT && ServiceName.Contains("Windows Agent Service"))
            {
                if (Logger.IsInfoEnabled)
                {
                    Logger.InfoFormat(
                        "TaskId : {0}, Selfhealing : ServiceRestart for service {1} skipped. Agent service cannot be restarted by itself",
                        TaskID,
                        ServiceName);
                }
                ErrorMsg = "Agent service cannot be restarted by itself";
                return false;
            }

            WNetConnection wNetConnection = null;

            ErrorMsg = "";
            bool retValue = true;
            ServiceController service = null;
            bool isLocalHost = true;
            try
            {
                // A remote target needs a connection to its ADMIN$ share, opened with the given
                // credentials, before the ServiceController for that machine is created; the
                // connection is closed in the finally block.
                if (!Utility.IsLocalHost(TargetIP))
                {
                    if (Logger.IsInfoEnabled)
                    {
                        Logger.InfoFormat(
                            "TaskId : {0}, Selfhealing : Service restart for REMOTE machine.",
                            TaskID);
                    }

                    isLocalHost = false;
                    wNetConnection = new WNetConnection(userName, password, @"\\" + TargetIP + @"\ADMIN$");
                    wNetConnection.Connect();
                    service = new ServiceController(ServiceName, TargetIP);
                }
                else
                {
                    service = new ServiceController(ServiceName);
                }

                // The same fixed 120-second wait applies to every stop and start, main and
                // dependent alike. Worst case locally with one dependent: 120 + 120 for the stops,
                // 20 + 5 seconds of sleep, 2 × 120 for the main start and 2 × 120 for the
                // dependent start, about 745 seconds.
                TimeSpan mainServiceTimeoutValue = TimeSpan.FromSeconds(120);
                TimeSpan dependenciesTimeoutValue = TimeSpan.FromSeconds(120);

                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat(
                        "mainServiceTimeoutValue: {0} dependenciesTimeoutValue:{1}",
                        mainServiceTimeoutValue,
                        dependenciesTimeoutValue);
                }

                // Dependents are read once, before stopping, and the same list is reused to start
                // them again.
                var dependentservices = service.DependentServices;

                //Stop the service and give some time for it to properly stop as the Thread does'nt wait for the service to fully start or stop.
                string msg = string.Empty;
                bool isStopSuccess = false;

                // A dependent that fails to stop is recorded in ErrorMsg but does not stop the
                // sequence.
                foreach (ServiceController dependentService in dependentservices)
                {
                    msg = string.Empty;
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat(
                            "Stopping dependant service: {0} timeout;{1}",
                            dependentService.DisplayName,
                            dependenciesTimeoutValue);
                    } 

                    isStopSuccess = StopOneService(dependentService, dependenciesTimeoutValue, ref msg);
                    if (!isStopSuccess)
                    {
                        ErrorMsg = UpdateErrorMessage(ErrorMsg, "Failed to stop the dependent service: " + msg);
                        if (Logger.IsErrorEnabled)
                        {
                            Logger.ErrorFormat(
                                " *** ERROR *** Failed to stop dependent service: " + msg);
                        }
                    }
                    else
                    {
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat(
                                "dependant service: {0} stopped",
                                dependentService.DisplayName);
                        }
                    }
                }

                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat(
                        "stopping main service: {0} timeout:{1}",
                        service.DisplayName,
                        mainServiceTimeoutValue);
                }

                msg = string.Empty;
                // A failed main stop is recorded too, and the start is attempted anyway.
                isStopSuccess = StopOneService(service, mainServiceTimeoutValue, ref msg);
                if (!isStopSuccess)
                {
                    ErrorMsg = UpdateErrorMessage(ErrorMsg, "Failed to stop main service: " + msg);
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.ErrorFormat(
                            " *** ERROR *** Failed to stop main service: {0} ",
                            msg);
                    }
                }
                else
                {
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat(
                            "main service: {0} stopped",
                            service.DisplayName);
                    }
                }

                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat(
                        "waiting: {0}ms",
                        WaitingTimeinms);
                }

                // A fixed 20-second pause follows the stops, whether or not they succeeded.
                Thread.Sleep(WaitingTimeinms);

                // Locally, the controller is closed and a new one is created after a further
                // 5-second pause; remote targets keep the original controller.
                if (isLocalHost)
                {
                    service.Close();
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat(
                            "waiting: {0}ms",
                            WaitingTimeinms);
                    }

                    Thread.Sleep(5 * 1000);
                    service = new ServiceController(ServiceName);
                }

                //Now restart the service and give some time for it to properly start as the Thread does'nt wait for the service to fully start
                msg = string.Empty;
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat(
                        "starting main service: {0} timeout:{1}",
                        service.DisplayName,
                        mainServiceTimeoutValue);
                }

                // Only this start decides the return value.
                bool isStartSuccess = StartOneService(service, mainServiceTimeoutValue, ref msg);

                if (!isStartSuccess)
                {
                    ErrorMsg = UpdateErrorMessage(ErrorMsg, "Failed to start main service: " + msg);
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.ErrorFormat(
                            " *** ERROR *** Failed to start main service: " + msg);
                    }
                    retValue = false;
                }
                else
                {
                    // A successful main start clears ErrorMsg and discards any stop errors
                    // collected above, so only dependent start failures after this point can leave
                    // a message.
                    ErrorMsg = string.Empty;

                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat(
                            "main service: {0} started",
                            service.DisplayName);
                    }
                }

                // Dependents restart in the order DependentServices returned them.
                foreach (ServiceController dependentService in dependentservices)
                {
                    msg = string.Empty;
                  
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat(
                            "Starting dependant service: {0} timeout:{1}",
                            dependentService.DisplayName,
                            dependenciesTimeoutValue);
                    }

                    isStartSuccess = StartOneService(dependentService, dependenciesTimeoutValue, ref msg);
                    if (!isStartSuccess)
                    {
                            ErrorMsg = UpdateErrorMessage(ErrorMsg, "Failed to start dependant service: " + msg);
                        if (Logger.IsErrorEnabled)
                        {
                            Logger.ErrorFormat(
                                " *** ERROR *** Failed to start dependant service: " + msg);
                        }
                    }
                    else
                    {
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat(
                                "dependant service: {0} started",
                                dependentService.DisplayName);
                        }
                    }
                }

                if (string.IsNullOrEmpty(ErrorMsg))
                {
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat(
                            "TaskId : {0}, Selfhealing : ServiceRestart for service {1} completed.",
                            TaskID,
                            ServiceName);
                    }
                }
                else
                {
                    if (Logger.IsWarnEnabled)
                    {
                        Logger.WarnFormat(
                            "TaskId : {0}, Selfhealing : ServiceRestart for service {1} completed with error(s): {2}.",
                            TaskID,
                            ServiceName,
                            ErrorMsg);
                    }
                }
            }
            catch (Exception exp)
            {
                // Any exception from the connection, the controller or the steps above is appended
                // to ErrorMsg and makes the result false.
                ErrorMsg = UpdateErrorMessage(ErrorMsg, " Failed to stop the service: " + ServiceName + exp.Message);
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat(
                        "TaskId : {0}, Selfhealing : ServiceRestart for service {1} falied with error {2}.",
                        TaskID,
                        ServiceName,
                        exp);
                }
                retValue = false;
            }

            finally
            {
                // Cleanup errors are logged and do not change the result.
                try
                {
                    if (service != null)
                    {
                        service.Close();
                    }

                    if (wNetConnection != null)
                    {
                        wNetConnection.Disconnect();
                    }
                }
                catch (Exception exp)
                {
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.ErrorFormat(
                            "TaskId : {0}, Selfhealing excaption caught on finally:  {1}.",
                            TaskID,
                            exp.Message);
                    }
                }
            }

            return retValue;
        }

        /// <summary>
        /// Runs the selected script on TargetIP through execution.ExecuteScript, using the
        /// request's command line and file digest, and passes that runner's result and ErrorMsg
        /// straight back. It depends on m_dtoRequest and TargetIP having been set by LaunchHealing.
        /// </summary>
        public bool ExecuteScript(RemediationParameters remediationParameters, ExecutionUtility executionUtility, out string ErrorMsg)
        {
            bool retValue = false;
            if (Logger.IsInfoEnabled)
            {
                Logger.InfoFormat(
                    "TaskId : {0}, Selfhealing : ExecuteScript for script {1} started.",
                    TaskID,
                    m_dtoRequest.SHSelectedScript);
            }
                        
            try
            {
                execution.ExecuteScript executionScript = new execution.ExecuteScript(TaskID, Logger);
                retValue = executionScript.Execute(
                    remediationParameters,
                    m_dtoRequest.SHSelectedScript,
                    TargetIP,
                    m_dtoRequest.SHCommandLine,
                    m_dtoRequest.ScriptFileDigest,
                    executionUtility,
                    out ErrorMsg);

                if (Logger.IsInfoEnabled)
                {
                    Logger.InfoFormat(
                        "TaskId : {0}, Selfhealing : Execute script {1} completed",
                        TaskID,
                        m_dtoRequest.SHSelectedScript);
                }
            }
            catch (Exception exp)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat(
                        "TaskId : {0}, Selfhealing : Execute script {1} failed. Error(s) - {2}",
                        TaskID,
                        m_dtoRequest.SHSelectedScript,
                        exp.Message);
                }

                // The out parameter must be assigned on this path as well; the exception text
                // becomes the message and the result stays false.
                ErrorMsg = exp.Message;
            }

            return retValue;
        }

        // Sends the dataum_task_status with the data and state i.e SELFHEALING_RUN:INPROGESS
        // Sends the data to agentrunner-DataQ
        private void SH_TaskSubmit(string SHType)
        {
            // Writes an in-progress status into the first data-with-state entry and onto the
            // request, then queues a copy for submission, because SHPostRetry keeps changing the
            // original afterwards.
            T_DataWithState[] tDataWithStateArry = m_dtoResponse.GetDataWithState();
            T_DataWithState tDataWithState = tDataWithStateArry[0];
            T_SelfHealStatus tSHstatus = new T_SelfHealStatus();
            tSHstatus.SelfHealStatus = RemediationKeys.SH_INPROGRESS;
            tSHstatus.SelfHealType = SHType;
            tSHstatus.NumberOfRetries = m_dtoRequest.SHCurrentCount;
            // Every type other than restartservice, automation policies included, reports the
            // selected script as the detail at this stage.
            tSHstatus.SelfHealTypeDetail = (m_dtoRequest.SHType == "restartservice") ? m_dtoRequest.SHServiceName : m_dtoRequest.SHSelectedScript;
            tDataWithState.SelfHealing = tSHstatus;
            m_dtoRequest.SelfhealStatus = tSHstatus;
            m_dtoRequest.Submit = false;
            m_dtoResponse.Tdata_2_TdataWithState(tDataWithState);

            // The data-with-state array is replaced by a serialized deep copy, so the queued
            // response does not share those objects with m_dtoResponse, which receives the final
            // status later.
            DTOResponse clonedDTOResponse = new DTOResponse(m_dtoResponse);
            clonedDTOResponse.setTdataWithState(GetClone(m_dtoResponse.GetDataWithState()));

            DataSender.getInstance().EnqueueForSubmit(
                clonedDTOResponse,
                m_dtoRequest.TaskID);
        }
        
        private static T_DataWithState[] GetClone(T_DataWithState[] cloneThis)
        {
            // Deep-copies by serializing the whole array graph to memory and reading it back;
            // every type in the graph must be marked serializable, or Serialize throws.
            BinaryFormatter formatter = new BinaryFormatter();

            MemoryStream memoryStream = new MemoryStream();
            formatter.Serialize(memoryStream, cloneThis);
            memoryStream.Flush();
            // Rewinds the stream so that Deserialize reads from the start.
            memoryStream.Position = 0;
            return (T_DataWithState[])formatter.Deserialize(memoryStream);
        }
    }
}
