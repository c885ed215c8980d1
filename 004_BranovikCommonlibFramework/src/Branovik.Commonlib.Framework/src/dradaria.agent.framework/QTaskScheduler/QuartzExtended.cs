using System;
using System.Collections.Generic;
using dradaria.agent.framework;
using QTaskScheduler;
using log4net;
using Quartz;
using Quartz.Impl;

namespace QTaskScheduler
{
    /// <summary>The agent's one Quartz scheduler. Jobs are named by task id, grouped by kind of task; each task's triggers form a trigger group named by its task id.</summary>
    public class QuartzExtended
    {
        private static readonly AgentLog logger = new AgentLog(LogManager.GetLogger(typeof(QuartzExtended)));
        public static readonly QuartzExtended Instance = new QuartzExtended();

        private readonly IScheduler scheduler = new StdSchedulerFactory().GetScheduler();
        private System.Threading.Timer startTimer;

        private QuartzExtended() { }

        public IScheduler Scheduler { get { return scheduler; } }

        /// <summary>Registers the listener that receives every firing and starts the scheduler after the delay.</summary>
        public void StartSchedular(QJobListener listener, TimeSpan startDelay)
        {
            scheduler.AddGlobalJobListener(listener);
            startTimer = new System.Threading.Timer(state =>
            {
                scheduler.Start();
                if (logger.IsInfoEnabled) logger.Info("Quartz scheduler started");
            }, null, startDelay, System.Threading.Timeout.InfiniteTimeSpan);
        }

        public void StopSchedular(bool waitForJobsToComplete)
        {
            if (startTimer != null) startTimer.Dispose();
            scheduler.Shutdown(waitForJobsToComplete);
            if (logger.IsInfoEnabled) logger.Info("Quartz scheduler stopped");
        }

        /// <summary>Next local fire time of each job of the group, by job name (task id).</summary>
        public Dictionary<string, DateTime> GetAllJobsNextScanTime(string group)
        {
            Dictionary<string, DateTime> result = new Dictionary<string, DateTime>();
            foreach (string jobName in scheduler.GetJobNames(group))
            {
                DateTime? next = null;
                foreach (Trigger trigger in scheduler.GetTriggersOfJob(jobName, group))
                {
                    DateTime? fire = trigger.GetNextFireTimeUtc();
                    if (fire.HasValue && (!next.HasValue || fire.Value < next.Value)) next = fire;
                }
                if (next.HasValue) result[jobName] = next.Value.ToLocalTime();
            }
            return result;
        }
    }

    /// <summary>Hands each firing of a task's trigger to the subscriber.</summary>
    public class QJobListener : IJobListener
    {
        private static readonly AgentLog logger = new AgentLog(LogManager.GetLogger(typeof(QJobListener)));

        public delegate void NewTriggerReceivedEventHandler(JobExecutionContext context);

        public event NewTriggerReceivedEventHandler NewTriggerReceived;

        public string Name { get { return "QJobListener"; } }

        public void JobToBeExecuted(JobExecutionContext context)
        {
            NewTriggerReceived?.Invoke(context);
        }

        public void JobExecutionVetoed(JobExecutionContext context) { }

        public void JobWasExecuted(JobExecutionContext context, JobExecutionException jobException)
        {
            if (jobException != null && logger.IsErrorEnabled)
                logger.ErrorFormat("Job {0} failed: {1}", context.JobDetail.FullName, jobException.Message);
        }
    }

    /// <summary>The job that a task's trigger fires; its work is done by the listener's subscriber.</summary>
    public class QJob : IJob
    {
        private static readonly AgentLog logger = new AgentLog(LogManager.GetLogger(typeof(QJob)));

        public void Execute(JobExecutionContext context)
        {
            if (logger.IsDebugEnabled) logger.DebugFormat("Trigger {0} fired for task {1}", context.Trigger.Name, context.JobDetail.Name);
        }
    }
}

namespace dradaria.agent.framework
{
    /// <summary>Puts a task's schedule into the Quartz scheduler and takes it out again.</summary>
    public static class QSchedulerUtil
    {
        private static readonly AgentLog logger = new AgentLog(LogManager.GetLogger(typeof(QSchedulerUtil)));

        /// <summary>
        /// Schedules the request from its schedule, else from its next scan time and interval.
        /// A schedule that would never fire (expired) raises SchedulerException when throwIfNotScheduled is set, else it is logged.
        /// </summary>
        public static void AddTask2QSchedule(DTORequest request, string group, bool throwIfNotScheduled)
        {
            string taskId = request.TaskID.ToString();
            JobDetail job = new JobDetail(taskId, group, typeof(QJob));
            job.JobDataMap["request"] = request;

            Trigger trigger;
            if (request.Schedules != null && request.Schedules.Length > 0)
            {
                trigger = new ScheduleTrigger(taskId, taskId, request.Schedules[0]);
            }
            else
            {
                trigger = new SimpleTrigger(taskId, taskId, request.NextUTCScanTime, null, 0, TimeSpan.Zero);
            }

            try
            {
                QuartzExtended.Instance.Scheduler.ScheduleJob(job, trigger);
                request.IsQSchedulerBased = true;
                if (logger.IsInfoEnabled) logger.InfoFormat("Task {0} added to the {1} schedule", taskId, group);
            }
            catch (SchedulerException e)
            {
                if (throwIfNotScheduled) throw;
                if (logger.IsWarnEnabled) logger.WarnFormat("Task {0} was not scheduled: {1}", taskId, e.Message);
            }
        }

        public static void RemoveTaskFromQSchedule(DTORequest request, string group)
        {
            QuartzExtended.Instance.Scheduler.DeleteJob(request.TaskID.ToString(), group);
            request.IsQSchedulerBased = false;
        }
    }

    /// <summary>Fires by a task's schedule: a cron string (local time), an interval in minutes, a date for run-once-later, or once now; not after its expiry.</summary>
    public class ScheduleTrigger : Trigger
    {
        private readonly DTO_Request_Schedule schedule;

        public ScheduleTrigger(string name, string group, DTO_Request_Schedule schedule)
        {
            Name = name;
            Group = group;
            this.schedule = schedule;
            StartTimeUtc = DateTime.UtcNow;
            if (schedule.ScheduleExpiry.HasValue) EndTimeUtc = schedule.ScheduleExpiry.Value.ToUniversalTime();
        }

        public override DateTime? GetFireTimeAfter(DateTime? afterTimeUtc)
        {
            DateTime after = afterTimeUtc ?? DateTime.UtcNow;
            string type = schedule.ScheduleType;
            DateTime? fire;
            if (util.Keys.SCHEDULER_QUARTZ_BASED.Equals(type) || util.Keys.SCHEDULER_CRON_BASED.Equals(type) || util.Keys.SCHEDULER_RECURRING.Equals(type))
            {
                DateTime? local = new CronSchedule(schedule.ScheduleValue).NextAfter(after.ToLocalTime());
                fire = local.HasValue ? local.Value.ToUniversalTime() : (DateTime?)null;
            }
            else if (util.Keys.SCHEDULER_RUN_ONCE_LATER.Equals(type))
            {
                DateTime at = DateTime.Parse(schedule.ScheduleValue).ToUniversalTime();
                fire = at > after ? at : (DateTime?)null;
            }
            else if (util.Keys.SCHEDULER_INTERVAL_BASED.Equals(type))
            {
                TimeSpan step = TimeSpan.FromMinutes(double.Parse(schedule.ScheduleValue, System.Globalization.CultureInfo.InvariantCulture));
                fire = after < StartTimeUtc ? StartTimeUtc : StartTimeUtc.AddTicks(((after - StartTimeUtc).Ticks / step.Ticks + 1) * step.Ticks);
            }
            else
            {
                fire = after < StartTimeUtc ? StartTimeUtc : (DateTime?)null;
            }
            return fire.HasValue && EndTimeUtc.HasValue && fire.Value > EndTimeUtc.Value ? null : fire;
        }
    }
}
