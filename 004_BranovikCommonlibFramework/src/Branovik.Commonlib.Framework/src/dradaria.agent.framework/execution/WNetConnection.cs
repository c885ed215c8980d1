using System.ComponentModel;
using System.Runtime.InteropServices;
using log4net;

namespace dradaria.agent.framework
{
    /// <summary>
    /// A connection to a remote share (typically \\host\ADMIN$) with given credentials,
    /// through WNetAddConnection2 / WNetCancelConnection2 (mpr.dll).
    /// </summary>
    public partial class WNetConnection
    {
        private static readonly IAgentLog Logger = new AgentLog(LogManager.GetLogger(typeof(WNetConnection)));

        private const int RESOURCETYPE_DISK = 0x00000001;
        private const int CONNECT_TEMPORARY = 0x00000004;
        private const int NO_ERROR = 0;
        private const int ERROR_ALREADY_ASSIGNED = 85;
        private const int ERROR_SESSION_CREDENTIAL_CONFLICT = 1219;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class NETRESOURCE
        {
            public int dwScope;
            public int dwType;
            public int dwDisplayType;
            public int dwUsage;
            public string lpLocalName;
            public string lpRemoteName;
            public string lpComment;
            public string lpProvider;
        }

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetAddConnection2(NETRESOURCE netResource, string password, string userName, int flags);

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetCancelConnection2(string name, int flags, bool force);

        private readonly string userName;
        private readonly string password;
        private readonly string remotePath;
        private bool connected;

        public WNetConnection(string userName, string password, string remotePath)
        {
            this.userName = userName;
            this.password = password;
            this.remotePath = remotePath;
        }

        public string RemotePath
        {
            get { return remotePath; }
        }

        /// <summary>Connects to the share; does nothing when already connected. Throws Win32Exception on failure.</summary>
        public void Connect()
        {
            if (connected)
            {
                return;
            }

            NETRESOURCE resource = new NETRESOURCE();
            resource.dwType = RESOURCETYPE_DISK;
            resource.lpRemoteName = remotePath;

            int result = WNetAddConnection2(resource, string.IsNullOrEmpty(userName) ? null : password,
                string.IsNullOrEmpty(userName) ? null : userName, CONNECT_TEMPORARY);

            // an existing session to the host (same or other credentials) already gives access to the share
            if (result != NO_ERROR && result != ERROR_ALREADY_ASSIGNED && result != ERROR_SESSION_CREDENTIAL_CONFLICT)
            {
                throw new Win32Exception(result, "Failed to connect to " + remotePath + ": " + new Win32Exception(result).Message);
            }

            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("WNetConnection: connected to {0} (result {1})", remotePath, result);
            }

            connected = result == NO_ERROR;
        }

        /// <summary>Cancels the connection made by Connect.</summary>
        public void Disconnect()
        {
            if (!connected)
            {
                return;
            }

            connected = false;
            int result = WNetCancelConnection2(remotePath, 0, true);
            if (result != NO_ERROR && Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("WNetConnection: disconnect from {0} returned {1}", remotePath, result);
            }
        }
    }
}
