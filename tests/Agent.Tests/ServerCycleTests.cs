using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Serialization;
using dradaria.agent.controller;
using dradaria.agent.factory;
using dradaria.agent.framework;
using dradaria.agent.framework.rpc;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.StateEvaluation;
using dradaria.agent.framework.util;
using dradaria.agent.stubs;
using Xunit;

namespace Agent.Tests
{
    /// <summary>
    /// The central server stand-in, started on a free 127.0.0.1 port with a data folder of its own, and the service's
    /// parts started in-process by AgentController against it (monitor interface on a free port, work scheduler every second).
    /// </summary>
    public class ServerCycleFixture : IDisposable
    {
        public const int ScanTask = 501;
        public const int RemovedTask = 502;
        public const int VMwareTask = 503;
        public const int SelfHealTask = 504;
        public const int TopologyJob = 601;
        public const string ModuleClass = "dradaria.agent.test.modules.TestScan";

        public readonly string DataFolder = Path.Combine(Path.GetTempPath(), "wsp-central-" + Guid.NewGuid().ToString("N"));
        public readonly string ModulesFolder = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "modules"));
        public readonly CentralServer Server;
        public readonly int RemotingPort = FreePort();
        private readonly AgentController controller = new AgentController();

        public ServerCycleFixture()
        {
            string moduleDll = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "testmodules", "TestScanModule.dll"));
            Directory.CreateDirectory(Path.Combine(DataFolder, "files", "modules"));
            File.Copy(moduleDll, Path.Combine(DataFolder, "files", "modules", "TestScanModule.dll"));
            File.Copy(moduleDll, Path.Combine(DataFolder, "files", "modules", "Good.dll"));
            File.Copy(moduleDll, Path.Combine(DataFolder, "files", "modules", "Bad.dll"));
            File.Copy(moduleDll, Path.Combine(DataFolder, "files", "modules", "VMwareServiceModule.dll"));
            File.Delete(Path.Combine(ModulesFolder, "TestScanModule.dll"));

            WriteCheckConfig(1);
            Write("Config/ApplianceConfig.xml", new[] { new T_Config { Key1 = "1001", ComplexValues = new[] { Value("WorkScheduler", "1") } } });
            Write("Config/Topology.xml", new[] { new T_Config { Key1 = "Topology", ComplexValues = new[] { new T_Config { Key1 = TopologyJob.ToString(), ComplexValues = new[] {
                Value("DLLName", "TestScanModule.dll"), Value("ClassName", ModuleClass), Value("ServiceID", "9001"),
                Value("SchedulerType", Keys.SCHEDULER_INTERVAL_BASED), Value("Interval", "1"), Value("Value", "7") } } } } });
            Write("Modules.xml", new[] { Module(9001, "TestScanModule.dll", ""), Module(9002, "Good.dll", ""), Module(9003, "Bad.dll", "00-11-22"),
                Module(9004, "VMwareServiceModule.dll", "") });
            T_TaskConfig vmwareTask = Task(VMwareTask, "90");
            vmwareTask.ServiceID = 9004;
            vmwareTask.Parameter = vmwareTask.Parameter.Concat(new[] { new T_ConfigValue { PKey = Keys.VMware_URI, PValue = "127.0.0.1" } }).ToArray();
            T_TaskConfig selfHealTask = Task(SelfHealTask, "95");
            selfHealTask.SelfHealing = new[] { Pair("ExecuteSelfHeal", "true"), Pair("SelfHealingType", "restartservice"),
                Pair("SelectedService", "WspTestNoSuchService"), Pair("SelectedStatuses", "5"), Pair("MaxNumberOfRetriesPerInterval", "1"),
                Pair("RetryMonitoringCountAfterSelfHeal", "1"), Pair("RetryMonitoringIntervalAfterSelfHeal", "1") };
            Write("ScanTasks.xml", new[] { Task(ScanTask, "65"), Task(RemovedTask, "10"), vmwareTask, selfHealTask });
            Write("StatePriorities.xml", new[] { Priority(3, 1), Priority(4, 3), Priority(5, 5) });
            Write("ManagementTasks.xml", new[] { new T_ManagementTask { TaskID = 701, TaskType = "AVDefenderQuickScan",
                Properties = new[] { new T_ConfigValue { PKey = "Status", PValue = "Pending" } } } });

            Server = new CentralServer(DataFolder, FreePort());
            Server.Start();

            ServerConfig.Instance.ServerIP = "127.0.0.1";
            ServerConfig.Instance.Protocol = "http";
            ServerConfig.Instance.Port = Server.Port;
            ServerConfig.Instance.BackupServerIP = "";
            ApplianceConfig.Instance.ApplianceID = 1001;
            ApplianceConfig.Instance.RemotingPort = RemotingPort;
            ApplianceConfig.Instance.WorkScheduler = 1;
            ApplianceConfig.Instance.IsXMPPAllowed = true;
            ApplianceConfig.Instance.VMwareThreadPool_Enabled = true;
            ApplianceConfig.Instance.CollectorType = "snmp_vmware";
            ApplianceConfig.Instance.CollectorInterval = 1;
            controller.Start(new string[0]);
        }

        public string Log { get { return File.ReadAllText(Server.LogPath); } }

        public IRemotingObject Monitor
        {
            get { return (IRemotingObject)Activator.GetObject(typeof(IRemotingObject), "tcp://127.0.0.1:" + RemotingPort + "/" + AgentController.RemotingObjectUri); }
        }

        public void WriteCheckConfig(int scanTaskSignature)
        {
            Write("CheckConfig.xml", new[] { Check("ApplianceID", "1001"), Check("ApplianceConfig", "1"), Check("ScanModule", "1"),
                Check("ScanTask", scanTaskSignature.ToString()), Check("ManagementTask", "1"), Check("Topology", "1") });
        }

        public void Write<T>(string file, T[] items)
        {
            string path = Path.Combine(DataFolder, file);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (FileStream stream = File.Create(path))
            {
                new XmlSerializer(typeof(T[])).Serialize(stream, items);
            }
        }

        public T[] Read<T>(string file)
        {
            using (FileStream stream = File.OpenRead(Path.Combine(DataFolder, file)))
            {
                return (T[])new XmlSerializer(typeof(T[])).Deserialize(stream);
            }
        }

        public static T_TaskConfig Task(int id, string value)
        {
            return new T_TaskConfig
            {
                TaskID = id, ServiceID = 9001, TargetURI = "127.0.0.1",
                Parameter = new[] { new T_ConfigValue { PKey = Keys.SCAN_INTERVAL, PValue = "0.02" }, new T_ConfigValue { PKey = "Value", PValue = value } },
                Threshold = new[] { new T_ThresholdConfiguration { ScanDetailName = "Value", CookID = 1, MonitoringTypeOn = true, ProcessForState = true,
                    Thresholds = new[] { Band(3, "0", "50"), Band(4, "50", "80"), Band(5, "80", null) } } }
            };
        }

        private static T_ThresholdBasicConfiguration Band(int state, string low, string high)
        {
            return new T_ThresholdBasicConfiguration { State = state, ValueLow = low, ValueHigh = high };
        }

        private static T_Config Value(string key, string value)
        {
            return new T_Config { Key1 = key, Values = new[] { value } };
        }

        private static T_KeyValuePair Pair(string key, string value)
        {
            return new T_KeyValuePair { Key = key, Value = value };
        }

        private static T_CheckConfig Check(string type, string signature)
        {
            return new T_CheckConfig { Configtype = type, Signature = signature };
        }

        private static T_MMS_Module Module(int serviceID, string file, string digest)
        {
            return new T_MMS_Module { ServiceID = serviceID, Filename = file, ClassName = ModuleClass, Version = "1.0.0.0",
                SchedulerType = Keys.SCHEDULER_INTERVAL_BASED, DownloadPath = "/modules/" + file, SHA1Digest = digest };
        }

        private static T_TasksStateStatusPriority Priority(int state, int priority)
        {
            return new T_TasksStateStatusPriority { State = state, Priority = priority };
        }

        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static void WaitFor(Func<bool> condition, string what)
        {
            // DataSender waits 30 s after a failed delivery (results other tests left for servers that are gone)
            DateTime until = DateTime.UtcNow.AddSeconds(90);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < until, "Timed out waiting for " + what);
                Thread.Sleep(200);
            }
        }

        public void Dispose()
        {
            controller.Stop();
            StatusMachine.Instance.Status = AgentStatus.Normal;
            Server.Stop();
            try { Directory.Delete(DataFolder, true); } catch (IOException) { }
        }
    }

    public class ServerCycleTests : IClassFixture<ServerCycleFixture>
    {
        private readonly ServerCycleFixture fixture;

        public ServerCycleTests(ServerCycleFixture fixture)
        {
            this.fixture = fixture;
        }

        /// <summary>
        /// CheckConfig, GetConfig, module map and task lists from the stand-in; the scan task runs on its schedule through the
        /// module downloaded into ..\modules\, the thresholds give its state and its results reach the stand-in; the
        /// topology job is in the scan table; the monitor interface answers.
        /// </summary>
        [Fact]
        public void ScanTaskRunsOnItsScheduleAndItsStatedResultsReachTheServer()
        {
            string result = "<TaskID>" + ServerCycleFixture.ScanTask + "</TaskID>";
            ServerCycleFixture.WaitFor(() => fixture.Log.Split('\n').Count(line => line.Contains("SubmitScanData:") && line.Contains(result)) >= 2,
                "two results of the scan task");

            string log = fixture.Log;
            foreach (string call in new[] { "CheckConfig:", "GetConfig:", "ListModules:", "GetTaskList:", "GetTaskStateStatusPriority:", "GetManagementTasks:", "Download /modules/TestScanModule.dll" })
            {
                Assert.Contains(call, log);
            }
            Assert.Matches(result + "<ScanTime>[^<]*</ScanTime><TaskState>4</TaskState>", log);
            Assert.True(File.Exists(Path.Combine(fixture.ModulesFolder, "TestScanModule.dll")));

            IRemotingObject monitor = fixture.Monitor;
            Assert.Equal("Normal", monitor.GetServerStatus());
            Assert.True(monitor.GetScanTaskCount() >= 2);
            Assert.Contains("TaskID:[" + ServerCycleFixture.ScanTask + "]", monitor.GetScanTasks(ServerCycleFixture.ScanTask.ToString()));
            Assert.Contains("TaskID:[" + ServerCycleFixture.TopologyJob + "]", monitor.GetScanTasks("*"));
        }

        /// <summary>A task that leaves the server's list is removed, with its module's CleanUp, once its signature changes (pushed over the XMPP binding).</summary>
        [Fact]
        public void TaskLeftOutOfANewListIsRemovedAndCleanedUp()
        {
            IRemotingObject monitor = fixture.Monitor;
            ServerCycleFixture.WaitFor(() => monitor.GetScanTasks(ServerCycleFixture.RemovedTask.ToString()).Length > 0, "the task to be taken in");

            fixture.Write("ScanTasks.xml", new[] { ServerCycleFixture.Task(ServerCycleFixture.ScanTask, "65") }.Concat(fixture.Read<T_TaskConfig>("ScanTasks.xml")
                .Where(t => t.TaskID == ServerCycleFixture.VMwareTask || t.TaskID == ServerCycleFixture.SelfHealTask)).ToArray());
            fixture.WriteCheckConfig(2);

            ServerCycleFixture.WaitFor(() => monitor.GetScanTasks(ServerCycleFixture.RemovedTask.ToString()).Length == 0, "the task to be removed");
            NBaseModule module = InstanceFactory.GetInstanceOfClass("TestScanModule.dll", ServerCycleFixture.ModuleClass);
            ServerCycleFixture.WaitFor(() => ((int[])module.GetType().GetProperty("CleanedUp").GetValue(module, null)).Contains(ServerCycleFixture.RemovedTask),
                "the module's CleanUp of the task");
            Assert.Contains("http-bind: CheckConfig.xml changed", fixture.Log);
        }

        /// <summary>A VMware module's task goes through the collector and the VMware thread pools (collector "snmp_vmware"), its host is sent as an exclusion.</summary>
        [Fact]
        public void VMwareTaskRunsThroughTheCollectorAndTheVMwarePools()
        {
            string result = "<TaskID>" + ServerCycleFixture.VMwareTask + "</TaskID><ScanTime>[^<]*</ScanTime><TaskState>5</TaskState>";
            ServerCycleFixture.WaitFor(() => System.Text.RegularExpressions.Regex.IsMatch(fixture.Log, result), "the VMware task's result");
            Assert.Contains("AddExclusion: <applianceID xmlns=\"http://dradaria.agent/wsp/\">1001</applianceID><ipAddress xmlns=\"http://dradaria.agent/wsp/\">127.0.0.1</ipAddress>", fixture.Log);

            // a later task list keeps the one collector
            TaskHandler handler = SharedObjects.instance.taskHandler;
            System.Reflection.FieldInfo collector = typeof(TaskHandler).GetField("m_collector", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            object first = collector.GetValue(handler);
            handler.InitCollector(1);
            Assert.Same(first, collector.GetValue(handler));
        }

        /// <summary>A task whose state is one of its self-healing states starts its self-healing action; the result sent carries its self-healing status.</summary>
        [Fact]
        public void SelfHealingStatusGoesWithTheResultOfATaskInATargetState()
        {
            string result = "<TaskID>" + ServerCycleFixture.SelfHealTask + "</TaskID><ScanTime>[^<]*</ScanTime><TaskState>5</TaskState>.*?" +
                "<SelfHealing><SelfHealStatus>InProgress</SelfHealStatus><SelfHealType>restartservice</SelfHealType><SelfHealTypeDetail>WspTestNoSuchService</SelfHealTypeDetail>";
            ServerCycleFixture.WaitFor(() => System.Text.RegularExpressions.Regex.IsMatch(fixture.Log, result), "the self-healing task's result");
        }

        /// <summary>CheckConfig raises a config type only when its signature differs from the one seen last.</summary>
        [Fact]
        public void CheckConfigReportsOnlyTheConfigTypesWhoseSignatureChanged()
        {
            List<CheckConfigAdapter.ConfigType[]> raised = new List<CheckConfigAdapter.ConfigType[]>();
            CheckConfigAdapter.NewCheckConfigDataReceivedEventHandler handler = (types, isXmpp) => { lock (raised) raised.Add(types); };
            CheckConfigAdapter.Instance.NewCheckConfigDataReceived += handler;
            try
            {
                CheckConfigNow();
                lock (raised) raised.Clear();
                T_CheckConfig[] signatures = fixture.Read<T_CheckConfig>("CheckConfig.xml");
                signatures.Single(c => c.Configtype == "ManagementTask").Signature = "7";
                fixture.Write("CheckConfig.xml", signatures);
                CheckConfigNow();
                ServerCycleFixture.WaitFor(() => { lock (raised) return raised.Any(types => types.Contains(CheckConfigAdapter.ConfigType.ManagementTask)); },
                    "the changed ManagementTask signature");
                Assert.Equal(new[] { CheckConfigAdapter.ConfigType.ManagementTask }, raised.Single(types => types.Contains(CheckConfigAdapter.ConfigType.ManagementTask)));

                lock (raised) raised.Clear();
                CheckConfigNow();
                lock (raised) Assert.Empty(raised);
            }
            finally
            {
                CheckConfigAdapter.Instance.NewCheckConfigDataReceived -= handler;
            }
        }

        private static void CheckConfigNow()
        {
            Notification done = new Notification();
            CheckConfigAdapter.Instance.CheckConfig(done);
            Assert.True(done.Wait(60000), "CheckConfig did not end");
        }

        /// <summary>A new session id from the server makes the task handler check the config again.</summary>
        [Fact]
        public void NewSessionIdStartsACheckConfig()
        {
            ServerCycleFixture.WaitFor(() => fixture.Log.Contains("GetTaskList:"), "the first task list");
            int checks = fixture.Log.Split('\n').Count(line => line.Contains("CheckConfig:"));

            StatusMachine.Instance.RaiseNewSessionIdReceived(ServerProxyType.ScanTask);

            ServerCycleFixture.WaitFor(() => fixture.Log.Split('\n').Count(line => line.Contains("CheckConfig:")) > checks, "a CheckConfig call");
        }

        /// <summary>Module upgrade takes a downloaded dll whose SHA1 matches the module map's and refuses one whose SHA1 does not.</summary>
        [Fact]
        public void ModuleUpgradeRefusesADllWhoseSha1DoesNotMatch()
        {
            T_MMS_Module[] modules = ServerProxy.Instance.ListModules();
            ServiceToDllMap.Instance.UpdateModuleMap(modules);
            string folder = Path.Combine(fixture.DataFolder, "agent-modules");
            Directory.CreateDirectory(folder);

            bool done = new ModuleUpgrade().UpdateModuleUpgradeTask(modules.Where(m => m.Filename != "TestScanModule.dll").ToArray(), new Hashtable(),
                Path.Combine(fixture.DataFolder, "agent-temp"), folder);

            Assert.True(done);
            Assert.True(File.Exists(Path.Combine(folder, "Good.dll")));
            Assert.False(File.Exists(Path.Combine(folder, "Bad.dll")));
        }
    }

    public class ThresholdStateTests
    {
        /// <summary>Each scan detail takes the state of its threshold band (numeric or string); the task takes the worst of the details that count for its state.</summary>
        [Fact]
        public void TaskStateIsTheWorstStateOfTheDetailsThatCount()
        {
            T_TaskConfig config = ServerCycleFixture.Task(801, "65");
            config.Parameter = config.Parameter.Concat(new[] {
                new T_ConfigValue { PKey = Keys.DLL_NAME, PValue = "TestScanModule.dll" }, new T_ConfigValue { PKey = Keys.CLASS_NAME, PValue = ServerCycleFixture.ModuleClass },
                new T_ConfigValue { PKey = Keys.SCHEDULER_TYPE, PValue = Keys.SCHEDULER_INTERVAL_BASED } }).ToArray();
            config.Threshold = config.Threshold.Concat(new[] {
                new T_ThresholdConfiguration { ScanDetailName = "Service", CookID = 2, MonitoringTypeOn = true, ProcessForState = true, Thresholds = new[] {
                    new T_ThresholdBasicConfiguration { State = 3, ValueString = "running", ValueStringEval = "equals" },
                    new T_ThresholdBasicConfiguration { State = 5, ValueString = "running", ValueStringEval = "notequals" } } },
                new T_ThresholdConfiguration { ScanDetailName = "Info", CookID = 3, MonitoringTypeOn = true, ProcessForState = false, Thresholds = new[] {
                    new T_ThresholdBasicConfiguration { State = 5, ValueLow = "0" } } } }).ToArray();
            DTORequest request = DTORequestBuilder.BuildRequest(config);
            T_CookedWithState value = new T_CookedWithState { ScanDetail = "Value", CookedData = "65" };
            T_CookedWithState service = new T_CookedWithState { ScanDetail = "Service", CookedData = "Running" };
            T_CookedWithState info = new T_CookedWithState { ScanDetail = "Info", CookedData = "1" };
            DTOResponse response = new DTOResponse(new[] { new T_DataWithState { TaskID = 801, Cooked = new[] { value, service, info } } }, 801);

            new ThresholdEngine().ProcessCooked(request, response);

            Assert.Equal(new[] { 4, 3, 5 }, new[] { value.State, service.State, info.State });
            Assert.Equal(4, response.GetDataWithState()[0].TaskState);
            Assert.Equal(4, request.CurrentState);
        }
    }
}
