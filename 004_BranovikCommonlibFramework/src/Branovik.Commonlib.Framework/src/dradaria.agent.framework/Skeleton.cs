// TEMPORARY skeleton owned by the lead.
namespace dradaria.agent.framework {
 public partial class ApplianceConfig { public static ApplianceConfig Instance; } public interface IApplianceConfig {} public partial class ServerConfig { public static ServerConfig Instance; } public partial class CredentialsConfig { public static CredentialsConfig Instance; } public partial class DiscoveryConfig { public static DiscoveryConfig Instance; }
 public class StatusMachine { public static StatusMachine Instance; } public enum AgentStatus { Normal }
 public class TriggeredThreadUsingDelegates {} public class TimerReplacement {}
 public interface IRemotingObject {} public enum ServerProxyType { ScanTask }
 public class FlexibleThreadpoolThreshold {} public class Notification {}
}
namespace dradaria.agent.framework.util { public static partial class Keys {} public static partial class ModuleInfo {} public static partial class Utility {} public static partial class NLocalMsg {} }
namespace dradaria.agent.framework.xmpp { public class HttpBindClient {} }
namespace dradaria.agent.framework.VMWare { public class VMwareHelper {} }
namespace dradaria.agent.framework.lib { public class LibPlaceholder {} }
namespace dradaria.agent.framework.lib.util { public class LibUtilPlaceholder {} }
namespace dradaria.agent.framework.logging { public class LoggingPlaceholder {} }
namespace dradaria.agent.framework.SimulatorFramework { public class SimPlaceholder {} }
namespace dradaria.agent.framework.Configuration { public class CfgPlaceholder {} }
namespace dradaria.agent.framework.Encryption { public class EncPlaceholder {} }
namespace dradaria.agent.framework.Interface { public class IfPlaceholder {} }
namespace dradaria.agent.framework.Communication.APC { public class ApcPlaceholder {} }
namespace dradaria.agent.framework.AssetDiscovery { public class AdPlaceholder {} }
namespace dradaria.agent.TopologyCommon { public class TopologyScheduler {} public class TopologyTaskHandler {} public class TopologyRequestBuilder {} }
namespace dradaria.agent.TopologyCommon.Contracts { public interface ITopologyScheduler {} }
namespace dradaria.agent.topologydelivery { public class TopologyConfigReader {} }
namespace DiscoveryCommon { public class DcPlaceholder {} }
namespace DiscoveryConfigReaderJob.Contracts { public class DcrPlaceholder {} }
namespace QTaskScheduler { public class QuartzExtended {} public class QSchedulerUtil {} public class QJobListener {} }
namespace SetupLibrary.Branovik { public abstract class DiscoverySettings { public abstract bool IsValid { get; } } }
