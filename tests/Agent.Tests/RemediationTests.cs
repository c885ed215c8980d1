using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using dradaria.agent.controller;
using dradaria.agent.factory;
using dradaria.agent.framework;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;
using Xunit;

namespace Agent.Tests
{
    /// <summary>
    /// Action tasks through the remediation module (installs over SSH onto 127.0.0.1, sshd on port 2222, user
    /// agenttest that .ci/run creates with sudo rights for the test package's scripts), and self-healing through
    /// NWorkerThread and Remediate. Results are checked where DataSender queued them (no server answers the tests).
    /// </summary>
    public class RemediationTests
    {
        private const string SshTarget = "127.0.0.1:2222";
        private const string SshUser = "agenttest";
        private const string SshPassword = "Test-Pass1";
        private const string ScanModuleClass = "Agent.Tests.RemediationTests+StateModule";

        private const string InstallSh =
            "#!/bin/sh\n" +
            "[ \"$1\" = \"-k\" ] || { echo \"usage: install.sh -k <activation key>\"; exit 2; }\n" +
            "mkdir -p /home/nagent\n" +
            "echo \"$2\" > /home/nagent/activation.key\n" +
            "cp \"$(dirname \"$0\")/uninstall.sh\" /home/nagent/uninstall.sh\n" +
            "chmod 755 /home/nagent/uninstall.sh\n" +
            "echo \"{0}\"\n";
        private const string UninstallSh =
            "#!/bin/sh\n" +
            "rm -rf /home/nagent\n" +
            "echo \"Finished agent uninstall\"\n";

        // ---- action tasks: the remediation module ----

        [Fact]
        public void ActionTasks_InstallLinuxAgentOverSsh_ThenUninstall_ResultsQueued()
        {
            string digest = MakeLinuxPackage("nagent-centos7_64.tar.gz", "nagent-centos7_64", "setup script ended");

            T_RemoteExecutionTaskResult installed = RunActionTask(9101, "Install", "LinuxAgent", "nagent-centos7_64.tar.gz", digest, SshPassword);
            Assert.Equal(RemoteExecutionTaskKeys.T_ACTIVITY_SUCCESS, installed.Status);
            Assert.Contains("AG_ERR_REMI_024", installed.StatusMessage);
            Assert.Equal("ACTIVATION-9101", File.ReadAllText("/home/nagent/activation.key").Trim());

            T_RemoteExecutionTaskResult uninstalled = RunActionTask(9102, "Uninstall", "LinuxAgent", "nagent-centos7_64.tar.gz", digest, SshPassword);
            Assert.Equal(RemoteExecutionTaskKeys.T_ACTIVITY_SUCCESS, uninstalled.Status);
            Assert.False(Directory.Exists("/home/nagent"));
        }

        [Fact]
        public void InstallAction_WrongPassword_FailsWithTheConnectMessage()
        {
            string digest = MakeLinuxPackage("nagent-centos7_64.tar.gz", "nagent-centos7_64", "setup script ended");

            T_RemoteExecutionTaskResult result = RunActionTask(9103, "Install", "LinuxAgent", "nagent-centos7_64.tar.gz", digest, "wrong-password");

            Assert.Equal(RemoteExecutionTaskKeys.T_ACTIVITY_FAILED, result.Status);
            Assert.Contains("210 AG_ERR_SOLE_003", result.StatusMessage);
        }

        [Fact]
        public void UbuntuAgent_InstallOutputWithoutNagentStarted_IsAFailure()
        {
            // the Ubuntu installer must report "nagent started."; the legacy name maps to the ubuntu16 folder
            string digest = MakeLinuxPackage("nagent-ubuntu16_18_64.tar.gz", "nagent-ubuntu16_64", "setup script ended");

            T_RemoteExecutionTaskResult result = RunActionTask(9104, "Install", "UbuntuAgent", "nagent-ubuntu16_18_64.tar.gz", digest, SshPassword);

            Assert.Equal(RemoteExecutionTaskKeys.T_ACTIVITY_FAILED, result.Status);
            Assert.Contains("Linux agent. AG_ERR_REME_021", result.StatusMessage);
        }

        [Fact]
        public void LinuxAgent_PackageWithoutItsFolder_IsABadPackage()
        {
            string digest = MakeLinuxPackage("nagent-centos7_64.tar.gz", "some-other-folder", "setup script ended");

            T_RemoteExecutionTaskResult result = RunActionTask(9105, "Install", "LinuxAgent", "nagent-centos7_64.tar.gz", digest, SshPassword);

            Assert.Equal(RemoteExecutionTaskKeys.T_ACTIVITY_FAILED, result.Status);
            Assert.Contains("Linux agent. AG_ERR_REME_023", result.StatusMessage);
        }

        [Fact]
        public void MacAgent_InstallRunsTheInstallScriptUpToMacOs()
        {
            string work = NewFolder();
            File.WriteAllText(Path.Combine(work, "dmg-install.sh"),
                "#!/bin/sh\necho \"$*\" > /tmp/dmg-install.args\nhdiutil attach \"$4\"\n");
            Chmod(Path.Combine(work, "dmg-install.sh"));
            string scriptDigest = Tar("dmg-install.sh.tar.gz", work, "dmg-install.sh");
            string dmg = Path.Combine(Utility.GetCacheFolder(), "nagent-mac.dmg");
            File.WriteAllText(dmg, "not a disk image");
            File.Delete("/tmp/dmg-install.args");

            T_RemoteExecutionTaskResult result = RunActionTask(9106, "Install", "MacAgent", "nagent-mac.dmg", SHA1Helper.encodeFile(dmg, null), SshPassword,
                "InstallScriptFilename", "dmg-install.sh.tar.gz", "InstallScriptSHA1Digest", scriptDigest);

            Assert.Equal(RemoteExecutionTaskKeys.T_ACTIVITY_FAILED, result.Status);
            Assert.Contains("Mac agent. AG_ERR_REME_022", result.StatusMessage);
            // the installer ran as root with the key and the uploaded disk image; hdiutil (macOS) is where it stopped
            Assert.Equal("-k ACTIVATION-9106 -T /tmp/tmp-nagent/nagent-mac.dmg", File.ReadAllText("/tmp/dmg-install.args").Trim());
        }

        // ---- self-healing: NWorkerThread's decision and Remediate's actions ----

        [Fact]
        public void SelfHealing_RestartService_RunsToServiceControl_SendsInProgressThenFinal()
        {
            DTORequest request = SelfHealingRequest(9201, "restartservice");

            RunScan(request, 5);
            T_DataWithState[] sent = QueuedScanData(9201);
            Assert.Single(sent);
            Assert.Equal(RemediationKeys.SH_INPROGRESS, sent[0].SelfHealing.SelfHealStatus);
            Assert.Equal("TestService", sent[0].SelfHealing.SelfHealTypeDetail);
            Assert.False(request.Submit);
            Assert.Equal(DTORequest.ScanIntervalType.TIMER, request.getScanIntervalType());
            Assert.Equal(1, request.SHCurrentCount);

            RunScan(request, 3);   // the next scan: back to normal
            sent = QueuedScanData(9201);
            Assert.Equal(2, sent.Length);
            T_SelfHealStatus final = sent[1].SelfHealing;
            Assert.Equal(RemediationKeys.SH_FAILED, final.SelfHealStatus);
            Assert.Contains("TestService", final.Message);   // service control is Windows only
            Assert.Equal(RemoteExecutionTaskKeys.T_ACTIVITY_FAILED, final.DeviceResult.Status);
            Assert.Equal(3, sent[1].TaskState);
        }

        [Fact]
        public void SelfHealing_RunScript_RunsToPsExec_SendsTheFailure()
        {
            string windir = NewFolder();
            Directory.CreateDirectory(Path.Combine(windir, "SysWOW64"));
            Directory.CreateDirectory(Path.Combine(windir, "System32"));
            File.WriteAllText(Path.Combine(Utility.GetCacheFolder(), "fixit.bat"), "net start TestService\r\n");
            string savedWindir = Environment.GetEnvironmentVariable("windir");
            Environment.SetEnvironmentVariable("windir", windir);
            try
            {
                DTORequest request = SelfHealingRequest(9202, "runscript");
                request.SHSelectedScript = "scripts/fixit.bat";
                request.SHCommandLine = "/quiet";
                request.ScriptFileDigest = "";

                RunScan(request, 5);
                RunScan(request, 3);

                T_DataWithState[] sent = QueuedScanData(9202);
                Assert.Equal(2, sent.Length);
                Assert.Equal(RemediationKeys.SH_INPROGRESS, sent[0].SelfHealing.SelfHealStatus);
                Assert.Equal(RemediationKeys.SH_FAILED, sent[1].SelfHealing.SelfHealStatus);
                Assert.Equal("scripts/fixit.bat", sent[1].SelfHealing.SelfHealTypeDetail);
                // the script was copied into the Windows folder; the launcher (cmd.exe / psexec.exe) is Windows only
                Assert.True(File.Exists(Path.Combine(windir, "SysWOW64", "fixit.bat")));
                Assert.Contains("cmd.exe", sent[1].SelfHealing.Message);
            }
            finally
            {
                Environment.SetEnvironmentVariable("windir", savedWindir);
            }
        }

        [Fact]
        public void SelfHealing_AutomationPolicy_SendsWhyThePolicyDidNotRun()
        {
            DTORequest request = SelfHealingRequest(9208, "automationpolicy");
            request.AddAutomationPolicySHParams("automationPolicyUUID", "6f1c2a9e-0b7d-4c1e-9a51-3d2f8e7b4c10");

            RunScan(request, 5);
            RunScan(request, 3);

            T_DataWithState[] sent = QueuedScanData(9208);
            Assert.Equal(2, sent.Length);
            Assert.Equal(RemediationKeys.SH_FAILED, sent[1].SelfHealing.SelfHealStatus);
            // neither PowerShell nor .NET 4 is registered in Mono's registry: the checks refuse before the engine runs
            Assert.Contains(sent[1].SelfHealing.Message, new[] { NLocalMsg.AG_ERR_REMO_050, NLocalMsg.AG_ERR_REMO_058 });
            Assert.Equal(RemoteExecutionTaskKeys.T_ACTIVITY_FAILED, sent[1].SelfHealing.DeviceResult.Status);
        }

        [Fact]
        public void SelfHealing_PreRetries_RescanBeforeActing()
        {
            DTORequest request = SelfHealingRequest(9203, "restartservice");
            request.PreRetryEnabled = true;
            request.MaxPreRetries = 2;
            request.PreRetryInterval = 30;

            RunScan(request, 5);

            Assert.Empty(QueuedScanData(9203));
            Assert.Equal(1, request.PretRetryCount);
            Assert.Equal(DTORequest.ScanIntervalType.PRE, request.getScanIntervalType());
            Assert.Equal(30, request.getScanInterval());
            Assert.Equal(0, request.SHCurrentCount);
        }

        [Fact]
        public void SelfHealing_StateNotInTargetStates_SubmitsWithoutActing()
        {
            DTORequest request = SelfHealingRequest(9204, "restartservice");

            RunScan(request, 4);

            T_DataWithState[] sent = QueuedScanData(9204);
            Assert.Single(sent);
            Assert.Null(sent[0].SelfHealing);
            Assert.Equal(0, request.SHCurrentCount);
            Assert.Equal(DTORequest.ScanIntervalType.ACTUAL, request.getScanIntervalType());
        }

        [Fact]
        public void SelfHealing_DeviceUnderDowntime_SubmitsWithoutActing()
        {
            DTORequest request = SelfHealingRequest(9205, "restartservice");
            request.DeviceUnderDownTime = true;

            RunScan(request, 5);

            T_DataWithState[] sent = QueuedScanData(9205);
            Assert.Single(sent);
            Assert.Null(sent[0].SelfHealing);
            Assert.Equal(0, request.SHCurrentCount);
        }

        [Fact]
        public void SelfHealing_MaxCountReachedWithinInterval_SubmitsWithoutActing()
        {
            DTORequest request = SelfHealingRequest(9206, "restartservice");
            request.SHCurrentCount = 2;
            request.SHBatchStartTm = DateTime.Now.AddMinutes(-10);

            RunScan(request, 5);

            T_DataWithState[] sent = QueuedScanData(9206);
            Assert.Single(sent);
            Assert.Null(sent[0].SelfHealing);
            Assert.Equal(2, request.SHCurrentCount);
            Assert.Equal(DTORequest.ScanIntervalType.ACTUAL, request.getScanIntervalType());
        }

        [Fact]
        public void SelfHealing_MaxCountIntervalElapsed_StartsANewBatch()
        {
            DTORequest request = SelfHealingRequest(9207, "restartservice");
            request.SHCurrentCount = 2;
            request.SHBatchStartTm = DateTime.Now.AddHours(-2);

            RunScan(request, 5);

            T_DataWithState[] sent = QueuedScanData(9207);
            Assert.Single(sent);
            Assert.Equal(RemediationKeys.SH_INPROGRESS, sent[0].SelfHealing.SelfHealStatus);
            Assert.Equal(1, request.SHCurrentCount);
            Assert.True(request.SHBatchStartTm > DateTime.Now.AddMinutes(-1));
        }

        // ---- helpers ----

        /// <summary>The scan module of the self-healing tests: its result has the state the test gives.</summary>
        public class StateModule : NBaseModule
        {
            public static int State;

            public override DTOResponse Execute(DTORequest request)
            {
                T_DataWithState data = new T_DataWithState();
                data.TaskID = request.TaskID;
                data.ScanTime = DateTime.UtcNow;
                data.TaskState = State;
                data.Cooked = new[] { new T_CookedWithState { ScanDetail = "ServiceStatus", CookedData = State == 3 ? "Running" : "Stopped", State = State } };
                return new DTOResponse(new[] { data }, request.TaskID);
            }
        }

        static RemediationTests()
        {
            // InstanceFactory keeps one module instance per class name: the scan module is put there as if loaded
            Hashtable instances = (Hashtable)typeof(InstanceFactory).GetField("instanceMap", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            lock (instances)
            {
                instances[ScanModuleClass] = new StateModule();
            }
        }

        private static DTORequest SelfHealingRequest(int taskId, string shType)
        {
            DTORequest request = new DTORequest();
            request.TaskID = taskId;
            request.ServiceID = 1001;
            request.setImplementationClass(ScanModuleClass, "StateModule.dll");
            request.SetTaskParameters(new Hashtable { { Keys.TARGET_URI, "127.0.0.1" } });
            request.setScheduler(Keys.SCHEDULER_INTERVAL_BASED, "5");
            request.SHenabled = true;
            request.SHType = shType;
            request.SHServiceName = "TestService";
            request.SHTargetStates = new[] { "5" };
            request.MaxPostRetries = 1;
            request.PostRetryInterval = 60;
            request.PauseAfterSH = 2;
            request.SHMaxCount = 2;
            request.SHMaxCountInterval = 3600;
            return request;
        }

        /// <summary>One scan of the task on a worker thread, as the scan pool runs it.</summary>
        private static void RunScan(DTORequest request, int state)
        {
            StateModule.State = state;
            NWorkerThread worker = new NWorkerThread("remediation-test", null);
            try
            {
                worker.mRequest = request;
                worker.ExecuteOneItemNoWait();
            }
            finally
            {
                worker.mRequest = null;
                worker.Stop();
            }
        }

        private static T_DataWithState[] QueuedScanData(int taskId)
        {
            return DataSender.getInstance().getScanTaskQueue()
                .SelectMany(r => r.GetDataWithState() ?? new T_DataWithState[0])
                .Where(d => d != null && d.TaskID == taskId)
                .ToArray();
        }

        /// <summary>An action task as the server sends it, run on a worker thread; returns the result DataSender queued.</summary>
        private static T_RemoteExecutionTaskResult RunActionTask(int taskId, string actionType, string installerType, string fileName, string digest, string password, params string[] more)
        {
            var parameters = new System.Collections.Generic.List<T_Parameter>
            {
                Parameter(taskId, "TargetURI", SshTarget),
                Parameter(taskId, "InstallerType", installerType),
                Parameter(taskId, "Filename", fileName),
                Parameter(taskId, "SHA1Digest", digest),
                Parameter(taskId, "DownloadURI", "download"),
                Parameter(taskId, "username", SshUser),
                Parameter(taskId, "password", password),
                Parameter(taskId, "ActivationKey", "ACTIVATION-" + taskId)
            };
            for (int i = 0; i < more.Length; i += 2)
            {
                parameters.Add(Parameter(taskId, more[i], more[i + 1]));
            }
            T_Action action = new T_Action { ActionID = taskId + 50000, ActionName = "agent " + actionType, ActionType = actionType, Parameters = parameters.ToArray() };
            DTORequest request = DTORequestBuilder.BuildActionTaskRequest(action);

            NWorkerThread worker = new NWorkerThread("remediation-test", null);
            try
            {
                worker.mRequest = request;
                worker.ExecuteOneItemNoWait();
            }
            finally
            {
                worker.mRequest = null;
                worker.Stop();
            }

            return DataSender.getInstance().getNonScanTaskQueue()
                .SelectMany(r => r.GetRemoteExecutionTaskResults() ?? new T_RemoteExecutionTaskResult[0])
                .Single(r => r.RemoteExecutionTaskID == taskId);
        }

        private static T_Parameter Parameter(int taskId, string key, string value)
        {
            return new T_Parameter { TaskID = taskId, PKey = key, PValue = value };
        }

        /// <summary>An agent package in the probe cache: folder/install.sh (printing installOutput) and folder/uninstall.sh.</summary>
        private static string MakeLinuxPackage(string fileName, string folder, string installOutput)
        {
            string work = NewFolder();
            string packageFolder = Path.Combine(work, folder);
            Directory.CreateDirectory(packageFolder);
            File.WriteAllText(Path.Combine(packageFolder, "install.sh"), InstallSh.Replace("{0}", installOutput));
            File.WriteAllText(Path.Combine(packageFolder, "uninstall.sh"), UninstallSh);
            Chmod(Path.Combine(packageFolder, "install.sh"));
            Chmod(Path.Combine(packageFolder, "uninstall.sh"));
            return Tar(fileName, work, folder);
        }

        /// <summary>Packs an entry of the (then deleted) work folder into the probe cache as a tar.gz; returns its SHA1 digest.</summary>
        private static string Tar(string fileName, string folder, string entry)
        {
            string package = Path.Combine(Utility.GetCacheFolder(), fileName);
            Run("tar", "-czf \"" + package + "\" -C \"" + folder + "\" \"" + entry + "\"");
            Directory.Delete(folder, true);
            return SHA1Helper.encodeFile(package, null);
        }

        private static void Chmod(string path)
        {
            Run("chmod", "755 \"" + path + "\"");
        }

        private static void Run(string command, string arguments)
        {
            using (Process process = Process.Start(new ProcessStartInfo(command, arguments) { UseShellExecute = false }))
            {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
        }

        private static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "remediation-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }
    }
}
