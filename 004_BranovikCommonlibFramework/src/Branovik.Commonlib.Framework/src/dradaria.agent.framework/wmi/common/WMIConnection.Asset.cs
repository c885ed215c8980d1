namespace dradaria.agent.framework.wmi.common
{
    public partial class WMIConnection
    {
        /// <summary>A connection to another namespace of the same machine, with the same credentials.</summary>
        public WMIConnection ForNamespace(string otherNamespace)
        {
            return new WMIConnection(host, otherNamespace, userName, password);
        }
    }
}
