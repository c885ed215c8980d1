using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using dradaria.agent.framework;
using dradaria.agent.framework.ntr;
using dradaria.agent.framework.util;
using dradaria.agent.module.RemoteExecutionModule.NTRCloud;
using dradaria.agent.module.RemoteExecutionModule.NTRCloud.Session;

namespace dradaria.agent.module.RemoteExecutionModule.NTRCloud
{
    /// <summary>
    /// Asks the user logged on at the console whether to allow the NTR Cloud connection (a Windows message box sent from
    /// the service with WTSSendMessage) and reports the answer: 1 allowed, 0 refused, 2 no answer in time.
    /// </summary>
    public class Message4NTRConnect
    {
        private const int MB_YESNO = 0x4, MB_ICONQUESTION = 0x20, MB_SETFOREGROUND = 0x10000, MB_TOPMOST = 0x40000;
        private const int IDYES = 6, IDTIMEOUT = 32000;

        [DllImport("wtsapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool WTSSendMessage(IntPtr server, int sessionId, string title, int titleLength, string message, int messageLength,
            int style, int timeout, out int response, bool wait);

        [DllImport("kernel32.dll")]
        private static extern int WTSGetActiveConsoleSessionId();

        private readonly string message;
        private readonly int timeoutSeconds;
        private readonly string userName;
        private readonly AgentLog logger;

        public event EventHandler<RetValEventArgs> OnExitOpenMessage4NTRConnection;

        public Message4NTRConnect(string message, int timeoutSeconds, string userName, AgentLog logger)
        {
            this.message = message;
            this.timeoutSeconds = timeoutSeconds;
            this.userName = userName;
            this.logger = logger;
        }

        /// <summary>Thread body: shows the question and raises OnExitOpenMessage4NTRConnection with the answer.</summary>
        public void OpenMessage4NTRConnection()
        {
            int answer = 2;
            try
            {
                int response;
                const string title = "Remote Control";
                if (WTSSendMessage(IntPtr.Zero, WTSGetActiveConsoleSessionId(), title, title.Length * 2, message, message.Length * 2,
                    MB_YESNO | MB_ICONQUESTION | MB_SETFOREGROUND | MB_TOPMOST, timeoutSeconds, out response, true))
                {
                    answer = response == IDYES ? 1 : response == IDTIMEOUT ? 2 : 0;
                }
            }
            catch (Exception ex)
            {
                // no console session to ask (or not Windows): as if the user did not answer
                logger.WarnFormat("Could not ask the user for permission: {0}", ex.Message);
            }
            EventHandler<RetValEventArgs> handler = OnExitOpenMessage4NTRConnection;
            if (handler != null) handler(this, new RetValEventArgs(answer, userName));
        }
    }
}

namespace dradaria.agent.module.RemoteExecutionModule.LocalRC
{
    /// <summary>Starts the NTR Cloud client on the agent's machine for the session code of the task.</summary>
    class LocalNTRCloudConnectionTask : LocalRCTask
    {
        /// <summary>Running clients by remote control task, for the disconnection task.</summary>
        internal static readonly Dictionary<int, NTRRemoteControl> Sessions = new Dictionary<int, NTRRemoteControl>();

        private string sessionCode;
        private string ntrUrl;
        private string permissionText;
        private string permissionTimeout;
        private string askPermission;
        private string allowAfterTimeout;
        private string remoteExecutionTaskID;

        protected override void ParseParameter(Hashtable taskParameter)
        {
            base.ParseParameter(taskParameter);
            IsNTRCloud = true;
            ParseParameter(taskParameter, "NTR_SessionCode", ref sessionCode, "");
            ParseParameter(taskParameter, "NTR_URL", ref ntrUrl, "");
            ParseParameter(taskParameter, "NTR_WarningText", ref permissionText, "");
            ParseParameter(taskParameter, "NTR_WarningDuration", ref permissionTimeout, "");
            ParseParameter(taskParameter, "NTR_AskPermissionFromUser", ref askPermission, "");
            ParseParameter(taskParameter, "NTR_AllowRCAfterWarningTimeout", ref allowAfterTimeout, "");
            ParseParameter(taskParameter, RCTaskKeys.KEY_REMOTE_EXECUTION_TASK_ID, ref remoteExecutionTaskID, TaskID.ToString());
            if (string.IsNullOrEmpty(sessionCode)) sessionCode = new NTRGetSessionCode(Logger).GetSessionCode();
        }

        protected override void DoBeforeLaunch()
        {
            if (string.IsNullOrEmpty(sessionCode))
                throw new dradaria.agent.framework.exception.MissingParameterException(NLocalMsg.Get_Exception_String("AG_ERR_DEF_002", 2) + ": NTR_SessionCode");
        }

        protected override void Launch()
        {
            var ntr = new NTRRemoteControl(sessionCode, ntrUrl, permissionText, permissionTimeout, askPermission, allowAfterTimeout,
                remoteExecutionTaskID, userName, Logger);
            lock (Sessions) Sessions[remoteControlTaskID] = ntr;
            NTRProcessStatus status = ntr.Run();
            Logger.InfoFormat("NTR Cloud launch for remote control task {0}: exit code {1}, {2}", remoteControlTaskID, status.ExitCode, status.Output);
            CreateActivityResultData("127.0.0.1", (uint)status.ExitCode, status.Output);
        }
    }

    /// <summary>Ends the NTR Cloud client started for the remote control task.</summary>
    class LocalNTRCloudDisConnectionTask : LocalRCTask
    {
        protected override void ParseParameter(Hashtable taskParameter)
        {
            base.ParseParameter(taskParameter);
            IsNTRCloud = true;
        }

        protected override void DoBeforeLaunch()
        {
        }

        protected override void Launch()
        {
            NTRRemoteControl ntr;
            lock (LocalNTRCloudConnectionTask.Sessions)
            {
                if (LocalNTRCloudConnectionTask.Sessions.TryGetValue(remoteControlTaskID, out ntr))
                    LocalNTRCloudConnectionTask.Sessions.Remove(remoteControlTaskID);
            }
            bool stopped = ntr != null && ntr.Stop();
            Logger.InfoFormat("NTR Cloud client of remote control task {0} stopped: {1}", remoteControlTaskID, stopped);
            CreateActivityResultData("127.0.0.1", (uint)(stopped ? RC_TASK_SUCCESS : RC_TASK_FAILURE),
                stopped ? NLocalMsg.Get_Exception_String("AG_STA_CMN_001", 0) : "No NTR Cloud session is running for this task.");
        }
    }
}
