using System.Collections.Generic;
using dradaria.agent.framework;
using dradaria.agent.framework.util;
using log4net;

namespace dradaria.agent.Reboot
{
    public partial class RebootManager
    {
        private static readonly AgentLog logger = new AgentLog(LogManager.GetLogger(typeof(RebootManager)));
        private readonly HashSet<MaintenanceDataType> pendingReboots = new HashSet<MaintenanceDataType>();

        /// <summary>Restarts Windows for the installation of that kind (shutdown.exe, in five minutes).</summary>
        public void SetReboot(MaintenanceDataType type)
        {
            if (logger.IsWarnEnabled) logger.WarnFormat("Restart of Windows requested after {0}", type);
            ProcessReturnInfo result = ProcessUtil.ExecuteProcess("shutdown.exe", "/r /t 300 /c \"Restart after " + type + " installation\"", 60000);
            if (result.ExitCode != 0 && logger.IsErrorEnabled) logger.ErrorFormat("shutdown.exe failed ({0}): {1}", result.ExitCode, result.StandardError);
        }

        /// <summary>Notes that an installation of that kind waits for a restart that is not allowed now.</summary>
        public void SetPendingReboot(MaintenanceDataType type)
        {
            lock (pendingReboots)
            {
                if (pendingReboots.Add(type) && logger.IsWarnEnabled) logger.WarnFormat("A restart of Windows is pending after {0}", type);
            }
        }
    }

    /// <summary>What the maintenance schedule allows.</summary>
    public class MaintenanceScheduleUtil
    {
        private static readonly MaintenanceScheduleUtil instance = new MaintenanceScheduleUtil();

        private MaintenanceScheduleUtil() { }

        public static MaintenanceScheduleUtil Instance { get { return instance; } }

        /// <summary>True when the schedule lets the agent restart Windows after maintenance of that kind.</summary>
        public bool IsRebootScheduleConfigured(MaintenanceDataType type, IAgentLog logger)
        {
            bool allowed = ApplianceConfig.Instance.RebootAfterMaintenanceAllowed;
            if (logger != null && logger.IsDebugEnabled) logger.DebugFormat("Reboot after {0} allowed by the schedule: {1}", type, allowed);
            return allowed;
        }
    }
}
