using System;

namespace dradaria.agent.framework.serverproxy
{
    // Data types of the central server's SOAP contract (namespace ServerProxy.Namespace): configuration.

    /// <summary>A key and its value.</summary>
    [Serializable]
    public class T_KeyValuePair
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }

    /// <summary>A parameter of a task or of a configuration block.</summary>
    [Serializable]
    public class T_ConfigValue
    {
        public string PKey { get; set; }
        public string PValue { get; set; }
    }

    /// <summary>One entry of CheckConfig: a configuration type and the signature (timestamp) of its current content.</summary>
    [Serializable]
    public class T_CheckConfig
    {
        public string Configtype { get; set; }
        public string Signature { get; set; }
    }

    /// <summary>One node of a configuration tree returned by GetConfig.</summary>
    [Serializable]
    public class T_Config
    {
        public string Key1 { get; set; }
        public string Key2 { get; set; }
        public string Itemtype { get; set; }
        public string Valuetype { get; set; }
        public string Agenttype { get; set; }
        public string[] Values { get; set; }
        public T_Config[] ComplexValues { get; set; }
    }

    /// <summary>A scan module of the module map (ListModules): which dll and class serve a service id.</summary>
    [Serializable]
    public class T_MMS_Module
    {
        public int? ServiceID { get; set; }
        public string Filename { get; set; }
        public string ClassName { get; set; }
        public string Version { get; set; }
        public string SchedulerType { get; set; }
        public string DownloadPath { get; set; }
        public string SHA1Digest { get; set; }
    }

    /// <summary>The priority of a task state (higher is worse), used to pick a task's state from its scan details.</summary>
    [Serializable]
    public class T_TasksStateStatusPriority
    {
        public int? State { get; set; }
        public string Status { get; set; }
        public int? Priority { get; set; }
    }
}
