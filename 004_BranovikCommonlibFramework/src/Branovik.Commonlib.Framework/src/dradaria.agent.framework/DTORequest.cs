using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;
using QTaskScheduler;

namespace dradaria.agent.framework
{
    /// <summary>
    /// One task as the controller keeps it: its parameter table (keyed by Keys constants), the module that runs it,
    /// its schedule and scan state, and the self-healing settings and counters that the worker thread and
    /// Remediate act on between scans.
    /// </summary>
    [Serializable]
    public partial class DTORequest : IComparable<DTORequest>
    {
        /// <summary>What the current scan interval stands for: the task's own, or a self-healing override.</summary>
        public enum ScanIntervalType
        {
            Normal,
            ACTUAL,
            PRE,
            TIMER
        }

        public enum SelfHealingCredentialsType
        {
            LocalSystemCredentials = 0,
            DeviceCredentials = 1,
            CustomCredentials = 2
        }

        /// <summary>Task states as the server reports them in LastStatus.</summary>
        public enum LastStatusType
        {
            STALE = 2,
            NORMAL = 3,
            WARNING = 4,
            FAILED = 5,
            MISCONFIGURED = 6,
            SUSPECTED_ALIAS = 8,
            SUSPECTED_PROCESS_NAME = 9,
            DISABLED = 14
        }

        public delegate void NextScanTimeChangedHandler(object sender, DateTime nextScanTimeUtc);

        private const int ScanTimeHistorySize = 10;

        private readonly object sync = new object();
        private Hashtable taskParameters = new Hashtable();
        private readonly Dictionary<string, ThresholdParams> thresholdParams = new Dictionary<string, ThresholdParams>();
        private string sufStr = string.Empty;
        private string workerId = string.Empty;

        // scheduling state
        private string schedulerType = Keys.SCHEDULER_RUN_ONCE;
        private double scanInterval;                       // seconds
        private ScanIntervalType scanIntervalType = ScanIntervalType.Normal;
        private string cronString;
        private CronSchedule cronSchedule;
        private DateTime? runOnceAtUtc;
        private DateTime nextScanTimeUtc = DateTime.MinValue;
        private bool nextScanTimePinned;
        private DateTime lastScanTimeUtc = DateTime.MinValue;
        private DateTime scanStartTimeUtc = DateTime.MinValue;
        private bool scanInProgress;
        private bool simpleScanPending;
        private bool flaggedForOneTime;
        private bool flaggedForDeletion;
        private bool flaggedAsSuspended;
        private readonly List<DateTime> scanTimeHistory = new List<DateTime>();
        [NonSerialized]
        private NextScanTimeChangedHandler nextScanTimeChanged;

        public DTORequest()
        {
            Submit = true;
            SHResultsOutputFileUncompressedLimitSize = 5 * 1024 * 1024;
            SHResultsOutputLimitSize = 500;
            SHExecutionTimeOutInHours = 1;
            AutomationPolicySHParams = new Dictionary<string, string>();
        }

        /// <summary>A request built straight from a parameter table (tests and tools); task and service ids are taken from it.</summary>
        public DTORequest(Hashtable parameters) : this()
        {
            SetTaskParameters(parameters);
            int id;
            if (parameters[Keys.TASK_ID] != null && Int32.TryParse(parameters[Keys.TASK_ID].ToString(), out id))
            {
                TaskID = id;
            }
            if (parameters[Keys.SERVICE_ID] != null && Int32.TryParse(parameters[Keys.SERVICE_ID].ToString(), out id))
            {
                ServiceID = id;
            }
        }

        #region Identity and parameters

        public int TaskID { get; set; }
        public int ServiceID { get; set; }
        public string DLLName { get; private set; }
        public string ImplementationClassName { get; private set; }
        public int Score { get; set; }
        public string TaskStatusSendByDMS { get; set; }
        public string RemoteExecutionType { get; set; }
        public bool DeviceUnderDownTime { get; set; }

        public void setImplementationClass(string className, string dllName)
        {
            ImplementationClassName = className;
            DLLName = dllName;
        }

        public Hashtable getTaskParameter()
        {
            return taskParameters;
        }

        public void SetTaskParameters(Hashtable parameters)
        {
            taskParameters = parameters ?? new Hashtable();
        }

        /// <summary>Suffix that tells apart requests sharing a task id (e.g. "_ProbeTag").</summary>
        public string getSufStr()
        {
            return sufStr;
        }

        public void setSufStr(string suffix)
        {
            sufStr = suffix ?? string.Empty;
        }

        public string getWorkerId()
        {
            return workerId;
        }

        public void setWorkerId(string id)
        {
            workerId = id ?? string.Empty;
        }

        public void setThresholdParam(string scanDetailName, ThresholdParams threshold)
        {
            lock (thresholdParams)
            {
                thresholdParams[scanDetailName] = threshold;
            }
        }

        public ThresholdParams getThresholdParam(string scanDetailName)
        {
            lock (thresholdParams)
            {
                ThresholdParams threshold;
                return thresholdParams.TryGetValue(scanDetailName, out threshold) ? threshold : null;
            }
        }

        #endregion

        #region Task state and self-healing

        public int LastStatus { get; set; }
        public int LastState { get; set; }
        public int CurrentState { get; set; }

        /// <summary>Whether the worker thread hands the scan result to the data sender.</summary>
        public bool Submit { get; set; }

        public bool PreRetryEnabled { get; set; }
        public int MaxPreRetries { get; set; }
        public double PreRetryInterval { get; set; }          // seconds
        public int PretRetryCount { get; set; }
        public int MaxPostRetries { get; set; }
        public double PostRetryInterval { get; set; }         // seconds
        public int PostRetryCount { get; set; }
        public int PauseAfterSH { get; set; }                 // minutes

        public bool SHenabled { get; set; }
        public string SHType { get; set; }
        public string SHServiceName { get; set; }
        public string SHCommandLine { get; set; }
        public string SHSelectedScript { get; set; }
        public string[] SHTargetStates { get; set; }
        public int SHMaxCount { get; set; }
        public double SHMaxCountInterval { get; set; }        // seconds
        public int SHCurrentCount { get; set; }
        public DateTime? SHBatchStartTm { get; set; }
        public int SHResultsOutputFileUncompressedLimitSize { get; set; }
        public int SHResultsOutputLimitSize { get; set; }
        public int SHExecutionTimeOutInHours { get; set; }
        public SelfHealingCredentialsType SelfHealingCredentialsSelection { get; set; }
        public string SHCustomUserName { get; set; }
        public string SHCustomPassword { get; set; }
        public string ScriptFileDigest { get; set; }
        public int ScriptFileLength { get; set; }
        public bool RemediationInProgress { get; set; }
        public T_SelfHealStatus SelfhealStatus { get; set; }
        public T_KeyValuePair[] CachedSelfHealingParameters { get; set; }
        public Dictionary<string, string> AutomationPolicySHParams { get; private set; }

        public void AddAutomationPolicySHParams(string key, string value)
        {
            AutomationPolicySHParams[key] = value;
        }

        #endregion

        #region Scheduling

        /// <summary>The task's own scan interval in seconds, kept while self-healing overrides the current one.</summary>
        public double ActualScanInterval { get; set; }

        /// <summary>Set when the server asks for a scan outside the schedule; cleared when the scan completes.</summary>
        public bool ScanImmediately { get; set; }

        /// <summary>True while the task is registered with the Quartz scheduler (set by QSchedulerUtil).</summary>
        public bool IsQSchedulerBased { get; set; }

        public DTO_Request_Schedule[] Schedules { get; set; }

        public DateTime NextUTCScanTime
        {
            get { lock (sync) { return nextScanTimeUtc; } }
        }

        public DateTime LastUTCScanTime
        {
            get { lock (sync) { return lastScanTimeUtc; } }
        }

        public string GetSchdulerType()
        {
            return schedulerType;
        }

        public void setScheduler(string type)
        {
            setScheduler(type, null);
        }

        /// <summary>Sets the scheduler type (Keys.SCHEDULER_*); a value, when given, is the interval in minutes or the cron string.</summary>
        public void setScheduler(string type, string value)
        {
            lock (sync)
            {
                schedulerType = type ?? Keys.SCHEDULER_RUN_ONCE;
                flaggedForOneTime = false;
            }
            if (value == null)
            {
                return;
            }
            if (Keys.SCHEDULER_INTERVAL_BASED.Equals(type))
            {
                double seconds = Double.Parse(value) * 60;
                setScanInterval(seconds, ScanIntervalType.Normal);
                ActualScanInterval = seconds;
            }
            else if (Keys.SCHEDULER_RUN_ONCE_LATER.Equals(type) || Keys.SCHEDULER_RECURRING.Equals(type) || Keys.SCHEDULER_CRON_BASED.Equals(type))
            {
                setCronString(value, true, null);
            }
        }

        public double getScanInterval()
        {
            lock (sync) { return scanInterval; }
        }

        public ScanIntervalType getScanIntervalType()
        {
            lock (sync) { return scanIntervalType; }
        }

        /// <summary>Sets the interval (seconds) that the next scan is timed by once the current one completes.</summary>
        public void setScanInterval(double seconds, ScanIntervalType type)
        {
            lock (sync)
            {
                scanInterval = seconds;
                scanIntervalType = type;
            }
        }

        /// <summary>
        /// Times the task by a cron string (or, for run-once-later, a date and time). A new schedule starts from now;
        /// a continued one from the last scan, so that an occurrence missed meanwhile still runs.
        /// </summary>
        public void setCronString(string cron, bool bFirstTime, NextScanTimeChangedHandler handler)
        {
            nextScanTimeChanged = handler;
            DateTime at;
            lock (sync)
            {
                cronString = cron;
                if (Keys.SCHEDULER_RUN_ONCE_LATER.Equals(schedulerType) && DateTime.TryParse(cron, out at))
                {
                    runOnceAtUtc = at.ToUniversalTime();
                    cronSchedule = null;
                }
                else
                {
                    runOnceAtUtc = null;
                    cronSchedule = new CronSchedule(cron);
                }
            }
            DateTime from = (bFirstTime || lastScanTimeUtc == DateTime.MinValue) ? DateTime.UtcNow : lastScanTimeUtc;
            SetNextScanTime(NextScheduledTime(from));
        }

        public void SetSchedules(string scheduleType, string scheduleValue, DateTime? expiry)
        {
            Schedules = new[] { new DTO_Request_Schedule(scheduleType, scheduleValue, expiry) };
            schedulerType = scheduleType;
        }

        /// <summary>Takes the schedules the server sent with a remote execution task; the first one gives the scheduler type.</summary>
        public void SetSchedules(T_Schedule[] schedules)
        {
            List<DTO_Request_Schedule> list = new List<DTO_Request_Schedule>();
            if (schedules != null)
            {
                foreach (T_Schedule schedule in schedules)
                {
                    list.Add(new DTO_Request_Schedule(schedule.ScheduleType, schedule.ScheduleValue, schedule.ScheduleExpiry));
                }
            }
            Schedules = list.ToArray();
            if (Schedules.Length > 0 && Schedules[0].ScheduleType != null)
            {
                schedulerType = Schedules[0].ScheduleType;
            }
        }

        /// <summary>Works out the next start time from the schedule alone.</summary>
        public void UpdateNextStartTime()
        {
            SetNextScanTime(NextScheduledTime(DateTime.UtcNow));
        }

        /// <summary>Sets the next start time; set during a scan, it holds unless the schedule gives a later one.</summary>
        public void UpdateNextStartTime_Specific(DateTime nextUtc)
        {
            lock (sync)
            {
                nextScanTimePinned = scanInProgress;
            }
            SetNextScanTime(nextUtc);
        }

        public void UpdateLastScanTimeToCurrentTime()
        {
            lock (sync)
            {
                lastScanTimeUtc = DateTime.UtcNow;
            }
        }

        public void UpdateScanTimeHistory()
        {
            lock (sync)
            {
                scanTimeHistory.Add(lastScanTimeUtc);
                if (scanTimeHistory.Count > ScanTimeHistorySize)
                {
                    scanTimeHistory.RemoveAt(0);
                }
            }
        }

        /// <summary>
        /// Called after a Quartz-run scan. While self-healing keeps the task on a short interval (retries, the wait after
        /// a heal) the Quartz trigger is taken off and the work scheduler runs the task on that interval; when the
        /// task's own interval is back, the trigger is put back.
        /// </summary>
        public void UpdateQuartzSchedulerOnSimpleScan()
        {
            bool overridden;
            bool pending;
            double seconds;
            lock (sync)
            {
                overridden = scanIntervalType == ScanIntervalType.PRE || scanIntervalType == ScanIntervalType.TIMER;
                pending = simpleScanPending;
                seconds = scanInterval;
            }
            if (overridden)
            {
                if (!pending)
                {
                    QSchedulerUtil.RemoveTaskFromQSchedule(this, Keys.Q_SERVICE_TASK);
                    lock (sync) { simpleScanPending = true; }
                }
                SetNextScanTime(DateTime.UtcNow.AddSeconds(seconds));
            }
            else if (pending)
            {
                lock (sync) { simpleScanPending = false; }
                QSchedulerUtil.AddTask2QSchedule(this, Keys.Q_SERVICE_TASK, false);
                UpdateNextStartTime();
            }
        }

        /// <summary>Whether the work scheduler should start the task now.</summary>
        /// <param name="isDC">many tasks: a task still running when it falls due again skips that turn instead of waiting for the next tick</param>
        public bool scanNow(bool isDC)
        {
            lock (sync)
            {
                if (flaggedForDeletion || flaggedAsSuspended || flaggedForOneTime)
                {
                    return false;
                }
                DateTime now = DateTime.UtcNow;
                if (scanInProgress)
                {
                    if (isDC && now >= nextScanTimeUtc && scanInterval > 0 && Keys.SCHEDULER_INTERVAL_BASED.Equals(schedulerType))
                    {
                        nextScanTimeUtc = now.AddSeconds(scanInterval);
                    }
                    return false;
                }
                if (ScanImmediately)
                {
                    return true;
                }
                if (IsQSchedulerBased || Keys.SCHEDULER_QUARTZ_BASED.Equals(schedulerType))
                {
                    return simpleScanPending && now >= nextScanTimeUtc;
                }
                return now >= nextScanTimeUtc;
            }
        }

        public bool ScanInProgress()
        {
            lock (sync) { return scanInProgress; }
        }

        public void setScanStatus(bool inProgress)
        {
            lock (sync)
            {
                scanInProgress = inProgress;
                if (inProgress)
                {
                    scanStartTimeUtc = DateTime.UtcNow;
                    nextScanTimePinned = false;
                }
            }
        }

        /// <summary>A scan ended: times the next one (or marks a one-time task done).</summary>
        public void scanCompleted()
        {
            DateTime next;
            lock (sync)
            {
                DateTime now = DateTime.UtcNow;
                scanInProgress = false;
                workerId = string.Empty;
                lastScanTimeUtc = now;
                ScanImmediately = false;

                if (scanIntervalType == ScanIntervalType.PRE || scanIntervalType == ScanIntervalType.TIMER)
                {
                    next = now.AddSeconds(scanInterval);
                }
                else if (Keys.SCHEDULER_RUN_ONCE.Equals(schedulerType) || Keys.SCHEDULER_RUN_ONCE_LATER.Equals(schedulerType))
                {
                    flaggedForOneTime = true;
                    return;
                }
                else if (Keys.SCHEDULER_QUARTZ_BASED.Equals(schedulerType))
                {
                    return;
                }
                else
                {
                    next = NextScheduledTimeLocked(now);
                }
                if (nextScanTimePinned && nextScanTimeUtc > next)
                {
                    next = nextScanTimeUtc;
                }
                nextScanTimePinned = false;
            }
            SetNextScanTime(next);
        }

        public bool IsFlaggedForOneTime()
        {
            lock (sync) { return flaggedForOneTime; }
        }

        public bool isFlaggedForDeletion()
        {
            lock (sync) { return flaggedForDeletion; }
        }

        public void setFlaggedForDeletion(bool flag)
        {
            lock (sync) { flaggedForDeletion = flag; }
        }

        public bool isFlaggedAsSuspended()
        {
            lock (sync) { return flaggedAsSuspended; }
        }

        public void setFlaggedAsSuspended(bool flag)
        {
            lock (sync) { flaggedAsSuspended = flag; }
        }

        private DateTime NextScheduledTime(DateTime fromUtc)
        {
            lock (sync)
            {
                return NextScheduledTimeLocked(fromUtc);
            }
        }

        private DateTime NextScheduledTimeLocked(DateTime fromUtc)
        {
            if (Keys.SCHEDULER_INTERVAL_BASED.Equals(schedulerType))
            {
                return lastScanTimeUtc == DateTime.MinValue ? fromUtc : lastScanTimeUtc.AddSeconds(scanInterval);
            }
            if (Keys.SCHEDULER_QUARTZ_BASED.Equals(schedulerType))
            {
                if (Schedules == null || Schedules.Length == 0 || string.IsNullOrEmpty(Schedules[0].ScheduleValue))
                {
                    return DateTime.MaxValue;
                }
                try
                {
                    return NextCronTime(new CronSchedule(Schedules[0].ScheduleValue), fromUtc);
                }
                catch (FormatException)
                {
                    // a Quartz expression beyond plain cron (L, W, #, names): only Quartz knows the next time
                    return DateTime.MaxValue;
                }
            }
            if (runOnceAtUtc.HasValue)
            {
                return runOnceAtUtc.Value;
            }
            if (cronSchedule != null)
            {
                return NextCronTime(cronSchedule, fromUtc);
            }
            if (scanInterval > 0 && lastScanTimeUtc != DateTime.MinValue)
            {
                return lastScanTimeUtc.AddSeconds(scanInterval);
            }
            return fromUtc;
        }

        // cron strings are in the agent's local time
        private static DateTime NextCronTime(CronSchedule cron, DateTime fromUtc)
        {
            DateTime? next = cron.NextAfter(fromUtc.ToLocalTime());
            return next.HasValue ? next.Value.ToUniversalTime() : DateTime.MaxValue;
        }

        private void SetNextScanTime(DateTime nextUtc)
        {
            lock (sync)
            {
                nextScanTimeUtc = nextUtc;
            }
            NextScanTimeChangedHandler handler = nextScanTimeChanged;
            if (handler != null)
            {
                handler(this, nextUtc);
            }
        }

        #endregion

        /// <summary>Orders a task list for the work scheduler: the longest due first, then the cheaper scan.</summary>
        public int CompareTo(DTORequest other)
        {
            if (other == null)
            {
                return -1;
            }
            int result = NextUTCScanTime.CompareTo(other.NextUTCScanTime);
            if (result == 0)
            {
                result = Score.CompareTo(other.Score);
            }
            if (result == 0)
            {
                result = TaskID.CompareTo(other.TaskID);
            }
            return result;
        }

        public string getObjectInfo()
        {
            StringBuilder sb = new StringBuilder();
            lock (sync)
            {
                sb.AppendFormat("TaskID:[{0}{1}] ServiceID:[{2}] Dll:[{3}] Class:[{4}] Scheduler:[{5}] Interval:[{6}s {7}] Cron:[{8}] " +
                                "NextScan:[{9}] LastScan:[{10}] InProgress:[{11}] Worker:[{12}] Score:[{13}] OneTime:[{14}] Deleted:[{15}] Suspended:[{16}] " +
                                "LastStatus:[{17}] CurrentState:[{18}] SHenabled:[{19}] SHCount:[{20}] PreRetry:[{21}] PostRetry:[{22}]",
                    TaskID, sufStr, ServiceID, DLLName, ImplementationClassName, schedulerType, scanInterval, scanIntervalType, cronString,
                    nextScanTimeUtc.ToLocalTime(), lastScanTimeUtc.ToLocalTime(), scanInProgress, workerId, Score, flaggedForOneTime, flaggedForDeletion,
                    flaggedAsSuspended, LastStatus, CurrentState, SHenabled, SHCurrentCount, PretRetryCount, PostRetryCount);
                if (scanTimeHistory.Count > 0)
                {
                    sb.Append(" ScanHistory:[");
                    foreach (DateTime t in scanTimeHistory)
                    {
                        sb.Append(t.ToLocalTime()).Append(';');
                    }
                    sb.Append(']');
                }
            }
            sb.Append(" Parameters:[");
            foreach (DictionaryEntry entry in taskParameters)
            {
                sb.AppendFormat("({0}/{1})", entry.Key, Utility.ParamObfuscator(null, entry.Key, entry.Value));
            }
            sb.Append(']');
            return sb.ToString();
        }
    }
}
