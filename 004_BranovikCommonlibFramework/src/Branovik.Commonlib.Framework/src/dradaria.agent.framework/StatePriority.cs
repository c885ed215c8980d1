using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;

namespace dradaria.agent.framework
{
    /// <summary>
    /// The priorities of the task states, from the server's getTaskStateStatusPriority, kept in
    /// StatePriority.xml in the configuration folder. A task's state is the state of highest priority
    /// among its scan details.
    /// </summary>
    public class StatePriority
    {
        private static readonly AgentLog logger = new AgentLog(log4net.LogManager.GetLogger(typeof(StatePriority)));

        private static readonly StatePriority instance = new StatePriority();

        public static StatePriority Instance { get { return instance; } }

        private const string FileName = "StatePriority.xml";

        // state -> priority
        private Dictionary<int, int> priorities = new Dictionary<int, int>();

        private StatePriority()
        {
            try
            {
                string path = GetFilePath();
                if (File.Exists(path))
                {
                    using (FileStream stream = File.OpenRead(path))
                    {
                        SetPriorities((T_TasksStateStatusPriority[])new XmlSerializer(typeof(T_TasksStateStatusPriority[])).Deserialize(stream));
                    }
                }
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat("Failed to read {0}: {1}", FileName, e.Message);
                }
            }
        }

        private static string GetFilePath()
        {
            return Path.Combine(Utility.GetConfigFolder(), FileName);
        }

        private void SetPriorities(T_TasksStateStatusPriority[] statePriorities)
        {
            Dictionary<int, int> map = new Dictionary<int, int>();
            foreach (T_TasksStateStatusPriority item in statePriorities)
            {
                if (item.State.HasValue && item.Priority.HasValue)
                {
                    map[item.State.Value] = item.Priority.Value;
                }
            }
            priorities = map;
        }

        public void UpdateStatepriority(T_TasksStateStatusPriority[] statePriorities)
        {
            SetPriorities(statePriorities);
            using (FileStream stream = File.Create(GetFilePath()))
            {
                new XmlSerializer(typeof(T_TasksStateStatusPriority[])).Serialize(stream, statePriorities);
            }
        }

        /// <returns>the state's priority; a state the server gave no priority ranks by its own number</returns>
        public int GetPriority(int state)
        {
            int priority;
            return priorities.TryGetValue(state, out priority) ? priority : state;
        }
    }
}
