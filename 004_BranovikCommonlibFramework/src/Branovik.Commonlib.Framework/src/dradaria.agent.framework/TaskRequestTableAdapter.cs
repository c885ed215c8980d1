namespace dradaria.agent.framework
{
    /// <summary>Lets framework code look up a scan task's request in the task handler's table by task id.</summary>
    public class TaskRequestTableAdapter
    {
        public delegate DTORequest GetDTORequestDelegate(int taskID);

        public static readonly TaskRequestTableAdapter Instance = new TaskRequestTableAdapter();

        private TaskRequestTableAdapter()
        {
        }

        public GetDTORequestDelegate GetDTORequestDelegateTarget { get; set; }

        /// <summary>The request of the task, or null when no task handler is attached or the task is unknown.</summary>
        public DTORequest GetDTORequest(int taskID)
        {
            GetDTORequestDelegate target = GetDTORequestDelegateTarget;
            return target == null ? null : target(taskID);
        }
    }
}
