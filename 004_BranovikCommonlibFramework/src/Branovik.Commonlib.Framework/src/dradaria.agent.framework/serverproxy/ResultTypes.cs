using System;
using System.Xml.Serialization;

namespace dradaria.agent.framework.serverproxy
{
    // Data types of the central server's SOAP contract: results sent to the server.

    /// <summary>The result of one scan of a monitoring task: its scan details, their states and the task state.</summary>
    [Serializable]
    public class T_DataWithState
    {
        public int? TaskID { get; set; }
        public DateTime? ScanTime { get; set; }
        public int TaskState { get; set; }
        public T_CookedWithState[] Cooked { get; set; }
        public T_SelfHealStatus SelfHealing { get; set; }
    }

    /// <summary>One scan detail's value and state.</summary>
    [Serializable]
    public class T_CookedWithState
    {
        public string ScanDetail { get; set; }
        public string CookedData { get; set; }
        public int State { get; set; }
    }

    /// <summary>The self-healing status attached to a scan result.</summary>
    [Serializable]
    public class T_SelfHealStatus
    {
        public string SelfHealStatus { get; set; }
        public string SelfHealType { get; set; }
        public string SelfHealTypeDetail { get; set; }
        public int NumberOfRetries { get; set; }
        public string Message { get; set; }
        public T_ActivityResult DeviceResult { get; set; }
        public T_CookedWithState[] TriggeredByScanDetails { get; set; }
    }

    /// <summary>The result of an activity (script, service restart ...) on one device.</summary>
    [Serializable]
    [XmlInclude(typeof(T_ActivityResult2))]
    [XmlInclude(typeof(T_ActivityResult3))]
    [XmlInclude(typeof(T_ActivityResult4))]
    public class T_ActivityResult
    {
        public string DeviceURI { get; set; }
        public string Username { get; set; }
        public DateTime? Start_time { get; set; }
        public DateTime? Finish_time { get; set; }
        public string Status { get; set; }
        public int? Return_code { get; set; }
        public string Message { get; set; }
        public string Limited_output { get; set; }
        public byte[] Output_capture_file { get; set; }
        public T_ConfigValue[] Parameter_input { get; set; }
    }

    /// <summary>The result of a remote execution task: its status and the per-device results.</summary>
    [Serializable]
    public class T_RemoteExecutionTaskResult
    {
        public int? RemoteExecutionTaskID { get; set; }
        public string Status { get; set; }
        public string StatusMessage { get; set; }
        public T_ActivityResult[] DeviceResults { get; set; }
    }

    // Later revisions of T_ActivityResult, as the remote execution module spells them (sent with xsi:type).
    // Their lower-case members are the base members under the older names.

    [Serializable]
    public class T_ActivityResult2 : T_ActivityResult
    {
    }

    [Serializable]
    public class T_ActivityResult3 : T_ActivityResult2
    {
        [XmlIgnore]
        public DateTime start_time { get { return Start_time.GetValueOrDefault(); } set { Start_time = value; } }

        [XmlIgnore]
        public DateTime finish_time { get { return Finish_time.GetValueOrDefault(); } set { Finish_time = value; } }

        [XmlIgnore]
        public int return_code { get { return Return_code.GetValueOrDefault(); } set { Return_code = value; } }
    }

    [Serializable]
    public class T_ActivityResult4 : T_ActivityResult3
    {
        [XmlIgnore]
        public string limited_output { get { return Limited_output; } set { Limited_output = value; } }

        [XmlIgnore]
        public byte[] output_capture_file { get { return Output_capture_file; } set { Output_capture_file = value; } }
    }
}
