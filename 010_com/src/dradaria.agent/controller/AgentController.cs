using System;
using System.Collections;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;
using dradaria.agent.framework;
using dradaria.agent.framework.rpc;
using dradaria.agent.framework.util;
using dradaria.agent.framework.xmpp;
using log4net;

namespace dradaria.agent.controller
{
    /// <summary>Creates, starts and stops the parts of the probe service.</summary>
    public class AgentController
    {
        public const string RemotingObjectUri = "WSPMonitor";

        private static AgentLog logger;

        private NThreadPool scanPool;
        private NThreadPool remotePool;
        private TaskHandler taskHandler;
        private RemoteTaskHandler remoteTaskHandler;
        private TimerReplacement workScheduler;
        private TcpChannel remotingChannel;
        private Thread startThread;

        /// <summary>Starts the service's parts; an activation key may be given as the first argument.</summary>
        public void Start(string[] args)
        {
            GlobalContext.Properties["LogFolder"] = Path.GetFullPath(Path.Combine(Utility.GetBinFolder(), "..", "log"));
            log4net.Config.XmlConfigurator.ConfigureAndWatch(new FileInfo(Path.Combine(Utility.GetConfigFolder(), "log4net.config")));
            logger = new AgentLog(LogManager.GetLogger(typeof(AgentController)));
            logger.Info("Service starting");

            TakeInstallInput(args != null && args.Length > 0 ? args[0] : null);
            logger.InfoFormat("Appliance {0}, server {1}://{2}:{3}", ApplianceConfig.Instance.ApplianceID,
                ServerConfig.Instance.Protocol, ServerConfig.Instance.ServerIP, ServerConfig.Instance.Port);

            StatusMachine.Instance.Status = AgentStatus.Normal;
            int threads = ApplianceConfig.Instance.MaxThreads;
            scanPool = new NThreadPool(threads, "ScanTaskThreadPool");
            remotePool = new NThreadPool(threads, "RemoteTaskThreadPool");
            taskHandler = new TaskHandler(scanPool);
            remoteTaskHandler = new RemoteTaskHandler(remotePool);
            SharedObjects.instance.taskThreadPool = scanPool;
            SharedObjects.instance.remoteTaskThreadPool = remotePool;
            SharedObjects.instance.taskHandler = taskHandler;
            SharedObjects.instance.remoteTaskHandler = remoteTaskHandler;
            taskHandler.ConfigUpdated += OnConfigUpdated;
            logger.Info("Thread pools and task handlers created");

            RegisterRemoting();

            // RemoteTaskHandler.Start waits RemoteTaskHandlerStartDelayMinutes: keep it off the service-control thread.
            startThread = new Thread(StartHandlers) { Name = "StartHandlers", IsBackground = true };
            startThread.Start();
        }

        private void StartHandlers()
        {
            try
            {
                taskHandler.Start();
                logger.Info("TaskHandler started");
                workScheduler = new TimerReplacement(TimeSpan.FromSeconds(ApplianceConfig.Instance.WorkScheduler), ProcessTasks);
                workScheduler.Start();
                logger.InfoFormat("Work scheduler started, every {0} s", ApplianceConfig.Instance.WorkScheduler);
                CheckConfigAdapter.Instance.CheckConfig(null);
                HttpBindClient.Instance.Start();
                remoteTaskHandler.Start();
                logger.Info("RemoteTaskHandler started");
            }
            catch (Exception e)
            {
                logger.Error("Failed to start the task handlers", e);
            }
        }

        private void ProcessTasks()
        {
            taskHandler.ProcessTasks();
            remoteTaskHandler.ProcessTasks();
        }

        private void OnConfigUpdated(CheckConfigAdapter.ConfigType configType)
        {
            if (configType == CheckConfigAdapter.ConfigType.ApplianceConfig && workScheduler != null)
            {
                workScheduler.Interval = TimeSpan.FromSeconds(ApplianceConfig.Instance.WorkScheduler);
            }
        }

        /// <summary>Takes the server address and appliance id from an activation key or from ConnectionString.xml, when given.</summary>
        private void TakeInstallInput(string activationKey)
        {
            if (!string.IsNullOrEmpty(activationKey))
            {
                try
                {
                    KeyDecode.Decode(activationKey);
                    SaveInstallInput();
                    logger.Info("Activation key taken");
                }
                catch (Exception e)
                {
                    logger.Error("Activation key refused: " + e.Message);
                    ReloadConfig();
                }
            }

            ConnectionReader reader = new ConnectionReader();
            if (reader.Read())
            {
                try
                {
                    ServerConfig.Instance.ServerIP = reader.ServerIP;
                    ServerConfig.Instance.Port = Convert.ToInt32(reader.Port);
                    ServerConfig.Instance.Protocol = reader.Protocol;
                    ApplianceConfig.Instance.ApplianceID = Convert.ToInt32(reader.ApplianceID);
                    SaveInstallInput();
                    logger.Info("ConnectionString.xml taken");
                }
                catch (Exception e)
                {
                    logger.Error("ConnectionString.xml refused: " + e.Message);
                    ReloadConfig();
                }
            }
        }

        private static void SaveInstallInput()
        {
            ApplianceConfig.Instance.Save();
            ServerConfig.Instance.Save();
            CredentialsConfig.Instance.Save();
        }

        private static void ReloadConfig()
        {
            ApplianceConfig.Reload();
            ServerConfig.Reload();
            CredentialsConfig.Reload();
        }

        private void RegisterRemoting()
        {
            IDictionary properties = new Hashtable();
            properties["name"] = "WSPMonitorChannel";
            properties["port"] = ApplianceConfig.Instance.RemotingPort;
            properties["bindTo"] = "127.0.0.1";
            remotingChannel = new TcpChannel(properties, null, null);
            ChannelServices.RegisterChannel(remotingChannel, false);
            RemotingConfiguration.RegisterWellKnownServiceType(typeof(RemotingObject), RemotingObjectUri, WellKnownObjectMode.Singleton);
            logger.InfoFormat("Monitor interface listening on tcp://127.0.0.1:{0}/{1}", ApplianceConfig.Instance.RemotingPort, RemotingObjectUri);
        }

        public void Stop()
        {
            logger.Info("Service stopping");
            StatusMachine.Instance.Status = AgentStatus.Stop;
            if (workScheduler != null) workScheduler.Stop();
            HttpBindClient.Instance.Stop();
            taskHandler.Stop();
            remoteTaskHandler.Stop();
            scanPool.Close();
            remotePool.Close();
            CheckConfigAdapter.Instance.Dispose();
            if (remotingChannel != null) ChannelServices.UnregisterChannel(remotingChannel);
            logger.Info("Service stopped");
        }
    }
}
