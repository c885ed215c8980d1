using System;

namespace dradaria.agent.framework
{
    /// <summary>One schedule of a task: the scheduler type (Keys.SCHEDULER_*), its value (interval, cron string or time) and an optional expiry.</summary>
    [Serializable]
    public class DTO_Request_Schedule
    {
        public DTO_Request_Schedule(string scheduleType, string scheduleValue)
            : this(scheduleType, scheduleValue, null)
        {
        }

        public DTO_Request_Schedule(string scheduleType, string scheduleValue, DateTime? scheduleExpiry)
        {
            ScheduleType = scheduleType;
            ScheduleValue = scheduleValue;
            ScheduleExpiry = scheduleExpiry;
        }

        public string ScheduleType { get; set; }
        public string ScheduleValue { get; set; }
        public DateTime? ScheduleExpiry { get; set; }
    }
}
