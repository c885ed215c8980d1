// TEMPORARY skeleton owned by the execution helper: replace with real files, then delete this file.
namespace dradaria.agent.framework {
 public class RemediationParameters {} public class WNetConnection {} public interface IImpersonatorUtil {}
}
namespace dradaria.agent.framework.wmi.common { public class WMIConnection {} }
