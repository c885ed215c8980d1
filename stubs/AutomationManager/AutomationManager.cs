// Stand-in for the Automation Manager policy engine, written for this project: the members the agent's automation
// policy task calls. The engine itself (which runs the policies) is not here: Execute and the calls about a policy
// instance answer with the engine's failure result ENGINE_NOT_INSTALLED.
using System;
using System.IO;
using dradaria.agent.framework;
using Microsoft.Win32;

namespace AutomationManager
{
    public class Credentials
    {
        public Credentials(string domain, string userName, string password)
        {
            Domain = domain;
            UserName = userName;
            Password = password;
        }

        public string Domain { get; private set; }
        public string UserName { get; private set; }
        public string Password { get; private set; }
    }

    /// <summary>What the engine needs to run one policy.</summary>
    public class AMExecutionParameters
    {
        public string Parameters { get; set; }
        public string PolicyID { get; set; }
        public bool RunAsLoggedOnUser { get; set; }
        public string PolicyFileDigest { get; set; }
        public long PolicyFileLength { get; set; }
        public Credentials Credential { get; set; }
    }

    public class AutomationManagerResult
    {
        public const int SUCCESS = 0;
        public const int ENGINE_NOT_INSTALLED = 35500;

        private readonly int returnCode;
        private readonly string policyInstanceID;
        private readonly Exception exception;

        public AutomationManagerResult(int returnCode, string policyInstanceID, Exception exception)
        {
            this.returnCode = returnCode;
            this.policyInstanceID = policyInstanceID;
            this.exception = exception;
        }

        public bool IsSuccess() { return exception == null; }
        public int ReturnCode() { return returnCode; }
        public string GetPolicyInstanceID() { return policyInstanceID; }
        public Exception getException() { return exception; }

        internal static Exception NotInstalled()
        {
            return new InvalidOperationException("The Automation Manager engine is not installed on this machine.");
        }
    }

    public class AutomationManagerStatusResult : AutomationManagerResult
    {
        public enum AutomationManagerJobStatus { NotRunning, Running, Failed }

        private readonly AutomationManagerJobStatus status;

        public AutomationManagerStatusResult(int returnCode, AutomationManagerJobStatus status, Exception exception)
            : base(returnCode, null, exception)
        {
            this.status = status;
        }

        public AutomationManagerJobStatus GetStatus() { return status; }
    }

    public class AutomationManagerLogResult : AutomationManagerResult
    {
        private readonly FileInfo log;

        public AutomationManagerLogResult(FileInfo log, Exception exception) : base(exception == null ? SUCCESS : ENGINE_NOT_INSTALLED, null, exception)
        {
            this.log = log;
        }

        public FileInfo GetLog() { return log; }
    }

    public class AutomationManager
    {
        private static readonly AutomationManager instance = new AutomationManager();

        public static AutomationManager Instance { get { return instance; } }

        public AutomationManagerResult Execute(AMExecutionParameters parameters)
        {
            return new AutomationManagerResult(AutomationManagerResult.ENGINE_NOT_INSTALLED, null, AutomationManagerResult.NotInstalled());
        }

        public AutomationManagerResult IsPolicyRunning(string policyInstanceID, ref DateTime executionStartTime, ref bool isRunning)
        {
            isRunning = false;
            return new AutomationManagerResult(AutomationManagerResult.ENGINE_NOT_INSTALLED, policyInstanceID, AutomationManagerResult.NotInstalled());
        }

        public AutomationManagerStatusResult GetStatus(string policyInstanceID)
        {
            return new AutomationManagerStatusResult(AutomationManagerResult.ENGINE_NOT_INSTALLED,
                AutomationManagerStatusResult.AutomationManagerJobStatus.NotRunning, AutomationManagerResult.NotInstalled());
        }

        public AutomationManagerResult Stop(string policyInstanceID)
        {
            return new AutomationManagerResult(AutomationManagerResult.ENGINE_NOT_INSTALLED, policyInstanceID, AutomationManagerResult.NotInstalled());
        }

        public AutomationManagerLogResult GetLog(string policyInstanceID)
        {
            return new AutomationManagerLogResult(null, AutomationManagerResult.NotInstalled());
        }
    }

    /// <summary>Checks of what the engine needs on the machine (registry of the installed Windows components).</summary>
    public class AutomationPolicyUtil
    {
        public bool IsPowerShelllInstalled(IAgentLog logger)
        {
            foreach (string version in new[] { "3", "1" })
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\PowerShell\" + version))
                {
                    if (key != null && Convert.ToString(key.GetValue("Install")) == "1") return true;
                }
            }
            if (logger != null && logger.IsInfoEnabled) logger.Info("PowerShell is not registered as installed");
            return false;
        }

        /// <summary>False when the registry cannot be read; otherwise installed tells whether .NET 4 (full) is there.</summary>
        public static bool IsDotNet4Installed(ref bool installed)
        {
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                {
                    installed = key != null && Convert.ToString(key.GetValue("Install")) == "1";
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    /// <summary>The engine's texts for its error codes.</summary>
    public class AutomationManagerErrorMapping
    {
        private static readonly AutomationManagerErrorMapping instance = new AutomationManagerErrorMapping();

        public static AutomationManagerErrorMapping Instance { get { return instance; } }

        public string GetErrorDescription(int returnCode, IAgentLog logger)
        {
            switch (returnCode)
            {
                case AutomationManagerResult.SUCCESS: return "The policy ran successfully.";
                case AutomationManagerResult.ENGINE_NOT_INSTALLED: return "The Automation Manager engine is not installed on this machine.";
                default: return "Automation Manager error " + returnCode + ".";
            }
        }
    }
}
