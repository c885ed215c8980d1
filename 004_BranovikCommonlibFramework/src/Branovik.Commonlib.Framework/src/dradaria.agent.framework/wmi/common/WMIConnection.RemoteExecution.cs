namespace dradaria.agent.framework.wmi.common
{
    public partial class WMIConnection
    {
        /// <summary>A connection to root\cimv2 whose host and credentials are set before Connect().</summary>
        public WMIConnection() : this(".", @"root\cimv2", null, null)
        {
        }

        public string HostName { get { return host; } set { host = value; } }
        public string UserName { get { return userName; } set { userName = value; } }
        public string Password { get { return password; } set { password = value; } }
    }
}
