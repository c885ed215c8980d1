using System;
using System.Diagnostics;
using System.ServiceProcess;

namespace dradaria.agent.framework.util
{
    /// <summary>Windows service control by service name (fails with the service controller's exception where there is none).</summary>
    public static partial class ServiceUtil
    {
        public static bool IsRunning(string serviceName)
        {
            try
            {
                using (var controller = new ServiceController(serviceName))
                {
                    return controller.Status == ServiceControllerStatus.Running;
                }
            }
            catch (Exception)
            {
                return false; // not installed
            }
        }

        public static void StopService(string serviceName, bool wait, TimeSpan timeout)
        {
            using (var controller = new ServiceController(serviceName))
            {
                if (controller.Status != ServiceControllerStatus.Stopped && controller.Status != ServiceControllerStatus.StopPending)
                    controller.Stop();
                if (wait) controller.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
            }
        }

        public static void StartService(string serviceName, bool wait, TimeSpan timeout)
        {
            using (var controller = new ServiceController(serviceName))
            {
                if (controller.Status != ServiceControllerStatus.Running && controller.Status != ServiceControllerStatus.StartPending)
                    controller.Start();
                if (wait) controller.WaitForStatus(ServiceControllerStatus.Running, timeout);
            }
        }

        /// <summary>Sets the service's start type to disabled (sc config).</summary>
        public static void SetStartDisabled(string serviceName)
        {
            ProcessReturnInfo pri = ProcessUtil.ExecuteProcess("sc.exe", string.Format("config \"{0}\" start= disabled", serviceName), 60000);
            if (pri.ExitCode != 0)
                throw new InvalidOperationException("sc config " + serviceName + " failed: " + pri.StandartOutput);
        }
    }
}
