namespace Quartz { public class JobExecutionContext {} public class SchedulerException : System.Exception {} }
