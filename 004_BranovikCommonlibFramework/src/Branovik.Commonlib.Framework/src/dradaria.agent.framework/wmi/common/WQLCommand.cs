using System.Management;

namespace dradaria.agent.framework.wmi.common
{
    /// <summary>Runs WQL queries on a WMI connection.</summary>
    public class WQLCommand
    {
        private readonly WMIConnection connection;

        public WQLCommand(WMIConnection connection)
        {
            this.connection = connection;
        }

        public ManagementObjectCollection ExecuteWQL(string query)
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(connection.Scope, new ObjectQuery(query)))
            {
                return searcher.Get();
            }
        }
    }
}
