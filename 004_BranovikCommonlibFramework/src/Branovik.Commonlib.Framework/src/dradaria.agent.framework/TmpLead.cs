namespace dradaria.agent.framework.serverproxy { public class T_ConfigValue { public string PKey; public string PValue; } }
namespace dradaria.agent.framework.serverproxy { public class T_Schedule { public string ScheduleType; public string ScheduleValue; public System.DateTime? ScheduleExpiry; } }
