// PLACEHOLDERS (work in progress, written for this project): empty declarations of the classes still to be written,
// so that the compiler reports the rest of the module. Replace each with the real class; the project is not yet in Agent.sln.
namespace dradaria.agent.framework.ntr { }
namespace dradaria.agent.module.IntegratedBackupMaintenance.Engine { }
namespace AutomationManager { }
namespace dradaria.agent.module.tunnel_common.io { }
namespace dradaria.agent.module.RemoteExecutionModule.WindowsScheduleTask { }
namespace dradaria.agent.module.RemoteExecutionModule.ScriptableAMTPowerControl { }
namespace dradaria.agent.framework.ntr { public class NTRProcessStatus {} public class NTRProcessLaunch {} }
namespace dradaria.agent.module.RemoteExecutionModule.LocalRC { abstract class LocalRCConnectionTask : LocalRCTask { protected RCConnectionTaskParameters parameters; protected dradaria.agent.module.tunnel_common.io.TunnelProperties tunnelProperties; protected override void DoBeforeLaunch(){} protected override void Launch(){} protected abstract bool CheckConnectivity(out string e); protected abstract bool CheckRCMaintenanceReady(); } }
namespace dradaria.agent.module.RemoteExecutionModule.LocalRC {
 class LocalNTRCloudConnectionTask : RemoteExecutionBase {} class LocalRemoteDesktopTask : RemoteExecutionBase {} class LocalRSMConnectionTask : RemoteExecutionBase {}
 class LocalWebPageRCConnectionTask : RemoteExecutionBase {} class LocalGenericRCConnectionTask : RemoteExecutionBase {} class RemoteWebPageRCConnectionTask : RemoteExecutionBase {}
 class LocalNTRCloudDisConnectionTask : RemoteExecutionBase {} class LocalRCDisconnectionTask : RemoteExecutionBase {} }
namespace dradaria.agent.module.RemoteExecutionModule { class CircuitBreaker : RemoteExecutionBase {} class AMTWirelessManagementTask : RemoteExecutionBase {} }
namespace dradaria.agent.module.RemoteExecutionModule.ScriptableAMTPowerControl { class ScriptableAMTPowerControlTask : RemoteExecutionBase {} }
namespace dradaria.agent.module.RemoteExecutionModule.D2DManagementTask { class RunBackupTask : RemoteExecutionBase {} class ExportLastRecoveryPointTask : RemoteExecutionBase {} }
