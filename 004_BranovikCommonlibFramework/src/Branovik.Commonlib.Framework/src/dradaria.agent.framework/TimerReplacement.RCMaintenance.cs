using System;

namespace dradaria.agent.framework
{
    public partial class TimerReplacement : IDisposable
    {
        private class ElapsedRelay
        {
            public TimerReplacement Timer;
            public void Raise() { Timer.Elapsed?.Invoke(); }
        }

        private bool enabled;

        /// <summary>Raised each interval while Enabled.</summary>
        public event Action Elapsed;

        /// <summary>A timer that raises Elapsed every interval milliseconds once Enabled.</summary>
        public TimerReplacement(string name, IAgentLog logger, int interval) : this(interval, new ElapsedRelay())
        {
            if (logger != null && logger.IsDebugEnabled) logger.DebugFormat("Timer {0}: every {1} ms", name, interval);
        }

        private TimerReplacement(int interval, ElapsedRelay relay) : this(TimeSpan.FromMilliseconds(interval), relay.Raise)
        {
            relay.Timer = this;
        }

        public bool Enabled
        {
            get { return enabled; }
            set
            {
                if (value == enabled) return;
                enabled = value;
                if (value) Start();
                else Stop();
            }
        }

        public void Dispose()
        {
            Enabled = false;
        }
    }
}
