using System.Collections;
using System.IO;
using System.Xml.Serialization;

namespace dradaria.agent.framework.serverproxy
{
    /// <summary>Writes the data submitted for traced tasks (all, or chosen task ids) to its own log.</summary>
    public class TaskDataDumper
    {
        private static readonly AgentLog logger = new AgentLog(log4net.LogManager.GetLogger(typeof(TaskDataDumper)));

        private readonly Hashtable tracedTaskIDs = Hashtable.Synchronized(new Hashtable());

        /// <summary>Trace every task.</summary>
        public bool DumpAll { get; set; }

        public void UpdateTaskID(string taskID, bool trace)
        {
            if (trace)
            {
                tracedTaskIDs[taskID] = true;
            }
            else
            {
                tracedTaskIDs.Remove(taskID);
            }
        }

        public bool IsTraced(string taskID)
        {
            return DumpAll || tracedTaskIDs.ContainsKey(taskID);
        }

        public void Dump(string taskID, object data)
        {
            try
            {
                StringWriter writer = new StringWriter();
                new XmlSerializer(data.GetType(), ServerProxy.Namespace).Serialize(writer, data);
                logger.InfoFormat("Task {0} data:\r\n{1}", taskID, writer);
            }
            catch (System.Exception e)
            {
                logger.ErrorFormat("Failed to dump the data of task {0}: {1}", taskID, e.Message);
            }
        }
    }
}
