// PLACEHOLDERS (work in progress, written for this project): empty declarations of the classes still to be written,
// so that the compiler reports the rest of the module. Replace each with the real class; the project is not yet in Agent.sln.
namespace dradaria.agent.module.RemoteExecutionModule { class CircuitBreaker : RemoteExecutionBase {} class AMTWirelessManagementTask : RemoteExecutionBase {} }
namespace dradaria.agent.module.RemoteExecutionModule.ScriptableAMTPowerControl { class ScriptableAMTPowerControlTask : RemoteExecutionBase {} }
namespace dradaria.agent.module.RemoteExecutionModule.D2DManagementTask { class RunBackupTask : RemoteExecutionBase {} class ExportLastRecoveryPointTask : RemoteExecutionBase {} }
