using System;
using System.Collections;
using System.Collections.Generic;
using dradaria.agent.factory;
using dradaria.agent.framework;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;
using dradaria.agent.TopologyCommon.Contracts;
using log4net;

namespace dradaria.agent.TopologyCommon.Contracts
{
    /// <summary>Puts a topology job on the Quartz schedule and takes it off.</summary>
    public interface ITopologyScheduler
    {
        void Schedule(DTORequest request);
        void Unschedule(DTORequest request);
    }

    /// <summary>Keeps topology jobs in the scan task table.</summary>
    public interface ITopologyTaskHandler
    {
        void AddTask(Hashtable taskTable, DTORequest request);
        void RemoveTask(Hashtable taskTable, string key);
    }

    /// <summary>Builds the request of one topology job from its configuration.</summary>
    public interface ITopologyRequestBuilder
    {
        DTORequest Build(T_Config job, int agentId);
    }
}

namespace dradaria.agent.TopologyCommon
{
    public class TopologyScheduler : ITopologyScheduler
    {
        public const string QuartzGroup = "TopologyTask";

        public void Schedule(DTORequest request)
        {
            QSchedulerUtil.AddTask2QSchedule(request, QuartzGroup, false);
        }

        public void Unschedule(DTORequest request)
        {
            QSchedulerUtil.RemoveTaskFromQSchedule(request, QuartzGroup);
        }
    }

    /// <summary>A topology job runs from the scan task table like a monitoring task, or from Quartz when its schedule is Quartz based.</summary>
    public class TopologyTaskHandler : ITopologyTaskHandler
    {
        private readonly ITopologyScheduler scheduler;
        private readonly IAgentLog logger;

        public TopologyTaskHandler(ITopologyScheduler scheduler, IAgentLog logger)
        {
            this.scheduler = scheduler;
            this.logger = logger ?? new AgentLog(LogManager.GetLogger(typeof(TopologyTaskHandler)));
        }

        public void AddTask(Hashtable taskTable, DTORequest request)
        {
            string key = DtoRequestExtensionMethods.GetCompositeKey(request.TaskID.ToString(), TaskTypes.Topology);
            lock (taskTable)
            {
                DTORequest old = taskTable[key] as DTORequest;
                if (old != null && old.IsQSchedulerBased) scheduler.Unschedule(old);
                taskTable[key] = request;
            }
            if (Keys.SCHEDULER_QUARTZ_BASED.Equals(request.GetSchdulerType())) scheduler.Schedule(request);
            if (logger.IsInfoEnabled) logger.InfoFormat("Topology job {0} taken in ({1})", request.TaskID, request.GetSchdulerType());
        }

        public void RemoveTask(Hashtable taskTable, string key)
        {
            DTORequest request;
            lock (taskTable)
            {
                request = taskTable[key] as DTORequest;
                taskTable.Remove(key);
            }
            if (request != null && request.IsQSchedulerBased) scheduler.Unschedule(request);
            if (logger.IsInfoEnabled) logger.InfoFormat("Topology job {0} removed", key);
        }
    }

    /// <summary>
    /// A topology job's T_Config: Key1 is the task id, its complex values the job parameters (Key1 the name, Values[0] the value);
    /// DLLName, ClassName and ServiceID name the module, SchedulerType and Interval the schedule. The job's own
    /// configuration goes to the module as the parameter "ConfigArray".
    /// </summary>
    public class TopologyRequestBuilder : ITopologyRequestBuilder
    {
        public const string ConfigArrayKey = "ConfigArray";

        private readonly IAgentLog logger;

        public TopologyRequestBuilder(IAgentLog logger)
        {
            this.logger = logger ?? new AgentLog(LogManager.GetLogger(typeof(TopologyRequestBuilder)));
        }

        public DTORequest Build(T_Config job, int agentId)
        {
            Dictionary<string, string> parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (T_Config parameter in job.ComplexValues ?? new T_Config[0])
            {
                if (parameter.Key1 != null && parameter.Values != null && parameter.Values.Length > 0) parameters[parameter.Key1] = parameter.Values[0];
            }

            DTORequest request = new DTORequest();
            request.TaskID = Convert.ToInt32(job.Key1);
            request.ServiceID = Convert.ToInt32(parameters["ServiceID"]);
            Hashtable table = new Hashtable();
            foreach (KeyValuePair<string, string> parameter in parameters) table[parameter.Key] = parameter.Value;
            table[Keys.TASK_ID] = job.Key1;
            table[Keys.APPLIANCE_ID] = agentId.ToString();
            table[ConfigArrayKey] = job.ComplexValues;
            request.SetTaskParameters(table);
            request.setImplementationClass(parameters["ClassName"], parameters["DLLName"]);
            string schedulerType;
            if (!parameters.TryGetValue("SchedulerType", out schedulerType)) schedulerType = Keys.SCHEDULER_INTERVAL_BASED;
            string interval;
            parameters.TryGetValue("Interval", out interval);
            DTORequestBuilder.UpdateScheduling(request, schedulerType, interval);
            if (logger.IsDebugEnabled) logger.DebugFormat("Topology job {0}: {1} in {2}", request.TaskID, parameters["ClassName"], parameters["DLLName"]);
            return request;
        }
    }
}

namespace dradaria.agent.topologydelivery
{
    /// <summary>Takes the topology config type into the scan task table: new and changed jobs in, jobs no longer configured out.</summary>
    public class TopologyConfigReader
    {
        public static readonly TopologyConfigReader Instance = new TopologyConfigReader();

        private static readonly AgentLog defaultLogger = new AgentLog(LogManager.GetLogger(typeof(TopologyConfigReader)));

        private TopologyConfigReader() { }

        public void ProcessTopologyTConfigs(T_Config[] topologyConfigData, Hashtable taskTable, int agentId,
            ITopologyRequestBuilder requestBuilder, ITopologyTaskHandler taskHandler, IAgentLog logger)
        {
            logger = logger ?? defaultLogger;
            HashSet<string> configured = new HashSet<string>();
            foreach (T_Config job in topologyConfigData[0].ComplexValues ?? new T_Config[0])
            {
                try
                {
                    DTORequest request = requestBuilder.Build(job, agentId);
                    taskHandler.AddTask(taskTable, request);
                    configured.Add(DtoRequestExtensionMethods.GetCompositeKey(request.TaskID.ToString(), TaskTypes.Topology));
                }
                catch (Exception e)
                {
                    if (logger.IsErrorEnabled) logger.ErrorFormat("Topology job {0} not taken: {1}", job.Key1, e.Message);
                }
            }

            string suffix = "_" + TaskTypes.Topology;
            List<string> removed = new List<string>();
            lock (taskTable)
            {
                foreach (object key in taskTable.Keys)
                {
                    string name = key.ToString();
                    if (name.EndsWith(suffix) && !configured.Contains(name)) removed.Add(name);
                }
            }
            foreach (string key in removed) taskHandler.RemoveTask(taskTable, key);
        }
    }
}
