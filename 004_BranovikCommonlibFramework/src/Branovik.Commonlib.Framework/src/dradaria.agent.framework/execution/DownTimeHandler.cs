using System.Collections.Generic;

namespace dradaria.agent.framework
{
    /// <summary>
    /// Agent-wide down time: while a task that asked for it (a script run with "agent on execute down time") is
    /// running, the agent is in down time and skips self-healing and watchdog work.
    /// </summary>
    public class DownTimeHandler
    {
        private static readonly DownTimeHandler instance = new DownTimeHandler();
        private readonly List<string> tasksInDownTime = new List<string>();

        private DownTimeHandler()
        {
        }

        public static DownTimeHandler Instance
        {
            get { return instance; }
        }

        public bool IsDownTimeSet()
        {
            lock (tasksInDownTime)
            {
                return tasksInDownTime.Count > 0;
            }
        }

        public void AddTaskToList(string taskId)
        {
            lock (tasksInDownTime)
            {
                if (!tasksInDownTime.Contains(taskId))
                {
                    tasksInDownTime.Add(taskId);
                }
            }
        }

        public bool ReomveFromTaskList(string taskId)
        {
            lock (tasksInDownTime)
            {
                return tasksInDownTime.Remove(taskId);
            }
        }

        public string listTasksInDownTime()
        {
            lock (tasksInDownTime)
            {
                return string.Join(", ", tasksInDownTime);
            }
        }
    }
}
