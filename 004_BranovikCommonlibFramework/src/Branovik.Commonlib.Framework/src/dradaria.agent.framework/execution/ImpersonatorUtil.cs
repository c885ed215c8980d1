using System;

namespace dradaria.agent.framework
{
    /// <summary>Credential checks used before an execution (replaceable in tests).</summary>
    public interface IImpersonatorUtil
    {
        bool CheckIfUserIsValid(string domain, string userName, string password);
    }

    public class ImpersonatorUtil : IImpersonatorUtil
    {
        /// <summary>True when Windows accepts the account and password (a network logon, no profile loaded).</summary>
        public bool CheckIfUserIsValid(string domain, string userName, string password)
        {
            IntPtr token;
            if (!Impersonator.LogonUser(userName, string.IsNullOrEmpty(domain) ? null : domain, password,
                    Impersonator.LOGON32_LOGON_NETWORK, Impersonator.LOGON32_PROVIDER_DEFAULT, out token))
            {
                return false;
            }

            Impersonator.CloseHandle(token);
            return true;
        }
    }
}
