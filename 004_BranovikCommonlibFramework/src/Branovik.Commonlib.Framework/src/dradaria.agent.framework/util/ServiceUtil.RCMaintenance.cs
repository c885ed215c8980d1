namespace dradaria.agent.framework.util
{
    public static partial class ServiceUtil
    {
        /// <summary>Keeps the service from starting again (start type disabled).</summary>
        public static void DisableService(string serviceName)
        {
            SetStartDisabled(serviceName);
        }
    }
}
