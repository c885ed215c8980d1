// Stand-in for the Quartz.NET 1.x members the agent calls, written for this project, not Quartz's code.
using System;
using System.Threading;

namespace Quartz
{
    public abstract class Trigger
    {
        private string group = SchedulerConstants.DefaultGroup;
        private DateTime startTimeUtc;
        private DateTime? endTimeUtc;
        private long nextTicks;     // 0 = no fire time; read/written atomically
        private long previousTicks;
        internal bool Paused;       // guarded by the scheduler lock

        protected Trigger() { StartTimeUtc = DateTime.UtcNow; }

        protected Trigger(string name, string group) : this() { Name = name; Group = group; }

        public string Name { get; set; }
        public string Group
        {
            get { return group; }
            set { group = string.IsNullOrEmpty(value) ? SchedulerConstants.DefaultGroup : value; }
        }
        public string JobName { get; set; }
        public string JobGroup { get; set; }
        public string FullName { get { return group + "." + Name; } }

        public DateTime StartTimeUtc
        {
            get { return startTimeUtc; }
            set { startTimeUtc = ToUtc(value); }
        }

        public DateTime? EndTimeUtc
        {
            get { return endTimeUtc; }
            set { endTimeUtc = value.HasValue ? ToUtc(value.Value) : (DateTime?)null; }
        }

        public DateTime? GetNextFireTimeUtc() { return FromTicks(Interlocked.Read(ref nextTicks)); }
        public DateTime? GetPreviousFireTimeUtc() { return FromTicks(Interlocked.Read(ref previousTicks)); }

        /// <summary>First fire time strictly after <paramref name="afterTimeUtc"/> (now if null), or null if none.</summary>
        public abstract DateTime? GetFireTimeAfter(DateTime? afterTimeUtc);

        /// <summary>Throws SchedulerException if the trigger's settings are unusable.</summary>
        public virtual void Validate()
        {
            if (string.IsNullOrEmpty(Name)) throw new SchedulerException("Trigger's name cannot be null", SchedulerException.ErrorClientError);
        }

        protected internal virtual void Triggered() { }

        internal void SetNextFireTimeUtc(DateTime? value) { Interlocked.Exchange(ref nextTicks, value.HasValue ? value.Value.Ticks : 0); }
        internal void SetPreviousFireTimeUtc(DateTime? value) { Interlocked.Exchange(ref previousTicks, value.HasValue ? value.Value.Ticks : 0); }

        private static DateTime? FromTicks(long ticks) { return ticks == 0 ? (DateTime?)null : new DateTime(ticks, DateTimeKind.Utc); }

        private static DateTime ToUtc(DateTime value)
        {
            return value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : DateTime.SpecifyKind(value, DateTimeKind.Utc);
        }
    }

    public class SimpleTrigger : Trigger
    {
        public const int RepeatIndefinitely = -1;
        private int timesTriggered;

        public SimpleTrigger() { }

        public SimpleTrigger(string name, string group, DateTime startTimeUtc, DateTime? endTimeUtc, int repeatCount, TimeSpan repeatInterval)
            : base(name, group)
        {
            StartTimeUtc = startTimeUtc; EndTimeUtc = endTimeUtc;
            RepeatCount = repeatCount; RepeatInterval = repeatInterval;
        }

        /// <summary>Fires after the first one; RepeatIndefinitely (-1) = forever.</summary>
        public int RepeatCount { get; set; }
        public TimeSpan RepeatInterval { get; set; }
        public int TimesTriggered
        {
            get { return Volatile.Read(ref timesTriggered); }
            set { Volatile.Write(ref timesTriggered, value); }
        }

        public override DateTime? GetFireTimeAfter(DateTime? afterTimeUtc)
        {
            DateTime after = afterTimeUtc ?? DateTime.UtcNow;
            DateTime start = StartTimeUtc;
            DateTime fire;
            if (after < start)
                fire = start;
            else if (RepeatCount == 0 || RepeatInterval <= TimeSpan.Zero)
                return null;
            else
            {
                long step = RepeatInterval.Ticks;
                long k = (after - start).Ticks / step + 1;   // index of the first slot strictly after 'after'
                if (RepeatCount != RepeatIndefinitely && k > RepeatCount) return null;
                if (k > (DateTime.MaxValue.Ticks - start.Ticks) / step) return null;
                fire = start.AddTicks(k * step);
            }
            if (EndTimeUtc.HasValue && fire > EndTimeUtc.Value) return null;
            return fire;
        }

        public override void Validate()
        {
            base.Validate();
            if (RepeatCount < RepeatIndefinitely) throw new SchedulerException("Repeat count must be >= 0, use the constant RepeatIndefinitely for infinite.", SchedulerException.ErrorClientError);
            if (RepeatCount != 0 && RepeatInterval <= TimeSpan.Zero) throw new SchedulerException("Repeat Interval cannot be zero.", SchedulerException.ErrorClientError);
        }

        protected internal override void Triggered() { Interlocked.Increment(ref timesTriggered); }
    }
}
