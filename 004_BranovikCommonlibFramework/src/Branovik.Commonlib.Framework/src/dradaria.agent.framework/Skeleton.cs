// TEMPORARY skeleton owned by the lead.
namespace dradaria.agent.framework {





}
namespace dradaria.agent.framework.util { public static partial class Keys {} public static partial class ModuleInfo {} public static partial class Utility {} public static partial class NLocalMsg {} }

namespace dradaria.agent.framework.AssetDiscovery { public class AdPlaceholder {} }
namespace dradaria.agent.TopologyCommon { public class TopologyScheduler {} public class TopologyTaskHandler {} public class TopologyRequestBuilder {} }
namespace dradaria.agent.TopologyCommon.Contracts { public interface ITopologyScheduler {} }
namespace dradaria.agent.topologydelivery { public class TopologyConfigReader {} }

