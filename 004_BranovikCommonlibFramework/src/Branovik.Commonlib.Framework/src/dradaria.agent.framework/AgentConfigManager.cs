using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using dradaria.agent.framework.serverproxy;
using log4net;

namespace dradaria.agent.framework
{
    /// <summary>Takes the appliance config values that the server sends into ApplianceConfig and tells the parts registered for a key.</summary>
    public static class AgentConfigManager
    {
        private static readonly AgentLog logger = new AgentLog(LogManager.GetLogger(typeof(AgentConfigManager)));
        private static readonly Dictionary<string, ConfigReceivedEventHandler> handlers = new Dictionary<string, ConfigReceivedEventHandler>(StringComparer.OrdinalIgnoreCase);

        public delegate void ConfigReceivedEventHandler(string key, string value);

        public static void RegisterConfigItem(string key, ConfigReceivedEventHandler handler)
        {
            lock (handlers)
            {
                ConfigReceivedEventHandler existing;
                handlers.TryGetValue(key, out existing);
                handlers[key] = existing + handler;
            }
        }

        /// <summary>Sets each ApplianceConfig property named by a key, saves, and notifies the parts registered for each key.</summary>
        public static void UpdateApplianceConfig(T_ConfigValue[] values)
        {
            ApplianceConfig config = ApplianceConfig.Instance;
            foreach (T_ConfigValue value in values)
            {
                PropertyInfo property = typeof(ApplianceConfig).GetProperty(value.PKey, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                if (property != null && property.CanWrite)
                {
                    try
                    {
                        property.SetValue(config, TypeDescriptor.GetConverter(property.PropertyType).ConvertFromInvariantString(value.PValue), null);
                    }
                    catch (Exception e)
                    {
                        if (logger.IsErrorEnabled) logger.ErrorFormat("Appliance config value {0}=[{1}] not taken: {2}", value.PKey, value.PValue, e.Message);
                    }
                }
                NotifyConfigValue(value.PKey, value.PValue, logger);
            }
            config.Save();
        }

        public static void NotifyConfigValue(string key, string value, IAgentLog log)
        {
            ConfigReceivedEventHandler handler;
            lock (handlers)
            {
                handlers.TryGetValue(key, out handler);
            }
            if (handler == null) return;
            if (log != null && log.IsDebugEnabled) log.DebugFormat("Config item {0} received", key);
            handler(key, value);
        }
    }

    /// <summary>Counts of the thread pools and task tables, for the monitor client.</summary>
    public class PerfMon
    {
        public static readonly PerfMon Instance = new PerfMon();

        private int scanTaskBusyThreads, scanTaskIdleThreads, remoteTaskBusyThreads, remoteTaskIdleThreads;

        public int ScanTaskBusyThreads { get { return scanTaskBusyThreads; } }
        public int ScanTaskIdleThreads { get { return scanTaskIdleThreads; } }
        public int RemoteTaskBusyThreads { get { return remoteTaskBusyThreads; } }
        public int RemoteTaskIdleThreads { get { return remoteTaskIdleThreads; } }
        public int ScanTaskTableCount { get; private set; }

        private static void Step(ref int counter, bool increment)
        {
            if (increment) System.Threading.Interlocked.Increment(ref counter);
            else System.Threading.Interlocked.Decrement(ref counter);
        }

        public void IncScanTaskBusyThreads(bool increment) { Step(ref scanTaskBusyThreads, increment); }
        public void IncScanTaskIdleThreads(bool increment) { Step(ref scanTaskIdleThreads, increment); }
        public void IncRemoteTaskBusyThreads(bool increment) { Step(ref remoteTaskBusyThreads, increment); }
        public void IncRemoteTaskIdleThreads(bool increment) { Step(ref remoteTaskIdleThreads, increment); }
        public void SetScanTaskTableCount(int count) { ScanTaskTableCount = count; }
    }

    /// <summary>A step of a flexible thread pool: the threads it allows and the failed thread requests that move it on.</summary>
    public class FlexibleThreadpoolThreshold
    {
        public FlexibleThreadpoolThreshold(int numThreads, int numFailures)
        {
            NumThreads = numThreads;
            NumFailures = numFailures;
        }

        public int NumThreads { get; private set; }
        public int NumFailures { get; private set; }
    }

    /// <summary>The scan task table, for the reactive management checks.</summary>
    public static class ReactiveManagementUtil
    {
        public static System.Collections.Hashtable TaskTable { get; set; }
    }
}

namespace dradaria.agent.framework.util
{
    /// <summary>Ids of the scan services that the controller treats specially.</summary>
    public enum ISO_ServiceId
    {
        EventLog = 1012
    }

    public static class StringUtilities
    {
        public static string ReplaceWithStars(string value)
        {
            return value == null ? null : new string('*', value.Length);
        }
    }

    /// <summary>The text of an enum member for logs.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class StringValueAttribute : Attribute
    {
        public StringValueAttribute(string value) { Value = value; }
        public string Value { get; private set; }
    }

    public static class StringValueUtil
    {
        public static string GetEnumStringValue(Enum value, IAgentLog logger)
        {
            FieldInfo field = value.GetType().GetField(value.ToString());
            StringValueAttribute[] attributes = field == null ? null : (StringValueAttribute[])field.GetCustomAttributes(typeof(StringValueAttribute), false);
            return attributes != null && attributes.Length > 0 ? attributes[0].Value : value.ToString();
        }
    }
}

namespace dradaria.agent.Common
{
    public static class Common
    {
        public const int TEN_SECONDS_IN_MILLIS = 10000;
    }
}
