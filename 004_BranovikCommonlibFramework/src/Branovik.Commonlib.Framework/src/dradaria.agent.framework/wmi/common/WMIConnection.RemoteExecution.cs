namespace dradaria.agent.framework.wmi.common
{
    public partial class WMIConnection
    {
        public string HostName { get { return host; } }
        public string UserName { get { return userName; } }
        public string Password { get { return password; } }
    }
}
