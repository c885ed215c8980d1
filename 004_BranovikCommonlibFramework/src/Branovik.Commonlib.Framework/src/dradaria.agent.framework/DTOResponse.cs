using System;
using System.IO;
using System.Xml.Serialization;
using dradaria.agent.framework.serverproxy;

namespace dradaria.agent.framework
{
    /// <summary>The result of one task run, queued by the data sender for the server.</summary>
    [Serializable]
    public partial class DTOResponse
    {
        /// <summary>A monitoring scan: its data carries task and scan detail states.</summary>
        public const int TYPE_SCAN_TASK = 1;
        /// <summary>A remote execution task: its results go to the server as remote execution task results.</summary>
        public const int TYPE_REMOTE_EXECUTION_TASK = 2;

        private readonly int taskType;
        private readonly int id;
        private readonly DateTime createdUtc;
        private T_DataWithState[] dataWithState;
        private T_RemoteExecutionTaskResult[] remoteExecutionTaskResults;

        /// <summary>The result of a monitoring scan of task 'taskId'.</summary>
        public DTOResponse(T_DataWithState[] data, int taskId)
        {
            taskType = TYPE_SCAN_TASK;
            id = taskId;
            dataWithState = data;
            createdUtc = DateTime.UtcNow;
        }

        /// <summary>The results of a remote execution task 'taskId'.</summary>
        public DTOResponse(T_RemoteExecutionTaskResult[] results, int taskId)
        {
            taskType = TYPE_REMOTE_EXECUTION_TASK;
            id = taskId;
            remoteExecutionTaskResults = results;
            createdUtc = DateTime.UtcNow;
        }

        /// <summary>A copy that shares the data objects (set new ones with setTdataWithState).</summary>
        public DTOResponse(DTOResponse other)
        {
            taskType = other.taskType;
            id = other.id;
            dataWithState = other.dataWithState;
            remoteExecutionTaskResults = other.remoteExecutionTaskResults;
            createdUtc = other.createdUtc;
        }

        public int getTaskType()
        {
            return taskType;
        }

        /// <summary>The task id the result belongs to.</summary>
        public int getId()
        {
            return id;
        }

        public T_DataWithState[] GetDataWithState()
        {
            return dataWithState;
        }

        public T_RemoteExecutionTaskResult[] GetRemoteExecutionTaskResults()
        {
            return remoteExecutionTaskResults;
        }

        public void setTdataWithState(T_DataWithState[] data)
        {
            dataWithState = data;
        }

        /// <summary>Puts a changed data-with-state object (e.g. with self-healing status added) into the result.</summary>
        public void Tdata_2_TdataWithState(T_DataWithState data)
        {
            if (dataWithState == null || dataWithState.Length == 0)
            {
                dataWithState = new[] { data };
            }
            else if (Array.IndexOf(dataWithState, data) < 0)
            {
                dataWithState[0] = data;
            }
        }

        public string getObjectInfo()
        {
            return String.Format("TaskId:[{0}] TaskType:[{1}] Created:[{2}] DataItems:[{3}]",
                id, taskType, createdUtc.ToLocalTime(), dataWithState == null ? 0 : dataWithState.Length);
        }

        /// <summary>The whole result as text (XML of its data) for logs.</summary>
        public string dumpToString()
        {
            string data;
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(T_DataWithState[]));
                using (StringWriter writer = new StringWriter())
                {
                    serializer.Serialize(writer, dataWithState ?? new T_DataWithState[0]);
                    data = writer.ToString();
                }
            }
            catch (Exception e)
            {
                data = "(data not printable: " + e.Message + ")";
            }
            return getObjectInfo() + Environment.NewLine + data;
        }
    }
}
