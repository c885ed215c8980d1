// Stand-in for the Quartz.NET 1.x members the agent calls, written for this project, not Quartz's code.
using System;
using System.Collections;
using System.Runtime.Serialization;

namespace Quartz
{
    public interface IJob
    {
        void Execute(JobExecutionContext context);
    }

    [Serializable]
    public class JobDataMap : Hashtable
    {
        public JobDataMap() { }
        public JobDataMap(IDictionary map) : base(map) { }
        protected JobDataMap(SerializationInfo info, StreamingContext context) : base(info, context) { }

        public virtual void Put(string key, object value) { this[key] = value; }
    }

    public class JobDetail
    {
        private string name, group = SchedulerConstants.DefaultGroup;
        private Type jobType;
        private JobDataMap jobDataMap;

        public JobDetail() { }
        public JobDetail(string name, string group, Type jobType) { Name = name; Group = group; JobType = jobType; }

        public string Name
        {
            get { return name; }
            set { if (string.IsNullOrEmpty(value)) throw new ArgumentException("Job name cannot be empty."); name = value; }
        }
        public string Group
        {
            get { return group; }
            set { group = string.IsNullOrEmpty(value) ? SchedulerConstants.DefaultGroup : value; }
        }
        public Type JobType
        {
            get { return jobType; }
            set
            {
                if (value == null || !typeof(IJob).IsAssignableFrom(value)) throw new ArgumentException("Job class must implement the IJob interface.");
                jobType = value;
            }
        }
        public JobDataMap JobDataMap
        {
            get { return jobDataMap ?? (jobDataMap = new JobDataMap()); }
            set { jobDataMap = value; }
        }
        public string FullName { get { return group + "." + name; } }
    }

    public class JobExecutionContext
    {
        public JobExecutionContext(IScheduler scheduler, Trigger trigger, JobDetail jobDetail)
        {
            Scheduler = scheduler; Trigger = trigger; JobDetail = jobDetail;
        }

        public IScheduler Scheduler { get; private set; }
        public Trigger Trigger { get; private set; }
        public JobDetail JobDetail { get; private set; }
        public DateTime? ScheduledFireTimeUtc { get; set; }
        public DateTime? FireTimeUtc { get; set; }
    }

    public interface IJobListener
    {
        string Name { get; }
        void JobToBeExecuted(JobExecutionContext context);
        void JobExecutionVetoed(JobExecutionContext context);
        void JobWasExecuted(JobExecutionContext context, JobExecutionException jobException);
    }

    public static class SchedulerConstants
    {
        public const string DefaultGroup = "DEFAULT";
    }

    [Serializable]
    public class SchedulerException : Exception
    {
        public const int ErrorClientError = 100;
        public const int ErrorPersistenceJobDoesNotExist = 410;

        protected SchedulerException() { }
        public SchedulerException(string message) : base(message) { }
        public SchedulerException(string message, Exception cause) : base(message, cause) { }
        public SchedulerException(string message, int errorCode) : base(message) { ErrorCode = errorCode; }

        public int ErrorCode { get; private set; }
    }

    [Serializable]
    public class ObjectAlreadyExistsException : SchedulerException
    {
        public ObjectAlreadyExistsException(string message) : base(message) { }
    }

    [Serializable]
    public class JobExecutionException : SchedulerException
    {
        public JobExecutionException() { }
        public JobExecutionException(Exception cause) : base(cause == null ? "Job threw an exception." : cause.Message, cause) { }
        public JobExecutionException(string message) : base(message) { }
    }
}
