/*
 * Runs a pre-monitoring action for a task against a target and records the outcome on an activity
 * result. It builds RemediationParameters from the request and runs either a script or an
 * automation policy. ExecutionUtility supplies the automation policy runner and the status
 * stamping, and is also handed to ExecuteScript for the script case. After the action the request
 * is marked for submission and its scan interval is reset. The work happens only when the local
 * enable flag is true; otherwise the task is just logged at debug level.
 */
using dradaria.agent.framework;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;
using System;

namespace dradaria.agent.execution
{
    public class PreMonitoringExecution
    {

        /// <summary>
        /// Shared by all instances and passed into ExecuteScript and ExecutionUtility calls, so
        /// their messages land in this class's log.
        /// </summary>
        private static AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(PreMonitoringExecution)));

        /// <summary>
        /// Maps each outcome to a status and code. Success with no message counts as success, and
        /// success with a message as completed-with-errors. A failure whose message is the timeout
        /// text gets TIMEOUT_ERROR_CODE, and any other failure gets the generic failure code.
        /// </summary>
        private void ExecutePreMonitoringAction(DTORequest m_dtoRequest, DTOResponse m_dtoResponse, string TargetIP)
        {
            bool isPreExecutionEnabled = false;
            if (isPreExecutionEnabled)
            {
                if (Logger.IsInfoEnabled)
                {
                    Logger.Info("*****************************************************");
                    Logger.InfoFormat("Starting to execute pre monitoring action. Task ID: {0}", m_dtoRequest.TaskID);
                    Logger.Info("*****************************************************");
                    Logger.InfoFormat("Target: {0}", TargetIP);
                }

                string message = "";

                // Username starts as Local System; the pre-monitoring credential path in
                // ExecutionUtility does not overwrite it.
                T_ActivityResult activityResult = new T_ActivityResult { 
                    Start_time = DateTime.Now.ToUniversalTime(),
                    DeviceURI = TargetIP,
                    Username = "Local System"
                };
                RemediationParameters remediationParameters = new RemediationParameters();
                remediationParameters.ActivityResult = activityResult;
                remediationParameters.DtoRequest = m_dtoRequest;
                remediationParameters.ExecutionTypeSelection = RemediationParameters.ExecutionType.PreMonitoring;
                remediationParameters.ResultsOutputFileUncompressedLimitSize = m_dtoRequest.SHResultsOutputFileUncompressedLimitSize;
                remediationParameters.ResultsOutputLimitSize = m_dtoRequest.SHResultsOutputLimitSize;
                // The request carries the timeout in hours, while the execution code works in
                // minutes; for example, 3 hours becomes 180.
                remediationParameters.ExecutionTimeOutInMinutes = m_dtoRequest.SHExecutionTimeOutInHours * 60;

                // The difference is about the timeout in hours as a TimeSpan; for example, 2 hours
                // gives roughly 7200 seconds. DateTime.Now is read twice, so the result can be off
                // by a few ticks.
                TimeSpan timeDiff = DateTime.Now.AddHours(remediationParameters.DtoRequest.SHExecutionTimeOutInHours) - DateTime.Now;

                // The scan interval is compared here as seconds. When it is shorter than the
                // timeout, the next start is pushed to the timeout plus two minutes; for example,
                // a 2-hour timeout schedules the next run about 122 minutes from now in UTC.
                if (m_dtoRequest.ActualScanInterval < timeDiff.TotalSeconds)
                {
                    m_dtoRequest.UpdateNextStartTime_Specific(DateTime.UtcNow.AddMinutes(timeDiff.TotalMinutes + 2));
                }
                // One instance serves both the execution and all status updates of this run.
                ExecutionUtility executionUtility = new ExecutionUtility();
                switch (m_dtoRequest.SHType)
                {
                    case "runscript":
                        {
                            ExecuteScript executeScript = new ExecuteScript(m_dtoRequest.TaskID.ToString(), Logger);
                            bool success = executeScript.Execute(remediationParameters, m_dtoRequest.SHSelectedScript, TargetIP, m_dtoRequest.SHCommandLine, m_dtoRequest.ScriptFileDigest, executionUtility, out message);
                            if (success)
                            {
                                if (string.IsNullOrEmpty(message))
                                {
                                    executionUtility.PrepopulateActivityResultStatus(activityResult, RemoteExecutionTaskKeys.T_ACTIVITY_SUCCESS, RemoteExecutionTaskKeys.T_ACTIVITY_SUCCESS_CODE, message, Logger);
                                }
                                else
                                {
                                    executionUtility.PrepopulateActivityResultStatus(activityResult, RemediationKeys.SH_COMPLETEDWITHERRORS, RemoteExecutionTaskKeys.T_ACTIVITY_FAILURE_CODE, message, Logger);
                                }
                            }
                            else
                            {
                                // The timeout is recognised only by an exact match against the
                                // message text that ExecuteScript returns.
                                if (message == RemediationKeys.SCRIPT_EXECUTION_TIME_OUT_MESSAGE)
                                {
                                    executionUtility.PrepopulateActivityResultStatus(activityResult, RemoteExecutionTaskKeys.T_ACTIVITY_FAILED, RemediationKeys.TIMEOUT_ERROR_CODE, message, Logger);
                                }
                                else
                                {
                                    executionUtility.PrepopulateActivityResultStatus(activityResult, RemoteExecutionTaskKeys.T_ACTIVITY_FAILED, RemoteExecutionTaskKeys.T_ACTIVITY_FAILURE_CODE, message, Logger);
                                }
                            }
                        }
                        break;
                    case "automationpolicy":
                        if (executionUtility.ExecuteAutomationPolicy(remediationParameters, m_dtoRequest, Logger, out message))
                        {
                            if (string.IsNullOrEmpty(message))
                            {
                                executionUtility.PrepopulateActivityResultStatus(activityResult, RemoteExecutionTaskKeys.T_ACTIVITY_SUCCESS, RemoteExecutionTaskKeys.T_ACTIVITY_SUCCESS_CODE, message, Logger);
                            }
                            else
                            {
                                executionUtility.PrepopulateActivityResultStatus(activityResult, RemediationKeys.SH_COMPLETEDWITHERRORS, RemoteExecutionTaskKeys.T_ACTIVITY_FAILURE_CODE, message, Logger);
                            }
                        }
                        else
                        {
                            // Matches the exact message ExecuteAutomationPolicy sets when its
                            // deadline passes.
                            if (message == RemediationKeys.AUTOMATION_POLICY_TIMED_OUT)
                            {
                                executionUtility.PrepopulateActivityResultStatus(activityResult, RemoteExecutionTaskKeys.T_ACTIVITY_FAILED, RemediationKeys.TIMEOUT_ERROR_CODE, message, Logger);
                            }
                            else
                            {
                                executionUtility.PrepopulateActivityResultStatus(activityResult, RemoteExecutionTaskKeys.T_ACTIVITY_FAILED, RemoteExecutionTaskKeys.T_ACTIVITY_FAILURE_CODE, message, Logger);
                            }
                        }
                        break;
                    default:
                        if (Logger.IsErrorEnabled)
                        {
                            Logger.DebugFormat("Invalid type was provided for Pre Monitoring Execution: {0}", m_dtoRequest.SHType);
                        }
                        break;
                }
                // Runs for every SHType, including an unknown one, so the request is still
                // submitted and its interval reset.
                m_dtoRequest.Submit = true;
                // Sets the scan interval back to ActualScanInterval with the ACTUAL type, after
                // the earlier UpdateNextStartTime_Specific call may have shifted the next start.
                m_dtoRequest.setScanInterval(m_dtoRequest.ActualScanInterval, DTORequest.ScanIntervalType.ACTUAL);
                if (Logger.IsInfoEnabled)
                {
                    Logger.Info("*********************************************************************");
                    Logger.InfoFormat("Finished executing pre monitoring action. Task ID: {0}", m_dtoRequest.TaskID);
                    Logger.Info("*********************************************************************");
                }
            }
            else
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("Task with ID: {0} was not configured for pre monitoring execution.",
                    m_dtoRequest.TaskID);
                }
            }
        }


    }
}
