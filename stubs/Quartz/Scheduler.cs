// Stand-in for the Quartz.NET 1.x members the agent calls, written for this project, not Quartz's code.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading;

namespace Quartz
{
    public interface IScheduler
    {
        void Start();
        void Shutdown(bool waitForJobsToComplete);
        bool IsStarted { get; }
        bool IsShutdown { get; }
        DateTime ScheduleJob(JobDetail jobDetail, Trigger trigger);
        bool DeleteJob(string jobName, string groupName);
        JobDetail GetJobDetail(string jobName, string jobGroup);
        Trigger[] GetTriggersOfJob(string jobName, string groupName);
        string[] GetJobGroupNames();
        string[] GetJobNames(string groupName);
        void PauseTriggerGroup(string groupName);
        void ResumeTriggerGroup(string groupName);
        void PauseJob(string jobName, string groupName);
        void ResumeJob(string jobName, string groupName);
        void AddGlobalJobListener(IJobListener jobListener);
    }

    public interface ISchedulerFactory
    {
        IScheduler GetScheduler();
    }

    /// <summary>In-memory scheduler: one scheduler thread picks due triggers, jobs run on the thread pool.</summary>
    internal sealed class RamScheduler : IScheduler
    {
        // A fire this late when the job is scheduled still runs once (like Quartz's default misfire threshold).
        private static readonly TimeSpan MisfireThreshold = TimeSpan.FromSeconds(60);

        [ThreadStatic] private static bool onJobThread;

        private readonly object sync = new object();
        private readonly Dictionary<string, JobDetail> jobs = new Dictionary<string, JobDetail>();
        private readonly Dictionary<string, Trigger> triggers = new Dictionary<string, Trigger>();
        private readonly HashSet<string> pausedGroups = new HashSet<string>();
        private readonly List<IJobListener> listeners = new List<IJobListener>();
        private readonly int maxConcurrentJobs;
        private Thread thread;
        private bool started, shutdown;
        private int running;

        public RamScheduler(int maxConcurrentJobs) { this.maxConcurrentJobs = Math.Max(1, maxConcurrentJobs); }

        public bool IsStarted { get { lock (sync) return started; } }
        public bool IsShutdown { get { lock (sync) return shutdown; } }

        public void Start()
        {
            lock (sync)
            {
                if (shutdown) throw new SchedulerException("The Scheduler cannot be restarted after Shutdown() has been called.");
                if (started) return;
                started = true;
                thread = new Thread(Run) { IsBackground = true, Name = "QuartzSchedulerThread" };
                thread.Start();
            }
        }

        public void Shutdown(bool waitForJobsToComplete)
        {
            Thread t;
            lock (sync)
            {
                if (shutdown) return;
                shutdown = true;
                t = thread;
                Monitor.PulseAll(sync);
            }
            if (t != null && t != Thread.CurrentThread) t.Join();
            if (!waitForJobsToComplete) return;
            lock (sync)
            {
                while (running > (onJobThread ? 1 : 0)) Monitor.Wait(sync);
            }
        }

        public DateTime ScheduleJob(JobDetail jobDetail, Trigger trigger)
        {
            if (jobDetail == null || trigger == null) throw new SchedulerException("JobDetail and Trigger cannot be null", SchedulerException.ErrorClientError);
            if (string.IsNullOrEmpty(jobDetail.Name) || jobDetail.JobType == null) throw new SchedulerException("Job's name and class cannot be null", SchedulerException.ErrorClientError);
            trigger.Validate();
            lock (sync)
            {
                if (shutdown) throw new SchedulerException("The Scheduler has been shutdown.");
                DateTime? first = FirstFireTime(trigger, DateTime.UtcNow);
                if (!first.HasValue) throw new SchedulerException("Based on configured schedule, the given trigger will never fire.", SchedulerException.ErrorClientError);
                string jobKey = Key(jobDetail.Name, jobDetail.Group), triggerKey = Key(trigger.Name, trigger.Group);
                if (jobs.ContainsKey(jobKey))
                    throw new ObjectAlreadyExistsException("Unable to store Job with name: '" + jobDetail.Name + "' and group: '" + jobDetail.Group + "', because one already exists with this identification.");
                if (triggers.ContainsKey(triggerKey))
                    throw new ObjectAlreadyExistsException("Unable to store Trigger with name: '" + trigger.Name + "' and group: '" + trigger.Group + "', because one already exists with this identification.");
                trigger.JobName = jobDetail.Name;
                trigger.JobGroup = jobDetail.Group;
                trigger.Paused = pausedGroups.Contains(trigger.Group);
                trigger.SetPreviousFireTimeUtc(null);
                trigger.SetNextFireTimeUtc(first);
                jobs.Add(jobKey, jobDetail);
                triggers.Add(triggerKey, trigger);
                Monitor.PulseAll(sync);
                return first.Value;
            }
        }

        public bool DeleteJob(string jobName, string groupName)
        {
            lock (sync)
            {
                if (!jobs.Remove(Key(jobName, groupName))) return false;
                foreach (Trigger t in TriggersOf(jobName, groupName)) triggers.Remove(Key(t.Name, t.Group));
                Monitor.PulseAll(sync);
                return true;
            }
        }

        public JobDetail GetJobDetail(string jobName, string jobGroup)
        {
            lock (sync)
            {
                JobDetail job;
                return jobs.TryGetValue(Key(jobName, jobGroup), out job) ? job : null;
            }
        }

        public Trigger[] GetTriggersOfJob(string jobName, string groupName)
        {
            lock (sync) return TriggersOf(jobName, groupName);
        }

        public string[] GetJobGroupNames()
        {
            lock (sync) return jobs.Values.Select(j => j.Group).Distinct().ToArray();
        }

        public string[] GetJobNames(string groupName)
        {
            string group = Group(groupName);
            lock (sync) return jobs.Values.Where(j => j.Group == group).Select(j => j.Name).ToArray();
        }

        public void PauseTriggerGroup(string groupName)
        {
            string group = Group(groupName);
            lock (sync)
            {
                pausedGroups.Add(group);
                foreach (Trigger t in triggers.Values.Where(t => t.Group == group)) t.Paused = true;
                Monitor.PulseAll(sync);
            }
        }

        public void ResumeTriggerGroup(string groupName)
        {
            string group = Group(groupName);
            lock (sync)
            {
                pausedGroups.Remove(group);
                Resume(triggers.Values.Where(t => t.Group == group).ToArray());
            }
        }

        public void PauseJob(string jobName, string groupName)
        {
            lock (sync)
            {
                foreach (Trigger t in TriggersOf(jobName, groupName)) t.Paused = true;
                Monitor.PulseAll(sync);
            }
        }

        public void ResumeJob(string jobName, string groupName)
        {
            lock (sync) Resume(TriggersOf(jobName, groupName));
        }

        public void AddGlobalJobListener(IJobListener jobListener)
        {
            if (jobListener == null || string.IsNullOrEmpty(jobListener.Name)) throw new ArgumentException("JobListener name cannot be empty.");
            lock (sync)
            {
                listeners.RemoveAll(l => l.Name == jobListener.Name);
                listeners.Add(jobListener);
            }
        }

        // ---- internals; everything below runs under 'sync' unless noted ----

        private static string Group(string group) { return string.IsNullOrEmpty(group) ? SchedulerConstants.DefaultGroup : group; }
        private static string Key(string name, string group) { return Group(group) + "\u0001" + name; }

        private Trigger[] TriggersOf(string jobName, string groupName)
        {
            string group = Group(groupName);
            return triggers.Values.Where(t => t.JobName == jobName && t.JobGroup == group).ToArray();
        }

        private static DateTime? FirstFireTime(Trigger trigger, DateTime now)
        {
            DateTime start = trigger.StartTimeUtc;
            if (trigger.EndTimeUtc.HasValue && trigger.EndTimeUtc.Value < start) return null;
            DateTime oldestAllowed = now - MisfireThreshold;
            return start >= oldestAllowed ? trigger.GetFireTimeAfter(start.AddTicks(-1)) : trigger.GetFireTimeAfter(oldestAllowed);
        }

        // Unpause; fires missed while paused are skipped (next fire = next future slot).
        private void Resume(Trigger[] toResume)
        {
            DateTime now = DateTime.UtcNow;
            foreach (Trigger t in toResume)
            {
                if (!t.Paused) continue;
                t.Paused = false;
                DateTime? next = t.GetNextFireTimeUtc();
                if (next.HasValue && next.Value < now)
                {
                    next = t.GetFireTimeAfter(now);
                    t.SetNextFireTimeUtc(next);
                    if (!next.HasValue) RemoveTrigger(t);
                }
            }
            Monitor.PulseAll(sync);
        }

        // Removes a finished trigger, and its job when no other trigger refers to it.
        private void RemoveTrigger(Trigger t)
        {
            string key = Key(t.Name, t.Group);
            Trigger current;
            if (!triggers.TryGetValue(key, out current) || current != t) return;
            triggers.Remove(key);
            if (TriggersOf(t.JobName, t.JobGroup).Length == 0) jobs.Remove(Key(t.JobName, t.JobGroup));
        }

        private void Run()
        {
            lock (sync)
            {
                while (!shutdown)
                {
                    if (running >= maxConcurrentJobs) { Monitor.Wait(sync, 1000); continue; }
                    Trigger due = null;
                    DateTime best = DateTime.MaxValue;
                    foreach (Trigger t in triggers.Values)
                    {
                        DateTime? next = t.Paused ? null : t.GetNextFireTimeUtc();
                        if (next.HasValue && next.Value < best) { best = next.Value; due = t; }
                    }
                    DateTime now = DateTime.UtcNow;
                    if (due == null) { Monitor.Wait(sync, 60000); continue; }
                    if (best > now)
                    {
                        Monitor.Wait(sync, (int)Math.Min(60000, Math.Ceiling((best - now).TotalMilliseconds)));
                        continue;
                    }
                    Fire(due, best, now);
                }
            }
        }

        private void Fire(Trigger trigger, DateTime scheduled, DateTime now)
        {
            JobDetail job;
            if (!jobs.TryGetValue(Key(trigger.JobName, trigger.JobGroup), out job))
            {
                triggers.Remove(Key(trigger.Name, trigger.Group));
                return;
            }
            trigger.Triggered();
            trigger.SetPreviousFireTimeUtc(scheduled);
            trigger.SetNextFireTimeUtc(trigger.GetFireTimeAfter(now)); // later-missed slots are skipped
            var context = new JobExecutionContext(this, trigger, job) { ScheduledFireTimeUtc = scheduled, FireTimeUtc = now };
            IJobListener[] toNotify = listeners.ToArray();
            running++;
            ThreadPool.QueueUserWorkItem(_ => Execute(context, toNotify));
        }

        // Runs on a thread-pool thread, outside the lock.
        private void Execute(JobExecutionContext context, IJobListener[] toNotify)
        {
            onJobThread = true;
            try
            {
                foreach (IJobListener l in toNotify)
                    try { l.JobToBeExecuted(context); } catch (Exception) { }
                JobExecutionException error = null;
                try
                {
                    var job = (IJob)Activator.CreateInstance(context.JobDetail.JobType);
                    job.Execute(context);
                }
                catch (JobExecutionException e) { error = e; }
                catch (Exception e) { error = new JobExecutionException(e); }
                foreach (IJobListener l in toNotify)
                    try { l.JobWasExecuted(context, error); } catch (Exception) { }
            }
            finally
            {
                onJobThread = false;
                lock (sync)
                {
                    running--;
                    if (!context.Trigger.GetNextFireTimeUtc().HasValue) RemoveTrigger(context.Trigger);
                    Monitor.PulseAll(sync);
                }
            }
        }
    }
}

namespace Quartz.Impl
{
    public class StdSchedulerFactory : ISchedulerFactory
    {
        private readonly object sync = new object();
        private readonly int threadCount = 10;
        private IScheduler scheduler;

        public StdSchedulerFactory() { }

        public StdSchedulerFactory(NameValueCollection props)
        {
            int n;
            string value = props == null ? null : props["quartz.threadPool.threadCount"];
            if (value != null && int.TryParse(value.Trim(), out n) && n > 0) threadCount = n;
        }

        public virtual IScheduler GetScheduler()
        {
            lock (sync)
            {
                if (scheduler == null || scheduler.IsShutdown) scheduler = new RamScheduler(threadCount);
                return scheduler;
            }
        }
    }
}
