/*
 * Keeps a table of remote execution and management tasks fetched from the server, and hands each
 * one either straight to a worker thread or to a Quartz-based scheduler. Refreshes are requested
 * by check-config events, new session ids and XMPP update messages. Each request is queued onto
 * one triggered thread, which calls the server and merges the results into the table while holding
 * a lock on it. ProcessTasks later walks the table: it unschedules tasks flagged for deletion, and
 * schedules or dispatches the rest. When a scheduled job fires, UpdateFromQTrigger sends its
 * request to a worker from the shared pool.
 */
using log4net.Layout;
using dradaria.agent.framework;
using dradaria.agent.framework.rpc;
using dradaria.agent.factory;
using System.Collections;
using dradaria.agent.framework.util;
using System;
using System.Text;
using QTaskScheduler;
using Quartz;
using System.Collections.Generic;
using System.Threading;
using dradaria.agent.framework.xmpp;
using dradaria.agent.framework.serverproxy;
using System.Net.Sockets;

namespace dradaria.agent.controller
{
    /// <summary>
    /// Rebuilds its own task state from server replies; the shared pieces are the static
    /// first-fetch flag, the thread pool passed in and the singletons it subscribes to.
    /// </summary>
    public class RemoteTaskHandler
    {
        /// <summary>
        /// One static logger serves every instance, and null is passed for both layouts.
        /// </summary>
        private readonly static AgentLog logger = new AgentLog(log4net.LogManager.GetLogger(typeof(RemoteTaskHandler)), (ILayout)null, (ILayout)null);

        /// <summary>
        /// Static, so it is shared by every instance. UpdateRemoteExecutionTasks sets it after a
        /// server fetch made while status is Normal or STOP_WAITING, even when that fetch returned
        /// nothing. OnNewCheckConfigDataReceived and the retry thread both read it to decide
        /// whether another full fetch is still needed.
        /// </summary>
        static bool alreadyProcessedFirstCheckConfig = false; // Once that has been set to true it should never revert to false;
        /// <summary>
        /// Travels as the first element of the queued argument. All makes ExecuteUpdateTasks run
        /// both fetches, while RemoteTunnel matches neither of its checks, so queuing it fetches
        /// nothing.
        /// </summary>
        public enum RealtimeTaskType
        {
            RemoteTunnel = 0,
            RemoteExecutionTask=1,
            ManagementTask=2,
            All=3
        }
        /// <summary>
        /// Passed to getRemoteExecutionTaskList. It stays true until a fetch returns jobs with no
        /// result error and no per-job exception, so every fetch until then is made in startup
        /// mode.
        /// </summary>
        protected bool mIsStartUp = true;
        /// <summary>
        /// The same startup flag, used for management task fetches; GetManagementTasks receives it
        /// and UpdateManagementTasks clears it under the same conditions.
        /// </summary>
        protected bool mIsStartUp_ManagementTask = true;
        /// <summary>
        /// Keyed by the task id as a string, with DTORequest values, and holds both remote
        /// execution and management tasks. Every access in this class is made inside
        /// lock(mTaskTable).
        /// </summary>
        private Hashtable mTaskTable = new Hashtable();

        /// <summary>
        /// Volatile because the update thread and the retry thread both read and write it. It keeps
        /// UpdateRemoteExecutionTasks from starting a second retry thread while one is sleeping.
        /// </summary>
        private volatile bool retryThreadStarted = false;
        /// <summary>
        /// Set by Stop and polled by the delay loop in StartQuartzScheduler, so a stop during the
        /// start delay ends the wait and skips starting the scheduler.
        /// </summary>
        private bool mIsStopping = false;

        private NThreadPool mThreadPool = null;
        private TriggeredThreadUsingDelegates updateTasksThread = null;

        /// <summary>
        /// The pool is used only by SendToNWorkerThread. Subscribing to the three singleton events
        /// means those singletons keep a reference to this instance.
        /// </summary>
        public RemoteTaskHandler(NThreadPool pThreadPool)
        {
            this.mThreadPool = pThreadPool;

            // Every item enqueued by UpdateTasks runs through ExecuteUpdateTasks on this one
            // thread, so fetches requested through it run one after another and never
            // concurrently.
            this.updateTasksThread = new TriggeredThreadUsingDelegates("Remote TH Update Tasks");
            this.updateTasksThread.Logger = logger;
            this.updateTasksThread.ExecuteTask += new ExecuteTaskDelegate(ExecuteUpdateTasks);

            // Session changes trigger a full refresh through NewSessionIdReceived.
            StatusMachine.Instance.NewSessionIdReceived += new NewSessionIdReceivedEventHandler(this.NewSessionIdReceived);

            // Server push messages arrive through OnXmppUpdate.
            HttpBindClient.Instance.GetXMPPEventHandler().XmppUpdate += new XMPPEvents.XmppUpdateHandler(OnXmppUpdate);

            // Check-config results decide which task kinds get refreshed.
            CheckConfigAdapter.Instance.NewCheckConfigDataReceived += new CheckConfigAdapter.NewCheckConfigDataReceivedEventHandler(OnNewCheckConfigDataReceived);
        }

        /// <summary>
        /// Removing a newly built delegate still detaches the handler, because delegate removal
        /// matches on target and method rather than on the delegate instance.
        /// </summary>
        ~RemoteTaskHandler()
        {
            StatusMachine.Instance.NewSessionIdReceived -= new NewSessionIdReceivedEventHandler(this.NewSessionIdReceived);
            HttpBindClient.Instance.GetXMPPEventHandler().XmppUpdate -= new XMPPEvents.XmppUpdateHandler(OnXmppUpdate);
        }
        
        /// <summary>
        /// Queues a refresh for each matching entry, so an array that repeats a type queues
        /// repeated refreshes, and types other than the two checked are ignored. Management
        /// refreshes keep the incoming isXMPP value. Remote execution refreshes are queued only
        /// until the first successful fetch, and always as non-XMPP.
        /// </summary>
        private void OnNewCheckConfigDataReceived(CheckConfigAdapter.ConfigType[] configTypes, Boolean isXMPP)
        {
            if (logger.IsInfoEnabled) logger.Info("OnNewCheckConfigDataReceived - begin");

            foreach (CheckConfigAdapter.ConfigType type in configTypes)
            {
                if (type == CheckConfigAdapter.ConfigType.ManagementTask)
                {
                    UpdateTasks(RemoteTaskHandler.RealtimeTaskType.ManagementTask, isXMPP);
                }
                else if (type == CheckConfigAdapter.ConfigType.RemoteExecutionTask)
                {
                    if (!alreadyProcessedFirstCheckConfig)
                    {
                        if (logger.IsInfoEnabled) logger.Info("OnNewCheckConfigDataReceived - querying for a full remoteExecutionTaskList");
                        // Passing false asks the server for the list the non-XMPP way, which
                        // together with mIsStartUp gives the full first-run list.
                        UpdateTasks(RemoteTaskHandler.RealtimeTaskType.RemoteExecutionTask, false);
                    }
                    else
                    {
                        if (logger.IsDebugEnabled) logger.Info("OnNewCheckConfigDataReceived - already processed remote execution tasks");
                    }
                }
            }

            if (logger.IsInfoEnabled) logger.Info("OnNewCheckConfigDataReceived - end");
        }

        /// <summary>
        /// Copies the values and then iterates the copy, so removing entries from mTaskTable inside
        /// the loop does not disturb the enumeration. The lock is held for the whole pass, so a
        /// fetch merging new jobs waits until the pass ends. Each request has its own try, so one
        /// failure does not stop the others.
        /// </summary>
        public void ProcessTasks()
        {
            DTORequest[] lTasks;
            lock (mTaskTable)
            {
                // making a copy that should be fairly fast
                lTasks = new DTORequest[mTaskTable.Values.Count];
                // The array is sized to Count inside the same lock, so the copy cannot overflow
                // it.
                mTaskTable.Values.CopyTo(lTasks, 0);

                foreach (DTORequest request in lTasks)
                {
                    try
                    {
                        int lTaskId = request.TaskID;

                        //check for deleted task and remove from schedular
                        if (request.isFlaggedForDeletion())
                        {
                            // Handles a task flagged by the fetch code: it is taken off the
                            // scheduler and cleaned up here, and the rest of the loop body is
                            // skipped.
                            try
                            {
                                if (logger.IsWarnEnabled)
                                {
                                    logger.WarnFormat("Removing task from scheduler which has been marked for deletion. Task ID: [ {0} ]", lTaskId);
                                }

                                // The entry is read by id before it might be removed below;
                                // TaskCleanUp receives this table entry, not the loop element.
                                DTORequest dtoRequest = (DTORequest)mTaskTable[lTaskId.ToString()];

                                // A missing Status parameter makes ToString throw here; the catch
                                // below logs the error and moves to the next task.
                                Boolean isTaskDeleted = request.getTaskParameter()["Status"].ToString().Equals("deleted", StringComparison.OrdinalIgnoreCase);
                                string enabled = (string)request.getTaskParameter()["enabled"];
                                // Only a non-empty value equal to "false" in any case counts as
                                // disabled. For example null, "", "true" or "no" all leave the
                                // task enabled, while "FALSE" disables it.
                                Boolean isTaskEnabled = !String.IsNullOrEmpty(enabled) && enabled.Equals("false", StringComparison.OrdinalIgnoreCase) ? false : true;

                                // A disabled task that is not deleted loses its deletion flag and
                                // becomes suspended, so later passes skip it at the suspended
                                // check while it stays in the table. A deleted task is removed
                                // from the table.
                                if (!isTaskDeleted && isTaskEnabled == false)
                                {
                                    if (logger.IsWarnEnabled)
                                    {
                                        logger.WarnFormat("Task ID: [{0}] is disabled. Removing it from the scheduler, but keeping it in the task table", request.TaskID);
                                    }

                                    request.setFlaggedForDeletion(false);
                                    request.setFlaggedAsSuspended(true);
                                }
                                else
                                {
                                    mTaskTable.Remove(lTaskId.ToString());
                                }

                                // Both paths unschedule the task and run module cleanup.
                                QSchedulerUtil.RemoveTaskFromQSchedule(request, Keys.Q_REMOTEEXECUTION_TASK);
                                TaskCleanUp(dtoRequest);

                                  continue;
                            }
                            catch (Exception ex)
                            {
                                if (logger.IsErrorEnabled) { logger.ErrorFormat("TaskiD: {0}, Failed to remove invalid execution task from queue. Exception: {1} ", lTaskId, ex); }
                                continue;
                            }
                        }

                        // Suspended tasks and tasks with a scan in progress stay in the table
                        // untouched until a later pass.
                        if ((!request.isFlaggedAsSuspended()) && (!request.ScanInProgress()))
                        {
                            // An immediate task is dispatched now and kept in the table. Later
                            // passes reach it again, and only the suspended and scan checks above
                            // hold it back.
                            if (ExecuteImmediate(request))
                            {
                                SendToNWorkerThread(request, "ProcessTasks()");
                            }
                            else
                            {
                                // The finally below removes the entry from the table whether
                                // scheduling succeeded, failed, or the task was sent on as
                                // expired. From then on the scheduler, not the table, carries the
                                // task.
                                try
                                {
                                    try
                                    {
                                        QSchedulerUtil.AddTask2QSchedule(request, Keys.Q_REMOTEEXECUTION_TASK, true);
                                    }
                                    catch (Exception ex)
                                    {
                                        // handle exception here (when task is expired when sent to AddTask2QSchedule it causes exception)
                                        try
                                        {

                                            // Logged at error level without checking
                                            // IsErrorEnabled, unlike most other calls.
                                            logger.ErrorFormat("ProcessTasks: TaskID:{0} exception caught: {1}", request.TaskID, ex.Message);
                                            SchedulerException schedulerException = ex as SchedulerException;
                                            if (schedulerException != null && schedulerException.ErrorCode == 100) { // signals a task with an expiry that was not scheduled
                                                string expiryTimeStr = request.getTaskParameter()[Keys.TASK_EXPIRY].ToString();
                                                int expiryTimeInt = 0;
                                                // TryParse leaves 0 when parsing fails, for example
                                                // with "abc", and 0 then blocks the dispatch below.
                                                // A missing expiry entry throws at the ToString
                                                // above instead, and the inner catch logs it.
                                                int.TryParse(expiryTimeStr, out expiryTimeInt);
                                                
                                                bool bRunOnceOrLater = IsRunOnceOrLater(request);
                                                logger.InfoFormat("ProcessTasks: TaskID:{0} bRunOnceOrLater:{1} expiry:{2}", request.TaskID, bRunOnceOrLater, expiryTimeInt);

                                                // Example: a run-once task whose expiry parses to 30
                                                // is sent to a worker now, while a recurring task,
                                                // or one whose expiry parses to 0, is dropped and
                                                // only logged.
                                                if (bRunOnceOrLater && expiryTimeInt > 0)
                                                { // only run once - or later - tasks can expire, and those should be processed since if not, they could be skipped
                                                    SendToNWorkerThread(request, "ProcessTasks()");
                                                }
                                            }
                                        }
                                        catch (Exception ex2) {
                                            logger.ErrorFormat("ProcessTasks: TaskID:{0} exception caught while handling expired task: {1}", request.TaskID, ex2.Message);
                                        }

                                    }
                                }
                                finally
                                {
                                    // remove the record from the task table
                                    mTaskTable.Remove(lTaskId.ToString());
                                }
                            }
                        }
                    } catch(Exception e) {
                        // Clears the request's scan status before logging, so the scan check does
                        // not keep holding back a request that failed mid-pass.
                        request.setScanStatus(false);
                        if (logger.IsErrorEnabled)
                            logger.Error(e, e);
                    }
                }
                lTasks = null;
            }
        }

        /// <summary>
        /// Returns on the first schedule it sees and never inspects the schedule itself. An empty
        /// Schedules list gives false whatever the parameters say. With at least one schedule, the
        /// result is true only when RemoteExecutionType equals "remotecontrol" in any case. If that
        /// parameter is missing, calling Equals on null throws to the caller.
        /// </summary>
        private bool ExecuteImmediate(DTORequest request)
        {
            foreach (DTO_Request_Schedule schedule in request.Schedules)
            {
                if (((String)request.getTaskParameter()["RemoteExecutionType"]).Equals("remotecontrol", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                } else {
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// Queues a full refresh of both task kinds, as non-XMPP, only when status is Normal or
        /// Tunnel_Disconnected and the new session belongs to the NCP_SERVER proxy. Any other
        /// combination is only logged.
        /// </summary>
        private void NewSessionIdReceived(Object sender, ServerProxyType ProxyType)
        {
            // Get new tasks
            if(logger.IsInfoEnabled)logger.InfoFormat("NewSessionIdReceived: StatusMachine.Instance.Status={0}, ProxyType={1}", StatusMachine.Instance.Status.ToString(), ProxyType.ToString());
            if (StatusMachine.Instance.Status == AgentStatus.Normal || StatusMachine.Instance.Status == AgentStatus.Tunnel_Disconnected)
            {
                if (ProxyType == ServerProxyType.NCP_SERVER)
                {
                    UpdateTasks(RemoteTaskHandler.RealtimeTaskType.All, false);
                }
            }

        }

        /// <summary>
        /// Starts the update thread first and then the scheduler. StartQuartzScheduler can sleep
        /// for the configured delay, so Start blocks for that long. A failure is logged and
        /// rethrown, and the update thread is left running if it had already started.
        /// </summary>
        public void Start()
        {
            if(logger.IsWarnEnabled)logger.Warn("TaskHandler.Start() begin");
            try
            {
                this.updateTasksThread.Start();
                StartQuartzScheduler();
            }
            catch (Exception ex)
            {
                if(logger.IsErrorEnabled)logger.Error("Failed starting the RemoteTaskHandler's ThriggeredThreadUsingDelegates: " + ex);
                throw;
            }
            if (logger.IsWarnEnabled) logger.Warn("TaskHandler.Start() end");
        }

        /// <summary>
        /// mIsStopping is set before anything else, so a start delay running on another thread ends
        /// within one sleep step and never starts the scheduler.
        /// </summary>
        public void Stop()
        {
            if(logger.IsWarnEnabled)logger.Warn("TaskHandler.Stop() begin");

            this.mIsStopping = true;
            this.updateTasksThread.Stop();
            StopQuartzScheduler();

			if(logger.IsWarnEnabled)logger.Warn("TaskHandler.Stop() end");
        }

        /**
        ** Request for a task to be updated from server.
        **/
        public void UpdateTasks(RemoteTaskHandler.RealtimeTaskType taskType, Boolean isXmpp)
        {
            // Logs the request at info level and on the remote-control trace.
            if (logger.IsInfoEnabled) logger.InfoFormat("UpdateTasks(taskType={0}, isXmpp={1}) : Begin", taskType.ToString(), isXmpp.ToString());
            logger.RemoteControlGlobalTraceFormat("UpdateTasks(taskType={0}, isXmpp={1})", taskType.ToString(), isXmpp.ToString());

            // Only enqueues the work; the fetch happens later when the update thread calls
            // ExecuteUpdateTasks. Element order matters: index 0 must hold the task type and index
            // 1 the bool.
            this.updateTasksThread.Enqueue(new object[] { taskType, isXmpp });

            if (logger.IsDebugEnabled) logger.DebugFormat("RemoteTaskHandler.updateTasks(taskType={0}, isXmpp={1}) : End", taskType.ToString(), isXmpp.ToString());
        }

        /// <summary>
        /// Runs on the update thread. A bad element falls back to a default: a wrong type at index
        /// 0 gives All, so both fetches run, and a wrong type at index 1 gives false. If arg is not
        /// an object[], the cast on the next line throws outside both try blocks. Remote execution
        /// tasks are always fetched before management tasks.
        /// </summary>
        private void ExecuteUpdateTasks(Object arg)
        {
            object[] args = (object[])arg;

            RemoteTaskHandler.RealtimeTaskType taskType;
            bool isXmpp;

            try
            {
                taskType = (RemoteTaskHandler.RealtimeTaskType)args[0];
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled) logger.Error("Error getting the taskType argument in ExecuteUpdateTasks(...): " + e);
                taskType = RealtimeTaskType.All;
            }

            try
            {
                isXmpp = (bool)args[1];
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled) logger.Error("Error getting the isXmpp argument in ExecuteUpdateTasks(...): " + e);
                isXmpp = false;
            }
            
            if (logger.IsInfoEnabled) logger.InfoFormat("ExecuteUpdateTasks(taskType={0}, isXmpp={1}) : Begin", taskType.ToString(), isXmpp.ToString());

            if (taskType == RemoteTaskHandler.RealtimeTaskType.RemoteExecutionTask || taskType == RealtimeTaskType.All)
            {
                UpdateRemoteExecutionTasks(isXmpp);
            }
            if (taskType == RemoteTaskHandler.RealtimeTaskType.ManagementTask || taskType == RealtimeTaskType.All)
            {
                UpdateManagementTasks();
            }

            if (logger.IsDebugEnabled) logger.Debug("RemoteTaskHandler.ExecuteUpdateTasks : End");
        }

       

        /// <summary>
        /// Body of the retry thread. It waits between 15 and 30 minutes; Random.Next excludes its
        /// upper bound, so the longest wait is 30 minutes minus 1 ms. It then fetches again only if
        /// no other fetch has set alreadyProcessedFirstCheckConfig. This fetch runs on its own
        /// thread, so it can overlap fetches on the update thread; table access stays under the
        /// table lock.
        /// </summary>
        private void Redo_UpdateRemoteExecutionTasks()
        {
            if (logger.IsDebugEnabled) logger.Info("Redo_UpdateRemoteExecutionTasks started");
            try
            {
                // wait at least 15 minutes, max 30 minutes
                int waitTimeMin = 15 * 60 * 1000;
                int waitTimeMax = 30 * 60 * 1000;
                // A new Random per call is seeded from the clock.
                Random rnd = new Random();
                int waitTime = rnd.Next(waitTimeMin, waitTimeMax);
                if (logger.IsInfoEnabled) logger.InfoFormat("Redo_UpdateRemoteExecutionTasks - will sleep for {0} seconds", (waitTime/1000));
                Thread.Sleep(waitTime);

                // retry if another updateRemoteExecutionTasks has not already succeeded
                if (!alreadyProcessedFirstCheckConfig)
                {
                    if (logger.IsInfoEnabled) logger.Info("Redo_UpdateRemoteExecutionTasks - trying again");
                    // if success for some reason - e.g. another thread triggered by a check config, 
                    // or manually, then alreadyProcessedFirstCheckConfig will be set to true, 
                    // and if we still need to run again - we will set retryThreadStarted to false
                    retryThreadStarted = false;
                    // The flag is cleared just before this call, so if status is still wrong, the
                    // call can start the next retry thread. The result is a chain of retries, each
                    // sleeping its own random interval.
                    UpdateRemoteExecutionTasks(false);
                    if (logger.IsInfoEnabled) logger.Info("Redo_UpdateRemoteExecutionTasks - trying again DONE");
                }
                else
                {
                    if (logger.IsInfoEnabled) logger.Info("Redo_UpdateRemoteExecutionTasks - Not trying again - already done");
                }


            }
            catch (Exception ex)
            {
                if (logger.IsErrorEnabled) logger.ErrorFormat("Redo_UpdateRemoteExecutionTasks: exception caught:{0}", ex.Message);
                retryThreadStarted = false; // ensure that thread can start again - perhaps
            }
        }

        /// <summary>
        /// Asks the server only while status is Normal or STOP_WAITING. Otherwise it starts one
        /// retry thread, but only before the first successful fetch. Jobs that come back are
        /// merged: deleted or disabled jobs are unscheduled or flagged, immediate jobs are
        /// dispatched, in-progress persisted run-once jobs are skipped, and the rest are stored for
        /// ProcessTasks.
        /// </summary>
        private void UpdateRemoteExecutionTasks(Boolean isXmpp)
        {
            RemoteExecutionTaskListResult taskListResult = null;
            ServerProxy dte = ServerProxy.Instance;
            // Get remote exe tasks from server.

            if ((StatusMachine.Instance.Status == AgentStatus.Normal) || (StatusMachine.Instance.Status == AgentStatus.STOP_WAITING))
            {
                if (logger.IsInfoEnabled) logger.Info("UpdateRemoteExecutionTasks START");
                // mIsStartUp is passed as the startup argument, so it stays in startup mode until
                // a clean merge clears it below.
                taskListResult = dte.getRemoteExecutionTaskList(mIsStartUp, isXmpp); // by default getting all tasks on the first run - not xmpp
                if (logger.IsInfoEnabled) logger.Info("UpdateRemoteExecutionTasks AgentStatus:NORMAL");

                // Status is checked again after the call, so the first-fetch flag is set only if
                // the agent is still in an accepted status once the server replies.
                if ((StatusMachine.Instance.Status == AgentStatus.Normal) || (StatusMachine.Instance.Status == AgentStatus.STOP_WAITING))
                {
                    alreadyProcessedFirstCheckConfig = true;
                }
            }
            else
            {
                // if first and has never been succesfully processed - then start a thread to try again
                try
                {
                    // Only before the first successful fetch, and only when no retry thread is
                    // already waiting.
                    if (!alreadyProcessedFirstCheckConfig && !retryThreadStarted)
                    {
                        // must avoid that another thread stars - so that we end up with many threads
                        retryThreadStarted = true;

                        if (logger.IsInfoEnabled) logger.InfoFormat("UpdateRemoteExecutionTasks getRemoteExecutionTaskList not successful: agentStatus:{0} will retry later", StatusMachine.Instance.Status);

                        Thread redoThread = new Thread(new ThreadStart(Redo_UpdateRemoteExecutionTasks));
                        redoThread.Start();

                    }

                }
                catch (Exception ex)
                {
                    if (logger.IsInfoEnabled) logger.InfoFormat("UpdateRemoteExecutionTasks exception caught:{0}", ex.Message);
                }
            }

            // Get all remote exe tasks.
            // If already deleted, delete it from task table.
            // Add it to task table.
            Boolean lIsExceptionFound = false;

            // A null result or null job list merges nothing and leaves mIsStartUp true, so the
            // next fetch is again made in startup mode.
            if (taskListResult != null && taskListResult.jobs != null)
            {
                lIsExceptionFound = false;
                lock (mTaskTable)
                {
                    foreach (T_RemoteExecutionTask job in taskListResult.jobs)
                    {
                        // Taken from the raw job so the error log below still has an id when
                        // building the request fails.
                        String lTaskId = job.RemoteExecutionTaskID.ToString();

                        try
                        {
                            DTORequest request = DTORequestBuilder.BuildRemoteTaskRequest(job);

                            // Debug dump of every parameter and schedule. It has its own try, so a
                            // logging error does not skip the job.
                            if (logger.IsDebugEnabled)
                            {
                                try
                                {
                                    StringBuilder sb = new StringBuilder();
                                    IDictionaryEnumerator enumerator = request.getTaskParameter().GetEnumerator();
                                    while (enumerator.MoveNext())
                                    {
                                        sb.Append(String.Format("({0}/{1})\n", enumerator.Key, Utility.ParamObfuscator(null, enumerator.Key, enumerator.Value)));
                                    }

                                    foreach (DTO_Request_Schedule item in request.Schedules)
                                    {
                                        sb.Append(String.Format("scehdule: type:{0} value:{1} expiry:{2}\n", item.ScheduleType, item.ScheduleValue, item.ScheduleExpiry.HasValue? item.ScheduleExpiry.Value.ToString():"null"));
                                    }

                                    logger.DebugFormat("UpdateRemoteExecutionTasks: taskID:{0} params:{1}", request.TaskID.ToString(), sb.ToString());
                                }
                                catch (Exception ex)
                                {
                                    logger.DebugFormat("UpdateRemoteExecutionTasks: task logging: exception caught: {0}", ex.Message);
                                }
                            }

                            string taskId = request.TaskID.ToString();
                            // A null Status makes Equals throw at the check below, and the job is
                            // then counted as failed.
                            string taskStatus = (string)request.getTaskParameter()["Status"];

                            string enabled = (string)request.getTaskParameter()["enabled"];
                            // Same enabled rule as ProcessTasks: only a non-empty,
                            // case-insensitive "false" disables.
                            Boolean isTaskEnabled = !String.IsNullOrEmpty(enabled) && enabled.Equals("false", StringComparison.OrdinalIgnoreCase) ? false : true;

                            if (logger.IsInfoEnabled) logger.InfoFormat("Received a Remote task:{0} with Status:{1} ", taskId, taskStatus);
                            logger.RemoteControlGlobalTraceFormat("Received RemoteExecutionTask:{0} with Status:{1} ", taskId, taskStatus);

                            // Either a deleted status or a disabled flag sends the job down the
                            // removal path.
                            if (taskStatus.Equals("deleted", StringComparison.OrdinalIgnoreCase) || isTaskEnabled == false)
                            {
                                if (logger.IsWarnEnabled)
                                {
                                    logger.WarnFormat("Marking remote execution task for deletion. Task ID: [ {0} ] Status: [ {1} ] Task enabled: [ {2} ]", taskId, taskStatus, enabled);
                                }

                                // Looks up the existing entry because cleanup needs the stored
                                // request. The check is done under the table lock so it cannot
                                // race with ProcessTasks.
                                DTORequest dtoReq = (DTORequest)mTaskTable[taskId];
                                if (dtoReq != null) // task exists 
                                {
                                    if (isTaskEnabled == false) //task is disabled
                                    {
                                        //don't remove the task from the task table, as we may need it's details if a remote job is being executed at this time. Removing it will cause an error to be thrown when the job finishes executions and tries to send logs back, since it won't find the task in the table anymore.
                                        dtoReq.setFlaggedAsSuspended(true);
                                    }
                                    else
                                    {
                                        // A deleted task is dropped from the table.
                                        mTaskTable.Remove(taskId);
                                    }

                                    // remove from schedule or condition monitor (cvpn)
                                    QSchedulerUtil.RemoveTaskFromQSchedule(request, Keys.Q_REMOTEEXECUTION_TASK);

                                    // Cleanup runs on the stored entry, while unscheduling used
                                    // the new request.
                                    TaskCleanUp(dtoReq);
                                    if (logger.IsWarnEnabled)
                                    {
                                        logger.WarnFormat("Update remote execution tasks. Delete status received for TaskID: [ {0} ]  and it has been DELETED.", taskId);
                                    }
                                }
                                else // task table does not contain this task. 
                                {
                                    // With no stored entry, the incoming request is stored
                                    // flagged, and the next ProcessTasks pass unschedules and
                                    // cleans it up. For example, an unknown disabled task is then
                                    // suspended and kept; an unknown deleted task is removed.
                                    request.setFlaggedForDeletion(true);
                                    if (logger.IsWarnEnabled)
                                    {
                                        logger.WarnFormat("Update remote execution tasks. Setting task for deletion. Task ID: [ {0} ]", taskId);
                                    }
                                    mTaskTable[taskId] = request;
                                }

                                // Skips the dispatch and storing logic for removed or flagged
                                // jobs.
                                continue;
                            }

                            // An immediate job goes straight to a worker and is not stored on this
                            // path, so any older entry with the same id is left as it was. Next, a
                            // job found in a persistence list whose status is exactly
                            // "In-Progress" (case-sensitive) and that runs once or once-later is
                            // skipped. Any other job is stored and replaces the entry with the
                            // same id, for ProcessTasks to schedule.
                            if (ExecuteImmediate(request))
                            {
                                SendToNWorkerThread(request, "ExecuteImmediate()");
                            }
                            else if (this.InPersistenceLists(request) && taskStatus.Equals("In-Progress") && IsRunOnceOrLater(request))
                            {
                                // this will be handled by the maintenance thread when it sends back results to the server 
                                logger.InfoFormat(" *** NOTE *** Task {0} will be skipped because it is in persistence list and is in-progress state. Maintenance Thread will submit results for it.", request.TaskID);
                            }
                            else
                            {
                                // Storing replaces any earlier request with the same id.
                                mTaskTable[taskId] = request;
                            }
                        }
                        catch (Exception e1)
                        {
                            if (logger.IsErrorEnabled)
                            {
                                logger.Error("Failed to add remote exe task: " + lTaskId);
                            }
                            if (logger.IsErrorEnabled)
                            {
                                logger.Error(e1);
                            }
                            // A single failed job keeps mIsStartUp true for the next fetch, while
                            // the remaining jobs in the list are still merged.
                            lIsExceptionFound = true;
                        }
                    }
                }

                // Leaves startup mode only after a reply with no error and no failed job.
                if (!taskListResult.IsError() && !lIsExceptionFound)
                {
                    this.mIsStartUp = false;
                    logger.TraceFormat("UpdateRemoteExecutionTasks=>mIsStartUp is {0}", this.mIsStartUp);
                }
            }
            else
            {
                // Traced when the server returned a null result or null job list.
                logger.RemoteControlGlobalTraceFormat("getRemoteExecutionTaskList with parametrs:mIsStartUp{0},isXmpp:{1} returned no tasks.", this.mIsStartUp, isXmpp);
            }

            if (logger.IsInfoEnabled) logger.Info("UpdateRemoteExecutionTasks - end");
        }

        /// <summary>
        /// Compares the scheduler type ordinally and case-sensitively against the two run-once
        /// keys. A null type throws.
        /// </summary>
        private Boolean IsRunOnceOrLater(DTORequest r)
        {
            String scheduleType = r.GetSchdulerType();
            return scheduleType.Equals(Keys.SCHEDULER_RUN_ONCE) || scheduleType.Equals(Keys.SCHEDULER_RUN_ONCE_LATER);
        }

        /// <summary>
        /// Short-circuits: the scripting list is read only when the AM list has no match.
        /// </summary>
        private Boolean InPersistenceLists(DTORequest r) {
            return InAMPersistenceList(r) || InScriptingPersistenceList(r);
        }

        /// <summary>
        /// Reads the record list on every call and scans it for a RemoteExecutionID equal to the
        /// task id. An empty list returns false. Both outcomes are logged at info level without a
        /// level check.
        /// </summary>
        private Boolean InAMPersistenceList(DTORequest r)
        {
            ArrayList lAutomationManagerJobList = ManagementTaskMaintenanceConfig.Instance.GetAutomationManagerTaskRecords(logger);
            foreach (ManagementTaskMaintenanceConfig.AutomationManagerTaskStatusInfo lRecord in lAutomationManagerJobList)
            {
                if (lRecord.RemoteExecutionID == r.TaskID)
                {
                    logger.InfoFormat(" *** NOTE *** Task {0} is in the AM task persistence list.", r.TaskID);
                    return true;
                }
            }
            logger.InfoFormat("Task {0} does not exist in the AM task persistence list", r.TaskID);
            return false;
        }

        /// <summary>
        /// Only MSP deployments consult the scripting records; every other deploy type returns
        /// false without a lookup.
        /// </summary>
        private Boolean InScriptingPersistenceList(DTORequest r)
        {
            if (ApplianceConfig.Instance.DeployType == ApplianceConfig.AgentDeployType.MSP)
            {
                if (ManagementTaskMaintenanceConfig.Instance.RecordExists(r.TaskID, logger))
                {
                    logger.InfoFormat(" *** NOTE *** Task {0} is in the scripting task persistence list.", r.TaskID);
                    return true;
                }
                else
                {
                    logger.InfoFormat("Task {0} does not exist in the scripting task persistence list", r.TaskID);
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Asks the pool for a worker by the task id string. A null worker, or ProcessRequest
        /// returning false, only produces a warning; the request is not queued again here. Whether
        /// it is retried depends on the caller, for example ProcessTasks keeps immediate tasks in
        /// the table.
        /// </summary>
        private void SendToNWorkerThread(DTORequest request, String CallerName)
        {
            if (logger.IsInfoEnabled) logger.InfoFormat("TaskID:{0} : {1}, Requesting thread to scan Remote Control.", request.TaskID, CallerName);
            NWorkerThread remoteExeThread = mThreadPool.getWorkerThread(request.TaskID.ToString());

            Boolean scanSent = false;

            if (remoteExeThread != null)
            {
                scanSent = remoteExeThread.ProcessRequest(request);
            }

            if (!scanSent)
            {
                logger.WarnFormat("TaskID:{0} : {1}, All Remote exe threads are busy, failed to scan task.", request.TaskID, CallerName);
            }
        }

        /// <summary>
        /// Unlike the remote execution fetch, this one has no status check and no retry thread. A
        /// deleted or disabled task that is already stored is simply removed from the table, with
        /// no unscheduling or cleanup. An unknown one is stored flagged, and ProcessTasks then
        /// handles it under the remote execution scheduler key.
        /// </summary>
        private void UpdateManagementTasks()
        {
            if (logger.IsInfoEnabled) logger.Info("UpdateManagementTasks - begin");

            ServerProxy lServerProxy = ServerProxy.Instance;
            // Get remote exe tasks from server.
            bool lIsExceptionFound = false;

            // Uses the management startup flag, which is cleared only after a clean merge below.
            ManagementTaskListResult taskListResult = lServerProxy.GetManagementTasks(mIsStartUp_ManagementTask);

            if (taskListResult != null && taskListResult.jobs != null)
            {
                T_ManagementTask[] results = taskListResult.jobs;
                // Get all remote exe tasks.
                // If already deleted, delete it from task table.
                // Add it to task table.
                lock (mTaskTable)
                {
                    foreach (T_ManagementTask job in results)
                    {
                        String lTaskId = job.TaskID.ToString();

                        try
                        {
                            DTORequest request = new DTORequest();
                            // The builder's result replaces the request created on the line above.
                            request = DTORequestBuilder.BuildManagementTaskRequest(job);
                            string lExecutionID = request.TaskID.ToString();
                            string lTaskStatus = (string)request.getTaskParameter()["Status"];

                            string enabled = (string)request.getTaskParameter()["enabled"];

                            // The same disabled test as elsewhere, written inline: deleted in any
                            // case, or a non-empty "false".
                            if (lTaskStatus.Equals("deleted", StringComparison.OrdinalIgnoreCase) || (!String.IsNullOrEmpty(enabled) && enabled.Equals("false", StringComparison.OrdinalIgnoreCase)))
                            {
                                if (logger.IsWarnEnabled)
                                {
                                    logger.WarnFormat("Marking management task for deletion. Task ID: [ {0} ] Status: [ {1} ] Task enabled: [ {2} ]", lExecutionID, lTaskStatus, enabled);
                                }

                                // delete it
                                DTORequest dtoReq = (DTORequest)mTaskTable[lExecutionID];
                                if (dtoReq != null) // if it exists, remove it
                                {
                                    mTaskTable.Remove(lExecutionID);
                                    if (logger.IsInfoEnabled)  logger.InfoFormat("Update management tasks. Delete status received for TaskID: {0}  and it has been DELETED.", lExecutionID);
                                }
                                else
                                {
                                    // Stored flagged so the next ProcessTasks pass unschedules and
                                    // cleans it up.
                                    request.setFlaggedForDeletion(true);
                                    if (logger.IsWarnEnabled)
                                    {
                                        logger.WarnFormat("Update management tasks. Setting task for deletion. Task ID: [ {0} ]", lExecutionID);
                                    }

                                    mTaskTable[lExecutionID] = request;
                                }
                            }
                            else
                            {
                                // An immediate management task is dispatched and not stored; any
                                // other is stored or replaces the entry with the same id.
                                if (ExecuteImmediate(request))
                                {
                                    SendToNWorkerThread(request, "UpdateManagementTasks.ExecuteImmediate()");
                                }
                                else
                                {
                                    mTaskTable[lExecutionID] = request;
                                }
                            }
                        }
                        catch (Exception e1)
                        {
                            if (logger.IsErrorEnabled)
                            {
                                logger.Error("Failed to add remote exe task: " + lTaskId);
                            }
                            if (logger.IsErrorEnabled)
                            {
                                logger.Error(e1);
                            }
                            // Keeps the management startup flag set for the next fetch.
                            lIsExceptionFound = true;
                        }
                    }
                }

                // Leaves management startup mode only after a clean reply and merge.
                if (!taskListResult.IsError() && !lIsExceptionFound)
                {
                    this.mIsStartUp_ManagementTask = false;
                }
            }

            if (logger.IsDebugEnabled) logger.Debug("UpdateManagementTasks - end");
        }

        /// <summary>
        /// Sub function to precess task cleanup
        /// </summary>
        /// <param name="taskParameter"></param>
        private void TaskCleanUp(DTORequest taskParameter)
        {
            Hashtable parameter = taskParameter.getTaskParameter();
            int executionId = taskParameter.TaskID;
            String className = taskParameter.ImplementationClassName;
            // Loads the task's module by DLL and class name on each call and lets it release
            // whatever it holds for this request. Both callers run this inside a try, so a failure
            // to load is logged there.
            NBaseModule taskImpl = InstanceFactory.GetInstanceOfClass(taskParameter.DLLName, className);
            taskImpl.CleanUp(taskParameter);
        }
        
        /// <summary>
        /// Returns the live table, not a copy, so outside callers should lock on it the way this
        /// class does.
        /// </summary>
        public Hashtable GetTaskTable() {
            return mTaskTable;
        }

        // Called by HttpBindClient when the server says that there is an update, e.g. "you have tasks waiting"
        private void OnXmppUpdate(String xmppMsg)
        {
            try
            {
                // A plain substring test on the raw message, with no XML parsing. A match queues a
                // remote execution refresh flagged as XMPP. A null message throws, and the catch
                // below logs it.
                if (xmppMsg.IndexOf("<messageid>2</messageid>") != -1)
                {
                    if (logger.IsInfoEnabled) logger.Info("Received a XmppUpdate for RemoteExecution");
                    UpdateTasks(RemoteTaskHandler.RealtimeTaskType.RemoteExecutionTask, true);
                }
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled) logger.Error("Caught exception in onXmppUpdate(): " + e);
            }
        }


        /// <summary>
        /// Wires the listener to UpdateFromQTrigger before any wait, then optionally delays, then
        /// starts the scheduler with the listener and a ten-second TimeSpan.
        /// </summary>
        private void StartQuartzScheduler()
        {
            QJobListener listener = new QJobListener();
            // Built as 0 hours, 0 minutes, 10 seconds.
            TimeSpan timeSpan = new TimeSpan(0, 0, 10);
            
            listener.NewTriggerReceived += new QJobListener.NewTriggerReceivedEventHandler(this.UpdateFromQTrigger);

            logger.WarnFormat("StartQuartzScheduler: RemoteTaskHandlerStartDelayMinutes = {0}", ApplianceConfig.Instance.RemoteTaskHandlerStartDelayMinutes);
			if (ApplianceConfig.Instance.RemoteTaskHandlerStartDelayMinutes > 0)
			{
                // wait in 10 second blocks so we can fall through of the wait time if the agent gets stopped
                for (int waitTimeMs = ApplianceConfig.Instance.RemoteTaskHandlerStartDelayMinutes * 60 * 1000 - Common.Common.TEN_SECONDS_IN_MILLIS; waitTimeMs > 0 && !this.mIsStopping; waitTimeMs = waitTimeMs - Common.Common.TEN_SECONDS_IN_MILLIS)
                {
                    // The counter starts at the delay minus one step and sleeps one step while it
                    // stays positive. The total wait is therefore one step short of the delay; for
                    // example 1 minute with a 10000 ms step gives five sleeps, or 50 seconds.
                    Thread.Sleep(Common.Common.TEN_SECONDS_IN_MILLIS);
                }
			}

			// A stop during the delay means the scheduler is never started.
			if (!mIsStopping)
			{
                QuartzExtended.Instance.StartSchedular(listener, timeSpan);
			}
		}	


        /// <summary>
        /// Called when a scheduled job fires. A job without a DTORequest under "request" is only
        /// logged. The trigger group named after the job is paused before dispatch, and nothing in
        /// this class resumes it. A task listed as invalid is flagged for deletion, taken off the
        /// invalid list and not dispatched.
        /// </summary>
        private void UpdateFromQTrigger(JobExecutionContext Context)
        {
            DTORequest request = Context.JobDetail.JobDataMap["request"] as DTORequest;
            
            if (request == null)
            {
                if(logger.IsWarnEnabled)logger.Warn("UpdateFromQTrigger: Empty DTORequest received from Schedule Trigger");
                return;
            }

            if (logger.IsWarnEnabled)
                logger.WarnFormat("Scheduler.PauseTriggerGroup.TaskID: {0}", Context.JobDetail.Name);
            
            // Pausing first keeps the group from firing again while this request is being handed
            // to a worker.
            Context.Scheduler.PauseTriggerGroup(Context.JobDetail.Name);

            if (logger.IsWarnEnabled)
                logger.WarnFormat("Received a Remote task from QScheduler. TaskID:{0}", request.TaskID);

            if (DataSender.getInstance().isInvalidTask(request.TaskID))
            {
                if (logger.IsWarnEnabled)
                    logger.WarnFormat("Remote taskID was marked as invalid - flagging for deletion from QScheduler. TaskID:{0}", request.TaskID);

                // Only flags the request; it is not dispatched from here.
                request.setFlaggedForDeletion(true);
                DataSender.getInstance().removeInvalidTask(request.TaskID);
                return;
            }

            SendToNWorkerThread(request, "UpdateFromQTrigger()");
        }


        /// <summary>
        /// StopSchedular receives false.
        /// </summary>
        private void StopQuartzScheduler()
        {
            QuartzExtended.Instance.StopSchedular(false);
        }

        /// <summary>
        /// Passes through the scheduler's next run times for jobs in the remote execution group,
        /// keyed by string.
        /// </summary>
        public Dictionary<String, DateTime> GetNextExecutionTime()
        {
             return QuartzExtended.Instance.GetAllJobsNextScanTime(Keys.Q_REMOTEEXECUTION_TASK);
        }
    }
}
