namespace dradaria.agent.framework
{
    /// <summary>Kinds of request kept in the scan task table.</summary>
    public enum TaskTypes
    {
        Monitoring,
        Topology
    }

    public static class DtoRequestExtensionMethods
    {
        /// <summary>The scan task table key: monitoring and topology tasks may share a task id.</summary>
        public static string GetCompositeKey(string taskId, TaskTypes taskType)
        {
            return taskId + "_" + taskType;
        }
    }
}
