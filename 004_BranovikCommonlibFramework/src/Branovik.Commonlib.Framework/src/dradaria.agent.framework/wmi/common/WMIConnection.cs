using System.Management;
using dradaria.agent.framework.util;

namespace dradaria.agent.framework.wmi.common
{
    /// <summary>
    /// A WMI connection to one namespace of a machine. Credentials are used only for a remote machine
    /// (WMI refuses them for the local one). Connects on first use.
    /// </summary>
    public partial class WMIConnection
    {
        private string host;
        private readonly string wmiNamespace;
        private string userName;
        private string password;
        private ManagementScope scope;

        public WMIConnection(string host, string wmiNamespace, string userName, string password)
        {
            this.host = host;
            this.wmiNamespace = wmiNamespace;
            this.userName = userName;
            this.password = password;
        }

        public string Host
        {
            get { return host; }
        }

        public ManagementScope Scope
        {
            get
            {
                if (scope == null)
                {
                    Connect();
                }
                return scope;
            }
        }

        public void Connect()
        {
            ConnectionOptions options = new ConnectionOptions();
            options.Impersonation = ImpersonationLevel.Impersonate;
            options.Authentication = AuthenticationLevel.PacketPrivacy;
            options.EnablePrivileges = true;

            bool isLocal = host == "." || Utility.IsLocalHost(host);
            if (!isLocal && !string.IsNullOrEmpty(userName))
            {
                options.Username = userName;
                options.Password = password;
            }

            ManagementScope newScope = new ManagementScope(@"\\" + (isLocal ? "." : host) + @"\" + wmiNamespace, options);
            newScope.Connect();
            scope = newScope;
        }

        /// <summary>Drops the connection (WMI has no explicit close; the scope is released).</summary>
        public void Disconnect()
        {
            scope = null;
        }
    }
}
