/*
 * Runs scan tasks on one dedicated thread per worker. A pool hands the worker either a single
 * DTORequest through ProcessRequest or a batch of Collector items through ProcessList. Either call
 * stores the work in shared fields, marks the worker busy and signals an AutoResetEvent, which
 * wakes the thread loop the constructor chose. ExecuteOneItemNoWait does the work for whatever
 * mRequest currently holds: it loads and runs the module, evaluates thresholds and self-healing
 * rules, enqueues the response when Submit is set, and reschedules the task. After each unit of
 * work the loop calls the pool's workCompleteNotification, and Stop sets TimeToDie and signals the
 * event so the loop can exit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using dradaria.agent;
using dradaria.agent.framework;
using dradaria.agent.framework.util;
using dradaria.agent.framework.rpc;
using dradaria.agent.factory;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.StateEvaluation;
using Item = dradaria.agent.controller.Collector.Item;
using System.Diagnostics;
using dradaria.agent.Selfhealing;

namespace dradaria.agent.controller
{
	/// <summary>
	/// Worker thread that executes scan requests handed over by the thread pool.
	/// </summary>
	public class NWorkerThread
	{
		/// <summary>
		/// One logger shared by every worker; each message is built only after checking the
		/// matching level flag, so disabled levels cost no string formatting.
		/// </summary>
		private static AgentLog Logger = new AgentLog( log4net.LogManager.GetLogger(typeof(NWorkerThread)));

		/// <summary>
		/// The thread started by the constructor, running either Execute or ExecuteList;
		/// getObjectInfo also reads its properties for diagnostics.
		/// </summary>
		private Thread
            mThread;
        /// <summary>
        /// Auto-reset, so each Set releases one wait and then resets itself; a Set made before the
        /// thread starts waiting is kept until the wait consumes it.
        /// </summary>
        private AutoResetEvent
            mEvent;
        /// <summary>
        /// Pool that receives workCompleteNotification after each request or batch finishes.
        /// </summary>
        private INThreadPool
            mThreadPool;
        /// <summary>
        /// Worker id stamped onto each request through setWorkerId so requests can be traced to
        /// this thread; it is reset to an empty string when the work is released.
        /// </summary>
        private string
            mId;
        /// <summary>
        /// True while the worker can take work. ProcessRequest and ProcessList accept work only
        /// when it is true and clear it at once. It is set back to true in ExecuteOneItemNoWait's
        /// finally block and after a batch in ExecuteList.
        /// </summary>
        private bool idle = true;
        private bool _disposed;

        /// <summary>
        /// request is external to worker thread
        /// </summary>
        public DTORequest mRequest;

        /// <summary>
        /// Batch set by ProcessList; while it is non-null, ExecuteList takes the batch branch. It
        /// is set back to null once the batch completes.
        /// </summary>
        public List<Item> m_requestList;

        /// <summary>
        /// Wall-clock start of the item being run; used for span and reported by getObjectInfo.
        /// </summary>
        public DateTime startTime;
        /// <summary>
        /// Duration of the most recently finished item, not of a whole batch.
        /// </summary>
        public TimeSpan span;

        /// <summary>
        /// Set by Stop. Once true, new work is refused and both loops exit at their next check.
        /// </summary>
        public bool TimeToDie { get; set; }

		/// <summary>
		/// Runs Execute, which only reads mRequest, so feed this worker through ProcessRequest. If
		/// it wakes with mRequest null, the thread returns for good.
		/// </summary>
		public NWorkerThread(string  workerId, INThreadPool pThreadPool)
		{
			mId = workerId;
			mThreadPool = pThreadPool;
			// The event is created before Start, because the thread loop waits on mEvent as soon
			// as it runs.
			mThread = new Thread( new ThreadStart(Execute) );
			mEvent = new AutoResetEvent( false );
            idle = true;
            mThread.Start();
        }

        /// <summary>
        /// Id is the managed thread id of the new thread, which is available once the Thread object
        /// exists. ExecuteList handles both single requests and batches.
        /// </summary>
        public NWorkerThread(INThreadPool pThreadPool)
        {
            mThreadPool = pThreadPool;
            mThread = new Thread(new ThreadStart(ExecuteList));
            mId = mThread.ManagedThreadId.ToString();
            mEvent = new AutoResetEvent(false);
            idle = true;
            mThread.Start();
		}

		/// <summary>
		/// The finalizer releases the wait handle if the worker is collected without it being
		/// closed elsewhere.
		/// </summary>
		~NWorkerThread()
		{
			if (Logger.IsDebugEnabled) Logger.Debug("NWorkerThread.~NWorkerThread() : dtor called");
			{ 
				if( mEvent != null )
				{
					mEvent.Close(); 
				}
			}; 
		}

		public string getId()
		{
			return mId;
		}

        /// <summary>
        /// Returns true only if the worker was idle and not stopping. In that case the request is
        /// stored in mRequest, marked in progress, tagged with this worker's id, and the thread is
        /// woken; otherwise the caller keeps the request.
        /// </summary>
        public bool ProcessRequest( DTORequest pRequest )
        {
            if (Logger.IsDebugEnabled) Logger.Debug("NWorkerThread.ProcessRequest() : Begin");
            if (TimeToDie)
            {
                if (Logger.IsDebugEnabled) Logger.Debug("NWorkerThread.ProcessRequest: timeToDie set");
                return false;
            }
            bool returnResult = false;
			if( idle )
			{
                idle = false;
                if (Logger.IsDebugEnabled) Logger.DebugFormat("Set thread {0} status to \"Busy\".", mId);
				mRequest = pRequest;
                // Marks the task as scanning before the thread starts. The flag is cleared in
                // ExecuteOneItemNoWait's finally block, by setScanStatus(false) or scanCompleted.
                mRequest.setScanStatus( true );
				mRequest.setWorkerId( mId );
                if (Logger.IsDebugEnabled)
                {
                    string taskID = mRequest.TaskID.ToString() + mRequest.getSufStr();
                    Logger.DebugFormat("Set task {0} scanInProgress to true. Thread id = {1}.", taskID, mId);
                    Logger.DebugFormat("Task {0} is now in process. Thread id = {1}.", taskID, mId);
                }
                // Signalled only after mRequest is assigned, so the woken thread finds the request
                // in place.
                mEvent.Set();
				returnResult = true;
			}
            if (Logger.IsDebugEnabled) Logger.Debug("NWorkerThread.ProcessRequest() : End");
            return returnResult;
        }

        /// <summary>
        /// Accepts a batch on the same terms as ProcessRequest. Each item's TheItem must be a
        /// DTORequest or null, or the cast throws before the event is set and the worker stays
        /// marked busy.
        /// </summary>
        public bool ProcessList(List<Item> requestList)
        {
            if (Logger.IsDebugEnabled) Logger.Debug("NWorkerThread.ProcessList: Begin");
            if (TimeToDie)
            {
                if (Logger.IsDebugEnabled) Logger.Debug("NWorkerThread.ProcessList: timeToDie set");
                return false;
            }
            bool returnResult = false;
            if (idle)
            {
                // Cleared before anything else so a second caller seeing this worker cannot also
                // hand it work.
                idle = false;                                                   //important
                m_requestList = requestList;
                // Clears any request left from earlier single-request work so stale state does not
                // linger; ExecuteList then assigns each batch item in turn.
                mRequest = null;
                if (Logger.IsDebugEnabled) Logger.DebugFormat("NWorkerThread.ProcessList thread:{0} numTasks:{1}", mId, m_requestList.Count);
                foreach (Item item in m_requestList)
                {
                    DTORequest dr = (DTORequest)item.TheItem;
                    if (dr != null)
                        dr.setWorkerId(mId);
                }
                // Wakes ExecuteList, which sees m_requestList non-null and runs the batch branch.
                mEvent.Set();
                returnResult = true;
            }
            if (Logger.IsDebugEnabled) Logger.Debug("NWorkerThread.ProcessList: End");
            return returnResult;
        }

		/// <summary>
		/// Requests shutdown without waiting for it. The Set wakes a thread blocked in WaitAll so
		/// it can notice TimeToDie; work already running is not interrupted.
		/// </summary>
		public void Stop()
		{
			if (Logger.IsDebugEnabled) Logger.DebugFormat( "NWorkerThread.Stop() : setting timeToDie. threadID:{0}", getId() );
			TimeToDie = true;
			if( mEvent != null )
			{
				mEvent.Set();
			}
		}

        /// <summary>
        /// CalculateScore
        /// This function calculates a score based on the scantype and 
        /// the time to scan. The score is a meame of how this task is 
        /// affected the agent thread pool
        /// </summary>
        /// <param name="request">the executed request</param>
        /// <param name="span">the time the scan took</param>
        public int CalculateScore(DTORequest request, TimeSpan span)
        {
            // Scores by how long the scan took, except for NaAssetDiscovery.dll
            // (case-insensitive), which always scores 0. Both limits are strict: 300 s gives 9, 45
            // s gives 3, and exactly 30 s gives 1.
            int ret = 0;

            if (String.Compare(request.DLLName, "NaAssetDiscovery.dll", true) != 0)
            {
                double tSpan = span.TotalSeconds;

                if (tSpan > 240)                              // 4 minutes
                    ret = 9;
                else if (tSpan > 30)                        // thrity seconds
                    ret = 3;
                else
                    ret = 1;
            }

            return ret;
        }

        /// <summary>
        /// execute aggregated list of monitors
        /// </summary>
        private void ExecuteList()
		{
			// Loop for workers built by the pool-only constructor. It checks for shutdown, blocks
			// until signalled, then runs either the single request or the whole batch.
			WaitHandle[] waitHandles = new WaitHandle[] {mEvent};
			while( true )
			{
                // Checked before every wait: a global agent stop or this worker's TimeToDie ends
                // the thread.
                if (dradaria.agent.framework.rpc.StatusMachine.Instance.Status == AgentStatus.Stop || TimeToDie)
				{
                    if (dradaria.agent.framework.rpc.StatusMachine.Instance.Status == AgentStatus.Stop)
					{
						if (Logger.IsDebugEnabled) Logger.Debug("ExecuteList: Agent Stopping...");
					}
					else
					{
						if( TimeToDie && Logger.IsDebugEnabled) Logger.Debug("ExecuteList: Thread Stopping...");
					}
					if( mRequest != null )
					{
						// Releases any held request so it is no longer tagged with this worker.
						mRequest.setWorkerId("");
						mRequest = null;
					}
					
					return;                                     //time to die. get out of this thread
				}
				if (Logger.IsDebugEnabled) Logger.Debug("ExecuteList: before WaitAll");
				// With one handle this is an unbounded wait until ProcessRequest, ProcessList or
				// Stop sets the event.
				WaitHandle.WaitAll(waitHandles);
				if (Logger.IsDebugEnabled) Logger.Debug("ExecuteList: after WaitAll");

                // Waking with no work, as after Stop, ends the thread.
                if (m_requestList == null && mRequest == null)
				{
                    return;
				}

                try
                {
                    // A request with no batch came from ProcessRequest.
                    if (m_requestList == null && mRequest != null)
                    {
                        if (Logger.IsDebugEnabled) Logger.Debug("ExecuteList: ExecuteOneItem");
                        ExecuteOneItemNoWait();
                    }
                    else if (m_requestList != null)
                    {
                        int itemNum;
                        Stopwatch sw = new Stopwatch();
                        sw.Start();
                        if (Logger.IsDebugEnabled) Logger.DebugFormat("ExecuteList: start loop. numItems:{0}", m_requestList.Count);
                        itemNum = 1;
                        foreach (Item item in m_requestList)
                        {
                            if (Logger.IsDebugEnabled) Logger.DebugFormat("ExecuteList: processing item {0} of {1}", itemNum, m_requestList.Count);
                            itemNum++;
                            // ExecuteOneItemNoWait reads only the mRequest field, so each item is
                            // assigned there before the call. A null item throws inside that
                            // method and is logged there, and the loop moves on.
                            mRequest = (DTORequest)item.TheItem;
                            ExecuteOneItemNoWait();
                        }
                        if (Logger.IsDebugEnabled) Logger.Debug("ExecuteList: end loop");
                        // A second pass, after the whole batch has run, clears scan status and
                        // worker id on every non-null request, whichever branch each item's
                        // finally block took.
                        foreach (Item item in m_requestList)
                        {
                            mRequest = (DTORequest)item.TheItem;
                            if (mRequest == null)
                                continue;
                            mRequest.setScanStatus(false);
                            mRequest.setWorkerId("");
                        }
                        sw.Stop();
                        // Integer division gives the average, guarded against an empty batch. For
                        // example, 1000 ms over 3 items logs 333.
                        if (Logger.IsDebugEnabled) Logger.DebugFormat("ExecuteList: end cleanup loop. total time:{0}ms for {1} items avg:{2}ms/item", sw.ElapsedMilliseconds, m_requestList.Count, m_requestList.Count == 0 ? 0 : sw.ElapsedMilliseconds / m_requestList.Count);
                    }
                    // Fields are reset and idle set before notifying, so the pool sees this worker
                    // as free when it is notified.
                    mRequest = null;
                    m_requestList = null;
                    idle = true;
                    mThreadPool.workCompleteNotification(this);
                    // span holds only the last item's duration here.
                    if (Logger.IsDebugEnabled) Logger.Debug("-#6- Work completed for thread id= " + mId + " duration (s)= " + span.TotalSeconds);
                }
                catch (System.Exception ex)
                {
                    // The exception is logged, and the loop returns to the shutdown check and
                    // waits again.
                    if (Logger.IsErrorEnabled) Logger.Error("ExecuteList:Exception caught.", ex);
                }
            }
		}

        /// <summary>
        /// execute individual monitors
        /// </summary>
		private void Execute()
		{
			// Loop for workers built with an explicit id. It handles one request per wakeup and
			// never takes the batch path.
			WaitHandle[] waitHandles = new WaitHandle[] {mEvent};
			while( true )
			{
                if (dradaria.agent.framework.rpc.StatusMachine.Instance.Status == AgentStatus.Stop || TimeToDie)
				{
                    if (dradaria.agent.framework.rpc.StatusMachine.Instance.Status == AgentStatus.Stop)
					{
						if (Logger.IsDebugEnabled) Logger.Debug("Execute: Agent Stopping...");
					}
					else
					{
						if( TimeToDie && Logger.IsDebugEnabled ) Logger.Debug("Execute: Thread Stopping...");
					}
					if( mRequest != null )
					{
						mRequest.setWorkerId("");
						mRequest = null;
					}
					
					return;                                     //time to die. get out of this thread
				}
				WaitHandle.WaitAll(waitHandles);

                // Waking without a request, or after Stop, ends the thread.
                if (mRequest == null || TimeToDie)
                {
                    if (Logger.IsDebugEnabled) Logger.DebugFormat("mrequest null on wakeup - exiting thread");
                    return;
                }
                ExecuteOneItemNoWait();

                // mRequest is left in place after completion; the next ProcessRequest overwrites
                // it. idle was already restored by ExecuteOneItemNoWait.
                mThreadPool.workCompleteNotification(this);
                if (Logger.IsDebugEnabled) Logger.Debug("-#6- Work completed for thread id= " + mId + " duration (s)= " + span.TotalSeconds);
			}
        }

        /// <summary>
        /// Runs the request held in mRequest from start to finish. A null response skips evaluation
        /// and submission, but rescheduling in the finally block always runs. The outer catch
        /// handles failures in the finally block itself, such as a null mRequest.
        /// </summary>
        public void ExecuteOneItemNoWait()
        {
            try
            {
                string taskID = "";
                DTOResponse dtoResponse = null;
                if (Logger.IsDebugEnabled) Logger.Debug("ExecuteOneItem: start");

                try
                {
                    idle = false;
                    taskID = mRequest.TaskID.ToString() + mRequest.getSufStr();
                    startTime = System.DateTime.Now;
                    if (Logger.IsDebugEnabled) Logger.DebugFormat("-#1- Starting to work on task {0}. thread id: {1}", taskID, mId);

                    string taskClassName = mRequest.ImplementationClassName;
                    if (Logger.IsDebugEnabled)
                        Logger.DebugFormat("-#2- Getting a module instance to run the task {0} {1}:{2}.",
                        taskID, mRequest.DLLName, taskClassName);
                    // The module is resolved by DLL name and class name from the request, then run
                    // once against it.
                    NBaseModule taskClassObj = InstanceFactory.GetInstanceOfClass(mRequest.DLLName, taskClassName);

                    if (Logger.IsDebugEnabled) Logger.DebugFormat("-#3- Starting to run the task {0}.", taskID);
                    dtoResponse = taskClassObj.Execute(mRequest);
                    if (Logger.IsDebugEnabled) Logger.DebugFormat("-#4- Scan completed for the task {0}.", taskID);

                    if (dtoResponse != null)
                    {
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.Debug("Enqueue task: " + taskID);
                            Logger.DebugFormat("TaskID: {0}, TaskType = {1}", taskID, dtoResponse.getTaskType()); 
                        }

                        // Only scan-task responses go through thresholds and self-healing. Other
                        // response types go straight to the Submit check with whatever value
                        // Submit already holds.
                        if (dtoResponse.getTaskType() == DTOResponse.TYPE_SCAN_TASK)
                        {
                            if (Logger.IsDebugEnabled) Logger.DebugFormat("TaskID: {0} inside scan task", taskID);
                            
                            // Threshold processing runs first. Any self-heal status carried on the
                            // request is attached to the response here, before the state checks
                            // below.
                            CalculateThreshold(dtoResponse);
                            LogSHParameters();

                            // Once the configured retries are used up, this resets the interval
                            // and forces Submit before the state-based decisions run.
                            CheckScanInterval();

                            // The decision chain works in steps. A state outside the targets, or a
                            // device under downtime, submits now. A pending pre-retry holds the
                            // result back and scans again at the pre-retry interval. Otherwise, if
                            // self-healing is needed, it runs unless global downtime is set, in
                            // which case the result is submitted.
                            if (DeviceState_IsInTargetStateList())
                            {
                                if (Logger.IsDebugEnabled) Logger.DebugFormat("TaskID: {0} inside SH, IsInTargetStateList()", taskID);

                                if (!IsPreRetryInProcess())
                                {
                                    if (Logger.IsDebugEnabled) Logger.DebugFormat("TaskID: {0} inside SH, !IsPreRetryInProcess()", taskID);

                                    if (IsSHrequired(dtoResponse))
                                    {
                                        if (Logger.IsDebugEnabled) Logger.DebugFormat("TaskID: {0} inside SH, IsSHrequired()", taskID);

                                        // Override SH if we are under down-time
                                        if (!DownTimeHandler.Instance.IsDownTimeSet())
                                            Selfheal(dtoResponse);
                                        else
                                            Log_and_SetSubmit_Now("IsSHrequired");
                                    }
                                }
                            }
                            else
                                Log_and_SetSubmit_Now("DeviceState_IsInTargetStateList");
                        }

                        // The submit path resets both retry counters and the remediation flag,
                        // records the state just evaluated as LastState, and adjusts the final
                        // self-heal status before enqueueing.
                        if (mRequest.Submit)
                        {
                            mRequest.PretRetryCount = 0;
                            mRequest.PostRetryCount = 0;

                            mRequest.RemediationInProgress = false;
                            mRequest.LastState = mRequest.CurrentState;

                            ValidateSelfHealingFinalStatus(dtoResponse, mRequest.SHTargetStates);

                            if (mRequest.SHBatchStartTm != null)
                            {
                                if (Logger.IsDebugEnabled)
                                    Logger.DebugFormat("TaskID: {0} Submitting task data within SHBatchStartTm range {0}", mRequest.SHBatchStartTm);
                            }
                            DataSender.getInstance().EnqueueForSubmit(dtoResponse, taskID);
                            // Cleared after enqueueing because CalculateThreshold attaches a
                            // non-null SelfhealStatus to the next response; clearing it keeps one
                            // status from being sent twice.
                            mRequest.SelfhealStatus = null;
                        }
                        else
                        {
                            // With Submit false, as during a pre-retry, this response is not
                            // enqueued; the task's next scan produces a new one.
                            if (Logger.IsDebugEnabled) Logger.DebugFormat("TaskID: {0} EnqueueForSubmit is Skipped", taskID);
                        }
                    }

                    taskClassObj = null;
                }
                catch (System.Exception ex)
                {
                    if (Logger.IsErrorEnabled) Logger.ErrorFormat("Error occured for task:{0} Exception: {1} ", taskID, ex);
                }
                finally
                {
					// Quartz-scheduled tasks that are not immediate scans clear their flags,
					// resume the trigger group named by TaskID, and update last scan time and
					// schedule. All other tasks go through scanCompleted and the scan-time
					// history. This runs even when the scan threw.
					if (!mRequest.ScanImmediately && (mRequest.IsQSchedulerBased || mRequest.GetSchdulerType()==Keys.SCHEDULER_QUARTZ_BASED))
					{
						mRequest.setScanStatus(false);
						mRequest.setWorkerId("");

						QTaskScheduler.QuartzExtended.Instance.Scheduler.ResumeTriggerGroup(mRequest.TaskID.ToString());
						if (Logger.IsWarnEnabled) Logger.WarnFormat("QuartzExtended.Instance.Scheduler.ResumeTriggerGroup.TaskID: {0}",taskID); 
						mRequest.UpdateLastScanTimeToCurrentTime();
						mRequest.UpdateQuartzSchedulerOnSimpleScan();
					}
                    else
                    {
                        mRequest.scanCompleted();
                        mRequest.UpdateScanTimeHistory();                        
                    }
                    // Elapsed wall time covers module execution plus threshold, self-heal and
                    // submission steps.
                    span = new TimeSpan(DateTime.Now.Ticks - startTime.Ticks);
                    mRequest.Score = CalculateScore(mRequest, span);
                    bool staleScan = false;
                    // The comparison treats getScanInterval() as minutes. With a 5-minute
                    // interval, a run longer than 900 s is flagged stale; the flag is only logged.
                    if (span.TotalSeconds > mRequest.getScanInterval() * 60d * 3d)
                    {
                        staleScan = true;
                    }
                    if (Logger.IsDebugEnabled) Logger.DebugFormat("-#5- complete: taskID:{0} time:{1} score:{2} staleScan:{3}", taskID, span.Seconds, mRequest.Score, staleScan);
                    // Restored in finally, so the worker reports idle after both success and
                    // failure.
                    idle = true;
                }                

            }
            catch (System.Exception e)
            {
                if (Logger.IsFatalEnabled) Logger.Fatal("An error caught in NWorkerThread.Exectue().", e);
            }

        }

        /// <summary>
        /// Forces submission when self-healing is skipped, either for downtime or because the state
        /// is outside the target list. The argument only names the check in the log.
        /// </summary>
        private void Log_and_SetSubmit_Now(string CurrentCheckName)
        {
            if (Logger.IsDebugEnabled) Logger.DebugFormat("TaskID: {0} : {1}: DeviceOnDowntime OR StateNotInSHStates, skip the Selfhealing process", mRequest.TaskID, CurrentCheckName);
            mRequest.Submit = true;
        }

        /// <summary>
        /// Prints the self healing parameters in to the agent's debug log.
        /// </summary>
        private void LogSHParameters()
        {
            // The whole dump is wrapped so a failure while logging, such as a bad Base64 value,
            // cannot stop the scan.
            try
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("********************************************************************************");
                    Logger.DebugFormat("Starting to print Self-healing parameters and current state. Task ID: {0}", mRequest.TaskID);
                    Logger.DebugFormat("********************************************************************************");

                    // Scan on Failed setup :
                    Logger.DebugFormat("Retry Monitoring       :{0}", mRequest.PreRetryEnabled);
                    Logger.DebugFormat("Scan the service       :{0} times", mRequest.MaxPreRetries);
                    Logger.DebugFormat("Wait between each scan :{0} secons", mRequest.PreRetryInterval);
                    Logger.DebugFormat("");

                    // Remedies setup :
                    Logger.DebugFormat("Execute Self-Healing action       :{0}", mRequest.SHenabled);
                    Logger.DebugFormat("After executing Self-Healing wait :{0} Minutes.", mRequest.PauseAfterSH);
                    Logger.DebugFormat("Scan the service                  :{0} times.", mRequest.MaxPostRetries);
                    Logger.DebugFormat("Wait between each scan.           :{0} seconds", mRequest.PostRetryInterval);
                    Logger.DebugFormat("");

                    // Max Remedy Action setup :
                    Logger.DebugFormat("Limit number of Self-Healing actions to: {0} times per: {1} seconds. (In UI configured in: Minute Hours Days) ",
                                        mRequest.SHMaxCount, mRequest.SHMaxCountInterval);
                    Logger.DebugFormat("");

                    // Executions setup :
                    Logger.DebugFormat("Self-healing Type: (Executions is based on type)               :{0}", mRequest.SHType);
                    Logger.DebugFormat("Self-healing Selected Script                                   :{0}", mRequest.SHSelectedScript);
                    Logger.DebugFormat("Self-healing Service Name (used for: \"Service Restart Type\")   :{0}", mRequest.SHServiceName);
                    Logger.DebugFormat("Self-healing Script Command Line                               :{0}", mRequest.SHCommandLine);
                    if( mRequest.AutomationPolicySHParams!=null && mRequest.AutomationPolicySHParams.Count>0)
                    {
                        const string keyAutomationPolicyUUID="automationPolicyUUID";
                        const string keyTaskParameters="automationmanagertaskparameters";
                        if( mRequest.AutomationPolicySHParams.ContainsKey(keyAutomationPolicyUUID) )
                        {
                            Logger.DebugFormat("Self-healing Automation Policy UUID                            :{0}", mRequest.AutomationPolicySHParams[keyAutomationPolicyUUID]);
                        }
                        if( mRequest.AutomationPolicySHParams.ContainsKey(keyTaskParameters) )
                        {
                            // Task parameters are stored Base64-encoded and are decoded as UTF-8
                            // only for this log line.
                            Logger.DebugFormat("Self-healing Automation Policy Parameters                      :{0}", Utility.Base64DecodeUTF8( mRequest.AutomationPolicySHParams[keyTaskParameters] ) );
                        }
                    }
                    Logger.DebugFormat("Self-healing Results Output File Uncompressed Limit Size       :{0}", mRequest.SHResultsOutputFileUncompressedLimitSize);
                    Logger.DebugFormat("Self-healing Results Output Limit Size                         :{0}", mRequest.SHResultsOutputLimitSize);

                    // Conditions setup (When to execute Self-Healing) :
                    Logger.DebugFormat("Self-healing Target States: (When the status changes)          :{0}", mRequest.SHTargetStates);
                    Logger.DebugFormat("");
                    Logger.DebugFormat(" -- Self-healing States mapping: Failed: 5, Warning: 4, Normal: 3, Misconfigured: 6, Stale: 2");
                    Logger.DebugFormat("");

                    Logger.DebugFormat("---------------------------");
                    Logger.DebugFormat("Current self-healing state:");
                    Logger.DebugFormat("---------------------------");

                    // Self-Healing state.
                    Logger.DebugFormat("Self-healing current count:                                    :{0}", mRequest.SHCurrentCount);
                    Logger.DebugFormat("Self-healing post retry count:                                 :{0}", mRequest.PostRetryCount);
                    Logger.DebugFormat("Remediation In Progress: (Self healing action is In-Progress)  :{0}", mRequest.RemediationInProgress);


                    Logger.DebugFormat("********************************************************************************");
                    Logger.DebugFormat("Finished printing Self-healing parameters and state. Task ID: {0}", mRequest.TaskID);
                    Logger.DebugFormat("********************************************************************************");
                }   
            }
            catch (Exception e)
            {
                if (Logger.IsErrorEnabled) Logger.ErrorFormat(" *** ERROR *** Failed to print self healing parameters. Error: {0}", e.StackTrace);
            }
        }

        /// <summary>
        /// Downgrades SH_COMPLETED or SH_COMPLETEDWITHERRORS to SH_CONDITIONAL_FAILURE when the
        /// scanned state is still one of the target states, meaning the heal did not move the
        /// state. A null response or empty data returns early; other errors are caught and logged.
        /// </summary>
        private void ValidateSelfHealingFinalStatus(DTOResponse dtoResponse, string[] SHTargetStates)
        {
            try
            {
                if (dtoResponse == null)
                {
                    if (Logger.IsErrorEnabled) Logger.Error(" *** ERROR *** Failed to validate self healing final state. DTOResponse was null.");
                    return;
                }

                T_DataWithState[] tData = dtoResponse.GetDataWithState();
                if (tData == null || tData.Length == 0)
                {
                    return;
                }

				if (mRequest.ServiceID == (Int32)ISO_ServiceId.EventLog)
				{
					// For the event-log service every data entry is checked. An entry whose Cooked
					// array is null or empty is skipped and keeps its self-heal status.
					foreach (T_DataWithState tdata_WithState in tData)
					{
						if (tdata_WithState.Cooked != null && tdata_WithState.Cooked.Length > 0)
						{

							bool hasCWEL_LASTRECORD = false;
							foreach (T_CookedWithState tcwState in tdata_WithState.Cooked)
							{
								// Only the cooked row with ScanDetail CWEL_DESC and CookedData
								// CWEL_LASTRECORD (case-insensitive) marks an entry as the one
								// that carries the self-heal result.
								if (String.Compare(tcwState.ScanDetail, "CWEL_DESC", true) == 0 &&
									String.Compare(tcwState.CookedData, "CWEL_LASTRECORD", true) == 0)
								{
									hasCWEL_LASTRECORD = true;
									T_SelfHealStatus selfHealStatus = tdata_WithState.SelfHealing;
									if (selfHealStatus != null)
									{
										// The state is turned into a string to match the string
										// target list; for example, TaskState 5 matches "5".
										if (SHTargetStates.Contains(tdata_WithState.TaskState + ""))
											if (selfHealStatus.SelfHealStatus == RemediationKeys.SH_COMPLETED 
                                                || selfHealStatus.SelfHealStatus == RemediationKeys.SH_COMPLETEDWITHERRORS)
											{
												if (Logger.IsDebugEnabled) Logger.DebugFormat(" *** NOTE *** Resetting self-healing status from: {0} to: {1} because self-healing action did not change state of the event service.", selfHealStatus.SelfHealStatus, RemediationKeys.SH_CONDITIONAL_FAILURE);
                                                selfHealStatus.SelfHealStatus = RemediationKeys.SH_CONDITIONAL_FAILURE;
											}
									}
								}
							}
							// Entries with no such row lose their self-heal status, so only the
							// marked entry reports it.
							if (!hasCWEL_LASTRECORD)
							{
								tdata_WithState.SelfHealing = null; // remove
							}
						}
					}
				}
				else
				{
					// Other services must produce exactly one data entry; any other count leaves
					// every status unchanged.
					if (tData.Length != 1)
					{
						if (Logger.IsErrorEnabled) Logger.Error(" *** ERROR *** Failed to validate self healing state. More than one T_DataWithState object was present.");
						return;
					}
					T_DataWithState tdata_WithState = tData[0];

					// See if we have a state
					if (tdata_WithState != null && SHTargetStates != null)
					{
						T_SelfHealStatus selfHealStatus = tdata_WithState.SelfHealing;
						if (selfHealStatus != null)
						{
							if (SHTargetStates.Contains(tdata_WithState.TaskState + ""))
								if (selfHealStatus.SelfHealStatus == RemediationKeys.SH_COMPLETED 
                                    || selfHealStatus.SelfHealStatus == RemediationKeys.SH_COMPLETEDWITHERRORS)
								{
									if (Logger.IsDebugEnabled) Logger.DebugFormat(" *** NOTE *** Resetting self-healing status from: {0} to: {1} because self-healing action did not change state of the service.", selfHealStatus.SelfHealStatus, RemediationKeys.SH_CONDITIONAL_FAILURE);
                                    selfHealStatus.SelfHealStatus = RemediationKeys.SH_CONDITIONAL_FAILURE;
								}
						}
					}
				}
            }
            catch (Exception e)
            {
                if (Logger.IsErrorEnabled) Logger.ErrorFormat(" *** ERROR *** Failed to validate self healing state. Error: {0}", e.StackTrace);
            }
        }

        /// <summary>
        /// Returns an empty string whenever mRequest is null. A worker running Execute keeps its
        /// last request, so it still reports that request after finishing, with IsExecutingTask
        /// false.
        /// </summary>
        public string getObjectInfo()
        {
            string objInfo = "";
            if (mRequest != null)
            {
                objInfo = String.Format("ManagedThreadId:[{0}] ThreadState:[{1}] Priority:[{2}] IsAlive:[{3}] IsBackground:[{4}] IsThreadPoolThread:[{5}] WorkerThreadId:[{6}] TaskId:[{7}] IsExecutingTask:[{8}] StartTime:[{9}]", 
                                        mThread.ManagedThreadId, mThread.ThreadState, mThread.Priority, mThread.IsAlive, mThread.IsBackground, mThread.IsThreadPoolThread, mId, mRequest.TaskID.ToString()+mRequest.getSufStr(), !idle, startTime);
            }
            return objInfo;
        }

        /// <summary>
        /// Runs the threshold engine on the response, then carries the stored self-heal status over
        /// to the first data entry.
        /// </summary>
        private void CalculateThreshold(DTOResponse dtoResponse)
        {
            if (Logger.IsDebugEnabled) Logger.DebugFormat("TaskID: {0}: threadId :{1} CalculateThreshold() ", mRequest.TaskID.ToString(), getId());
            ThresholdEngine thresholdEngine = new ThresholdEngine();
            thresholdEngine.ProcessCooked(mRequest, dtoResponse);
            T_DataWithState[] data = dtoResponse.GetDataWithState();
            // Only the first entry receives it, and only if that entry has no self-heal status of
            // its own, so a fresh status from the module wins.
            if (mRequest.SelfhealStatus != null && data != null && data.Length > 0 && data[0] != null && data[0].SelfHealing == null)
                data[0].SelfHealing = mRequest.SelfhealStatus;     // the last self-healing action's status goes with the next submitted result

        }

        /// <summary>
        /// Hands the request and response to Remediate.LaunchHealing. Submit is not set here, so
        /// submission depends on the value left in mRequest.Submit.
        /// </summary>
        public void Selfheal(DTOResponse dtoResponse)
        {
            if (Logger.IsDebugEnabled) Logger.DebugFormat("SH: Selfheal: TaskID: {0}", mRequest.TaskID.ToString());
            Remediate selfheal = new Remediate();
            selfheal.LaunchHealing(mRequest, dtoResponse);
        }

        /// <summary>
        /// Set the scan interval according to pre-retry params
        /// </summary>
        /// <returns>true if pre-retry active, false otherwise</returns>
        private bool IsPreRetryInProcess()
        {
            // Example with MaxPreRetries 3: counts 0, 1 and 2 become 1, 2 and 3, each returning
            // true; at count 3 it returns false. The counter goes back to 0 only when a result is
            // submitted.
            if ((mRequest.PreRetryEnabled && mRequest.MaxPreRetries > 0) && (mRequest.PretRetryCount < mRequest.MaxPreRetries))
            {
                mRequest.PretRetryCount++;
                if (Logger.IsDebugEnabled) Logger.DebugFormat("TaskId: {0}, Pre re-try count = {1}", mRequest.TaskID, mRequest.PretRetryCount);
                // Switches the task to its pre-retry interval so the next scan comes sooner, and
                // holds this result back.
                mRequest.setScanInterval(mRequest.PreRetryInterval, DTORequest.ScanIntervalType.PRE);
                mRequest.Submit = false;
                return true;

            }
            return false;
        }

        /// <summary>
        /// Check if the device state is within the list of target states
        /// </summary>
        /// <returns>true if within list of target states, false otherwise</returns>
        private bool DeviceState_IsInTargetStateList()
        {
            // Downtime returns false without touching interval or Submit; the caller then forces
            // submission.
            if (IsDeviceUnderDowntime())
            {
                return false;
            }

            // With no target list it also returns false and leaves the interval unchanged.
            if (mRequest.SHTargetStates == null)
            {
                if (Logger.IsDebugEnabled) Logger.DebugFormat("TaskID: {0}, SH target state(s) is empty", mRequest.TaskID.ToString());
                return false;
            }

            foreach (string state in mRequest.SHTargetStates)
            {
                int iState = -1;
                // Entries that are not integers are logged and skipped; the remaining entries are
                // still checked.
                if (Int32.TryParse(state, out iState))
                {
                    // A match is either an exact state or any pairing inside the misconfiguration
                    // group.
                    if (iState == mRequest.CurrentState || ValidateForMisconfigState(mRequest.CurrentState, iState))
                    {
                        if (Logger.IsDebugEnabled) Logger.DebugFormat("TaskID: {0}, Current state:{1} is in the list of SH target states", mRequest.TaskID.ToString(), mRequest.CurrentState.ToString());
                        return true;
                    }
                }
				else
				{
    				Logger.WarnFormat("TaskID: {0},IsInTargetStateList(): Unable to parse the SHState", mRequest.TaskID);
				}
            }

            // No target matched, so the task returns to its normal interval and this result is
            // submitted.
            mRequest.setScanInterval(mRequest.ActualScanInterval, DTORequest.ScanIntervalType.ACTUAL);
            mRequest.Submit = true;

            if (Logger.IsDebugEnabled) Logger.DebugFormat("TaskID: {0}, Current state:{1} is not in the list of SH target states", mRequest.TaskID.ToString(), mRequest.CurrentState.ToString());
            return false;
        }

        /// <summary>
        /// Check if the device is under downtime 
        /// </summary>
        /// <returns>true if under downtime , false otherwise</returns>
        private bool IsDeviceUnderDowntime()
        {
            if (mRequest.DeviceUnderDownTime)
            {
                Logger.WarnFormat("TaskID: {0}, CheckDeviceUnderDowntime(): Return TRUE", mRequest.TaskID);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Validate if the target state is misconfigured state and check if the current status of monitor
        /// is among any of the upgradable state(Normal/Warning/Fail) 
        /// This validation is added to reduce iteration in checking SHtargetState 
        /// </summary>
        private bool ValidateForMisconfigState(int _CurrentState, int iState)
        {
            // iState Values
            // Failed      = 5,
            // Warning     = 4,
            // Normal      = 3,
            // Misconfigured = 6,
            //SuspectedAlias = 8,
            //SuspectedProcessName = 9,

            if ((iState == 6 || iState == 8 || iState == 9) && (_CurrentState == 6 || _CurrentState == 8 || _CurrentState == 9))
            {
                if (Logger.IsDebugEnabled) Logger.DebugFormat("TaskID: {0}, IsSHEnabledForMisconfigState(): True", mRequest.TaskID.ToString());
                return true;
            }

            return false;

        }


        /// <summary>
        /// Decides whether to launch a heal. With SHMaxCount 3 and SHMaxCountInterval 3600, a batch
        /// started 4000 s ago returns true whatever the count. If it started 100 s ago, count 2
        /// returns true and count 3 returns false. If self-healing is off, it returns false and
        /// changes nothing.
        /// </summary>
        private bool IsSHrequired(DTOResponse dtoResponse)
        {
            bool retVal = false;

            // Check if the Self-healing rule is enabled and don't reach your max count
            if (mRequest.SHenabled && DeviceState_IsInTargetStateList())
            {

                if (mRequest.SHBatchStartTm != null)
                {
                    TimeSpan tSpan = DateTime.Now.Subtract((DateTime)mRequest.SHBatchStartTm);
                    if (tSpan.TotalSeconds >= mRequest.SHMaxCountInterval)
                    {
                        retVal = true;
                    }

                    if (Logger.IsDebugEnabled)
                        Logger.DebugFormat("SH: IsSHrequired: TaskID:{0} SHTmDiff:{1}sec SHMaxCountInterval:{2}",
                                            mRequest.TaskID, tSpan.TotalSeconds, mRequest.SHMaxCountInterval);
                }

                if (Logger.IsDebugEnabled)
                    Logger.DebugFormat("SH: IsSHrequired: TaskID:{0} SHCurrentCount:{1} SHMaxCount:{2} ",
                                        mRequest.TaskID, mRequest.SHCurrentCount, mRequest.SHMaxCount);

                if (!retVal && (mRequest.SHCurrentCount < mRequest.SHMaxCount))
                {
                    retVal = true;
                }
            }

            // Self-healing was enabled but not needed: the task goes back to its normal interval,
            // drops any carried status, and submits.
            if (mRequest.SHenabled && !retVal)
            {
                // SHMaxCount reached, reset scan to the actual scan interval       // Case 147649
                mRequest.setScanInterval(mRequest.ActualScanInterval, DTORequest.ScanIntervalType.ACTUAL);
                mRequest.SelfhealStatus = null;
                mRequest.Submit = true;

                Logger.TraceFormat("SH: IsSHrequired: TaskID:{0} Ending Self-heal", mRequest.TaskID);
            }

            return retVal;

        }


		/// <summary>
		/// When a batch start exists and either the count limit or the interval has been reached,
		/// this writes an SH_MAXRETRIESREACHED status onto the first data entry and forces Submit.
		/// Empty data throws inside the try, and it returns false.
		/// </summary>
		private bool IsMaxSHperIntervalReach(ref DTOResponse dtoResponse)
		{
			try
			{
				if (mRequest.SHBatchStartTm != null)
				{
					TimeSpan tSpan = DateTime.Now.Subtract((DateTime)mRequest.SHBatchStartTm);

					if (Logger.IsDebugEnabled)
						Logger.DebugFormat("SH: IsMaxSHperIntervalReach: TaskID:{0} SHCurrentCount:{1} SHMaxCount:{2} SHTmDiff:{3}sec SHMaxCountInterval:{4}",
										   mRequest.TaskID, mRequest.SHCurrentCount, mRequest.SHMaxCount, tSpan.TotalSeconds, mRequest.SHMaxCountInterval);

					if (mRequest.SHCurrentCount >= mRequest.SHMaxCount || tSpan.TotalSeconds >= mRequest.SHMaxCountInterval)
					{
						if (Logger.IsDebugEnabled)
							Logger.DebugFormat("SH: TaskID: {0}, Stop condition reached", mRequest.TaskID);

						T_DataWithState[] tData = dtoResponse.GetDataWithState();
						T_DataWithState dataWithSH = tData[0];

						T_SelfHealStatus selfHealingSts = new T_SelfHealStatus();
						selfHealingSts.Message = "Max Selfheal count: " + mRequest.SHMaxCount.ToString() + " per " + mRequest.SHMaxCountInterval.ToString() + "seconds is reached. First SH start time:" + mRequest.SHBatchStartTm;
						selfHealingSts.SelfHealStatus = RemediationKeys.SH_MAXRETRIESREACHED;
						selfHealingSts.NumberOfRetries = mRequest.SHCurrentCount;
						selfHealingSts.SelfHealType = mRequest.SHType;
                        // For the restartservice type the detail is the service name; any other
                        // type reports the selected script.
                        selfHealingSts.SelfHealTypeDetail = (mRequest.SHType == "restartservice") ? mRequest.SHServiceName : mRequest.SHSelectedScript;
                        dataWithSH.SelfHealing = selfHealingSts;

                        // The changed entry is written back through the response's own conversion
                        // so the new self-heal status is part of what is submitted.
                        dtoResponse.Tdata_2_TdataWithState(dataWithSH);

                        if (Logger.IsWarnEnabled)
                            Logger.WarnFormat("TaskID: {0}, Max Selfheal count: {1} per {2} seconds is reached. First SH start time:{3}",
                                              mRequest.TaskID, mRequest.SHMaxCount.ToString(), mRequest.SHMaxCountInterval.ToString(), mRequest.SHBatchStartTm);

                        mRequest.Submit = true;
                        return true;
                    }
                    else
                    {
                        if (Logger.IsDebugEnabled) Logger.DebugFormat("SH: TaskID: {0}, IsMaxSHperIntervalReach: false", mRequest.TaskID);
                    }
                }

            }
            catch (Exception e)
            {
                if (Logger.IsErrorEnabled) Logger.ErrorFormat("TaskID: {0} IsMaxSHperIntervalReach() encountered an exception {1} ", mRequest.TaskID, e);
            }
            return false;
		}

        /// <summary>
        /// Check if after executing the pre-retries and post-retries, device status is still same
        /// Reset scan interval to the actual scan interval
        /// </summary>
        private void CheckScanInterval()
        {
            if ((mRequest.MaxPreRetries > 0 && mRequest.MaxPreRetries <= mRequest.PretRetryCount && !mRequest.SHenabled)
                ||
                (mRequest.MaxPostRetries > 0 && mRequest.MaxPostRetries <= mRequest.PostRetryCount && mRequest.SHenabled))
            {
                if (Logger.IsWarnEnabled) Logger.WarnFormat("TaskID: {0}, Reset the scan interval to actual task scan interval", mRequest.TaskID.ToString());
                mRequest.setScanInterval(mRequest.ActualScanInterval, DTORequest.ScanIntervalType.ACTUAL);
                mRequest.SelfhealStatus = null;
                mRequest.Submit = true;
            }
        }
	}
}
