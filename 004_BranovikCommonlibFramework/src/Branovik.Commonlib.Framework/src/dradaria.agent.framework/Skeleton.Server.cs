// TEMPORARY skeleton owned by the server-contract helper: replace with real files, then delete this file.
namespace dradaria.agent.framework {
 public class ServiceToDllMap { public static ServiceToDllMap Instance; }
 public class DataSender {} public class FileDownloader {}
}
namespace dradaria.agent.framework.serverproxy { public class ServerProxy { public static ServerProxy Instance; } public class T_KeyValuePair {} public class T_DataWithState {} public class T_Config {} public class T_CheckConfig {} public class T_MMS_Module {}
 public class T_ThresholdConfiguration {} public class T_TaskConfig {} public class T_SelfHealStatus {} public class T_RemoteExecutionTask {} public class T_ManagementTask {} public class T_MMS_AssetJob {} public class T_ActivityResult {} public class T_Action {} }
namespace dradaria.agent.framework.StateEvaluation { public class ThresholdEngine {} }
