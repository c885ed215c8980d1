using System;

namespace dradaria.agent.framework.serverproxy
{
    /// <summary>What a task list request brought back: the list, or the error that stopped it.</summary>
    public abstract class ServerCallResult
    {
        public Exception Error;

        public bool IsError()
        {
            return Error != null;
        }
    }

    /// <summary>Result of ServerProxy.getTaskList.</summary>
    public class TaskListResult : ServerCallResult
    {
        public T_TaskConfig[] cfgArray;

        public override string ToString()
        {
            return IsError() ? "TaskListResult error: " + Error.Message
                             : "TaskListResult: " + (cfgArray == null ? 0 : cfgArray.Length) + " tasks";
        }
    }

    /// <summary>Result of ServerProxy.getRemoteExecutionTaskList.</summary>
    public class RemoteExecutionTaskListResult : ServerCallResult
    {
        public T_RemoteExecutionTask[] jobs;

        public override string ToString()
        {
            return IsError() ? "RemoteExecutionTaskListResult error: " + Error.Message
                             : "RemoteExecutionTaskListResult: " + (jobs == null ? 0 : jobs.Length) + " tasks";
        }
    }

    /// <summary>Result of ServerProxy.GetManagementTasks.</summary>
    public class ManagementTaskListResult : ServerCallResult
    {
        public T_ManagementTask[] jobs;

        public override string ToString()
        {
            return IsError() ? "ManagementTaskListResult error: " + Error.Message
                             : "ManagementTaskListResult: " + (jobs == null ? 0 : jobs.Length) + " tasks";
        }
    }
}
