/*
 * Chooses which account a remediation task runs under, can check those credentials, and runs
 * automation policies through AutomationManager. SelectCredentialsForExecution dispatches on the
 * execution type. Self-healing tasks read the choice carried in the DTORequest, while
 * pre-monitoring and other tasks fall back to SelectDefaultCredentials. That fallback yields
 * either no user (Local System) or the install credentials, depending on the appliance deploy
 * type. SelectCredentialsAndValidateUser and ExecuteAutomationPolicy both build on that selection.
 * The appliance config and impersonator helper come from settable properties, so callers can
 * supply their own instances before using the credential methods.
 */
using dradaria.agent.framework;
using dradaria.agent.framework.util;
using dradaria.agent.framework.rpc;
using AutomationManager;
using System;

namespace dradaria.agent.execution
{
    public class ExecutionUtility
    {

        /// <summary>
        /// Returned in ErrorMsg by SelectCredentialsAndValidateUser whenever an exception escapes
        /// credential selection or validation.
        /// </summary>
        public static string FAILED_DURING_CREDS_EVALUATION = "Task failed during credentials evaluation.";
        /// <summary>
        /// Returned by ExecuteAutomationPolicy when the prerequisite checks pass but the request
        /// carries no automationPolicyUUID.
        /// </summary>
        public static string AUTOMATION_POLICY_PARAMETES_INVALID = "Automation policy parameters are not valid";

        /// <summary>
        /// Null until set through ApplianceConfigInstance; while it is null, the getter uses the
        /// ApplianceConfig singleton.
        /// </summary>
        private IApplianceConfig applianceConfigInstance = null;
        /// <summary>
        /// Supplied helper for credential checks; while it is null, GetImpersonatorUtil hands out a
        /// fresh ImpersonatorUtil.
        /// </summary>
        private IImpersonatorUtil impersonatorUtil;

        /// <summary>
        /// Fills the user name and password for a task according to its ExecutionTypeSelection. A
        /// null user name on return means the run stays under Local System. Otherwise the pair is
        /// either self-healing credentials from the request or the agent install credentials.
        /// </summary>
        public void SelectCredentialsForExecution(RemediationParameters remediationParameters, IAgentLog Logger, out string m_UserName, out string m_Password)
        {

            // Out parameters must be definitely assigned before they can be passed on by ref to
            // the helpers below.
            m_UserName = null;
            m_Password = null;
            if (remediationParameters.ExecutionTypeSelection == RemediationParameters.ExecutionType.SelfHealingExecution)
            {
                SelectSHCredentialsForExecution(remediationParameters, Logger, ref m_UserName, ref m_Password);
            }
            else if (remediationParameters.ExecutionTypeSelection == RemediationParameters.ExecutionType.PreMonitoring)
            {
                // Pre-monitoring resolves to the same default credentials as any other
                // non-self-healing type.
                SelectServicePreExecutionCredentials(remediationParameters, Logger, ref m_UserName, ref m_Password);
            }
            else
            {
                SelectDefaultCredentials(Logger, ref m_UserName, ref m_Password);
            }
        }

        private static string KEY_RUN_AS_LOGGED_ON_USER = "useCustomCredentials";
        private static string VALUE_RUN_AS_LOGGED_ON_USER = "LoggedOnUser";



        /// <summary>
        /// Separate entry point for pre-monitoring tasks. It ignores remediationParameters and,
        /// unlike the self-healing path, does not write the chosen user into ActivityResult.
        /// </summary>
        public void SelectServicePreExecutionCredentials(RemediationParameters remediationParameters, IAgentLog Logger, ref string m_UserName, ref string m_Password)
        {
            SelectDefaultCredentials(Logger, ref m_UserName, ref m_Password);
        }

        /// <summary>
        /// Reads SelfHealingCredentialsSelection from the request. LocalSystemCredentials, a null
        /// request, an unknown selection, a missing user name or password, and any exception all
        /// end in SelectDefaultCredentials. Device and custom selections both read the same
        /// SHCustomUserName/SHCustomPassword fields and differ only in their log text.
        /// </summary>
        public void SelectSHCredentialsForExecution(RemediationParameters remediationParameters, IAgentLog Logger, ref string m_UserName, ref string m_Password)
        {
            try
            {
                if ((remediationParameters.DtoRequest != null) &&
                    (remediationParameters.DtoRequest.SelfHealingCredentialsSelection == DTORequest.SelfHealingCredentialsType.LocalSystemCredentials))
                {
                    if (Logger.IsInfoEnabled)
                    {
                        Logger.InfoFormat("Will use Default credentials for execution. Agent will use Local System account and Probe will use install credentials.");
                    }
                    SelectDefaultCredentials(Logger, ref m_UserName, ref m_Password);
                }
                else if ((remediationParameters.DtoRequest != null) &&
                    (remediationParameters.DtoRequest.SelfHealingCredentialsSelection == DTORequest.SelfHealingCredentialsType.DeviceCredentials))
                {
                    // Both values must be non-empty; a user name with an empty password is not
                    // accepted and falls back to the defaults.
                    if (!string.IsNullOrEmpty(remediationParameters.DtoRequest.SHCustomUserName)
                        && !string.IsNullOrEmpty(remediationParameters.DtoRequest.SHCustomPassword))
                    {
                        m_UserName = remediationParameters.DtoRequest.SHCustomUserName;
                        m_Password = remediationParameters.DtoRequest.SHCustomPassword;
                        if (Logger.IsInfoEnabled)
                        {
                            Logger.InfoFormat("Using Device Credentials for execution. User Name: {0}", remediationParameters.DtoRequest.SHCustomUserName);
                        }
                    }
                    else
                    {
                        if (Logger.IsErrorEnabled)
                        {
                            Logger.Error(" *** ERROR *** Device credentials were not set. We will use Default credentials for execution. Agent will use Local System account and Probe will use install credentials.");
                        }
                        SelectDefaultCredentials(Logger, ref m_UserName, ref m_Password);
                    }
                }
                else if ((remediationParameters.DtoRequest != null) &&
                   (remediationParameters.DtoRequest.SelfHealingCredentialsSelection == DTORequest.SelfHealingCredentialsType.CustomCredentials))
                {
                    if (!string.IsNullOrEmpty(remediationParameters.DtoRequest.SHCustomUserName)
                        && !string.IsNullOrEmpty(remediationParameters.DtoRequest.SHCustomPassword))
                    {
                        m_UserName = remediationParameters.DtoRequest.SHCustomUserName;
                        m_Password = remediationParameters.DtoRequest.SHCustomPassword;
                        if (Logger.IsInfoEnabled)
                        {
                            Logger.InfoFormat("Using Custom Credentials for execution. User Name: {0}", remediationParameters.DtoRequest.SHCustomUserName);
                        }
                    }
                    else
                    {
                        if (Logger.IsErrorEnabled)
                        {
                            Logger.Error(" *** ERROR *** Custom credentials were not set properly. We will use Default credentials for execution.");
                        }
                        SelectDefaultCredentials(Logger, ref m_UserName, ref m_Password);
                    }
                }
                else
                {
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.Error(" *** ERROR *** Not a single credentials option was selected. We will use Default credentials for execution.");
                    }
                    SelectDefaultCredentials(Logger, ref m_UserName, ref m_Password);
                }
            }
            catch (Exception e)
            {
                if (Logger.IsErrorEnabled)
                {
                    // Only the stack trace is logged here, not the exception message.
                    Logger.ErrorFormat(" *** ERROR *** Failed to select credentials for execution. We will use default credentials for the execution. Error: {0}", e.StackTrace);
                }
                SelectDefaultCredentials(Logger, ref m_UserName, ref m_Password);
            }
            // Kept in its own try so that a failure while recording the user name cannot undo the
            // credentials already chosen.
            try
            {
                // A null user name (Local System) leaves the activity result's existing Username
                // untouched. A null ActivityResult throws here, and that exception is only logged.
                if (!string.IsNullOrEmpty(m_UserName))
                {                    
                    remediationParameters.ActivityResult.Username = m_UserName;
                }
            }
            catch (Exception e)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat(" *** ERROR *** Failed to set user name with which execution occurred. Error: {0}", e.StackTrace);
                }
            }
        }

        /// <summary>
        /// Native deployment means the agent runs as an application under Local System, signalled
        /// by a null user and password. Any other deploy type takes the install account from
        /// CredentialsConfig.
        /// </summary>
        private void SelectDefaultCredentials(IAgentLog Logger, ref string m_UserName, ref string m_Password)
        {
            // Goes through ApplianceConfigInstance, so a config set on that property overrides the
            // singleton.
            if (ApplianceConfigInstance.GetDeployType == ApplianceConfig.AgentDeployType.Native)
            {
                // When agent is deployed as an application, return null user name.
                m_UserName = null;
                m_Password = null;
                if (Logger.IsInfoEnabled)
                {
                    Logger.Info("Agent will use Local System account for execution.");
                }
            }
            else
            {
                m_UserName = CredentialsConfig.Instance.AgentUserName;
                m_Password = CredentialsConfig.Instance.AgentPassword;
                if (Logger.IsInfoEnabled)
                {
                    Logger.InfoFormat("Probe will use Install Credentials for execution. User Name: {0}", CredentialsConfig.Instance.AgentUserName);
                }
            }
        }

        /// <summary>
        /// Selects credentials as SelectCredentialsForExecution does and checks them through the
        /// impersonator helper only when both user name and password are non-empty. A null or
        /// partial pair returns true unchecked, so the Local System default always passes. A failed
        /// check returns false with Keys.ERRRO_INVALID_CREDENTIALS; an exception returns false with
        /// FAILED_DURING_CREDS_EVALUATION.
        /// </summary>
        public bool SelectCredentialsAndValidateUser(RemediationParameters remediationParameters, IAgentLog logger, out string m_UserName, out string m_Password, out string ErrorMsg)
        {
            m_UserName = null;
            m_Password = null;
            try
            {
                ErrorMsg = string.Empty;
                SelectCredentialsForExecution(remediationParameters, logger, out m_UserName, out m_Password);
                if (!string.IsNullOrEmpty(m_UserName) && !string.IsNullOrEmpty(m_Password))
                {
                    string domain = string.Empty;
                    string strippedUsername = string.Empty;
                    // Splits the user name into domain and bare user name for the check; the
                    // formats accepted are decided by Utility.
                    Utility.SplitUserNameIfRequired(m_UserName, out domain, out strippedUsername);
                    IImpersonatorUtil impersonatorUtil = GetImpersonatorUtil;
                    bool checkResult = impersonatorUtil.CheckIfUserIsValid(domain, strippedUsername, m_Password);
                    if (!checkResult)
                    {
                        ErrorMsg = Keys.ERRRO_INVALID_CREDENTIALS;
                        if (remediationParameters != null && remediationParameters.ActivityResult != null)
                        {
                            // Also copied into the activity result's Limited_output, so the
                            // failure shows in the reported output.
                            remediationParameters.ActivityResult.Limited_output = Keys.ERRRO_INVALID_CREDENTIALS;
                        }
                        
                        if (logger.IsErrorEnabled)
                        {
                            logger.ErrorFormat(" *** ERROR *** Execution failed. Error: {0}", Keys.ERRRO_INVALID_CREDENTIALS);
                        }

                        return false;
                    }
                }
                return true;
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat(" *** ERROR *** Task failed during credentials evaluation. Error: {0}", e.StackTrace);
                }
            }
            // Reached only from the catch block, since every path through the try returns.
            ErrorMsg = FAILED_DURING_CREDS_EVALUATION;
            return false;
        }
        /// <summary>
        /// Stamps the final status, return code and UTC finish time on an activity result. A null
        /// or empty errorMessage keeps any Message already set. Exceptions, including one from a
        /// null activityResult, are logged and swallowed, so callers cannot tell whether the fields
        /// were written.
        /// </summary>
        public void PrepopulateActivityResultStatus(framework.serverproxy.T_ActivityResult activityResult, string IN_status, int IN_returnCode, string errorMessage, IAgentLog logger)
        {
            try
            {
                //Set the status message
                if (!string.IsNullOrEmpty(errorMessage))
                {
                    activityResult.Message = errorMessage;
                }
                activityResult.Finish_time = DateTime.Now.ToUniversalTime();

                activityResult.Status = IN_status;
                activityResult.Return_code = IN_returnCode;
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat(" *** ERROR *** Failed to prepopulate failed status. Error Message: {0} Error: {1}", e.Message, e.StackTrace);
                }
            }
        }

        /// <summary>
        /// Starts an automation policy and polls its status until it stops running, fails, times
        /// out or the agent stops. It returns true only when the job reaches NotRunning, with
        /// ErrorMsg empty; every other outcome returns false with a message. Prerequisite failures
        /// return before anything is executed.
        /// </summary>
        public bool ExecuteAutomationPolicy(RemediationParameters remediationParameters, DTORequest m_dtoRequest, IAgentLog Logger, out string ErrorMsg)
        {
            bool opresult = false;
            ErrorMsg = null;
            if (Logger.IsInfoEnabled)
            {
                Logger.InfoFormat("TaskId : {0}, ExecuteAutomationPolicy for script {1} started.", m_dtoRequest.TaskID, m_dtoRequest.SHSelectedScript);
            }
            // the same checks as the remote execution module's automation policy task
            if (!new AutomationManager.AutomationPolicyUtil().IsPowerShelllInstalled(Logger))
            {
                ErrorMsg = NLocalMsg.Get_Exception_String(NLocalMsg.AG_ERR_REMO_050);
            }
            bool isDotNet4Installed = false;
            // IsDotNet4Installed must both succeed and report true. If both checks fail, the .NET
            // message overwrites the PowerShell one, so only the later error is reported.
            if (!AutomationManager.AutomationPolicyUtil.IsDotNet4Installed(ref isDotNet4Installed) || !isDotNet4Installed)
            {
                ErrorMsg = NLocalMsg.Get_Exception_String(NLocalMsg.AG_ERR_REMO_058);
            }
            AMExecutionParameters executionparams = new AMExecutionParameters();
            string policyID = null, parameters = null;
            m_dtoRequest.AutomationPolicySHParams.TryGetValue("automationPolicyUUID", out policyID);
            // The task parameters may be absent; parameters then stays null and is passed on as
            // null.
            m_dtoRequest.AutomationPolicySHParams.TryGetValue("automationmanagertaskparameters", out parameters);
            // The missing-UUID message is used only when no prerequisite error was already set.
            if (ErrorMsg == null && string.IsNullOrEmpty(policyID))
            {
                ErrorMsg = AUTOMATION_POLICY_PARAMETES_INVALID;
            }
            if (ErrorMsg != null)
            {
                Logger.ErrorFormat("TaskId : {0}, automation policy not executed: {1}", m_dtoRequest.TaskID, ErrorMsg);
                return opresult;
            }
            executionparams.PolicyID = policyID;
            executionparams.Parameters = parameters;
            string userName, password, domain, strippedUsername;
            SelectCredentialsForExecution(remediationParameters, Logger, out userName, out password);
            // With a null or empty user name (Local System), no Credential is set on the execution
            // parameters.
            if (!string.IsNullOrEmpty(userName))
            {
                Utility.SplitUserNameIfRequired(userName, out domain, out strippedUsername);
                executionparams.Credential = new Credentials(domain, strippedUsername, password);
            }
            AutomationManagerResult amResult = AutomationManager.AutomationManager.Instance.Execute(executionparams);
            string policyInstanceID = amResult.GetPolicyInstanceID();
            // The deadline counts from after the job has been started. For example, an
            // ExecutionTimeOutInMinutes of 120 gives a limit two hours after Execute returns.
            DateTime timeOut = DateTime.Now.AddMinutes(remediationParameters.ExecutionTimeOutInMinutes);
            // The loop also ends when Execute did not succeed, returned no instance ID, or the
            // agent status became Stop. Those exits fall through to the error mapping below with
            // amResult's return code.
            while (amResult.IsSuccess() && !string.IsNullOrEmpty(policyInstanceID) && StatusMachine.Instance.Status != AgentStatus.Stop)
            {
                AutomationManagerStatusResult status = AutomationManager.AutomationManager.Instance.GetStatus(policyInstanceID);
                if (!status.IsSuccess() || status.GetStatus() == AutomationManagerStatusResult.AutomationManagerJobStatus.Failed)
                {
                    // Replacing amResult lets the mapping after the loop describe the status
                    // failure rather than the start result.
                    amResult = status;
                    break;
                }
                if (status.GetStatus() == AutomationManagerStatusResult.AutomationManagerJobStatus.NotRunning)
                {
                    ErrorMsg = string.Empty;
                    return true;
                }
                if (DateTime.Now > timeOut)
                {
                    // The running job is stopped before returning, so it does not keep running
                    // past the timeout.
                    AutomationManager.AutomationManager.Instance.Stop(policyInstanceID);
                    ErrorMsg = RemediationKeys.AUTOMATION_POLICY_TIMED_OUT;
                    return opresult;
                }
                // Blocks the calling thread for Keys._5SEC between status polls.
                System.Threading.Thread.Sleep(Keys._5SEC);
            }
            ErrorMsg = AutomationManagerErrorMapping.Instance.GetErrorDescription(amResult.ReturnCode(), Logger);
            return opresult;
        }

        /// <summary>
        /// Returns the value set on this property if there is one, otherwise
        /// ApplianceConfig.Instance on every get. Setting null restores the singleton.
        /// </summary>
        public IApplianceConfig ApplianceConfigInstance
        {
            get
            {
                if (applianceConfigInstance == null)
                {
                    return ApplianceConfig.Instance;
                }
                return applianceConfigInstance;
            }
            set
            {
                applianceConfigInstance = value;
            }
        }

        /// <summary>
        /// Unlike ApplianceConfigInstance, the fallback builds a new ImpersonatorUtil on each get
        /// and does not store it.
        /// </summary>
        public IImpersonatorUtil GetImpersonatorUtil
        {
            get
            {
                if (impersonatorUtil == null)
                {
                    return new ImpersonatorUtil();
                }
                return impersonatorUtil;
            }
            set
            {
                impersonatorUtil = value;
            }
        }

    }
}
