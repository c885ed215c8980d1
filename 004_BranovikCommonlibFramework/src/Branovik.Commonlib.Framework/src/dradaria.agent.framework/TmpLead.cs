namespace dradaria.agent.framework.serverproxy { public class T_ConfigValue { public string PKey; public string PValue; } }
namespace dradaria.agent.framework { public partial class DTORequestX {} public class DTO_Request_Schedule { public System.DateTime StartTimeUtc; public System.DateTime? EndTimeUtc; public int RepeatCount; public System.TimeSpan RepeatInterval; } }
