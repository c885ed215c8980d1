using System;

namespace dradaria.agent.framework.rpc
{
    /// <summary>What the service answers over .NET Remoting to the monitor client.</summary>
    public interface IRemotingObject
    {
        string GetServerStatus();
        int GetScanTaskCount();
        String GetScanTasks(String TaskId);
        int GetActionTaskCount();
        String GetActionTasks(String TaskId);
        int GetAssetDiscoTaskCount();
        String GetAssetDiscoTasks(String TaskId);
        int GetInterfaceDiscoTaskCount();
        String GetInterfaceDiscoTasks(String TaskId);
        int GetRemoteTaskCount();
        String GetRemoteTasks(String TaskId);
        int GetTotalThreadCount();
        int GetBusyThreadCount();
        String GetBusyThreads(String WorkThreadId);
        int GetScanTaskResponseCount();
        String GetScanTaskResponses(String TaskId);
        int GetNonScanTaskResponseCount();
        String GetNonScanTaskResponses(String TaskId);
        int GetModulesCount();
        String GetModules(string ServiceId);
        string GetProbeRepositoryServerMessage();
        string DoCheckConfig();
        string SubmitEventToFreezeBackupManager();
        string SubmitEventToUnfreezeBackupManager();
        string SubmitEventToEnableBackupManager();
        string SubmitEventToDisableBackupManager();
        string SubmitEventToDisableAVDefenderProfileApply();
        string ClearAVDefenderUpgradeAttemptsImpl();
        string ClearAvDefenderInstallAttemptsImpl();
        string SetAvDefenderMaxInstallAttemptsImpl();
        string ClearAvDefenderModuleInstallAttemptsImpl();
        string SetAvDefenderMaxModuleInstallAttemptsImpl();
        string SetEnableAddOnAccessExclusionsImpl();
        string SetDisableAddOnAccessExclusionsImpl();
        string SetMaxAvDefenderUpgradeAttemptsImpl();
        string ClearMaxBackupUpgradeAttemptsImpl();
        string ClearMaxBackupInstallTakeoverAttemptsImpl();
        string SubmitEventToEnableAVDefenderProfileApply();
        string DisableCheckForThirdPartyAvBeforeUpgradeImpl();
        string EnableCheckForThirdPartyAvBeforeUpgradeImpl();
        string DisableAvAggressiveCleanupAttemptImpl();
        string EnableAvAggressiveCleanupAttemptImpl();
        string DisconnectSharpSSHTunnel();
        string GetConfigTypeSignatures();
        int GetApplianceID();
        String SetXMPPValue(bool value);
        String GetPendingJobsInQScheduler();
        string GetBMErrorMessages();
        string GetRebootManagerStatus();
        void TriggerAVDefRoutine();
        void TriggerAVDefenderUninstall();
        void TriggerAVDefenderRetry(string retrytime);
        void TriggerAVSwitchover();
        void RequestAVDefenderReboot();
        void RequestIntegratedBackupReboot();
        void RequestPatchManagementReboot();
        void RequestSentinelOneReboot();
        void ClearAllRebootRequests();
        void EnableMaxBackupManagerRequests();
        void DisableMaxBackupManagerRequests();
    }
}
