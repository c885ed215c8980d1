using System;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;
using dradaria.agent.framework;
using dradaria.agent.framework.util;
using dradaria.agent.framework.Communication.DataStructures;
using dradaria.agent.module.tunnel_common;
using dradaria.agent.UpdateClient;
using SISRepository.Xmls;
using SISRepository;
using dradaria.agent.framework.Communication;
using dradaria.agent.Reboot;
using Ionic.Zip;
using dradaria.agent.framework.rpc;
using dradaria.agent.framework.serverproxy;

namespace RemoteControl
{
    /// <summary>
    /// Singleton holding the timer, the work queue and the per-product status caches. Because the
    /// instance is built by a static initializer, the constructor runs once during type
    /// initialization and hooks every event source, whether or not Start is ever called.
    /// </summary>
    public class RemoteControlMainentance
    {
        /// <summary>
        /// Name given to the work queue when the constructor creates it.
        /// </summary>
        public const string RC_MAINTENANCE_THREAD_NAME = "RemoteControlMainentance";

        public const string MSIEXEC = "msiexec.exe";
        /// <summary>
        /// 5 * 60 * 1000 = 300,000 ms. ExecuteProcess passes it to ProcessUtil as the time limit
        /// for the launched process.
        /// </summary>
        public const int FIVE_MINUTES_IN_MS = 5 * 60 * 1000;

        /// <summary>
        /// The constructor registers OnConfigItemChanged for the two enabled flags, the upgrade
        /// status and "SIS URL". KEY_RSM_PORT is only switched on in OnConfigItemChanged and
        /// matched in DealWithRSMConfigType. KEY_SIMULATE_TIMESTAMP_UPDATE is checked only by
        /// SetConfigValue.
        /// </summary>
        public const string KEY_RSM_ENABLED = "RemoteSupportManagerEnabled";
        public const string KEY_RSM_PORT = "RSM_TargetPort";
        public const string KEY_VNC_ENABLED = "VNCEnabled";
        public const string KEY_SIMULATE_TIMESTAMP_UPDATE = "SimulateGenericFilesTimestampUpdate";
        public const string KEY_RSM_UPGRADE_STATUS = "RemoteSupportManagerUpgradeStatus";
        /// <summary>
        /// Matched case-insensitively in DealWithVNCConfigType. Its value is Base64-decoded as
        /// UTF-8 before it is stored in RCConfig.VNCPassword.
        /// </summary>
        public const string KEY_VNC_PASSWORD = "VNCPassword";


        /// <summary>
        /// Catalog name looked up when the chosen range has no "RSM.msi" entry. In that case
        /// IsOldRSM stays false and NRMInterface does the configuration.
        /// </summary>
        public const string NRMInstallerZipFile = "RSM.ZIP";
        
        static System.Version correctRSMVersion = new System.Version("0.0.0.0");
        /// <summary>
        /// Set by DownloadVNCInstaller from the "VNCSetup.EXE" catalog entry each time that method
        /// reaches its download.
        /// </summary>
        static System.Version correctVNCVersion = new System.Version("0.0.0.0");

        /// <summary>
        /// These let DealWithBooleanConfigItem read and write one RCConfig boolean without knowing
        /// which one. OnConfigItemChanged passes anonymous delegates bound to RSMEnabled or
        /// VNCEnabled.
        /// </summary>
        private delegate bool GetBoolConfigItemHandler();
        private delegate void SetBoolConfigItemHandler(bool value);
        /// <summary>
        /// CreateTimer replaces any configured interval below this with
        /// DEFAULT_INTERVAL_TIME_MILLISECONDS, not with this minimum. For example, 200 seconds
        /// gives 200,000 ms, which is under 300,000, so 3,600,000 ms is used.
        /// </summary>
        private const int MIN_INTERVAL_TIME_MILLISECONDS = 300000; // 5 minutes
        private const int DEFAULT_INTERVAL_TIME_MILLISECONDS = 3600000; // 60 minutes

        /// <summary>
        /// Result of one install decision in ExecuteRMSWatchdog. Every value except InstallFailed
        /// leads to clearing the install and upgrade flags, the configuration check, and the
        /// service and connectivity checks.
        /// </summary>
        private enum InstallActionTaken
        {
            InstallFailed,
            InstalledFreshNothingInstalledBefore,
            AlreadyInstalled,
            Upgraded
        }

        /// <summary>
        /// Status reported to the server as RSM_InstallStatus. GetRSMLocalizedInstallationState
        /// turns each value into the string that is sent.
        /// </summary>
        public enum InstallationStatus
        {
            Installed,
            Uninstalled,
            InstallFailed,
            InstalledConfigurationFailed,
            UninstallFailed
        }

        /// <summary>
        /// Work-item type. In DoWork only the RSM watchdog step looks at it: RSM and Both run that
        /// step, while a VNC item still runs the NTR, MSPA and .NET 4 steps.
        /// ttud_EnqueueMergeHandler folds two different pending types into Both.
        /// </summary>
        public enum RCType : int
        {
            VNC,
            RSM,
            Both
        };

        public enum RSMWatchdogResult
        {
            Default,
            Installed,
            Upgraded,
            UnInstalled
        }

        /// <summary>
        /// ExecuteProcess reports success only when the process exit code equals RC_TASK_SUCCESS.
        /// </summary>
        protected const int RC_TASK_SUCCESS = 0;
        protected const int RC_TASK_FAILURE = 1;

        private const int RSM_INSTALL_TASK_ID = 0x17;
        private const int RSM_UNINSTALL_TASK_ID = 0x18;

        /// <summary>
        /// Used both as the logged error and as the RSM_ErrorMessage or VNC_ErrorMessage value in
        /// status updates when catalog lookup or download fails.
        /// </summary>
        private const string ERROR_MESSAGE_FAILED_DOWNLOADING = "Failed downloading required file(s) from the Probe / SIS. Initiating redownload.";
        

        #region Private Data

        /// <summary>
        /// Created by CreateTimer under TimerLock. Cleanup disposes it and sets it to null, and
        /// Start then builds a new one before enabling it.
        /// </summary>
        private TimerReplacement maintenanceTimer;

        /// <summary>
        /// Values that SubmitNow last copied for the RSM status. A report whose values all match
        /// these is sent again only after more than 23 hours.
        /// </summary>
        private Dictionary<string, string> RSM_Previous_Config = new Dictionary<string, string>();
        /// <summary>
        /// Starts two days back so the first report goes out even if its values match the empty
        /// cache. An empty report compares equal to an empty dictionary, and 48 hours exceeds the
        /// 23-hour limit.
        /// </summary>
        private DateTime RSM_Last_SubmitDtTm = DateTime.Now.AddDays(-2);

        /// <summary>
        /// VNC counterparts of the two RSM fields above. HandleVNCDownloadError uses them with the
        /// same SubmitNow rules.
        /// </summary>
        private Dictionary<string, string> VNC_Previous_Config = new Dictionary<string, string>();
        private DateTime VNC_Last_SubmitDtTm = DateTime.Now.AddDays(-2);

        /// <summary>
        /// The install watcher is registered in the constructor. The uninstall watcher is
        /// registered there only when the MSPA install folder exists, and again after
        /// ExecuteMSPAInstallation runs an install.
        /// </summary>
        private readonly MSPA.MSPAUninstallerWatcher mspaUninstallerWatcher = new MSPA.MSPAUninstallerWatcher();
        private readonly MSPA.MSPAInstallWatcher mspaInstallWatcher = new MSPA.MSPAInstallWatcher();

        #region singleton

        /// <summary>
        /// Built once by the static initializer; the private constructor keeps any other instance
        /// from being made.
        /// </summary>
        private static readonly RemoteControlMainentance instance = new RemoteControlMainentance();

        /// <summary>
        /// Set by Start only after the queue has started and the timer has been enabled without an
        /// exception. Cleared by Stop.
        /// </summary>
        private bool isStarted;
        #endregion

        // the locks.  The lock objects are exposed so the class testing can take them.
        public readonly object VNCLock = new object();
        /// <summary>
        /// DoWork holds this around ExecuteRMSWatchdog, so code that takes the same public lock
        /// cannot enter it while the watchdog works on RSM.
        /// </summary>
        public readonly object RSMLock = new object();
        /// <summary>
        /// ExecuteMSPAInstallation and ExecuteMSPAUpgrade each take this separately, so their
        /// check, download and install or copy sequences do not interleave.
        /// </summary>
        public readonly object MSPALock = new object();
        /// <summary>
        /// Guards only the null check and creation inside CreateTimer, so concurrent calls create a
        /// single timer.
        /// </summary>
        private readonly object TimerLock = new object();
        private const string CONFIG_SECTION = "RemoteControl";
        /// <summary>
        /// Key matched in DealWithRSMConfigType. Its value is stored in RCConfig.RSMVersion.
        /// </summary>
        protected const string CONFIG_RCVERSION = "RemoteControlVersion";
        protected const string CONFIG_RCVERVALUE = "1.0";

        /// holds the instance of SimpleGenericEnumTTUD
        private SimpleGenericEnumTTUD<RCType> ttud;

        private DelegateWait dw = new DelegateWait();
        /// <summary>
        /// Created in the constructor from the log4net logger for this object's runtime type.
        /// </summary>
        private AgentLog logger;
        /// <summary>
        /// True while DoWork runs. The finally resets it on every exit, including the early
        /// re-queue returns. WatchdogInProgress exposes it.
        /// </summary>
        bool watchdogInProgress = false;
        #endregion


        #region Public Properties

        /// <summary>
        /// Stub executable in the agent cache folder. InstallVNCWithStub copies it into a temporary
        /// folder and launches it from this path.
        /// </summary>
        public string RCStubPath
        {
            get
            {
                return Path.Combine(Utility.GetCacheFolder(), "RemoteControlStub.exe");
            }
        }

        public bool IsStarted
        {
            get { return isStarted; }
        }

        #endregion

        /// <summary>
        /// Constructor  - there should be only ONE entry of this class, i.e. instance created.
        /// Implementation of singleton design pattern
        /// </summary>
        private RemoteControlMainentance()
        {
            // Created before anything else, because the constructor's later error handling logs
            // through it.
            logger = new dradaria.agent.framework.AgentLog(log4net.LogManager.GetLogger(GetType()));

            // All four keys share OnConfigItemChanged, which switches on the key. A "SIS URL"
            // change queues a full cycle, which matters because DoWork re-queues itself while that
            // URL is empty.
            AgentConfigManager.RegisterConfigItem(KEY_RSM_ENABLED, new AgentConfigManager.ConfigReceivedEventHandler(OnConfigItemChanged));
            AgentConfigManager.RegisterConfigItem(KEY_VNC_ENABLED, new AgentConfigManager.ConfigReceivedEventHandler(OnConfigItemChanged));
            AgentConfigManager.RegisterConfigItem("SIS URL", new AgentConfigManager.ConfigReceivedEventHandler(OnConfigItemChanged));
            AgentConfigManager.RegisterConfigItem(KEY_RSM_UPGRADE_STATUS, new AgentConfigManager.ConfigReceivedEventHandler(OnConfigItemChanged));

            // DoWork becomes the queue's task handler and ttud_EnqueueMergeHandler its merge rule.
            // ExecuteNow and DoWork both enqueue through EnqueueMerge.
            ttud = new SimpleGenericEnumTTUD<RCType>(RC_MAINTENANCE_THREAD_NAME);
            ttud.Logger = this.logger;
            ttud.ExecuteTask += DoWork;
            ttud.EnqueueMergeHandler += ttud_EnqueueMergeHandler;

            // A change of the GenericFiles timestamp queues a Both cycle through
            // OnGenericFilesTimestampChanged.
            ApplianceConfig.Instance.GenericFilesTimestampChanged += OnGenericFilesTimestampChanged;
            // Builds the timer so that it exists before Start, which then enables it.
            if (maintenanceTimer == null)
            {
                CreateTimer();
            }
            // Only the disconnect event does work; NotifyOnFirstTunnelConnect has an empty body.
            TunnelManager.Instance.LastTunnelDisconnect += this.NotifyOnLastTunnelDisconnect;
            TunnelManager.Instance.FirstTunnelConnect += this.NotifyOnFirstTunnelConnect;

            //RSM End user app upgrade
            if (!Directory.Exists(Utility.GetMSPAConfigFolder()))
            {
                // Created up front because ExecuteMSPAUpgrade builds PushUpdates under this folder
                // and DealWithMSPAConfigType writes tmpfs0.bin into it.
                Directory.CreateDirectory(Utility.GetMSPAConfigFolder());
            }
            //configure MSPA installer and uninstaller watcher
            try
            {
                // A failure registering either watcher is logged and swallowed, so construction of
                // the singleton continues.
                mspaInstallWatcher.RegisterForChanges();
                if (Directory.Exists(Utility.GetMSPAInstallFolder()))
                {
                    // The uninstall watcher needs an existing install folder. When that folder
                    // appears later, ExecuteMSPAInstallation registers the watcher after
                    // installing.
                    mspaUninstallerWatcher.RegisterForChanges();
                }
            }
            catch (Exception ex)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.Error("Exception (MSPAInstaller.mspaWatcher): " + ex);
                }
            }
        }

        /// <summary>
        /// Builds the timer if none exists, using RCConfig.MaintenaceTimerIntervalSeconds for the
        /// interval. An existing timer is left alone, so a changed interval takes effect only after
        /// Cleanup has disposed the timer and a new one is created.
        /// </summary>
        public void CreateTimer()
        {
            // The default stays in place when reading the setting throws, because the catch below
            // only logs.
            int interval = DEFAULT_INTERVAL_TIME_MILLISECONDS;

            try
            {
                // Converts seconds to milliseconds. For example, 900 seconds gives 900,000 ms,
                // which passes the minimum check and is used as is.
                interval = (int)RCConfig.Instance.MaintenaceTimerIntervalSeconds * 1000;
                if (interval < MIN_INTERVAL_TIME_MILLISECONDS)
                {
                    if (logger.IsWarnEnabled)
                    {
                        logger.WarnFormat("RCConfig.MaintenaceTimerIntervalSeconds is below the minimum value.  Using the default value ({0} ms) instead.", DEFAULT_INTERVAL_TIME_MILLISECONDS);
                    }
                    
                    interval = DEFAULT_INTERVAL_TIME_MILLISECONDS;
                }
            }
            catch (Exception ex)
            {
                if (logger.IsWarnEnabled)
                {
                    logger.Warn("RemoteControlMainentance() Exception getting MaintenaceTimerIntervalSeconds:", ex);
                }
            }

            // The interval is worked out outside the lock. Only creation and event wiring are
            // inside it, and the null check there stops two callers from each creating a timer.
            lock (TimerLock)
            {
                if (maintenanceTimer == null)
                {
                    maintenanceTimer = new TimerReplacement("RCMaintenanceTimer", logger, interval);
                    // Each tick calls MaintenanceTimerElapsed, which queues a Both cycle.
                    maintenanceTimer.Elapsed += MaintenanceTimerElapsed;
                }
            }
        }

        /// <summary>
        /// Disposes and clears the singleton's timer but leaves the queue untouched. Start can
        /// recreate the timer later.
        /// </summary>
        public static void Cleanup()
        {
            if (null != instance && null != instance.maintenanceTimer)
            {
                instance.maintenanceTimer.Dispose();
                instance.maintenanceTimer = null;
            }
        }

        /**
         * Check to see if we need to merge the 2 unexecuted tasks into one.
         */
        bool ttud_EnqueueMergeHandler(RCType newItem, RCType queuedItem, out RCType replacementItem)
        {
            // The six pairs are exactly the ordered pairs of different values, so any two
            // different items merge into Both. For example, RSM queued and VNC arriving gives
            // Both, and Both queued with RSM arriving stays Both. Two equal items return false.
            if (newItem == RCType.RSM && queuedItem == RCType.VNC ||
                newItem == RCType.VNC && queuedItem == RCType.RSM ||
                newItem == RCType.Both && queuedItem == RCType.VNC ||
                newItem == RCType.Both && queuedItem == RCType.RSM ||
                newItem == RCType.RSM && queuedItem == RCType.Both ||
                newItem == RCType.VNC && queuedItem == RCType.Both)
            {
                replacementItem = RCType.Both;
                return true;
            }
            else
            {
                replacementItem = RCType.VNC;
                return false;
            }
        }

        /// <summary>
        /// Using the new ApplianceConfig, handles the event of the GenericFile.xml time stamp changing.
        /// </summary>
        void OnGenericFilesTimestampChanged()
        {
            if (logger.IsDebugEnabled)
            {
                logger.Debug("OnGenericFilesTimestampChanged - begin");
            }

            // Queues a full cycle. SetConfigValue also reaches this method through
            // KEY_SIMULATE_TIMESTAMP_UPDATE.
            ExecuteNow();

            if (logger.IsDebugEnabled)
            {
                logger.Debug("OnGenericFilesTimestampChanged - end");
            }
        }

        /// <summary>
        /// Represents the only instance of this class.
        /// </summary>
        public static RemoteControlMainentance Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// Starts the RemoteControlMaintenace service.
        /// </summary>
        public void Start()
        {
            // Nothing here is caught: the finally only logs. A failure therefore leaves isStarted
            // false and passes the exception to the caller.
            try
            {
                if (logger.IsWarnEnabled)
                {
                    logger.Warn("Start begin");
                }
                // force the creation of the config instance so it will be read from file and config manager notified
                RCConfig config = RCConfig.Instance;

                // save it in case it was not there before
                config.Save();

                // The queue is started before the timer is enabled, so the first tick has a
                // running queue to receive its item.
                ttud.Start();

                // Recreates the timer if Cleanup disposed it after construction.
                if (maintenanceTimer == null)
                {
                    CreateTimer();
                }

                maintenanceTimer.Enabled = true;

                // Set last, so IsStarted is true only once both the queue and the timer have been
                // started.
                isStarted = true;
            }
            finally
            {
                if (logger.IsWarnEnabled)
                {
                    logger.Warn("Start - end");
                }
            }
        }

        /// <summary>
        /// Stops the RemoteControlMaintenace service.
        /// </summary>
        public void Stop()
        {
            if (logger.IsWarnEnabled)
            {
                logger.Warn("Stop - begin");
            }

            try
            {
                // Stops the queue first, then clears the flag and disables the timer. The null
                // check covers a timer that Cleanup has already removed.
                ttud.Stop();

                isStarted = false;

                if (null != maintenanceTimer)
                {
                    maintenanceTimer.Enabled = false;
                }
            }
            finally
            {
                if (logger.IsWarnEnabled)
                {
                    logger.Warn("Stop - end");
                }
            }
        }

        /// <summary>
        /// Place a workItem in the queue to run a watchdog cycle.
        /// </summary>
        public void ExecuteNow()
        {
            // Unlike ExecuteNow(RCType), this overload swallows enqueue exceptions, so the event
            // and timer handlers that call it cannot fail because of the queue.
            try
            {
                if (logger.IsWarnEnabled)
                {
                    logger.Warn("ExecuteNow - begin");
                }

                // Both asks for a full cycle and, through the merge handler, absorbs a pending RSM
                // or VNC item.
                ttud.EnqueueMerge(RCType.Both);
            }
            catch (Exception ex)
            {
                if (logger.IsWarnEnabled)
                {
                    logger.Warn("ExecuteNow - exception caught:", ex);
                }
            }
            finally
            {
                if (logger.IsWarnEnabled)
                {
                    logger.Warn("ExecuteNow - end");
                }
            }
        }

        /// <summary>
        /// Place a workItem in the queue to run a watchdog cycle for the given type of installation
        /// </summary>
        public void ExecuteNow(RCType rcType)
        {
            // There is no catch here, so an enqueue exception reaches the caller.
            // DealWithRSMConfigType and DealWithVNCConfigType catch it in their outer handlers;
            // NotifyOnLastTunnelDisconnect does not.
            try
            {
                if (logger.IsWarnEnabled)
                {
                    logger.Warn("ExecuteNow - begin");
                }

                ttud.EnqueueMerge(rcType);
            }
            finally
            {
                if (logger.IsWarnEnabled)
                {
                    logger.Warn("ExecuteNow - end");
                }
            }
        }

        /// <summary>
        /// Handler for when the RSMMaintenanceTimer has elapsed.  This signals the execution of a watchdog cycle.
        /// </summary>
        private void MaintenanceTimerElapsed()
        {
            if (logger.IsInfoEnabled)
            {
                logger.Info("MaintenanceTimerElapsed - begin");
            }
            try
            {
                // Each tick asks for a full cycle; DoWork then decides whether anything is
                // actually done.
                this.ExecuteNow();
            }
            finally
            {
                if (logger.IsInfoEnabled)
                {
                    logger.Info("MaintenanceTimerElapsed - end");
                }
            }
        }

        public bool WatchdogInProgress
        {
            get { return watchdogInProgress; }
        }

        /// <summary>
        /// Releases any waiting watchdog cycle and queues a new one for the application type of the disconnected tunnel.
        /// </summary>
        private void NotifyOnLastTunnelDisconnect(object sender, TunnelManager.LastTunnelDisconnectArgs args)
        {
            // Runs before the type-specific enqueue. It calls Completed on the same dw object on
            // which DoWork calls Reset and Wait when it backs off.
            NotifyRemoteControlTaskComplete();
            // Only VNC and RSM tunnels queue an item; a tunnel of any other application type
            // queues nothing.
            if (args.Tunnel.TunnelID.ApplicationType == TunnelID.RemoteControlType.VNC)
            {
                ExecuteNow(RCType.VNC);
            }
            if (args.Tunnel.TunnelID.ApplicationType == TunnelID.RemoteControlType.RSM)
            {
                ExecuteNow(RCType.RSM);
            }
        }

        private void NotifyOnFirstTunnelConnect(object sender, TunnelManager.LastTunnelDisconnectArgs args)
        {
        }

        /// <summary>
        /// Public entry that calls Completed on dw. NotifyOnLastTunnelDisconnect also goes through
        /// it.
        /// </summary>
        public void NotifyRemoteControlTaskComplete()
        {
            dw.Completed();
        }

        /// <summary>
        /// Workhorse method that should not be called directly.  This is executed as a work item in the queue.
        /// </summary>
        private void DoWork(RCType rcType)
        {
            

            try
            {
                // Set before anything else, so WatchdogInProgress reads true for the whole cycle,
                // including its back-off pauses.
                this.watchdogInProgress = true;

                if (logger.IsInfoEnabled)
                {
                    logger.Info("DoWork - begin");
                }

                // Runs for every deploy type and before the AllowRCMaintenance check, so code-drop
                // results are sent even when maintenance is turned off.
                SubmitCodeDropResults();

                // Every later step is limited to the RA deploy type; other deploy types only
                // submit code-drop results.
                if (ApplianceConfig.Instance.DeployType == ApplianceConfig.AgentDeployType.RA
                    )
                {
                    if (RCConfig.Instance.AllowRCMaintenance)
                    {
                        // Proxy settings are refreshed before the first step of the cycle that
                        // depends on downloads.
                        ExecuteProxyCheck();
                        // Check to see if Remote Control connections are in progress
                        if (TunnelManager.Instance.ConnectionsInProgress)
                        {
                            // if so we want to wait a while and try again
                            if (logger.IsWarnEnabled)
                            {
                                logger.Warn("Remote Control connection in progress... waiting until it completes.");
                            }

                            // While connections are in progress the cycle backs off: it calls
                            // Reset and Wait on dw, re-queues the same rcType and returns. No
                            // install or service restart happens while a session is connecting,
                            // and the finally still clears watchdogInProgress.
                            dw.Reset();
                            dw.Wait(10*1000);

                            // re-enqueue the task because we are about to return
                            ttud.EnqueueMerge(rcType);
                            // bail
                            return;
                        }

                        // Check to see if the SIS URL is null.  For background agents, we sometimes start using RC before the config is loaded. 
                        if (String.IsNullOrEmpty(ApplianceConfig.Instance.SISServerURL))
                        {
                            if (logger.IsWarnEnabled)
                            {
                                logger.Warn("SIS URL is null/empty... waiting for config to arrive.");
                            }

                            // Same back-off when the SIS URL is missing. The "SIS URL" config
                            // handler also queues a cycle when the value arrives.
                            dw.Reset();
                            dw.Wait(10 * 1000);

                            // re-enqueue the task because we are about to return
                            ttud.EnqueueMerge(rcType);
                            // bail
                            return;
                        }
                        //execute ntr downloader
                        this.ExecuteNTRDownloader();

                        // Execute the RSM / NRM watchdog, synchronized via lock because we message them
                        if (rcType == RCType.RSM || rcType == RCType.Both)
                        {
                            // Only RSM and Both items reach this step; a VNC item skips straight
                            // to the MSPA steps.
                            lock (RSMLock)
                            {
                                this.ExecuteRMSWatchdog();
                            }
                        }

                        // Installation goes ahead only when IsAlreadyInstalled is false, and the
                        // upgrade only when it is true. Each method checks this under its own hold
                        // of MSPALock.
                        this.ExecuteMSPAInstallation();
                        this.ExecuteMSPAUpgrade();

                        // This step comes last. It skips itself during scheduled downtime and runs
                        // only when InstallDotNet4 is set.
                        this.ExecuteNet4WatchDog();
                    }
                    else
                    {
                        if (logger.IsWarnEnabled)
                        {
                            logger.Warn("The RemoteControlMaintenance class is disabled.");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the cycle here after logging, so none escapes DoWork into the
                // queue. The remaining steps of that cycle are skipped.
                if (logger.IsErrorEnabled)
                {
                    logger.Error("Exception caught in DoWork:", ex);
                }
            }
            finally
            {
                // Runs on every exit, including the back-off returns.
                watchdogInProgress = false;
                if (logger.IsInfoEnabled)
                {
                    logger.Info("DoWork - end");
                }
            }
        }

        /// <summary>
        /// Task responsible for downloading MSPA agent installation package and install if it isn't already installed
        /// </summary>
        internal void ExecuteMSPAInstallation()
        {
            // Installs the MSPA agent from the catalog package when it is not installed yet. When
            // it is installed, each cycle records an MSPA event instead.
            logger.Debug("ExecuteMSPAInstallation - begin");
                MSPA.MSPAInstaller mspaInstaller = new MSPA.MSPAInstaller();

                lock (MSPALock)
                {
                    //if install file exists then skip this task, msi itself detects is it is already installed
                    var isMSPAInstalled = mspaInstaller.IsAlreadyInstalled();
                    // Already installed: AddEvent is called on a new MSPAEvent and the method
                    // returns without touching the catalog. The final debug log after the lock is
                    // not reached on this path.
                    if (isMSPAInstalled)
                    {
                        dradaria.agent.framework.AssetDiscovery.MSPAEvent mspaEvent = new dradaria.agent.framework.AssetDiscovery.MSPAEvent();
                        mspaEvent.AddEvent();
                        logger.Info("MSPA agent is already installed");
                        return;
                    }

                    MSPA.MSPADownloader mspaDownloader = new MSPA.MSPADownloader();

                    bool updated;

                    // The returned value, not the out flag, gates the download below. If it is
                    // false, nothing is downloaded or installed this cycle.
                    var isUpdated = AbstractDownloader.Instance.UpdateCatalogGenericFilesNew(out updated);

                    string localPath = string.Empty;

                    // Looked up by name, type and "ALL". A null result means there is no installer
                    // entry, and nothing more is done.
                    dradaria.agent.framework.Communication.GenericFileComponent mspaInstallerSISGenericFile =
                        dradaria.agent.framework.Communication.GenericFileContentHelper.Instance.GetGenericFileComponent("MSPAInstaller", "Installer", "ALL", logger);

                    if (null != mspaInstallerSISGenericFile)
                    {
                        if (isUpdated)
                        {
                            // The false argument marks a fresh-install download;
                            // ExecuteMSPAUpgrade passes true. localPath receives the path that the
                            // download call reports.
                            mspaDownloader.DownloadMSPAAgent(mspaInstallerSISGenericFile, false, out localPath);
                            if (logger.IsInfoEnabled)
                            {
                                logger.InfoFormat("MSPA installer stored: {0}",
                                                  mspaInstallerSISGenericFile.FileInfo.ResourcePath);
                            }

                            // Installs only when the download produced an existing file; otherwise
                            // the missing path is logged as an error.
                            if (!string.IsNullOrEmpty(localPath) && File.Exists(localPath))
                            {
                                mspaInstaller.Install(localPath, false);

                                // The install may have created the install folder, so the
                                // uninstall watcher that the constructor could not register is
                                // registered now.
                                if (Directory.Exists(Utility.GetMSPAInstallFolder()))
                                {
                                    mspaUninstallerWatcher.RegisterForChanges();
                                }
                            }
                            else
                                logger.ErrorFormat("Downloaded MSPA agent installation package: {0} doesn't exists",
                                                   localPath);
                        }
                    }
                }
            logger.Debug("ExecuteMSPAInstallation - end");
        }

        /// <summary>
        /// End User MSPA agent upgrade
        /// </summary>
        private void ExecuteMSPAUpgrade()
        {
            // Stages a newer MSPA update package for an existing installation by copying it into
            // the PushUpdates folder. It does not run an installer itself.
            logger.Debug("ExecuteMSPAUpgrade - begin");
                MSPA.MSPAInstaller mspaInstaller = new MSPA.MSPAInstaller();
            lock (MSPALock)
                {
                    //if install file exists then skip this task, msi itself detects is it is already installed
                    var isMSPAInstalled = mspaInstaller.IsAlreadyInstalled();
                    // With no installation there is nothing to upgrade. ExecuteMSPAInstallation,
                    // which runs just before this in DoWork, handles that case.
                    if (!isMSPAInstalled)
                    {
                        logger.Info("MSPA agent is NOT installed, upgrade is NOT possible");
                        return;
                    }

                    bool updated;

                    // Same gate as in installation: when the returned value is false, no version
                    // check or download happens.
                    var isUpdated = AbstractDownloader.Instance.UpdateCatalogGenericFilesNew(out updated);

                    string localPath = string.Empty;

                    // Looked up as "MSPAUpdate" with type "Update". A null result means there is
                    // no update entry, and the method ends.
                    dradaria.agent.framework.Communication.GenericFileComponent mspaUpdateSISGenericFile =
                        dradaria.agent.framework.Communication.GenericFileContentHelper.Instance.GetGenericFileComponent("MSPAUpdate", "Update", "ALL", logger);

                    if (null != mspaUpdateSISGenericFile)
                    {
                        if (isUpdated)
                        {
                            string pushUpdatesFolder = string.Empty;
                            bool installHigherVersion = false;

                            pushUpdatesFolder = Path.Combine(Utility.GetMSPAConfigFolder(), "PushUpdates");
                            // Passes the catalog's GenericFileVersion to IsSISVersionHigher. Only
                            // a true result leads to a download.
                            installHigherVersion = mspaInstaller.IsSISVersionHigher(
                                mspaUpdateSISGenericFile.GenericFileVersion);

                            if (installHigherVersion)
                            {
                                try
                                {
                                    MSPA.MSPADownloader mspaDownloader = new MSPA.MSPADownloader();
                                    // The true argument marks an update download, in contrast with
                                    // the false used for fresh installs.
                                    mspaDownloader.DownloadMSPAAgent(mspaUpdateSISGenericFile, true, out localPath);
                                    if (!Directory.Exists(pushUpdatesFolder))
                                    {
                                        Directory.CreateDirectory(pushUpdatesFolder);
                                    }
                                    // The downloaded file's name becomes the staged file name
                                    // inside PushUpdates.
                                    var updateFileInfo = new FileInfo(localPath);
                                    string newPush = Path.Combine(pushUpdatesFolder, updateFileInfo.Name);

                                    // If a file with that name is already staged, the method
                                    // stops, so each update file is copied at most once. This
                                    // return is inside the try and still releases MSPALock.
                                    if (File.Exists(newPush))
                                    {
                                        logger.ErrorFormat("MSPA update file exists in path: {0}. Skipping update.",
                                                           newPush);
                                        return;
                                    }

                                    // Copies without overwriting, following the existence check
                                    // above.
                                    File.Copy(localPath, newPush);
                                    if (logger.IsInfoEnabled)
                                    {
                                        logger.InfoFormat("New version of MSPA installer copied into: {0}", newPush);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    if (logger.IsErrorEnabled)
                                    {
                                        logger.Error(
                                            "Copying new MSPA installer into PushUpdates failed", ex);
                                    }
                                }
                            }
                            else
                                logger.InfoFormat("MSPA agent is up to date, having version: {0}",
                                                  mspaUpdateSISGenericFile.GenericFileVersion);
                        }
                    }
                }
            logger.Debug("ExecuteMSPAUpgrade - end");
        }

        /// <summary>
        /// Reports the result of an applied code drop. A trigger file holds the path of a stats
        /// XML. The stats are read, each dropped file is verified, FinalStatus is written back, and
        /// all results are sent through the xmpp CodeDrop helper.
        /// </summary>
        private void SubmitCodeDropResults()
        {
            if (logger.IsInfoEnabled)
            {
                logger.Info("SubmitCodeDropResults start");
            }

            CodeDropStats cdS = new CodeDropStats(logger.ILog);

            // Without a trigger file nothing beyond the start line is logged and nothing is sent.
            if
            (File.Exists(cdS.UploadTriggerFileName))
            {
                try
                {
                    // Trimmed so that surrounding whitespace or a trailing newline in the trigger
                    // file does not become part of the path.
                    string uploadTriggerPath = File.ReadAllText(cdS.UploadTriggerFileName).Trim();

                    if (logger.IsInfoEnabled)
                    {
                        logger.InfoFormat("SubmitCodeDropResults Found:{0}", cdS.UploadTriggerFileName);
                    }

                    //Delete UploadTrigger file
                    File.Delete(cdS.UploadTriggerFileName);

                    // The trigger is deleted before the XML is read. If the read then fails or
                    // throws, a later cycle does not pick up these results again.
                    if (logger.IsInfoEnabled)
                    {
                        logger.InfoFormat("SubmitCodeDropResults Deleted:{0}", cdS.UploadTriggerFileName);
                    }

                    /**
                     * Collect Stats Here and Sent to XMPP server
                    */
                    bool hasError = false;
                    cdS = cdS.ReadXML(uploadTriggerPath);
                    if (cdS == null)
                    {
                        if (logger.IsInfoEnabled)
                        {
                            logger.InfoFormat("SubmitCodeDropResults Couldn't Read:{0}", uploadTriggerPath);
                        }
                        return;
                    }
                    // Only a done status has its files checked; any other status counts as failed
                    // without checking files.
                    if (cdS.Status == CodeDropStats.CodeDropStatus.done)
                    {
                        List<CodeDropFileStats> cdfsList = cdS.CodeDroppedFiles;

                        foreach (CodeDropFileStats cdfS in cdfsList)
                        {
                            if (logger.IsInfoEnabled)
                            {
                                logger.InfoFormat("SubmitCodeDropResults CodeDropFile:{0}", cdfS.Name);
                            }

                            // One failed Verify marks the drop as failed, but the loop continues
                            // so that every file name is logged.
                            if (cdfS.Verify() == false)
                            {
                                if (hasError == false)
                                {
                                    hasError = true;
                                }
                            }
                        }
                    }
                    else
                    {
                        hasError = true;
                    }

                    // The success text is the default and is replaced when any error was seen. For
                    // example, one of three files failing Verify gives "Code drop apply failed."
                    cdS.FinalStatus = "Successfully Applied.";

                    if (hasError == true)
                    {
                        cdS.FinalStatus = "Code drop apply failed.";
                    }

                    /**
                     * Write to XML
                     */
                    cdS.WriteXML();

                    /**
                     * Collect and Send
                     */
                    List<Dictionary<string, string>> statsList =
                        dradaria.agent.framework.xmpp.CodeDrop.CollectCodeDropResults(logger);
                    // Sends whatever CollectCodeDropResults returned, after the XML has been
                    // rewritten with FinalStatus.
                    dradaria.agent.framework.xmpp.CodeDrop.SubmitCodeDropResults(statsList, logger);
                }
                catch (Exception ex)
                {
                    // Failures are logged at info level with the message only; nothing is
                    // rethrown.
                    if (logger.IsInfoEnabled)
                    {
                        logger.InfoFormat("SubmitCodeDropResults Error:{0}", ex.Message);
                    }
                }
                finally
                {
                    if (logger.IsInfoEnabled)
                    {
                        logger.Info("SubmitCodeDropResults end");
                    }
                }
            }
        }
        /// <summary>
        /// Keeps the local NTR executable in step with the catalog. When the catalog version is
        /// newer, or no local version can be read, it downloads, copies and extracts modules.
        /// Otherwise it re-extracts modules on a schedule kept in RCConfig.
        /// </summary>
        private void ExecuteNTRDownloader()
        {
            if (logger.IsInfoEnabled)
            {
                logger.Info("ExecuteNTRDownloader - begin");
            }

            try
            {
                #region get ntr version

                SISRepository.GenericFilesRange gfRange = null;
                try
                {
                    // GetRangeFromCatalogFile throws when no range fits the agent version. Here
                    // that ends NTR work for the cycle without rethrowing.
                    gfRange = GetRangeFromCatalogFile();
                }
                catch (Exception ex)
                {
                    if (logger.IsErrorEnabled)
                    {
                        logger.Error("ExecuteNTRDownloader:Exception caught:", ex);
                    }
                    return;
                }
                // Entry named by NTRInterface.NTR_EXE_NAME. If the catalog lacks it, the method
                // ends with a warning.
                SISRepository.GenericFile genFileNTR = gfRange.GenericFilesGet(NTRInterface.NTR_EXE_NAME);
                if (null == genFileNTR)
                {
                    if (logger.IsWarnEnabled)
                    {
                        logger.Warn("ExecuteNTRDownloader:No NTR entry available in the GenericFiles.xml");
                    }
                    return;
                }
                // The description carries the catalog checksum and size with VerifySizeAndChecksum
                // set, so the downloader can check the file before IsValid is read below.
                FileDescription NtrFileDescription = new FileDescription(genFileNTR.ResourcePath);
                System.Version NtrSISVersion = genFileNTR.Version;
                logger.TraceFormat("Latest NTR version on SIS:{0}", NtrSISVersion);

                NtrFileDescription.Checksum = genFileNTR.Checksum;
                NtrFileDescription.Size = (UInt32)genFileNTR.Size;
                NtrFileDescription.VerifySizeAndChecksum = true;

                #endregion

                #region download ntr

                NTRInterface ntrInterface = new NTRInterface(this.logger);
                System.Version LocalNtrVersion;
                bool ntrDownload = false;
                // If GetCurrentVersion fails, the download is forced, because there is no local
                // version to compare.
                if (ntrInterface.GetCurrentVersion(out LocalNtrVersion))
                {
                    logger.TraceFormat("Current NTR version locally:{0}", LocalNtrVersion);
                    if (NtrSISVersion > LocalNtrVersion || LocalNtrVersion == null)
                    {
                        ntrDownload = true;
                    }
                }
                else
                {
                    ntrDownload = true;
                }

                if (ntrDownload == true)
                {
                    logger.TraceFormat("Latest NTR version on SIS:{0} and Locally: {1}", NtrSISVersion, LocalNtrVersion);
                    logger.GlobalTraceFormat("NTR will be downloaded to:{0}", ntrInterface.GetNTRCacheDirectory());

                    AbstractDownloader dlrNTR = AbstractDownloader.Instance;
                    // Downloads into NtrFileDescription.LocalPath. Nothing is copied unless
                    // IsValid is true afterwards.
                    dlrNTR.GetGenericFile(NtrFileDescription);
                    if (NtrFileDescription.IsValid)
                    {
                        try
                        {
                            if (File.Exists(NtrFileDescription.LocalPath))
                            {
                                // The cache copy is overwritten with every valid download.
                                File.Copy(NtrFileDescription.LocalPath, ntrInterface.GetNtrCachePath(), true);
                                // The working NTR executable is written only when none exists yet,
                                // so an existing one is left as it is here. ExtractModules runs in
                                // both cases.
                                if (!File.Exists(ntrInterface.GetNtrPath()))
                                {
                                    logger.GlobalTraceFormat("NTR will be copied to:{0}", ntrInterface.GetNtrPath());
                                    File.Copy(NtrFileDescription.LocalPath, ntrInterface.GetNtrPath(), true);
                                }
                                ntrInterface.ExtractModules();
                            }
                            else
                            {
                                logger.GlobalTraceFormat("ExecuteNTRDownloader:NTR was not downloaded to:{0}", NtrFileDescription.LocalPath);
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.GlobalTraceFormat("ExecuteNTRDownloader:Exception caught:{0}", ex.ToString());
                        }
                    }
                    else
                    {
                        logger.GlobalTraceFormat("ExecuteNTRDownloader:NTR executable was Invalid.");
                    }
                }
                else
                {
                    try
                    {
                        // The next extraction time is the last extraction time plus
                        // NTR_MODULES_EXTRACTION_INTERVAL hours. For example, a last run at 08:00
                        // with an interval of 24 allows the next run after 08:00 the following
                        // day.
                        DateTime NTRScheduledModuleExtractionTime = RCConfig.Instance.NTR_MODULES_EXTRACTION_TIME.AddHours(RCConfig.Instance.NTR_MODULES_EXTRACTION_INTERVAL);
                        bool runModuelExtraction = DateTime.Now > NTRScheduledModuleExtractionTime;

                        if (logger.IsDebugEnabled)
                        {
                            logger.DebugFormat("Module Extraction ScheduleTime:{0}", NTRScheduledModuleExtractionTime);
                        }

                        // MinValue means no extraction has been recorded, so modules are extracted
                        // on the first pass regardless of the schedule.
                        if (RCConfig.Instance.NTR_MODULES_EXTRACTION_TIME == DateTime.MinValue || runModuelExtraction)
                        {
                            // The time is recorded only when extraction reports success, so a
                            // failed extraction is retried on a later cycle.
                            bool moduleExtracted = ntrInterface.ExtractModules(LocalNtrVersion, ntrInterface.GetNTRDirectory());
                            if (moduleExtracted)
                            {
                                RCConfig.Instance.NTR_MODULES_EXTRACTION_TIME = DateTime.Now;
                            }
                        }
                        else
                        {
                            if (logger.IsDebugEnabled)
                            {
                                TimeSpan huorsLeft = NTRScheduledModuleExtractionTime.Subtract(DateTime.Now);
                                logger.DebugFormat("Hours [{0}] left for module extraction.", huorsLeft.TotalHours);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Schedule or extraction failures are logged as warnings, and the method
                        // continues to its end.
                        logger.WarnFormat("ExecuteNTRDownloader:Failed to evaluate/run module extraction-{0}", ex.Message);
                    }

                    if (logger.IsDebugEnabled)
                    {
                        logger.Debug("NTR will not be downloaded; it is of latest version.");
                    }
                }
                #endregion

            }
            catch (Exception ex)
            {
                if(logger.IsErrorEnabled)
                    {
                    // Only the stack trace is logged here, not the exception message.
                    this.logger.ErrorFormat("ExecuteNTRDownloader: Failed:{0}", ex.StackTrace);
                }
            }
            finally
            {
                if (logger.IsInfoEnabled)
                {
                    logger.Info("ExecuteNTRDownloader - end");
                }
            }

        }

        /// <summary>
        /// DoWork runs this at the start of every RA maintenance cycle, before the tunnel and SIS
        /// URL checks.
        /// </summary>
        private void ExecuteProxyCheck()
        {
            BitsAdminConfiguration.Instance.ConfigureProxy();
        }

        /// <summary>
        /// Finds the catalog range that contains the running agent's assembly version, retrying
        /// once after deleting the GenericFiles meta file. It throws when no range fits, and every
        /// failure is logged and rethrown to the caller.
        /// </summary>
        private SISRepository.GenericFilesRange GetRangeFromCatalogFile()
        {
            if (logger.IsInfoEnabled)
            {
                logger.Info("UpdateGenericFilesRepository - begin");
            }

            try
            {
                // get our running version
                System.Version agentVersion = new System.Version(Utility.GetAssemblyVersion());

                // try to GetSISRange without updating the GenericFiles.xml
                SISRepository.GenericFilesRange range = GetSISRange(agentVersion);

                // if that didn't work, delete the meta file and try again 
                if (range == null)
                {
                    try
                    {
                        // Deleting the meta file is best effort: a failure is logged and the
                        // second lookup runs anyway.
                        string deletedFile = Utility.DeleteSISGenericFilesMetaFile();

                        logger.InfoFormat("GenericFiles Meta file {0} was deleted successfully", deletedFile);
                    }
                    catch (Exception ex)
                    {
                        logger.WarnFormat("Failed to delete GenericFiles Meta file from repository:" + ex.Message);
                    }

                    // try to GetSISRange again.  this should trigger a download of the current GenericFiles.xml
                    range = GetSISRange(agentVersion);
                }

                // if that didn't fix it, bail out
                if (range == null)
                {
                    logger.InfoFormat("Range is null for agentversion:{0}", agentVersion);
                    throw new Exception("No new version available for download for agentVersion:" + agentVersion);
                }

                return range;

            }
            catch (Exception ex)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.Error("Exception caught in GetRangeFromCatalogFile: ", ex);
                }

                // Rethrown. ExecuteNTRDownloader returns on it, and ExecuteRMSWatchdog reports it
                // as a download failure.
                throw;
            }
            finally
            {
                if (logger.IsInfoEnabled)
                {
                    logger.Info("UpdateGenericFilesRepository - end");
                }
            }
        }

        /// <summary>
        /// Refreshes the VNC installer from the catalog when the item type includes VNC and
        /// VNCEnabled is set. It also records the catalog version in correctVNCVersion.
        /// </summary>
        private void DownloadVNCInstaller(RCType rcType, SISRepository.GenericFilesRange range)
        {
            if (rcType == RCType.Both || rcType == RCType.VNC)
            {
                if (logger.IsInfoEnabled)
                {
                    logger.Info("DownloadVNCInstaller - begin");
                }

                if (RCConfig.Instance.VNCEnabled)
                {
                    SISRepository.GenericFile genFileVNC = range.GenericFilesGet("VNCSetup.EXE");
                    FileDescription vncFileDescription = new FileDescription(genFileVNC.ResourcePath);
                    correctVNCVersion = genFileVNC.Version;
                    vncFileDescription.Checksum = genFileVNC.Checksum;
                    vncFileDescription.Size = (UInt32)genFileVNC.Size;
                    vncFileDescription.VerifySizeAndChecksum = true;

                    // When the cached file is not valid, running setup processes are killed and
                    // the method waits for the local file to be released, so the download can
                    // replace it.
                    if (vncFileDescription.IsValid == false)
                    {
                        VNCInterface.KillSetupProcesses();

                        if (logger.IsWarnEnabled)
                        {
                            logger.WarnFormat("Waiting for {0} to be released.", vncFileDescription.LocalPath);
                        }
                        Utility.WaitFileReleased(vncFileDescription.LocalPath, 30);

                        if (logger.IsWarnEnabled)
                        {
                            logger.WarnFormat("File released: {0}", vncFileDescription.LocalPath);
                        }
                    }

                    // Downloads whether or not the cached file was valid; GetGenericFile receives
                    // the description with its checksum and size.
                    AbstractDownloader.Instance.GetGenericFile(vncFileDescription);
                }

                if (logger.IsInfoEnabled)
                {
                    logger.Info("DownloadVNCInstaller - end");
                }
            }
        }

        /// <summary>
        /// Downloads the RSM package for the range when the type includes RSM and RSMEnabled is
        /// set. A range with "RSM.msi" gets that msi plus "DARMConfig.exe"; any other range gets
        /// the NRM zip.
        /// </summary>
        private void DownloadRSMInstaller(RCType rcType, SISRepository.GenericFilesRange range)
        {
            if (rcType == RCType.Both || rcType == RCType.RSM)
            {
                if (RCConfig.Instance.RSMEnabled)
                {
                    if (logger.IsInfoEnabled)
                    {
                        logger.Info("DownloadRSMInstaller - begin");
                    }

                    if (logger.IsInfoEnabled)
                    {
                        logger.InfoFormat("Entering RSM install. Range identified {0}-{1}", range.MinimumVersion, range.MaximumVersion);
                    }

                    // Use the SIS version of RSM if it contains the RSM msi, otherwise download the NRM package.
                    if (range.GenericFilesGet("RSM.msi") != null)
                    {
                        if (logger.IsInfoEnabled)
                        {
                            logger.Info("DownloadRSMInstaller - download RSM");
                        }

                        // Old-package path: the msi and its config tool are both fetched, matching
                        // the two asset locations that ExecuteRMSWatchdog gives RSMInterface in
                        // this case.
                        SISRepository.GenericFile genFileRSM = range.GenericFilesGet("RSM.msi");
                        FileDescription rsmFileDescription = new FileDescription(genFileRSM.ResourcePath);
                        rsmFileDescription.Checksum = genFileRSM.Checksum;
                        rsmFileDescription.Size = (UInt32)genFileRSM.Size;
                        rsmFileDescription.VerifySizeAndChecksum = true;
                        AbstractDownloader.Instance.GetGenericFile(rsmFileDescription);                       

                        SISRepository.GenericFile genFileConfigTool = range.GenericFilesGet("DARMConfig.exe");
                        FileDescription rsmConfigToolDescription = new FileDescription(genFileConfigTool.ResourcePath);
                        rsmConfigToolDescription.Checksum = genFileConfigTool.Checksum;
                        rsmConfigToolDescription.Size = (UInt32)genFileConfigTool.Size;
                        rsmConfigToolDescription.VerifySizeAndChecksum = true;
                        AbstractDownloader.Instance.GetGenericFile(rsmConfigToolDescription);
                    }
                    else
                    {
                        if (logger.IsInfoEnabled)
                        {
                            logger.Info("DownloadRSMInstaller - download NRM");
                        }

                        // Newer-package path: only the zip is fetched, and RSMInterface is given
                        // no config tool location.
                        SISRepository.GenericFile genFileRSM = range.GenericFilesGet(NRMInstallerZipFile);
                        FileDescription rsmFileDescription = new FileDescription(genFileRSM.ResourcePath);
                        rsmFileDescription.Checksum = genFileRSM.Checksum;
                        rsmFileDescription.Size = (UInt32)genFileRSM.Size;
                        rsmFileDescription.VerifySizeAndChecksum = true;
                        AbstractDownloader.Instance.GetGenericFile(rsmFileDescription);
                    }

                    if (logger.IsInfoEnabled)
                    {
                        logger.Info("DownloadRSMInstaller - end");
                    }
                }
            }
        }

        private void DownloadRSMConfigTool()
        {
            GenericFilesXml xdoc = new GenericFilesXml(Utility.GetTempFolder());
            SISRepository.GenericFilesRange range = GetSISRange(new System.Version("7.2.0.0"));
            SISRepository.GenericFile genFileConfigTool = range.GenericFilesGet("DARMConfig.exe");
            FileDescription rsmConfigToolDescription = new FileDescription(genFileConfigTool.ResourcePath);
            rsmConfigToolDescription.Checksum = genFileConfigTool.Checksum;
            rsmConfigToolDescription.Size = (UInt32)genFileConfigTool.Size;
            rsmConfigToolDescription.VerifySizeAndChecksum = true;
            AbstractDownloader.Instance.GetGenericFile(rsmConfigToolDescription);
        }

        private SISRepository.GenericFilesRange GetSISRange(System.Version agentVersion)
        {
            logger.InfoFormat("GetSISRange begin");

            // force re-dowload if timestamp changed
            AbstractDownloader.Instance.UpdateCatalogGenericFiles();

            // RA deployments read the catalog from the temp folder; every other deploy type reads
            // it from the repository folder.
            string tempFolder = ApplianceConfig.Instance.DeployType == ApplianceConfig.AgentDeployType.RA 
                                ? Utility.GetTempFolder() 
                                : Utility.GetRepositoryFolder();
            GenericFilesXml xdoc = new GenericFilesXml(tempFolder);

            SISRepository.GenericFilesRange[] ranges = xdoc.RangeGet();
            SISRepository.GenericFilesRange range = null;

            // A null array from RangeGet leaves range null, just as when nothing matches.
            if (ranges != null)
            {
                foreach (SISRepository.GenericFilesRange r in ranges)
                {
                    if (r.MinimumVersion <= agentVersion && r.MaximumVersion >= agentVersion)
                    {
                        range = r;

                        logger.InfoFormat("Range identified {0}-{1} for agentversion:{2}",
                                          range.MinimumVersion, range.MaximumVersion, agentVersion);

                        break;
                    }
                }
            }

            logger.InfoFormat("GetSISRange end");

            return range;
        }

        /// <summary>
        /// Boolean settings reach SetConfiguration as "1" or "0" strings through this helper.
        /// </summary>
        private static string DARMConfigBoolToIntString(bool b)
        {
            if (b)
            {
                return "1";
            }
            else
            {
                return "0";
            }
        }

        /// <summary>
        /// NRM configuration and its service check go through the static NRMInterface, not through
        /// the given instance.
        /// </summary>
        private bool ApplyNRMConfiguration(RSMInterface rsmInterface)
        {
            return NRMInterface.ApplyConfigAndServiceCheck();
        }

        /// <summary>
        /// Applies RCConfig's RSM settings through the config tool, downloading the tool first if
        /// it is missing. It then sets a fixed special option string and restarts the main service.
        /// Any failure returns false, and the outer finally logs the end even on the early return.
        /// </summary>
        private bool ApplyRSMConfiguration(RSMInterface rsmInterface)
        {
            try
            {
                bool returnCode = false;
                try
                {
                    if (logger.IsInfoEnabled)
                    {
                        logger.Info("ApplyRSMConfiguration - begin");
                    }

                    // check to see if the ConfigTool is there.

                    if (!rsmInterface.IsDarmConfigAvailable())
                    {
                        // A failed tool download returns false at once, so ExecuteRMSWatchdog
                        // leaves LastRSMConfigApplied unchanged.
                        try
                        {
                            // download the config tool.
                            DownloadRSMConfigTool();
                        }
                        catch (Exception ex)
                        {
                            if (logger.IsWarnEnabled)
                            {
                                logger.Warn("ApplyRSMConfiguration - Exception caught:", ex);
                            }

                            return false;
                        }
                    }

                    // build the dictionary of config options.

                    Dictionary<RSMConfigOptions, string> rsmConfigOptions = new Dictionary<RSMConfigOptions, string>();
                    // All nine settings go into one dictionary keyed by RSMConfigOptions, so
                    // SetConfiguration receives them in a single call. Each option is added once;
                    // Add would throw on a repeated key.
                    rsmConfigOptions.Add(RSMConfigOptions.EnableSysTray, DARMConfigBoolToIntString(RCConfig.Instance.RSM_DisplayTrayIcon));
                    rsmConfigOptions.Add(RSMConfigOptions.DisableWallpaper, DARMConfigBoolToIntString(RCConfig.Instance.RSM_DisableWallpaper));
                    rsmConfigOptions.Add(RSMConfigOptions.AskForPermission, DARMConfigBoolToIntString(RCConfig.Instance.RSM_AskPermissionFromUser));
                    rsmConfigOptions.Add(RSMConfigOptions.AskForPermissionDefault, DARMConfigBoolToIntString(RCConfig.Instance.RSM_AllowRCAfterWarningTimeout));
                    rsmConfigOptions.Add(RSMConfigOptions.EnableUserNotification, DARMConfigBoolToIntString(RCConfig.Instance.RSM_DisplayNotification));
                    rsmConfigOptions.Add(RSMConfigOptions.FullCtrlBypassUsrPerm, DARMConfigBoolToIntString(RCConfig.Instance.RSM_DoNotAskPermission));
                    // The warning text is wrapped in double quotes before it goes to
                    // SetConfiguration; the duration and port are passed as decimal strings.
                    rsmConfigOptions.Add(RSMConfigOptions.PermissionText, String.Format("\"{0}\"", RCConfig.Instance.RSM_WarningText.ToString()));
                    rsmConfigOptions.Add(RSMConfigOptions.PermissionTimeout, RCConfig.Instance.RSM_WarningDuration.ToString());
                    rsmConfigOptions.Add(RSMConfigOptions.Port, RCConfig.Instance.RSM_TargetPort.ToString());

                    // finally apply the configuration.

                    bool configApplied = rsmInterface.SetConfiguration(rsmConfigOptions);
                    // A false result from either configuration call throws into the catch below.
                    // returnCode then stays false and the service is not restarted.
                    if (!configApplied)
                    {
                        throw new Exception("Error setting RSM Configuration");
                    }

                    configApplied = rsmInterface.SetSpecialConfiguration("/hash /acceptunsecured 1 /ALLOWLOOPBACK 1 /DISABLEHOSTMONITOR 0");
                    if (!configApplied)
                    {
                        throw new Exception("Error setting RSM Special Configuration");
                    }

                    if (logger.IsWarnEnabled)
                    {
                        logger.Warn("Restarting the main RSM service to apply config changes.");
                    }
                    // The restart runs only after both configuration calls have succeeded.
                    rsmInterface.ReStartService(RSMInterface.RSMService.Main);

                    returnCode = true;
                }
                catch (Exception ex)
                {
                    if (logger.IsWarnEnabled)
                    {
                        logger.Warn("ApplyRSMConfiguration - Exception caught:", ex);
                    }
                }

                return returnCode;
            }
            finally
            {
                if (logger.IsInfoEnabled)
                {
                    logger.Info("ApplyRSMConfiguration - end");
                }
            }
        }

        /// <summary>
        /// Chooses NRM or old-RSM configuration by IsRSM, which ExecuteRMSWatchdog fills from
        /// IsOldRSM. For NRM, the installed revision sets two modes first. For example, revision
        /// 130 is not below 122, so SetWinRDPBased(false); it is below 143, so
        /// SetTelnetBased(true).
        /// </summary>
        private bool ApplyConfiguration(RSMInterface rsmInterface, bool IsRSM, System.Version InstalledVersion)
        {
            bool returnCode = false;

            if (IsRSM == false)
            {
                bool IsOldConfig = false;
                if (InstalledVersion.Revision < 122)
                {
                    IsOldConfig = true;
                }

                NRMInterface.SetWinRDPBased(IsOldConfig);
                if (InstalledVersion.Revision < 143)
                {
                    NRMInterface.SetTelnetBased(true);
                }
                else
                {
                    NRMInterface.SetTelnetBased(false);
                }
                returnCode = this.ApplyNRMConfiguration(rsmInterface);
            }
            else
            {
                returnCode = this.ApplyRSMConfiguration(rsmInterface);
            }

            return returnCode;
        }

        /// <summary>
        /// Runs ConfigureVNC and turns any exception into false after logging it at error level.
        /// </summary>
        private bool ApplyVNCConfiguration(VNCInterface vncInterface)
        {
            try
            {
                bool returnCode = false;
                try
                {
                    if (logger.IsInfoEnabled)
                    {
                        logger.Info("ApplyVNCConfiguration - begin");
                    }

                    vncInterface.ConfigureVNC();
                    returnCode = true;
                }
                catch (Exception ex)
                {
                    if (logger.IsErrorEnabled)
                    {
                        logger.Error("Error setting VNC Configuration.");
                    }

                    if (logger.IsErrorEnabled)
                    {
                        logger.Error("ApplyVNCConfiguration - Exception caught:", ex);
                    }
                    returnCode = false;
                }

                return returnCode;
            }
            finally
            {
                if (logger.IsInfoEnabled)
                {
                    logger.Info("ApplyVNCConfiguration - end");
                }
            }
        }

        /// <summary>
        /// Returns true when every pair in dict1 has the same key and value in dict2; keys found
        /// only in dict2 are ignored. For example, {A=1} against {A=1,B=2} is true, {A=1} against
        /// {A=2} is false, and an empty dict1 is true.
        /// </summary>
        private bool CompareDictionary(IEnumerable<KeyValuePair<string, string>> dict1, Dictionary<string, string> dict2)
        {
            foreach (KeyValuePair<string, string> kvp in dict1)
            {
                if (dict2.ContainsKey(kvp.Key))
                {
                    if (dict2[kvp.Key] == kvp.Value)
                    {
                        continue;
                    }
                    else
                    {
                        return false;
                    }
                }
                else
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Decides whether a status report goes out. Changed values are copied into dict2 and sent.
        /// Unchanged values are sent only when more than 23 hours have passed since LastSubmitTime:
        /// 10 hours gives false, 24 hours gives true.
        /// </summary>
        private bool SubmitNow(IEnumerable<KeyValuePair<string, string>> dict1, Dictionary<string, string> dict2,
                                 DateTime LastSubmitTime)
        {
            if (CompareDictionary(dict1, dict2))
            {
                TimeSpan ts = new TimeSpan();
                ts = DateTime.Now.Subtract(LastSubmitTime);

                if (ts.TotalHours > 23)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                // The copy happens here, before the caller sends. If the send then throws, the
                // cache already holds these values, so the same report waits for the 23-hour rule,
                // counted from the last successful send.
                CopyValues(dict1, dict2);
                return true;
            }
        }

        /// <summary>
        /// Replaces dict2's content with dict1's. A key repeated in dict1 makes Add throw.
        /// </summary>
        private void CopyValues(IEnumerable<KeyValuePair<string, string>> dict1, Dictionary<string, string> dict2)
        {
            dict2.Clear();

            foreach (KeyValuePair<string, string> var in dict1)
            {
                dict2.Add(var.Key, var.Value);
            }
        }

        /// <summary>
        /// One RSM maintenance pass. It picks the package type from the catalog range; installs,
        /// upgrades or keeps RSM according to the installed version and the RCConfig flags; applies
        /// configuration when needed; checks services; and reports status. With RSMEnabled off it
        /// uninstalls instead. Exceptions are logged and end the pass.
        /// </summary>
        public void ExecuteRMSWatchdog()
        {
            const string ERROR_MSG =
                "Computer does not meet system requirements . Minimum requirement: XP SP3 or 2003 SP2 or Vista SP1 or Windows 7 or Windows 2008(except core installations)";

            try
            {
                if (logger.IsInfoEnabled)
                {
                    logger.Info("ExecuteRMSWatchdog - begin");
                }

                // During scheduled downtime nothing is installed, checked or reported.
                if (DownTimeHandler.Instance.IsDownTimeSet())
                {
                    if (logger.IsWarnEnabled)
                    {
                        logger.Warn("ExecuteRMSWatchdog - ScheduledDowntimeEnabled is true... skipping watchdog work.");
                    }
                    return;
                }

                // Collects the status values sent under "RemoteSupportManager". The same object
                // also feeds SubmitNow's comparison.
                OneDeepComplexTConfig SubmitDataForRSM = new OneDeepComplexTConfig("RemoteSupportManager");
                SISRepository.GenericFilesRange gfRange = null;
                RSMInterface rsmInterface = null;
                GenericFile genFileRSM = null;
                GenericFile genFileConfigTool = null;
                System.Version RSMVersion = null;
                // Starts false and is set from the catalog, but the install branches below may
                // change it to match what is actually installed. ApplyConfiguration and the
                // service checks use its final value.
                bool IsOldRSM = false;
                try
                {
                    gfRange = GetRangeFromCatalogFile();
                    // A range with "RSM.msi" selects the old RSM package, so IsOldRSM is true.
                    // Otherwise the NRM zip is used and NRMInterface handles configuration.
                    if (gfRange.GenericFilesGet("RSM.msi") != null)
                    {
                        IsOldRSM = true;
                    }
                }
                catch (Exception ex)
                {
                    // On a catalog failure, InstallFailed and the download error message are
                    // reported, throttled by SubmitNow, and the pass ends.
                    if (logger.IsErrorEnabled)
                    {
                        logger.Error(ERROR_MESSAGE_FAILED_DOWNLOADING, ex);
                    }

                    SubmitDataForRSM.AddComplexValue("RSM_InstallStatus",
                                                    GetRSMLocalizedInstallationState(
                                                    InstallationStatus.InstallFailed));
                    SubmitDataForRSM.AddComplexValue("RSM_ErrorMessage",
                                                    ERROR_MESSAGE_FAILED_DOWNLOADING);

                    if (this.SubmitNow(SubmitDataForRSM.GetValues(), RSM_Previous_Config, RSM_Last_SubmitDtTm))
                    {
                        SendComponentStatusUpdate(SubmitDataForRSM);
                        RSM_Last_SubmitDtTm = DateTime.Now;
                    }
                    return;
                }

                // Receives the installer's or uninstaller's message, which becomes part of the
                // error message when an install or uninstall fails.
                string retVal = null;

                // Enabled means install or keep RSM; the else branch uninstalls any installed
                // version.
                if (RCConfig.Instance.RSMEnabled)
                {
                    //  Uninstall any RSM versions we don't want it set to install ( maybe they upgraded to a new version ).
                    //  ( This is needed now that we support both major versions of RSM on the same SIS )

                    if (IsOldRSM == true)
                    {
                        genFileRSM = gfRange.GenericFilesGet("RSM.msi");
                        genFileConfigTool = gfRange.GenericFilesGet("DARMConfig.exe");
                    }
                    else
                    {
                        genFileRSM = gfRange.GenericFilesGet(NRMInstallerZipFile);
                    }
                    // The catalog version is the target. An installed version either equals it or
                    // is treated as needing an upgrade, whether it is newer or older.
                    correctRSMVersion = genFileRSM.Version;
                    if (logger.IsInfoEnabled)
                    {
                        logger.InfoFormat("RSM version from GenericFile {0}.", correctRSMVersion.ToString());
                    }
                    
                    if (IsOldRSM == true)
                    {
                        // The old package passes both asset locations; the NRM package passes null
                        // for the config tool.
                        rsmInterface = new RSMInterface(genFileRSM.AssetLocation, genFileConfigTool.AssetLocation);
                    }
                    else
                    {
                        rsmInterface = new RSMInterface(genFileRSM.AssetLocation, null);
                    }

                    // this returns null if RSM isn't installed.
                    RSMVersion = rsmInterface.GetVersion();
                    
                    // Nothing installed forces RSMInitialInstall, so the download below happens
                    // even when upgrades are not allowed.
                    if (RSMVersion == null)
                    {
                        // If we didn't find it installed, set the installation flag to make sure we install it 
                        RCConfig.Instance.RSMInitialInstall = true;
                    }

                    try
                    {
                        // Download rule: an initial install always downloads. Otherwise
                        // RSMAllowUpgrade downloads only when the installed version differs from
                        // the catalog's, for example 10.1 installed and 10.2 in the catalog. With
                        // neither flag set nothing is downloaded.
                        if (RCConfig.Instance.RSMInitialInstall)
                        {
                            DownloadRSMInstaller(RCType.RSM, gfRange);
                        }
                        else if (RCConfig.Instance.RSMAllowUpgrade)
                        {
                            if (RSMVersion == null || !(RSMVersion.Equals(correctRSMVersion)))
                            {
                                DownloadRSMInstaller(RCType.RSM, gfRange);
                            }
                            else
                            {
                                logger.InfoFormat("RSM will not be downloaded: RSM already installed at version: {0}", RSMVersion);
                            }
                        }
                        else
                        {
                            logger.InfoFormat("RSM will not be downloaded:RCConfig.Instance.RSMAllowUpgrade and RCConfig.Instance.RSMInitialInstall is false.");
                        }
                    }
                    catch (Exception ex)
                    {
                        // A download failure is reported like a catalog failure and ends the pass
                        // before any install.
                        if (logger.IsErrorEnabled)
                        {
                            logger.Error(ERROR_MESSAGE_FAILED_DOWNLOADING, ex);
                        }
                        SubmitDataForRSM.AddComplexValue("RSM_InstallStatus",
                                                            GetRSMLocalizedInstallationState(
                                                            InstallationStatus.
                                                                InstallFailed));
                        SubmitDataForRSM.AddComplexValue("RSM_ErrorMessage",
                                                            ERROR_MESSAGE_FAILED_DOWNLOADING);

                        if (this.SubmitNow(SubmitDataForRSM.GetValues(), RSM_Previous_Config, RSM_Last_SubmitDtTm))
                        {
                            SendComponentStatusUpdate(SubmitDataForRSM);
                            RSM_Last_SubmitDtTm = DateTime.Now;
                        }
                        return;
                    }

                    // Stays InstallFailed unless one of the branches below succeeds or finds
                    // nothing to do.
                    InstallActionTaken installActionTaken = InstallActionTaken.InstallFailed;

                    // At this point we know we want to install the "exact" version of RSM ( we don't want to mess with
                    // backwards compatability anymore ) and have tried to download it.  Now install it if
                    // needed.

                    if (RSMVersion == null)
                    {
                        if (IsOldRSM == false)
                        {
                            // A fresh NRM install first requires IsSupportedOS. On an unsupported
                            // system, retVal carries ERROR_MSG into the failure report.
                            if (!IsSupportedOS())
                            {
                                installActionTaken = InstallActionTaken.InstallFailed;
                                retVal = ERROR_MSG;
                                logger.Debug(ERROR_MSG);
                            }
                            else
                            {
                                if (logger.IsInfoEnabled)
                                {
                                    logger.InfoFormat("Installing RSM version {0}.", correctRSMVersion.ToString());
                                }
                                bool InstallSucceeded = rsmInterface.Install(genFileRSM.Version, out retVal);
                                if (InstallSucceeded)
                                {
                                    if (logger.IsInfoEnabled)
                                    {
                                        logger.Info("RSM Installed OK.");
                                    }
                                    installActionTaken = InstallActionTaken.InstalledFreshNothingInstalledBefore;
                                }
                                else
                                {
                                    if (logger.IsInfoEnabled)
                                    {
                                        logger.Info("RSM Install Failed.");
                                    }
                                }
                            }
                        }
                        else
                        {
                            // The old package installs without the operating-system check.
                            if (logger.IsInfoEnabled)
                            {
                                logger.InfoFormat("Installing RSM version {0}.", correctRSMVersion.ToString());
                            }
                            bool InstallSucceeded = rsmInterface.Install(genFileRSM.Version, out retVal);
                            if (InstallSucceeded)
                            {
                                if (logger.IsInfoEnabled)
                                {
                                    logger.Info("RSM Installed OK.");
                                }
                                installActionTaken = InstallActionTaken.InstalledFreshNothingInstalledBefore;
                            }
                            else
                            {
                                if (logger.IsInfoEnabled)
                                {
                                    logger.Info("RSM Install Failed.");
                                }
                            }
                        }
                    }
                    else if (RSMVersion.Equals(correctRSMVersion))
                    {
                        // we don't want to re-download it, but we do want to turn off the UI lights.
                        rsmInterface.TurnOffTheLights(RSMVersion);

                        // Equal versions count as installed. Configuration is still applied below
                        // if CheckNewRSMConfigAvailable reports a new config.
                        installActionTaken = InstallActionTaken.AlreadyInstalled;
                        if (logger.IsInfoEnabled)
                        {
                            logger.InfoFormat("RSM already installed at version: {0}", RSMVersion.ToString());
                        }
                    }
                    else
                    {
                        // The versions differ. TurnOffTheLights runs first here, as it does when
                        // the versions are equal.
                        rsmInterface.TurnOffTheLights(RSMVersion);
                        if (logger.IsInfoEnabled)
                        {
                            logger.InfoFormat("Old version of RSM ({0}) detected - need to upgrade.", RSMVersion.ToString());
                        }
                        // Either flag allows the upgrade. Since a version is installed on this
                        // path, RSMInitialInstall holds its stored value rather than one set
                        // earlier in this pass.
                        if (RCConfig.Instance.RSMAllowUpgrade || RCConfig.Instance.RSMInitialInstall)
                        {
                            if (IsOldRSM == false)
                            {
                                // An NRM upgrade on an unsupported system keeps the installed
                                // version, counts it as AlreadyInstalled and switches IsOldRSM to
                                // true, so the old-RSM paths below are used for it.
                                if (!IsSupportedOS())
                                {
                                    installActionTaken = InstallActionTaken.AlreadyInstalled;
                                    retVal = ERROR_MSG;
                                    logger.Debug(ERROR_MSG);
                                    IsOldRSM = true;
                                }
                                else
                                {
                                    if (logger.IsInfoEnabled)
                                    {
                                        logger.InfoFormat("About to try to uninstall the current RSM version ({0})", RSMVersion.ToString());
                                    }
                                    // The install is attempted whatever the uninstall result; only
                                    // the install result decides whether the outcome is Upgraded.
                                    bool UnInstallSucceeded = rsmInterface.UnInstall(RSMVersion, out retVal);

                                    if (logger.IsWarnEnabled)
                                    {
                                        if (UnInstallSucceeded)
                                        {
                                            logger.WarnFormat("Previous version of RSM ({0}) uninstalled.", RSMVersion.ToString());
                                        }
                                        else
                                        {
                                            logger.WarnFormat("Uninstall of previous RSM Version ({0}) failed.", RSMVersion.ToString());
                                            logger.WarnFormat("Going to attempt install of the new version anyway.");
                                        }
                                    }

                                    if (logger.IsInfoEnabled)
                                    {
                                        logger.InfoFormat("Installing RSM version {0}.", correctRSMVersion.ToString());
                                    }
                                    bool InstallSucceeded = rsmInterface.Install(genFileRSM.Version, out retVal);
                                    if (InstallSucceeded)
                                    {
                                        if (logger.IsInfoEnabled)
                                        {
                                            logger.Info("RSM Upgraded OK.");
                                        }
                                        installActionTaken = InstallActionTaken.Upgraded;
                                    }
                                    else
                                    {
                                        if (logger.IsInfoEnabled)
                                        {
                                            logger.Info("RSM Upgrade Failed.");
                                        }
                                    }
                                }
                            }
                            else
                            {
                                if (logger.IsInfoEnabled)
                                {
                                    // Old-package upgrade: the same uninstall-then-install
                                    // sequence, without the operating-system check.
                                    logger.InfoFormat("About to try to uninstall the current RSM version ({0})", RSMVersion.ToString());
                                }
                                bool UnInstallSucceeded = rsmInterface.UnInstall(RSMVersion, out retVal);

                                if (logger.IsWarnEnabled)
                                {
                                    if (UnInstallSucceeded)
                                    {
                                        logger.WarnFormat("Previous version of RSM ({0}) uninstalled.", RSMVersion.ToString());
                                    }
                                    else
                                    {
                                        logger.WarnFormat("Uninstall of previous RSM Version ({0}) failed.", RSMVersion.ToString());
                                        logger.WarnFormat("Going to attempt install of the new version anyway.");
                                    }
                                }

                                if (logger.IsInfoEnabled)
                                {
                                    logger.InfoFormat("Installing RSM version {0}.", correctRSMVersion.ToString());
                                }
                                bool InstallSucceeded = rsmInterface.Install(genFileRSM.Version, out retVal);
                                if (InstallSucceeded)
                                {
                                    if (logger.IsInfoEnabled)
                                    {
                                        logger.Info("RSM Upgraded OK.");
                                    }
                                    installActionTaken = InstallActionTaken.Upgraded;
                                }
                                else
                                {
                                    if (logger.IsInfoEnabled)
                                    {
                                        logger.Info("RSM Upgrade Failed.");
                                    }
                                }
                            }
                        }
                        else
                        {
                            if (logger.IsWarnEnabled)
                            {
                                logger.Warn("RSM Upgrade is not currently enabled - not upgrading.");
                            }
                            // Upgrades are off, so the installed version stays. Major version 10
                            // or above is handled as NRM. Anything below switches to the instance
                            // built on the cache directory and to old-RSM handling; for example,
                            // 9.5 installed gives IsOldRSM true.
                            installActionTaken = InstallActionTaken.AlreadyInstalled;
                            if (RSMVersion.Major >= 10)
                            {
                                logger.Warn("RSM Upgrade is not enabled & Current RSM version installed is >=10. Set the IsOldRSM process to false.");
                                IsOldRSM = false;
                            }
                            else
                            {
                                rsmInterface = RSMInterface.InstanceUsingCacheDirectory;
                                IsOldRSM = true;
                            }
                        }
                    }

                    if( installActionTaken != InstallActionTaken.InstallFailed )
                    {
                        // Do we need to apply configuration changes?

                        // Set initial install back to false before we try applying the config changes.  We know it has been installed by now
                        RCConfig.Instance.RSMInitialInstall = false;
                        // Every outcome except InstallFailed clears both flags. An upgrade
                        // permitted by "Once" or "Now" is therefore used up after one pass that
                        // did not fail, even a pass that found the version already current.
                        RCConfig.Instance.RSMAllowUpgrade = false;

                        int newConfigStoredVersion;
                        // Configuration is applied when a new stored config exists or after a
                        // fresh install or upgrade. newConfigStoredVersion is recorded only if
                        // applying it succeeds.
                        bool newRSMConfigAvailable = RCConfig.Instance.CheckNewRSMConfigAvailable(out newConfigStoredVersion);
                        if (newRSMConfigAvailable ||
                            installActionTaken == InstallActionTaken.InstalledFreshNothingInstalledBefore ||
                            installActionTaken == InstallActionTaken.Upgraded)
                        {
                            // make sure we don't leave the version as 0.0.0.0
                            RSMVersion = rsmInterface.GetVersion();
 
                            // RSMVersion has just been re-read from the installation, so the NRM
                            // revision checks in ApplyConfiguration see the version that is
                            // actually installed.
                            if (ApplyConfiguration(rsmInterface, IsOldRSM, RSMVersion))
                            {
                                if (logger.IsInfoEnabled)
                                {
                                    logger.Info("RSM Configuration applied OK.");
                                }
                                RCConfig.Instance.LastRSMConfigApplied = newConfigStoredVersion;
                            }
                        }

                        if (IsOldRSM == true)
                        {
                            // dont forget to check that the maintenance service is running
                            // if the main service is running, it should be ok
                            try
                            {
                                // Old RSM only: a stopped maintenance service is started. A start
                                // failure is logged and the pass continues.
                                if (!rsmInterface.IsServiceRunning(RSMInterface.RSMService.Maintenance))
                                {
                                    if (logger.IsWarnEnabled)
                                    {
                                        logger.Warn("Restarting RSM Maintenance service.");
                                    }
                                    rsmInterface.StartService(RSMInterface.RSMService.Maintenance);
                                }
                            }
                            catch (Exception)
                            {
                                if (logger.IsErrorEnabled)
                                {
                                    logger.Error("Failed starting the RSM maintenance service.");
                                }
                            }
                        }
                        // next check connectivity
                        bool connectivityOk = false;
                        if (IsOldRSM == true)
                        {
                            // The connectivity result is only logged; it is not added to the
                            // status report.
                            connectivityOk = rsmInterface.CheckConnectivity(RCConfig.Instance.RSM_TargetPort);
                            if (connectivityOk)
                            {
                                if (logger.IsInfoEnabled)
                                {
                                    logger.Info("RSM connectivity test succeeded.");
                                }
                            }
                            else
                            {
                                if (logger.IsWarnEnabled)
                                {
                                    logger.Warn("RSM connectivity test failed.");
                                }
                            }
                        }
                        else
                        {
                            // check new NRM connectivity
                            if (!NRMInterface.CheckAllNRMServicesRunning())
                            {
                                NRMInterface.StartAllNRMServices();
                            }
                        }
                    }

                    // Status for the enabled path: InstallFailed with "RSM Installation Failed. "
                    // plus retVal, or Installed.
                    if (installActionTaken == InstallActionTaken.InstallFailed)
                    {
                        SubmitDataForRSM.AddComplexValue("RSM_InstallStatus",
                                             GetRSMLocalizedInstallationState(
                                             InstallationStatus.InstallFailed));
                        SubmitDataForRSM.AddComplexValue("RSM_ErrorMessage",
                                             "RSM Installation Failed. " + retVal);
                    }
                    else
                    {
                        SubmitDataForRSM.AddComplexValue("RSM_InstallStatus",
                                             GetRSMLocalizedInstallationState(InstallationStatus.Installed));
                    }
                }
                else
                {
                    // don't use the cache version when got nothing else
                    rsmInterface = new RSMInterface(null, null);
                    // this returns null if RSM isn't installed.

                    RSMVersion = rsmInterface.GetVersion();
 
                    // RSM is disabled. If nothing is installed, Uninstalled is reported. An
                    // installed version is uninstalled and reported as Uninstalled, or as
                    // UninstallFailed with retVal appended.
                    if (RSMVersion == null)
                    {
                        SubmitDataForRSM.AddComplexValue("RSM_InstallStatus",
                                             GetRSMLocalizedInstallationState(
                                             InstallationStatus.Uninstalled));
                    }
                    else
                    {
                        bool UnInstallSucceeded = rsmInterface.UnInstall(RSMVersion, out retVal);
                        if (UnInstallSucceeded)
                        {
                            if (logger.IsInfoEnabled)
                            {
                                logger.Info("RSM Uninstalled OK.");
                            }
                            SubmitDataForRSM.AddComplexValue("RSM_InstallStatus",
                                                 GetRSMLocalizedInstallationState(
                                                 InstallationStatus.Uninstalled));
                        }
                        else
                        {
                            if (logger.IsInfoEnabled)
                            {
                                logger.Info("RSM Uninstall Failed.");
                            }

                            SubmitDataForRSM.AddComplexValue("RSM_InstallStatus",
                                                 GetRSMLocalizedInstallationState(
                                                 InstallationStatus.UninstallFailed));
                            SubmitDataForRSM.AddComplexValue("RSM_ErrorMessage",
                                                 "RSM Uninstall Failed. " + retVal);
                        }
                    }
                }

                // Submit install status and error message if installation/uninstallation
                //was attempted

                // we'll always do this after since we can't imagine that other stuff didn't change
                // that should also be submitted
                System.Version nrmVersion = RCUtil.GetNRMVersion();

                // RCUtil's NRM version string is preferred. Otherwise the version comes from
                // rsmInterface, which the enabled path may have replaced with the cache-directory
                // instance.
                if (nrmVersion != null)
                {
                    SubmitDataForRSM.AddComplexValue("RSM_Version", RCUtil.GetNRMVersionAsString());
                }
                else
                {
                    SubmitDataForRSM.AddComplexValue("RSM_Version", rsmInterface.GetVersion());
                }

                // Sent only when the values changed or more than 23 hours have passed since the
                // last RSM send.
                if (this.SubmitNow(SubmitDataForRSM.GetValues(), RSM_Previous_Config, RSM_Last_SubmitDtTm))
                {
                    SendComponentStatusUpdate(SubmitDataForRSM);
                    RSM_Last_SubmitDtTm = DateTime.Now;
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the pass here. The lock that DoWork holds is released when
                // the call returns.
                if (logger.IsErrorEnabled)
                {
                    logger.Error("ExecuteRMSWatchdog - Exception caught:", ex);
                }
            }
            finally
            {
                if (logger.IsInfoEnabled)
                {
                    logger.Info("ExecuteRMSWatchdog - end");
                }
            }
        }

        /// <summary>
        /// Three statuses map to fixed lowercase strings. Installed and Uninstalled fall through to
        /// ToString and are sent as "Installed" and "Uninstalled", keeping their capitals.
        /// </summary>
        public string GetRSMLocalizedInstallationState(InstallationStatus state)
        {
            switch (state)
            {
                case InstallationStatus.InstalledConfigurationFailed:
                    return "installedconfigurationfailed";

                case InstallationStatus.InstallFailed:
                    return "installfailed";

                case InstallationStatus.UninstallFailed:
                    return "uninstallfailed";

                default:
                    return state.ToString();
            }
        }

        /// <summary>
        /// Runs DotNetInstall when ApplianceConfig.InstallDotNet4 is set and no downtime is
        /// scheduled. Exceptions are logged and not rethrown.
        /// </summary>
        public void ExecuteNet4WatchDog()
        {
            try
            {
                if (logger.IsInfoEnabled)
                {
                    logger.Info("ExecuteNet4WatchDog - begin");
                }

                if (DownTimeHandler.Instance.IsDownTimeSet())
                {
                    if (logger.IsWarnEnabled)
                    {
                        logger.Warn("ExecuteNet4WatchDog - ScheduledDowntimeEnabled is true... skipping watchdog work.");
                    }
                    return;
                }

                if (ApplianceConfig.Instance.InstallDotNet4)
                {
                    this.DotNetInstall();
                }
            } 
            catch (Exception ex)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.Error("ExecuteNet4WatchDog - Exception caught:", ex);
                }
            }
            finally
            {
                if (logger.IsInfoEnabled)
                {
                    logger.Info("ExecuteNet4WatchDog - end");
                }
            }
        }

        private void DotNetInstall()
        {

            #region Start .NET install.

            string cacheDir = "\\CACHE";
            // Runs the .NET 4 installer from the agent's CACHE folder and turns its result into a
            // description that is only logged. The path is ApplianceBaseDirectory with "\CACHE"
            // appended as plain text.
            NRM.DotNet4Install dotNetInstaller = new NRM.DotNet4Install(new DirectoryInfo(Utility.ApplianceBaseDirectory + cacheDir), true);
            NRM.Net4InstallerProcessReturnInfo returnInfo = dotNetInstaller.Install();

            if (logger.IsDebugEnabled)
            {
                logger.DebugFormat("DotNet4Install::ExitCode: {0}, Message:{1}", returnInfo.ExitCode, returnInfo.ExitMessage);
            }

            string description = returnInfo.ExitMessage;

            if (returnInfo.ExitCode == 999)
            {
                description = " .net 4 Already installed.";
            }
            else if (returnInfo.ExitCode == 0)
            {
                description = "Installation completed.";
            }
            else if (returnInfo.ExitCode == 1030 || returnInfo.ExitCode == 1614 )
            {
                // An exit code that requires a reboot goes to RebootManager. It becomes a reboot
                // to perform when a Net4 reboot schedule is configured, or a pending reboot
                // otherwise.
                if (MaintenanceScheduleUtil.Instance.IsRebootScheduleConfigured(MaintenanceDataType.Net4, logger))
                {
                    description = "Reboot required after .net 4 installation. Reboot allowed and request added to Reboot Manager.";
                    //set reboot for Installation into Reboot Manager
                    RebootManager.Instance.SetReboot(MaintenanceDataType.Net4);
                }
                else
                {
                    description = "Reboot required after .net 4 installation. Reboot not allowed.";
                    RebootManager.Instance.SetPendingReboot(MaintenanceDataType.Net4);
                }
            }
            else if (returnInfo.ExitCode < 0)
            {
                // For negative codes, ErrorOutput is appended directly after ExitMessage, with no
                // separator.
                description += returnInfo.ErrorOutput;
            }
            else//add 'AddtionalInfo' message if available
            {
                // Other codes add trimmed ErrorOutput, falling back to trimmed StandartOutput when
                // the error output is empty or only whitespace. For example, empty error output
                // and standard output "done" give ExitMessage + " AddtionalInfo:done".
                string aInfo = null;

                if (!String.IsNullOrEmpty(returnInfo.ErrorOutput))
                {
                    aInfo = returnInfo.ErrorOutput.Trim();
                }
                
                if (String.IsNullOrEmpty(aInfo) && !String.IsNullOrEmpty(returnInfo.StandartOutput))
                {
                    aInfo = returnInfo.StandartOutput.Trim();
                }

                if (!String.IsNullOrEmpty(aInfo))
                {
                    description = description + " AddtionalInfo:" + aInfo;
                }
            }

            if (!string.IsNullOrEmpty(description))
            {
                // Removes one fixed phrase from whatever description was built.
                description = description.Replace("This message indicates success.", "");
            }

            if (logger.IsWarnEnabled)
            {
                logger.WarnFormat("ExecuteNet4WatchDog:DotNetInstall: {0}", description);
            }
            #endregion
        }

        /// <summary>
        /// Reports a VNC catalog or download failure. It uses the VNC status cache and send time,
        /// separate from the RSM ones, and adds the InstallationStatus enum value itself as the
        /// status.
        /// </summary>
        private void HandleVNCDownloadError(OneDeepComplexTConfig componentUpdateData)
        {
            if (logger.IsErrorEnabled)
            {
                logger.Error(ERROR_MESSAGE_FAILED_DOWNLOADING);
            }

            componentUpdateData.AddComplexValue("VNC_InstallStatus", InstallationStatus.InstallFailed);
            componentUpdateData.AddComplexValue("VNC_ErrorMessage", ERROR_MESSAGE_FAILED_DOWNLOADING);                                

            if (this.SubmitNow(componentUpdateData.GetValues(), VNC_Previous_Config, VNC_Last_SubmitDtTm))
            {
                SendComponentStatusUpdate(componentUpdateData);
                VNC_Last_SubmitDtTm = DateTime.Now;
            }

        }

        /// <summary>
        /// Logs each key and value, then sends the array through ServerProxy. There is no catch, so
        /// a failed send reaches the caller before the caller updates its last send time.
        /// </summary>
        private void SendComponentStatusUpdate(OneDeepComplexTConfig componentUpdateData)
        {
            if (logger.IsInfoEnabled)
            {
                logger.Info("SendComponentStatusUpdate - begin");
            }

            try
            {
                if (logger.IsInfoEnabled)
                {
                    logger.Info("Component Status Update Data:");
                }

                foreach (KeyValuePair<string, string> kvp in componentUpdateData.GetValues())
                {
                    if (logger.IsInfoEnabled)
                    {
                        logger.InfoFormat("    {0} = {1}", kvp.Key, kvp.Value);
                    }
                }

                ServerProxy.Instance.ComponentStatusUpdate(componentUpdateData.ToArray());

                if (logger.IsInfoEnabled)
                {
                    logger.Info("Component status update data sent.");
                }
            }
            finally
            {
                if (logger.IsInfoEnabled)
                {
                    logger.Info("SendComponentStatusUpdate - end");
                }
            }
        }

        /// <summary>
        /// Creates a temporary folder named by a new GUID, copies the stub into it and builds a
        /// config path there. It then launches the stub at RCStubPath with empty arguments and, in
        /// the finally, deletes the folder and its contents.
        /// </summary>
        private void InstallVNCWithStub()
        {
            string tempDirectory = null;

            try
            {
                //Prepare a temporary place where the install .msi will unzip to
                tempDirectory = Path.Combine(Utility.GetTempFolder(), Guid.NewGuid().ToString());
                
                if (logger.IsInfoEnabled)
                {
                    logger.InfoFormat("Creating temp directory for VNC installation: {0}", tempDirectory);
                }

                Directory.CreateDirectory(tempDirectory);

                FileInfo stubFileInfo = new FileInfo(RCStubPath);

                File.Copy(stubFileInfo.FullName, Path.Combine(tempDirectory, stubFileInfo.Name));

                //Create a stub config file
                string stubConfigPath = Path.Combine(tempDirectory, "RemoteControlStub.conf");
                CreateStubConfig(stubConfigPath);

                string arguments = @"";
                ExecuteProcess(RCStubPath, arguments);
            }
            finally
            {
                DirectoryInfo dir = new DirectoryInfo(tempDirectory);
                // The recursive delete removes the copied stub and anything else left in the
                // temporary folder.
                dir.Delete(true);
            }
        }

        #region Remote Control Stub

        protected void CreateStubConfig(string strFile)
        {
            if (logger.IsInfoEnabled)
            {
                logger.Info("CreateStubConfig - begin");
            }

            if (logger.IsInfoEnabled)
            {
                logger.Info("CreateStubConfig - end");
            }
        }
        #endregion


        /// <summary>
        /// Runs a process with a five-minute limit and returns true only when its exit code is
        /// RC_TASK_SUCCESS. Any exception, including one from ProcessUtil, gives false.
        /// </summary>
        public bool ExecuteProcess(string process, string args)
        {
            try
            {
                if (logger.IsWarnEnabled)
                {
                    logger.Warn("Uninstall - begin");
                }

                bool returnCode = false;

                try
                {
                    if (logger.IsWarnEnabled)
                    {
                        logger.WarnFormat("Launching process: {0} {1}", process, args);
                    }
                    ProcessReturnInfo pri = ProcessUtil.ExecuteProcess(process, args, FIVE_MINUTES_IN_MS);
                    if (logger.IsInfoEnabled)
                    {
                        logger.InfoFormat("pri.CompletedInTime: " + pri.CompletedInTime.ToString());
                    }
                    if (logger.IsInfoEnabled)
                    {
                        logger.InfoFormat("pri.ExitCode: " + pri.ExitCode.ToString());
                    }
                    if (logger.IsInfoEnabled)
                    {
                        logger.InfoFormat("pri.StandartOutput: " + pri.StandartOutput);
                    }
                    if (pri.ExitCode == RC_TASK_SUCCESS)
                    {
                        returnCode = true;
                    }
                }
                catch (Exception ex)
                {
                    if (logger.IsWarnEnabled)
                    {
                        logger.Warn("Exception caught:", ex);
                    }
                }

                return returnCode;
            }
            finally
            {
                if (logger.IsWarnEnabled)
                {
                    logger.Warn("Uninstall - end");
                }
            }
        }

        /// <summary>
        /// Entry point for setting one item directly. KEY_SIMULATE_TIMESTAMP_UPDATE only runs the
        /// timestamp handler. Any other key first sends two fixed RSM items through
        /// OnConfigItemChanged and then the given item.
        /// </summary>
        public void SetConfigValue(string key, string value)
        {
            if (key == KEY_SIMULATE_TIMESTAMP_UPDATE)
            {
                this.OnGenericFilesTimestampChanged();
                return;
            }

            // for testing, force Ask for permission, and make it 10 seconds
            this.OnConfigItemChanged("RSM_AskPermissionFromUser", "1");
            this.OnConfigItemChanged("RSM_WarningDuration", "10");
            // now do the normal called
            this.OnConfigItemChanged(key, value);
        }

        /// <summary>
        /// Handles one changed config item. The enabled flags, the upgrade status and the port are
        /// parsed and stored in RCConfig, and they queue a full cycle only when the stored value
        /// changes. A "SIS URL" change always queues one; other keys are only logged.
        /// </summary>
        private void OnConfigItemChanged(string key, string value)
        {
            if (logger.IsInfoEnabled)
            {
                logger.InfoFormat("OnConfigItemChanged - begin: key=\"{0}\", value=\"{1}\"", key, value);
            }

            try
            {
                switch (key)
                {
                    case KEY_RSM_ENABLED:
                        {
                            // These delegates bind DealWithBooleanConfigItem to
                            // RCConfig.RSMEnabled.
                            GetBoolConfigItemHandler getHandler = delegate()
                            {
                                return RCConfig.Instance.RSMEnabled;
                            };
                            SetBoolConfigItemHandler setHandler = delegate(bool b)
                            {
                                RCConfig.Instance.RSMEnabled = b;
                            };
                            DealWithBooleanConfigItem(key, value, getHandler, setHandler);
                        }
                        break;
                    case KEY_VNC_ENABLED:
                        {
                            // Same pattern, bound to RCConfig.VNCEnabled.
                            GetBoolConfigItemHandler getHandler = delegate()
                            {
                                return RCConfig.Instance.VNCEnabled;
                            };
                            SetBoolConfigItemHandler setHandler = delegate(bool b)
                            {
                                RCConfig.Instance.VNCEnabled = b;
                            };
                            DealWithBooleanConfigItem(key, value, getHandler, setHandler);
                        }
                        break;
                    case KEY_RSM_UPGRADE_STATUS:
                        if (!String.IsNullOrEmpty(value))
                        {
                            // Accepted values in any case: "Now" and "Once" allow upgrades,
                            // "Never" forbids them. With the flag false, "once" sets it true and
                            // queues a cycle, while "Never" changes nothing. ExecuteRMSWatchdog
                            // clears the flag again after a pass that did not fail.
                            if (value.Equals("Now", StringComparison.OrdinalIgnoreCase) ||
                                value.Equals("Never", StringComparison.OrdinalIgnoreCase) ||
                                value.Equals("Once", StringComparison.OrdinalIgnoreCase))
                            {
                                bool newUpgradeRSM = false;
                                if (value.Equals("Now", StringComparison.OrdinalIgnoreCase) || 
                                    value.Equals("Once", StringComparison.OrdinalIgnoreCase))
                                {
                                    newUpgradeRSM = true;
                                }

                                if (RCConfig.Instance.RSMAllowUpgrade != newUpgradeRSM)
                                {
                                    RCConfig.Instance.RSMAllowUpgrade = newUpgradeRSM;

                                    if (logger.IsInfoEnabled)
                                    {
                                        logger.InfoFormat("OnConfigItemChanged: New {0} received: {1}.", KEY_RSM_UPGRADE_STATUS, value);
                                    }

                                    ExecuteNow();
                                }
                            }
                            else
                            {
                                if (logger.IsErrorEnabled)
                                {
                                    logger.ErrorFormat("OnConfigItemChanged: Invalid {0} received: {1}.", KEY_RSM_UPGRADE_STATUS, value);
                                }
                            }
                        }
                        else
                        {
                            if (logger.IsErrorEnabled)
                            {
                                logger.ErrorFormat("OnConfigItemChanged: Null or empty {0} value.", KEY_RSM_UPGRADE_STATUS);
                            }
                        }
                        break;
                    case KEY_RSM_PORT:
                        if (!String.IsNullOrEmpty(value))
                        {
                            int val;

                            // Non-numeric text is logged as invalid and the stored port is kept. A
                            // value equal to the stored port changes nothing and queues nothing; a
                            // new value reaches RSM through the Port option in
                            // ApplyRSMConfiguration.
                            if (Int32.TryParse(value, out val))
                            {
                                if (RCConfig.Instance.RSM_TargetPort != val)
                                {
                                    RCConfig.Instance.RSM_TargetPort = val;

                                    if (logger.IsInfoEnabled)
                                    {
                                        logger.InfoFormat("OnConfigItemChanged: New {0} received: {1}.", KEY_RSM_PORT, value);
                                    }

                                    ExecuteNow();
                                }
                            }
                            else
                            {
                                if (logger.IsErrorEnabled)
                                {
                                    logger.ErrorFormat("OnConfigItemChanged: Invalid {0} received: {1}.", KEY_RSM_PORT, value);
                                }
                            }
                        }
                        else
                        {
                            if (logger.IsErrorEnabled)
                            {
                                logger.ErrorFormat("OnConfigItemChanged: Null or empty {0} value.", KEY_RSM_PORT);
                            }
                        }
                        break;
                    // Nothing is parsed here; the cycle reads the URL from ApplianceConfig itself.
                    case "SIS URL":
                        // just run a watchdog cycle immediately and let the watchdog sort out what to do
                        ExecuteNow();
                        break;
                    default:
                        // nothing to do, the code above will handle any specifics
                        break;
                } // end switch
            }
            catch (Exception ex)
            {
                // Exceptions from parsing or storing are logged, so none escapes to the caller.
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat("Exception caught setting config value in OnConfigItemChanged:", ex);
                }
            }
            finally
            {
                if (logger.IsInfoEnabled)
                {
                    logger.InfoFormat("OnConfigItemChanged - end");
                }
            }
        }

        /// <summary>
        /// Parses with Boolean.TryParse, which accepts "true" or "false" in any case, with
        /// surrounding whitespace, so "1" or "yes" is logged as invalid. A valid value that differs
        /// from the getter's result is stored through the setter and queues a cycle.
        /// </summary>
        private void DealWithBooleanConfigItem(string key, string value, GetBoolConfigItemHandler getHandler, SetBoolConfigItemHandler setHandler)
        {
            if (!String.IsNullOrEmpty(value))
            {
                bool val;
                if (!Boolean.TryParse(value, out val))
                {
                    if (logger.IsErrorEnabled)
                    {
                        logger.ErrorFormat("OnConfigItemChanged: Invalid {0} received: {1}.", key, value);
                    }
                }
                else
                {
                    if (getHandler.Invoke() != val)
                    {
                        setHandler.Invoke(val);
                        
                        if (logger.IsInfoEnabled)
                        {
                            logger.InfoFormat("OnConfigItemChanged: New {0} received: {1}.", key, value);
                        }

                        ExecuteNow();
                    }
                }
            }
            else
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat("OnConfigItemChanged: Null or empty {0} value.", key);
                }
            }
        }

        /// <summary>
        /// Copies server-pushed RSM settings into RCConfig and then queues an RSM cycle. Only the
        /// ComplexValues of the first array element are read, and each item uses only its first
        /// value.
        /// </summary>
        public void DealWithRSMConfigType(dradaria.agent.framework.serverproxy.T_Config[] rsmConfigData)
        {
            try
            {
                if (logger.IsInfoEnabled)
                {
                    logger.Info("DealWithRSMConfigType - begin");
                }

                foreach (dradaria.agent.framework.serverproxy.T_Config config in rsmConfigData[0].ComplexValues)
                {
                    try
                    {
                        // Items without values are skipped without logging.
                        if (null != config.Values && config.Values.Length > 0)
                        {
                            string value = config.Values[0];
                            // Any key containing "Password", in any case, is logged as asterisks.
                            string loggedValue = config.Key1 != null && config.Key1.IndexOf("Password", StringComparison.OrdinalIgnoreCase) >= 0 ? "********" : value;

                            if (logger.IsInfoEnabled)
                            {
                                logger.InfoFormat("DealWithRSMConfigType - received new config item: Key=\"{0}\" Value=\"{1}\"", config.Key1, loggedValue);
                            }

                            // Keys match case-insensitively, and an unknown key is logged and
                            // ignored. Boolean.Parse and Int32.Parse throw on bad text; the
                            // per-item catch logs that and moves on to the next item.
                            if (config.Key1.Equals("RSM_DisplayTrayIcon", StringComparison.OrdinalIgnoreCase))
                            {
                                RCConfig.Instance.RSM_DisplayTrayIcon = Boolean.Parse(value);
                            }
                            else if (config.Key1.Equals("RSM_DisableWallpaper", StringComparison.OrdinalIgnoreCase))
                            {
                                RCConfig.Instance.RSM_DisableWallpaper = Boolean.Parse(value);
                            }
                            else if (config.Key1.Equals("RSM_AskPermissionFromUser", StringComparison.OrdinalIgnoreCase))
                            {
                                RCConfig.Instance.RSM_AskPermissionFromUser = Boolean.Parse(value);
                            }
                            else if (config.Key1.Equals("RSM_AllowRCAfterWarningTimeout", StringComparison.OrdinalIgnoreCase))
                            {
                                RCConfig.Instance.RSM_AllowRCAfterWarningTimeout = Boolean.Parse(value);
                            }
                            else if (config.Key1.Equals("RSM_DisplayNotification", StringComparison.OrdinalIgnoreCase))
                            {
                                RCConfig.Instance.RSM_DisplayNotification = Boolean.Parse(value);
                            }
                            else if (config.Key1.Equals("RSM_DoNotAskPermission", StringComparison.OrdinalIgnoreCase))
                            {
                                RCConfig.Instance.RSM_DoNotAskPermission = Boolean.Parse(value);
                            }
                            else if (config.Key1.Equals("RSM_WarningText", StringComparison.OrdinalIgnoreCase))
                            {
                                RCConfig.Instance.RSM_WarningText = value;
                            }
                            else if (config.Key1.Equals("RSM_WarningDuration", StringComparison.OrdinalIgnoreCase))
                            {
                                RCConfig.Instance.RSM_WarningDuration = Int32.Parse(value);
                            }
                            else if (config.Key1.Equals(KEY_RSM_PORT, StringComparison.OrdinalIgnoreCase))
                            {
                                RCConfig.Instance.RSM_TargetPort = Int32.Parse(value);
                            }
                            else if (config.Key1.Equals(CONFIG_RCVERSION, StringComparison.OrdinalIgnoreCase))
                            {
                                RCConfig.Instance.RSMVersion = value;
                            }
                            else if (config.Key1.Equals("RSM_AutoLogin", StringComparison.OrdinalIgnoreCase))
                            {
                                RCConfig.Instance.RSMAutoLogin = Boolean.Parse(value);
                            }
                            else if (config.Key1.Equals("RSM_LoginUsername", StringComparison.OrdinalIgnoreCase))
                            {
                                // The username and password arrive as Base64-encoded UTF-8 and are
                                // stored decoded.
                                RCConfig.Instance.RSMLoginUsername = Utility.Base64DecodeUTF8(value);
                            }
                            else if (config.Key1.Equals("RSM_LoginPassword", StringComparison.OrdinalIgnoreCase))
                            {
                                RCConfig.Instance.RSMLoginPassword = Utility.Base64DecodeUTF8(value);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        if (logger.IsErrorEnabled)
                        {
                            logger.Error("DealWithRSMConfigType - Exception caught: ", ex);
                        }
                    }
                }

                // now that the configuration has been updated, we need to execute the watchdog
                this.ExecuteNow(RCType.RSM);
            }
            catch (Exception ex)
            {
                // A null or empty array, or a failed enqueue, lands here; in that case no cycle is
                // queued.
                if (logger.IsErrorEnabled)
                {
                    logger.Error("DealWithRSMConfigType - Exception caught: ", ex);
                }
            }
            finally
            {
                if (logger.IsInfoEnabled)
                {
                    logger.Info("DealWithRSMConfigType - end");
                }
            }
        }

        /// <summary>
        /// Copies server-pushed MSPA settings into RCConfig and, when a server unique ID is known,
        /// writes the agent parameters to tmpfs0.bin in the MSPA config folder. Unlike the RSM and
        /// VNC handlers, it does not queue a maintenance cycle.
        /// </summary>
        public void DealWithMSPAConfigType(dradaria.agent.framework.serverproxy.T_Config[] mspaConfigData)
        {
            try
            {
                if (logger.IsInfoEnabled)
                {
                    logger.Info("DealWithMSPAConfigType - begin");
                }

                foreach (dradaria.agent.framework.serverproxy.T_Config config in mspaConfigData[0].ComplexValues)
                {
                    try
                    {
                        if (null != config.Values && config.Values.Length > 0)
                        {
                            string value = config.Values[0];
                            string loggedValue = config.Key1 != null && config.Key1.IndexOf("Password", StringComparison.OrdinalIgnoreCase) >= 0 ? "********" : value;

                            if (logger.IsInfoEnabled)
                            {
                                logger.InfoFormat("DealWithMSPAConfigType - received new config item: Key=\"{0}\" Value=\"{1}\"", config.Key1, loggedValue);
                            }

                            if (config.Key1.Equals("MSPAnywhere_AskPermissionFromUser", StringComparison.OrdinalIgnoreCase))
                            {
                                RCConfig.Instance.MSPARequireLocalUserApproval = Boolean.Parse(value);
                            }
                            else if (config.Key1.Equals("MSPAnywhere_WarningText", StringComparison.OrdinalIgnoreCase))
                            {
                                RCConfig.Instance.MSPALocalUserApprovalMessage = value;
                            }
                            else if (config.Key1.Equals("MSPAnywhere_WarningDuration", StringComparison.OrdinalIgnoreCase))
                            {
                                int timeout;
                                // A non-numeric duration leaves the stored timeout unchanged
                                // instead of failing the item.
                                if (Int32.TryParse(value, out timeout))
                                {
                                    RCConfig.Instance.MSPALocalUserApprovalTimeout = timeout;
                                }
                            }
                            else if (config.Key1.Equals("MSPAnywhere_AllowRCAfterWarningTimeout", StringComparison.OrdinalIgnoreCase))
                            {
                                // Stored as the text "allow" for true and "deny" for false.
                                RCConfig.Instance.MSPAActionAfterUserApprovalTimeout = Boolean.Parse(value) ? "allow" : "deny";
                            }
                            else if (config.Key1.Equals("MSPAnywhere_LockMachineWhenSessionEnds", StringComparison.OrdinalIgnoreCase))
                            {
                                RCConfig.Instance.MSPALockComputerOnSessionEnd = Boolean.Parse(value);
                            }
                            else if (config.Key1.Equals("MSPAnywhere_AuthenticationMethod", StringComparison.OrdinalIgnoreCase))
                            {
                                RCConfig.Instance.MSPAuthenticationMethod = value;
                            }
                            else if (config.Key1.Equals("MSPAnywhere_AuthenticationPassword", StringComparison.OrdinalIgnoreCase))
                            {
                                // Stored as received, with no Base64 decoding, unlike the RSM and
                                // VNC password keys.
                                RCConfig.Instance.MSPAPassword = value; 
                            }
                            else if (config.Key1.Equals("MSPAnywhere_OptimizeDesktopSettings", StringComparison.OrdinalIgnoreCase))
                            {
                                RCConfig.Instance.MSPAOptimizeDisplay = Boolean.Parse(value);
                            }
                            else if (config.Key1.Equals("MSPAnywhere_DisableHardwareAcceleration", StringComparison.OrdinalIgnoreCase))
                            {
                                // Stored inverted: "true" for this key gives
                                // MSPADisableAdvancedDisplayOptions false.
                                RCConfig.Instance.MSPADisableAdvancedDisplayOptions = !Boolean.Parse(value);
                            }
                            else if (config.Key1.Equals("MSPAnywhere_LimitImageCapture", StringComparison.OrdinalIgnoreCase))
                            {
                                RCConfig.Instance.MSPALimitCPUUsage = Boolean.Parse(value);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        if (logger.IsErrorEnabled)
                        {
                            logger.Error("DealWithMSPAConfigType - Exception caught: ", ex);
                        }
                    }
                }

                //store agent parameter values into tmpfs0.bin
                if (!string.IsNullOrEmpty(RCConfig.Instance.MSPAServerUniqueID))
                {
                    // Written after all items have been applied, so the file reflects the whole
                    // batch. Without a unique ID the write is skipped.
                    MSPA.MSPAAgentParametersSerializer serializer = new MSPA.MSPAAgentParametersSerializer();
                    serializer.SerializeAgentParameters(Path.Combine(Utility.GetMSPAConfigFolder(), "tmpfs0.bin"));
                }
                else
                    if (logger.IsWarnEnabled)
                    {
                        logger.Error("DealWithMSPAConfigType - Server UUID is not set, skipping MSPA agent parameter storing into tmpfs0.bin");
                    }

            }
            catch (Exception ex)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.Error("DealWithMSPAConfigType - Exception caught: ", ex);
                }
            }
            finally
            {
                if (logger.IsInfoEnabled)
                {
                    logger.Info("DealWithMSPAConfigType - end");
                }
            }
        }

        /// <summary>
        /// Copies server-pushed VNC settings into RCConfig and queues a VNC cycle. As in the RSM
        /// handler, only the first element is read and each item's first value is used.
        /// </summary>
        public void DealWithVNCConfigType(dradaria.agent.framework.serverproxy.T_Config[] vncConfigData)
        {
            try
            {
                if (logger.IsInfoEnabled)
                {
                    logger.Info("DealWithVNCConfigType - begin");
                }

                foreach (dradaria.agent.framework.serverproxy.T_Config config in vncConfigData[0].ComplexValues)
                {
                    try
                    {
                        if (null != config.Values && config.Values.Length > 0)
                        {
                            string value = config.Values[0];
                            string loggedValue = config.Key1 != null && config.Key1.IndexOf("Password", StringComparison.OrdinalIgnoreCase) >= 0 ? "********" : value;

                            if (logger.IsInfoEnabled)
                            {
                                logger.InfoFormat("DealWithVNCConfigType - received new config item: Key=\"{0}\" Value=\"{1}\"", config.Key1, loggedValue);
                            }

                            if (config.Key1.Equals("VNC_DisplayTrayIcon", StringComparison.OrdinalIgnoreCase))
                            {
                                RCConfig.Instance.VNC_DisplayTrayIcon = Boolean.Parse(value);
                            }
                            else if (config.Key1.Equals("VNC_MultiView", StringComparison.OrdinalIgnoreCase))
                            {
                                // The "VNC_MultiView" value is stored trimmed as
                                // VNC_ConnectPriority.
                                RCConfig.Instance.VNC_ConnectPriority = value.Trim();
                            }
                            else if (config.Key1.Equals("VNC_RemoveWallpaper", StringComparison.OrdinalIgnoreCase))
                            {
                                RCConfig.Instance.VNC_RemoveWallpaper = Boolean.Parse(value);
                            }
                            else if (config.Key1.Equals("VNC_EnableBlankMonitor", StringComparison.OrdinalIgnoreCase))
                            {
                                // Unparseable text falls back to false instead of skipping the
                                // item, so a bad value turns this setting off.
                                bool disableControlBlanking = false;
                                try
                                {
                                    disableControlBlanking = Boolean.Parse(value);
                                }
                                catch
                                {
                                }

                                RCConfig.Instance.VNC_EnableBlankMonitor = disableControlBlanking;
                            }
                            else if (config.Key1.Equals("VNC_LastDisconnect", StringComparison.OrdinalIgnoreCase))
                            {
                                // "VNC_LastDisconnect" is stored as VNC_LockSetting without
                                // parsing.
                                RCConfig.Instance.VNC_LockSetting = value;
                            }
                            else if (config.Key1.Equals("VNC_HostPort", StringComparison.OrdinalIgnoreCase))
                            {
                                RCConfig.Instance.VNC_HostPort = Int32.Parse(value);
                            }
                            else if (config.Key1.Equals(KEY_VNC_PASSWORD, StringComparison.OrdinalIgnoreCase))
                            {
                               // Decoded from Base64 UTF-8 before it is stored.
                               string decoded = Utility.Base64DecodeUTF8(value);
                               RCConfig.Instance.VNCPassword = decoded;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        if (logger.IsErrorEnabled)
                        {
                            logger.Error("DealWithRSMConfigType - Exception caught: ", ex);
                        }
                    }
                }

                // now that the configuration has been updated, we need to execute the watchdog
                this.ExecuteNow(RCType.VNC);
            }
            catch (Exception ex)
            {
                // As in the RSM handler, a missing array element or a failed enqueue lands here,
                // and no cycle is queued.
                if (logger.IsErrorEnabled)
                {
                    logger.Error("DealWithVNCConfigType - Exception caught: ", ex);
                }
            }
            finally
            {
                if (logger.IsInfoEnabled)
                {
                    logger.Info("DealWithVNCConfigType - end");
                }
            }
        }

        /// <summary>
        /// Maps a server-side RSM key, case-insensitively, to the RSMConfigOptions value for the
        /// same setting. The nine keys are the ones ApplyRSMConfiguration fills; any other key
        /// throws NoMatchFoundException.
        /// </summary>
        private RSMConfigOptions MapDMSConfigKeyToRSMConfigKey(string dmsConfigKey)
        {
            if (dmsConfigKey.Equals("RSM_DisplayTrayIcon", StringComparison.OrdinalIgnoreCase))
            {
                return RSMConfigOptions.EnableSysTray;
            }
            else if (dmsConfigKey.Equals("RSM_DisableWallpaper", StringComparison.OrdinalIgnoreCase))
            {
                return RSMConfigOptions.DisableWallpaper;
            }
            else if (dmsConfigKey.Equals("RSM_AskPermissionFromUser", StringComparison.OrdinalIgnoreCase))
            {
                return RSMConfigOptions.AskForPermission;
            }
            else if (dmsConfigKey.Equals("RSM_WarningText", StringComparison.OrdinalIgnoreCase))
            {
                return RSMConfigOptions.PermissionText;
            }
            else if (dmsConfigKey.Equals("RSM_WarningDuration", StringComparison.OrdinalIgnoreCase))
            {
                return RSMConfigOptions.PermissionTimeout;
            }
            else if (dmsConfigKey.Equals("RSM_AllowRCAfterWarningTimeout", StringComparison.OrdinalIgnoreCase))
            {
                return RSMConfigOptions.AskForPermissionDefault;
            }
            else if (dmsConfigKey.Equals("RSM_DisplayNotification", StringComparison.OrdinalIgnoreCase))
            {
                return RSMConfigOptions.EnableUserNotification;
            }
            else if (dmsConfigKey.Equals("RSM_DoNotAskPermission", StringComparison.OrdinalIgnoreCase))
            {
                return RSMConfigOptions.FullCtrlBypassUsrPerm;
            }
            else if (dmsConfigKey.Equals(KEY_RSM_PORT, StringComparison.OrdinalIgnoreCase))
            {
                return RSMConfigOptions.Port;
            }

            throw new NoMatchFoundException(); 
        }

        /// <summary>
        /// Carries no message or data; its type alone signals that a key had no mapping.
        /// </summary>
        public class NoMatchFoundException : Exception
        { 
        } 

        /// <summary>
        /// Returns true only on Win32NT systems that pass the version, service-pack and SKU checks
        /// below; any other platform gives false.
        /// </summary>
        private bool IsSupportedOS()
        {
            PlatformID currentPlatform = Environment.OSVersion.Platform;
            bool retVal = false;

            if (currentPlatform == PlatformID.Win32NT)
            {
                int currentMajorVersion = Environment.OSVersion.Version.Major;
                int currentMinorVersion = Environment.OSVersion.Version.Minor;
                // The service pack and SKU are read and logged for every NT system, before any of
                // the checks.
                int spNumber = Utility.GetServicePackNumber();
                int skuID = dradaria.agent.framework.wmi.common.WMIHelper.GetOSSKU();
                logger.InfoFormat("IsSupportedOS(): MajorVer={0}, MinorVer={1}, ServicePack={2}, OSSKU={3}",
                    currentMajorVersion, currentMinorVersion, spNumber, skuID);

                // Version 5.0 fails this test and stays false; any major version above 5 passes
                // it.
                if (currentMajorVersion > 5 || (currentMajorVersion == 5 && currentMinorVersion > 0))
                {
                    // Windows XP has minor version 1
                    if (currentMajorVersion == 5 && currentMinorVersion == 1)
                    {
                        // Windows XP SP3 or later
                        if (spNumber >= 3)
                        {
                            // For example, 5.1 with service pack 2 stays false, and with service
                            // pack 3 gives true.
                            retVal = true;
                        }
                    }
                    // Windows Server 2003/XP 64-bit Edition has minor version 2
                    // No need to check if Major Version is 6 (Vista) (as well as 7) too, because even though 
                    // the minor version is 2, XP64/Server 2003 is the only one that should be true
                    else if (currentMajorVersion == 5 && currentMinorVersion == 2)
                    {
                        // Windows Server 2003/XP 64-bit Edition SP2 or later
                        if (spNumber >= 2)
                        {
                            retVal = true;
                        }
                    }
                    // Windows Vista has minor version 0. Windows Server 2008 has minor version 0 too.
                    // Server Core editions (SKU ids 12 to 14) are not supported.
                    else if (currentMajorVersion == 6 && currentMinorVersion == 0)
                    {
                        // Below 7 a service pack above 0 is needed; values 7 to 11 and above 14
                        // pass without one.
                        if (skuID < 7)
                        {
                            // Vista or Server 2008 SP1 or later
                            if (spNumber > 0)
                            {
                                retVal = true; 
                            }
                        }
                        else if (skuID < 12 || skuID > 14)
                        {
                            retVal = true;
                        }
                    }
                    // every OS newer has minor version 1
                    // Windows Server 2008 R2 doesn't have Service Packs, so we will not check them for 6.1
                    else 
                    {
                        // Reached by 6.1 and by every major version above 6. For example, 10.0
                        // with SKU 13 gives false, and with SKU 48 gives true.
                        if (skuID < 12 || skuID > 14)
                        {
                            retVal = true;
                        }
                    }
                }
            }
            
            return retVal;
        }
    }
}
