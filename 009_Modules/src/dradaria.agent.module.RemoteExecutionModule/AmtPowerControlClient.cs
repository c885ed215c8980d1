/*
 * Sends a power down, power up or power cycle reset command to each target through the
 * RemoteControlService web service proxy and reports one result per device. Execute parses the
 * parameters. ExecuteCommand then starts an asynchronous request per target and polls until a
 * shared countdown, seeded with the target count, reaches zero. The countdown drops on one of
 * three paths: a request that cannot be started, a pre-check that finds the device already in the
 * wanted state, or the completion callback. Each path records its device result and decrements
 * under the same lock. Device results are queued for submission as they arrive, and the base class
 * builds the final task result.
 */
using System;
using System.Collections;
using System.Threading;
using dradaria.agent.framework.amt;
using dradaria.agent.framework.exception;
using dradaria.agent.framework.util;
using System.Net;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework;
using dradaria.agent.framework.rpc;

namespace dradaria.agent.module.RemoteExecutionModule
{
    /// <summary>
    /// Proxy subclass used for every power request in this file; it changes only how each web
    /// request is created.
    /// </summary>
    class NARemoteControlService : RemoteControlService
    {
        protected override WebRequest GetWebRequest(Uri uri)
        {
            // The cast is needed to reach KeepAlive, which exists on HttpWebRequest but not on the
            // base WebRequest type.
            HttpWebRequest httpWebRequest = (HttpWebRequest) base.GetWebRequest(uri);

            //Disable KeepAlive to avoid the closing issue of the underlying connection
            httpWebRequest.KeepAlive = false;

            return httpWebRequest;
        }
    }
    class PowerControlTask : RemoteExecutionBase
    {
        enum INTEL_PT_STATUS : int
        {
            PT_STATUS_SUCCESS = 0,
            PT_STATUS_INTERNAL_ERROR = 1,
            PT_STATUS_NOT_PERMITTED = 16,                           // 0x0010
            PT_STATUS_INVALID_PARAMETER = 36,                       // 0x0024
            PT_STATUS_INVALID_COMMAND = 2051,                       // 0x0803
            PT_STATUS_INVALID_SPECIAL_COMMAND = 2052,               // 0x0804
            PT_STATUS_UNSUPPORTED_OEM_NUMBER = 2049,                // 0x0801
            PT_STATUS_UNSUPPORTED_BOOT_OPTION = 2050,               // 0x0802
        };

        enum IanaNumbers
        {
            IntelIanaNumber = 343,
            ASFIanaNumber = 4542,
        }

        enum REMOTECONTROLCOMMANDTYPE
        {
            Reset = 0x10,
            PowerUp = 0x11,
            PowerDown = 0x12,
            PowerCycleReset = 0x13,
            SetBootOptions = 0x21
        };
        /// <summary>
        /// ParseParameter always overwrites this default or throws, so the default matters only
        /// before parsing.
        /// </summary>
        private REMOTECONTROLCOMMANDTYPE m_commandType = REMOTECONTROLCOMMANDTYPE.PowerCycleReset;
        private string m_amtUser;
        private string m_amtPass;
        /// <summary>
        /// Count of targets still awaiting a result. Both the sending thread and the completion
        /// callbacks write it, so each decrement happens under m_targetCountLock.
        /// </summary>
        private int m_targetCount;
        private readonly object m_targetCountLock = new object();
        /// <summary>
        /// Converted to milliseconds for the proxy timeout, so 2 becomes 120000.
        /// </summary>
        private int m_timeOut = 2;  // in minutes
        /// <summary>
        /// One start time, stamped on every device result of a run; ExecuteCommand sets it before
        /// any request starts.
        /// </summary>
        DateTime taskStartTime;
        protected override void ParseParameter(Hashtable taskParameter)
        {
            if (Logger.IsDebugEnabled)
            {
                Logger.Debug("IntelAMTPowerControl start parsing parameters");
            }
            base.ParseParameter(taskParameter);
            int configNum = 0;

            // Seeds the countdown with one slot per target, read after base.ParseParameter has
            // run.
            m_targetCount = m_Target2List.Count;

            ParseParameter(taskParameter, Keys.TIMEOUT_VAL, ref m_timeOut, 2);
            ParseParameter(taskParameter, Keys.INTELAMT_USER, ref m_amtUser);
            ParseParameter(taskParameter, Keys.INTERAMT_PASSWORD, ref m_amtPass);
            ParseParameter(taskParameter, Keys.RemoteExecutionItemID, ref configNum);

            // The item id picks the command: 50 or 70 powers down, 51 or 71 powers up, and 52 or
            // 72 does a power cycle reset. Any other id aborts with InvalidParameterException,
            // whose message ends with the id.
            if (configNum == 50 || configNum == 70)
            {
                m_commandType = REMOTECONTROLCOMMANDTYPE.PowerDown;
            }
            else if (configNum == 51 || configNum == 71)
            {
                m_commandType = REMOTECONTROLCOMMANDTYPE.PowerUp;
            }
            else if (configNum == 52 || configNum == 72)
            {
                m_commandType = REMOTECONTROLCOMMANDTYPE.PowerCycleReset;
            }
            else
            {
                throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_REMO_037", 2)
                    + configNum);
            }
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("IntelAMTPowerControl paramenter, command: {0}, user: {1}", configNum, m_amtUser);
            }
        }

        private void ExecuteCommand()
        {
            if (Logger.IsDebugEnabled)
            {
                Logger.Debug("IntelAMTPowerControl ExecuteCommand started");
            }

            // Stamped before the first request, so devices that answer early share the same start
            // time.
            taskStartTime = DateTime.Now;   

            // Requests start one after another. Their replies arrive through the completion event,
            // possibly while this loop is still running.
            foreach (RemoteExecutionTarget target in m_Target2List)
            {
                try
                {
                    StartPowerControlAction(target.URI);
                }
                catch (Exception e)
                {
                    //server sometime returns invalid uri as http://http:port/
                    lock (m_targetCountLock)
                    {
                        // A target whose request could not be started, including one whose last
                        // retry rethrew a WebException, is recorded as Failed and counted off so
                        // the wait below can end.
                        CreateDeviceResult(target.URI, "Failed", e.Message);
                        m_targetCount--;
                    }
                }
            }

            // Polls once a second until every target is counted off; with an empty target list it
            // sleeps once and returns.
            do
            {
                Thread.Sleep(1000);
            }
            while (m_targetCount > 0);
     
            if (Logger.IsDebugEnabled)
            {
                Logger.Debug("IntelAMTPowerControl ExecuteCommand succeded");
            }
        }

        private void StartPowerControlAction(string strTargetUri)
        {
            // The target string sits between the scheme prefix and a fixed port and service path;
            // RetrieveHostName later recovers it from this URL.
            string url = "http://" + strTargetUri + ":16992/RemoteControlService";

            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("IntelAMTPowerControl ExecuteCommand started, uri is {0}", url);
            }
            // A new proxy per target, so the sender of each completion event carries that target's
            // URL.
            NARemoteControlService RemoteControl = new NARemoteControlService();

            RemoteControl.Url = url;
            RemoteControl.Timeout = m_timeOut*60*1000;
            RemoteControl.Credentials = new NetworkCredential(m_amtUser, m_amtPass);
            // Subscribed before the asynchronous call starts, so this target's completion is
            // handled.
            RemoteControl.RemoteControlCompleted +=
              new RemoteControlCompletedEventHandler(amtPowerControlService_RemoteControlCompleted);
            RemoteControl.Proxy = ServerProxy.GetWebProxy();
            if (!(REMOTECONTROLCOMMANDTYPE.PowerCycleReset == m_commandType))//Power cycle command will return success ignore states.
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("IntelAMTPowerControl check current power status for device {0}", strTargetUri);
                }
                // Sending is skipped only when the state query succeeds and matches the command. A
                // non-zero result, a state that doesn't match, or any exception falls through to
                // sending the command.
                bool bCurrentStateIsDesired = false;
                try
                {
                    //   Retrieves the current power state from the device
                    UInt32 systemPowerState = 0;
                    UInt32 result = 0;

                    result = RemoteControl.GetSystemPowerState(out systemPowerState);
                    if (result == 0)
                    {
                        // Only the low four bits are compared. For example, a reported state of
                        // 0x2B gives 0xB, which a PowerUp command treats as already done.
                        UInt32 cimPowerState = systemPowerState & 0xF;

                        // Other, On, or ?
                        if (cimPowerState == 0 || cimPowerState == 0xb)
                        {
                            if (REMOTECONTROLCOMMANDTYPE.PowerUp == m_commandType)
                            {
                                bCurrentStateIsDesired = true;
                            }
                        }
                        // Sleep - Light, Sleep - Deep or Power Cycle or Hibernate
                        // according to the specification such as DMTF Profile System Power Management 1.0.0
                        // these 3 states mapped to press and hold power button to put the device power off
                        else if (5 == cimPowerState ||
                                 7 == cimPowerState ||
                                 0xC == cimPowerState)
                        {
                            if (REMOTECONTROLCOMMANDTYPE.PowerDown == m_commandType)
                            {
                                bCurrentStateIsDesired = true;
                            }
                        }
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("IntelAMTPowerControl target {0} current power status is {1}, command is {2}, bCurrentStateIsDesired is {3}",
                                strTargetUri, cimPowerState, m_commandType, bCurrentStateIsDesired);
                        }
                        if (bCurrentStateIsDesired)
                        {
                            // Counted off here because no completion event will come for this
                            // target.
                            lock (m_targetCountLock)
                            {
                                CreateDeviceResult(strTargetUri, "Completed", NLocalMsg.Get_Exception_String("AG_STA_CMN_001", 0));
                                m_targetCount--;
                            }
                            return;
                        }
                    }
                }
                catch (Exception)
                {
                   
                }
            }
            // Number of extra attempts after the first; a value above 100 is replaced by 0, which
            // leaves a single attempt.
            UInt16 maxRetries = AMTSupportConfig.Instance.MaxSoapRetries;
            if (maxRetries < 0 || maxRetries > 100)
            {
                maxRetries = 0;
            }
            // With maxRetries 2 the call is tried up to three times (i = 0, 1, 2), with a 100 ms
            // pause after each of the first two WebExceptions.
            for (int i = 0; i <= maxRetries; i++)
            {
                try
                {
                    // Only starting the asynchronous call is retried; exceptions other than
                    // WebException leave at once and reach ExecuteCommand's catch.
                    RemoteControl.RemoteControlAsync((byte)m_commandType, (uint)IanaNumbers.IntelIanaNumber, 00, false,
                                                     0, false, 0, false, 0, false);
                }
                catch (WebException e)
                {
                    if (i < maxRetries)
                    {
                        Thread.Sleep(100);
                    }
                    else
                    {
                        // The last WebException propagates to ExecuteCommand, which records the
                        // device as Failed.
                        throw e;
                    }
                    continue;
                }
                break;
            }
        }

        /// <summary>
        /// Runs once per started request when its asynchronous call completes. The whole body holds
        /// the lock, so each result and its decrement stay in step with ExecuteCommand's wait loop.
        /// </summary>
        private void amtPowerControlService_RemoteControlCompleted(
            object sender, RemoteControlCompletedEventArgs e)
        {
            lock (m_targetCountLock)
            {
                string strTargetIP = RetrieveHostName((RemoteControlService)sender);
                try
                {
                    // A zero result means the command was accepted. Any other status is turned
                    // into an exception so that the single catch below records it.
                    if (0 == e.Result)
                    {
                        CreateDeviceResult(strTargetIP, "Completed", NLocalMsg.Get_Exception_String("AG_STA_CMN_001", 0));
                    }
                    else
                    {
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("{0} Intel AMT PowerControl error: {1}", strTargetIP, AMTConstants.ConvertStatusToString((AMTConstants.INTEL_PT_STATUS)e.Result));
                        }
                        throw new Exception(strTargetIP + NLocalMsg.Get_Exception_String("AG_ERR_REMO_043", 3)
                                            + AMTConstants.ConvertStatusToString((AMTConstants.INTEL_PT_STATUS)e.Result));
                    }
                }
                catch (Exception amte)
                {
                    // Any exception in the try block, including the one thrown above, becomes a
                    // Failed result carrying its message.
                    CreateDeviceResult(strTargetIP, "Failed", amte.Message);
                }

                // Decremented on both outcomes, so the wait in ExecuteCommand ends even when
                // devices fail.
                m_targetCount--;
            }
        }

        private string RetrieveHostName(RemoteControlService sender)
        {
            int startIndex = sender.Url.IndexOf("//") + 2;
            int endIndex = sender.Url.IndexOf(":", startIndex);
            return sender.Url.Substring(startIndex, endIndex - startIndex);
        }

        /// <summary>
        /// Wraps one device result in a task result marked Running and queues it for submission at
        /// once, so each device reports on its own rather than in one batch.
        /// </summary>
        private void CreateDeviceResult(string targetIP, string status, string description)
        {
            T_ActivityResult3 tDeviceResult = new T_ActivityResult3();
            tDeviceResult.DeviceURI = targetIP;
            tDeviceResult.Status = status;
            tDeviceResult.Message = description;
            tDeviceResult.start_time = taskStartTime;
            tDeviceResult.finish_time = DateTime.Now;

            // Only "Failed" gives return code 1; "Completed" and any other status give 0.
            if (status.Equals("Failed"))
            {
                tDeviceResult.return_code = 1;
            }
            else
            {
                tDeviceResult.return_code = 0;
            }

            // The reported user comes from CredentialsConfig.Instance.AMTUserName, not from
            // m_amtUser; an empty name falls back to the LOCAL_SYSTEM key.
            if (string.IsNullOrEmpty(CredentialsConfig.Instance.AMTUserName))
            {
                //We should never hit this block as we give system user for most cases.
                tDeviceResult.Username = RemoteExecutionTaskKeys.LOCAL_SYSTEM;
            }
            else
            {
                tDeviceResult.Username = CredentialsConfig.Instance.AMTUserName;
            }

            ArrayList tDRList = new ArrayList();
            tDRList.Add(tDeviceResult);

            T_RemoteExecutionTaskResult tActivityResult = new T_RemoteExecutionTaskResult();
            tActivityResult.RemoteExecutionTaskID = m_taskID;
            tActivityResult.Status = "Running";
            tActivityResult.StatusMessage = "";
            tActivityResult.DeviceResults = (T_ActivityResult[])
                tDRList.ToArray(typeof(T_ActivityResult));
            ArrayList tArList = new ArrayList();
            tArList.Add(tActivityResult);
            DTOResponse dtoResult = new DTOResponse(
                (T_RemoteExecutionTaskResult[])tArList.ToArray(
                typeof(T_RemoteExecutionTaskResult)), m_taskID);
            DataSender.getInstance().EnqueueForSubmit(dtoResult, m_taskID);
        }

        /// <summary>
        /// Entry point; blocks until every target has been counted off, then builds the task
        /// result.
        /// </summary>
        public override T_RemoteExecutionTaskResult Execute(Hashtable taskParameter)
        {
            // Clears results left from an earlier Execute on this instance.
            activityResultList.Clear();
            ParseParameter(taskParameter);
            ExecuteCommand();
            return GenerateTaskResult();
        }
    }
}
