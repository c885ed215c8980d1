using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using log4net;

namespace dradaria.agent.framework
{
    /// <summary>
    /// Runs the current thread as another Windows account (LogonUser + WindowsIdentity.Impersonate)
    /// until UndoImpersonation or Dispose.
    /// </summary>
    public partial class Impersonator : IDisposable
    {
        private static readonly IAgentLog Logger = new AgentLog(LogManager.GetLogger(typeof(Impersonator)));

        internal const int LOGON32_LOGON_INTERACTIVE = 2;
        internal const int LOGON32_LOGON_NETWORK = 3;
        internal const int LOGON32_LOGON_SERVICE = 5;
        internal const int LOGON32_PROVIDER_DEFAULT = 0;
        private const int SecurityImpersonation = 2;

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern bool LogonUser(string userName, string domain, string password, int logonType, int logonProvider, out IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DuplicateToken(IntPtr existingToken, int impersonationLevel, out IntPtr duplicateToken);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool CloseHandle(IntPtr handle);

        private WindowsImpersonationContext impersonationContext;

        /// <summary>Impersonates with an interactive logon.</summary>
        public bool ImpersonateValidUser(string userName, string domain, string password)
        {
            return Impersonate(userName, domain, password, LOGON32_LOGON_INTERACTIVE);
        }

        /// <summary>Impersonates with a service logon (for accounts that may log on as a service).</summary>
        public bool ImpersonateValidUserService(string userName, string domain, string password)
        {
            return Impersonate(userName, domain, password, LOGON32_LOGON_SERVICE);
        }

        public void UndoImpersonation()
        {
            if (impersonationContext != null)
            {
                impersonationContext.Undo();
                impersonationContext.Dispose();
                impersonationContext = null;
            }
        }

        public void Dispose()
        {
            UndoImpersonation();
        }

        private bool Impersonate(string userName, string domain, string password, int logonType)
        {
            UndoImpersonation();

            IntPtr token = IntPtr.Zero;
            IntPtr duplicate = IntPtr.Zero;
            try
            {
                if (!LogonUser(userName, string.IsNullOrEmpty(domain) ? null : domain, password, logonType, LOGON32_PROVIDER_DEFAULT, out token))
                {
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.ErrorFormat("Impersonator: LogonUser failed for {0}\\{1} (logon type {2}): {3}",
                            domain, userName, logonType, new Win32Exception(Marshal.GetLastWin32Error()).Message);
                    }
                    return false;
                }

                if (!DuplicateToken(token, SecurityImpersonation, out duplicate))
                {
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.ErrorFormat("Impersonator: DuplicateToken failed: {0}", new Win32Exception(Marshal.GetLastWin32Error()).Message);
                    }
                    return false;
                }

                using (WindowsIdentity identity = new WindowsIdentity(duplicate))
                {
                    impersonationContext = identity.Impersonate();
                }
                return impersonationContext != null;
            }
            finally
            {
                if (token != IntPtr.Zero)
                {
                    CloseHandle(token);
                }
                if (duplicate != IntPtr.Zero)
                {
                    CloseHandle(duplicate);
                }
            }
        }
    }
}
