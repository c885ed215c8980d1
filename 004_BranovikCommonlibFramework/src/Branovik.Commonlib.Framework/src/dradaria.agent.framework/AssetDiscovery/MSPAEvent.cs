using System.Diagnostics;

namespace dradaria.agent.framework.AssetDiscovery
{
    /// <summary>The Windows event that tells asset discovery that the MSP Anywhere agent is installed on this machine.</summary>
    public class MSPAEvent
    {
        public const string Source = "MSP Anywhere";
        public const int EventId = 5001;

        /// <summary>Writes the event into the Application log (creating the source when it is not registered).</summary>
        public void AddEvent()
        {
            if (!EventLog.SourceExists(Source)) EventLog.CreateEventSource(Source, "Application");
            EventLog.WriteEntry(Source, "MSP Anywhere agent is installed", EventLogEntryType.Information, EventId);
        }
    }
}
