/*
 * Keeps the agent's view of server-side configuration signatures up to date and announces which
 * configuration types changed. Check requests come from three places: callers of CheckConfig, XMPP
 * check-config messages, and XMPP update messages. Each request is queued as an object array on a
 * background worker and handled in ExecuteCheckConfig and DoCheckConfig. Those methods query the
 * server, check the appliance ID and pass the items to DealWithCheckConfigData. That method
 * compares each signature with knownCheckConfigValues, the state shared across calls, and raises
 * NewCheckConfigDataReceived with the types that are new or changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using dradaria.agent.framework;
using dradaria.agent.framework.rpc;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;
using dradaria.agent.framework.xmpp;
using log4net;

namespace dradaria.agent.controller
{
    internal class CheckConfigAdapter : IDisposable
    {
        #region config types
        /// <summary>
        /// Nested enumeration of configuration type names; the shown methods of this class do not
        /// reference it.
        /// </summary>
        public enum DoNotCallGetConfigType
        {
            ApplianceID,
            ScanModule,
            ScanTask,
            Job,
            ActionModule,
            ActionTask,
            DiscoveryModule,
            DiscoveryJob,
            RemoteExecutionTask,
            ManagementTask,
            GenericFiles,
            ServerTimeInMillis
        };

        /// <summary>
        /// DealWithCheckConfigData maps incoming type strings onto these members with Enum.Parse,
        /// which is case-sensitive here. A server type name must match a member name exactly, or
        /// the item goes to the on-demand or unknown branch and is skipped.
        /// </summary>
        public enum ConfigType
        {
            ApplianceConfig,
            ScanModule,
            ScanTask,
            Job,
            ActionModule,
            ActionTask,
            DiscoveryModule,
            DiscoveryJob,
            RemoteExecutionTask,
            ManagementTask,
            GenericFiles,
            PatchApproval,
            BackupManager,
            AgentCaching,
            Patch,
            ApplianceID,
            AVDefender,
            AVDUpdateServer,
            MaintenanceWindows,
            Branding,
            MSPARemoteControlConfig,
            MSPBackupManager,
            DeviceExecute,
            ServerTimeInMillis,
            NetPath,
            Topology,
            ECO_AGENT_CFG,
            ECO_INTUNE_MGT,
			SWMSP_S1_SEC_001,
			AppleDeviceManagement,
            MSPBackupManagerPassPhrase,
	    MSP_LWT_S1,
	    ECO_DNSFILTER_SEC
        }
        #endregion

        #region singleton implementation

        /// <summary>
        /// Created during type initialization, so the first access to Instance runs the
        /// constructor, which subscribes to the XMPP events and starts the worker.
        /// </summary>
        private static readonly CheckConfigAdapter instance = new CheckConfigAdapter();

        /// <summary>
        /// Subscribes to both XMPP events and starts the worker. From then on, any message can
        /// queue check-config work without further setup.
        /// </summary>
        private CheckConfigAdapter()
        {
#pragma warning disable S1121 // Assignments should not be made in sub-expressions
            logger = new AgentLog(LogManager.GetLogger(typeof(CheckConfigAdapter)));
#pragma warning restore S1121 // Assignments should not be made in sub-expressions

            // The two XMPP handlers only queue work, so the heavy server call and the event
            // raising run on the worker instead of the XMPP callback.
            HttpBindClient.Instance.GetXMPPEventHandler().XMPPCheckConfigMessageReceived += OnXMPPCheckConfigMessageReceived;
            HttpBindClient.Instance.GetXMPPEventHandler().XmppUpdate += OnXMPPUpdateMessageReceived;

            // Each item queued on this worker is handed to ExecuteCheckConfig as its argument.
            workerThread = new TriggeredThreadUsingDelegates("CheckConfigAdapter");
            workerThread.MaxQueueSize = 1;
            workerThread.ExecuteTask += ExecuteCheckConfig;
            workerThread.Logger = logger;
            workerThread.Start();
        }

        public static CheckConfigAdapter Instance { get { return instance; } }

        #endregion

        #region events

        /// <summary>
        /// Subscribers receive only the config types whose signature is new or different from the
        /// last one stored. isXMPP tells them whether the check came from an XMPP message.
        /// </summary>
        public delegate void NewCheckConfigDataReceivedEventHandler(ConfigType[] configTypes, bool isXMPP);

        public event NewCheckConfigDataReceivedEventHandler NewCheckConfigDataReceived;

        #endregion

        private AgentLog logger;
        private TriggeredThreadUsingDelegates workerThread;

        /// <summary>
        /// The setter also repoints the worker's logger, so worker-side and adapter-side messages
        /// keep going to the same log.
        /// </summary>
        public AgentLog Logger
        {
            get { return logger; }
            set
            {
                logger = value;
                workerThread.Logger = value;
            }
        }

        /// <summary>
        /// Last accepted signature per config type, e.g. ScanTask → 150. It is written only by
        /// DealWithCheckConfigData and read by GetConfigTypeSignatures. It starts empty, so every
        /// type in the first successful check counts as a change.
        /// </summary>
        private Dictionary<ConfigType, Int64> knownCheckConfigValues = new Dictionary<ConfigType, Int64>();

        /// <summary>
        /// Unpacks the queued object array: element 0 holds config items and element 1 holds the
        /// XMPP flag. If either cast fails, that element defaults to null or false instead of
        /// aborting, so a bad argument still leads to a fresh server query in DoCheckConfig.
        /// </summary>
        private void ExecuteCheckConfig(object arg)
        {
            try
            {
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("ExecuteCheckConfig - begin");
                }
                object[] args = (object[])arg;
                T_CheckConfig[] configItems = null;
                bool isXMPP = false;
                try { configItems = (T_CheckConfig[])args[0]; }
                catch (Exception ex) { if (logger.IsErrorEnabled) { logger.Error("Error getting the configItems argument in ExecuteCheckConfig(...): " + ex); } configItems = null; }
                try { isXMPP = (bool)args[1]; }
                catch (Exception ex) { if (logger.IsErrorEnabled) { logger.Error("Error getting the isXMPP argument in ExecuteCheckConfig(...): " + ex); } isXMPP = false; }
                // Outer catch keeps an exception from escaping onto the worker. The finally logs
                // the end marker whether or not the check succeeded.
                DoCheckConfig(configItems, isXMPP);
            }
            catch (Exception ex) { if (logger.IsErrorEnabled) logger.Error("Exception caught in ExecuteCheckConfig: ", ex); }
            finally { if (logger.IsDebugEnabled) { logger.Debug("ExecuteCheckConfig - end"); } }
        }

        /// <summary>
        /// Queues a server-driven check with no items and isXMPP false, then returns at once; the
        /// actual check runs later on the worker.
        /// </summary>
        public void CheckConfig(Notification notification)
        {
            if (logger.IsDebugEnabled)
            {
                logger.Debug("CheckConfig - begin");
            }
            // The null first element makes DoCheckConfig fetch the items from the server itself.
            workerThread.Enqueue(new object[] { null, false }, notification);
            if (logger.IsDebugEnabled)
            {
                logger.Debug("CheckConfig - end");
            }
        }

        /// <summary>
        /// Raises NewCheckConfigDataReceived for a single type right away on the caller's thread.
        /// It skips the signature comparison and leaves knownCheckConfigValues unchanged.
        /// </summary>
        public void ForceGetConfig(ConfigType configType)
        {
            if (logger.IsInfoEnabled)
            {
                logger.InfoFormat("ForceGetConfig(\"{0}\") - begin", configType);
            }

            NewCheckConfigDataReceived(new ConfigType[] { configType }, false);

            if (logger.IsInfoEnabled)
            {
                logger.Info("ForceGetConfig - end");
            }
        }

        /// <summary>
        /// A null payload is ignored, so nothing is queued.
        /// </summary>
        private void OnXMPPCheckConfigMessageReceived(T_KeyValuePair[] checkConfigData)
        {
            if (logger.IsInfoEnabled)
            {
                logger.Info("OnXMPPCheckConfigMessageReceived - begin");
            }
            if (checkConfigData != null)
            {
                workerThread.Enqueue(new object[] { checkConfigData, true });
            }
            if (logger.IsInfoEnabled)
            {
                logger.Info("OnXMPPCheckConfigMessageReceived - end");
            }
        }

        /// <summary>
        /// Reacts only when the raw message text contains the messageid 1 element; any other update
        /// message is ignored without logging.
        /// </summary>
        private void OnXMPPUpdateMessageReceived(string xmppMsg)
        {
            if (xmppMsg.IndexOf("<messageid>1</messageid>") != -1)
            {
                if(Logger.IsInfoEnabled) {Logger.Info("Received a XmppUpdate for IsConfig.  Full message: " + xmppMsg);}
                // Queues a server query (null items) marked as XMPP-triggered.
                workerThread.Enqueue(new object[]{null, true});
            }
        }

        /// <summary>
        /// When no items are supplied, it asks the server up to three times (attempts 0, 1, 2). It
        /// stops at the first reply that passes ValidateApplianceID. Items that were supplied are
        /// only logged and used as they are.
        /// </summary>
        private void DoCheckConfig(T_CheckConfig[] configItems, bool isXMPP)
        {
            const int maxCheckConfigRetries = 2;

            if (logger.IsWarnEnabled)
            {
                logger.Info("DoCheckConfig - begin");
            }
	    
            if (null == configItems)
            {
                // A failed or mismatched reply is discarded by setting it to null. So if all three
                // attempts fail, configItems stays null and DealWithCheckConfigData is never
                // reached.
                for (int attempts = 0; attempts <= maxCheckConfigRetries; attempts++)
                {
                    if (logger.IsDebugEnabled){ logger.Debug("Must call ServerProxy.CheckConfig because configItems is null.");}
                    configItems = ServerProxy.Instance.CheckConfig();

                    if (ValidateApplianceID(configItems))
                    {
                        break;
                    }
                    else
                    {
                        configItems = null;
                        // The delay runs only between attempts and not after the final one.
                        // Attempt 0 waits 5–9 s and attempt 1 waits 5–19 s.
                        if (attempts < maxCheckConfigRetries)
                        {
                            delayCheckConfigRetry(attempts);
                        }
                    }
                }

                if (null == configItems)
                {
                    logger.GlobalTrace("Received Null T_CheckConfig in response too many times. Giving up.");
                }
	    }
            else
            {
                // Supplied items skip appliance ID validation and go straight to
                // DealWithCheckConfigData.
                logger.GlobalTrace("No need to call ServerProxy.CheckConfig because configItems is not null. (This should not happen.)");
                foreach (T_CheckConfig item in configItems)
                {
                    logger.ErrorFormat("Config Type: {0} Signature: {1}", item.Configtype, item.Signature);
                }
            }

            if (configItems != null)
            {
                DealWithCheckConfigData(configItems, isXMPP);
            }

            if (logger.IsWarnEnabled)
            {
                logger.Info("DoCheckConfig - end");
            }
        }

        /// <summary>
        /// Sleeps a random whole number of seconds in chunks of at most five, logging each chunk.
        /// The seed is the current millisecond plus one, so two calls in the same millisecond give
        /// the same delay.
        /// </summary>
        private void delayCheckConfigRetry(int retryMultiplier)
        {
            const int sleepTax = 5;
            Random randomNumberGenerator = new Random(DateTime.Now.Millisecond+1);
            // Next's upper bound is exclusive: a multiplier of 0 gives 5–9 and a multiplier of 1
            // gives 5–19.
            int sleepTime = randomNumberGenerator.Next(5, 10 + retryMultiplier * 10);
            int sleepTimeRemaining = sleepTime;

            // Example: sleepTime 12 sleeps 5, then 5, then the remaining 2 seconds.
            while (sleepTimeRemaining > 0)
            {
                if (sleepTimeRemaining > sleepTax)
                {
                    sleepTimeRemaining -= sleepTax;
                    logger.DebugFormat("delayCheckConfigRetry: sleeping for {0}, remaining time {1}", sleepTax, sleepTimeRemaining);
                    Thread.Sleep(TimeSpan.FromSeconds(sleepTax));
                }
                else
                {
                    logger.DebugFormat("delayCheckConfigRetry: sleeping for {0}, remaining time {1}", sleepTimeRemaining, 0);
                    Thread.Sleep(TimeSpan.FromSeconds(sleepTimeRemaining));
                    sleepTimeRemaining = 0;
                }

            }

        }

        /// <summary>
        /// Returns false for a null reply or when the ApplianceID entry differs from this
        /// appliance's ID. It returns true on a match, or when no ApplianceID entry is present.
        /// Only the first ApplianceID entry is checked.
        /// </summary>
        private bool ValidateApplianceID(T_CheckConfig[] configItems)
        {
            if (null == configItems)
                return false;

            logger.Debug("CheckConfig results:");
            foreach (T_CheckConfig item in configItems)
            {
                logger.DebugFormat("Config Type: {0} Signature: {1}", item.Configtype, item.Signature);
	
                // The type name is compared ignoring case, but the signature must equal the ID's
                // string form exactly.
                if (item.Configtype.Equals("ApplianceID", StringComparison.OrdinalIgnoreCase))
                {
                    if (item.Signature == ApplianceConfig.Instance.ApplianceID.ToString())
                    {
                        logger.Debug("ValidateApplianceID: ApplianceID validation successful");
                        return true; // ok match
                    }
                    else
                    {
                        logger.Error("ValidateApplianceID: ApplianceID in ApplianceCheckConfig response: " + item.Signature);
                        logger.Error("ValidateApplianceID: ApplianceID for this appliance: " + ApplianceConfig.Instance.ApplianceID.ToString());
                        logger.Error("ValidateApplianceID: ApplianceID validation FAILED.");
                        logger.GlobalTrace("ValidateApplianceID: ApplianceID validation FAILED."); // need to log this always - wsp-12076
                        return false; // not match!
                    }
                }
            }

            // Config Type is not in the checkconfig results.  We are expecting to see it.
            logger.GlobalTrace("ValidateApplianceID: ApplianceID not found in ApplianceCheckConfig response. Unable to validate."); // need to log this always - wsp-12076
            // A missing ApplianceID entry is treated as a pass, so the items are still processed.
            return true;  // config type not found, maybe agent.core is one version ahead?  Validation can be done by the next call to checkconfig.


        }

        /// <summary>
        /// Reduces the items to one signature per known type, keeping the largest. It then records
        /// each type whose signature is new or changed and raises the event once with all of them.
        /// A signature that is not a valid Int64 throws into the outer catch, which drops the whole
        /// batch without raising the event.
        /// </summary>
        private void DealWithCheckConfigData(IEnumerable<T_CheckConfig> checkConfigData, bool isXMPP)
        {
            try
            {
                // Per-call map of type to highest signature seen in this batch.
                Dictionary<ConfigType, Int64> incomingConfig = new Dictionary<ConfigType, Int64>();
                foreach (T_CheckConfig item in checkConfigData)
                {

                    T_KeyValuePair temp = new T_KeyValuePair();
                    temp.Key = item.Configtype;
                    temp.Value = item.Signature;

                    temp.Key = item.Configtype;
                    temp.Value = item.Signature;

                    temp.Key = item.Configtype;
                    temp.Value = item.Signature;
                    logger.DebugFormat("DealWithCheckConfigData key=[{0}],value=[{1}]", temp.Key, temp.Value);

                    // ServerTimeInMillis is never parsed or tracked, so it can never appear as a
                    // change.
                    if (temp.Key.Equals("ServerTimeInMillis", StringComparison.OrdinalIgnoreCase))
                    {
                        if (logger.IsDebugEnabled) { logger.DebugFormat("ConfigType received: {0} skipping", temp.Key); }
                        continue;
                    }

                    ConfigType configType;
                    try
                    {
                        // Names that are not ConfigType members are checked against
                        // Utility.OnDemandConfigType only for logging. Either way they are
                        // skipped.
                        configType = (ConfigType)Enum.Parse(typeof(ConfigType), temp.Key);
                    }
                    catch (Exception)
                    {
                        // Check to see if this is an on-demand config type
                        try
                        {
                            Utility.OnDemandConfigType onDemandConfigType = (Utility.OnDemandConfigType)Enum.Parse(typeof(Utility.OnDemandConfigType), temp.Key);
                            if (logger.IsWarnEnabled) { logger.WarnFormat("Received On-Demand Config Type: {0}", onDemandConfigType.ToString()); }
                        }
                        catch (Exception ex)
                        {
                            if (logger.IsErrorEnabled) { logger.ErrorFormat("Unknown ConfigType received: {0}. {1}", temp.Key, ex); }
                        }
                        continue;
                    }
                    // Duplicate types keep the maximum: ScanTask 100 then ScanTask 150 leaves 150.
                    if (incomingConfig.ContainsKey(configType))
                    {
                        if (Int64.Parse(temp.Value) > incomingConfig[configType])
                        {
                            incomingConfig[configType] = Int64.Parse(temp.Value);
                        }
                    }
                    else
                    {
                        incomingConfig.Add(configType, Int64.Parse(temp.Value));
                    }
                }

                // Example: the batch holds ScanTask=150 and Job=7, while known holds ScanTask=150
                // and Job=5. Only Job is added to configChanges, and known Job becomes 7.
                List<ConfigType> configChanges = new List<ConfigType>();
                foreach (KeyValuePair<ConfigType, Int64> item in incomingConfig)
                {
                    if (logger.IsDebugEnabled) { logger.DebugFormat("Key: {0} - Value: {1}", item.Key, item.Value); }
                    // GenericFiles has extra handling: a timestamp different from the one in
                    // ApplianceConfig is stored there and triggers deletion of the SIS
                    // GenericFiles meta file. A failed deletion is only logged as a warning.
                    if (item.Key == ConfigType.GenericFiles)
                    {
                        Int64 incomingGenericFilesConfigTimestamp = item.Value;
                        if (ApplianceConfig.Instance.GenericFilesTimestamp != incomingGenericFilesConfigTimestamp)
                        {
                            if (logger.IsInfoEnabled) { logger.InfoFormat("New GenericFiles timestamp received: {0}", incomingGenericFilesConfigTimestamp); }
                            ApplianceConfig.Instance.GenericFilesTimestamp = incomingGenericFilesConfigTimestamp;
                            try
                            {
                                // Delete the SIS GenericFiles meta file from the meta file repository
                                var metaFilePath = Utility.DeleteSISGenericFilesMetaFile();
                                if (logger.IsInfoEnabled) { logger.InfoFormat("GenericFiles Meta file {0} was deleted successfully", metaFilePath); }
                            }
                            catch (Exception ex)
                            {
                                if (logger.IsWarnEnabled) { logger.WarnFormat("Failed to delete GenericFiles Meta file from repository:" + ex.Message); }
                            }
                        }
                        else
                        {
                            logger.InfoFormat("New GenericFilesTimestampValue matches ApplianceConfig GenericFilesTimestamp");
                        }
                    }

                    // knownCheckConfigValues is updated before the event is raised, so an
                    // exception in a handler (caught below) does not cause the same change to be
                    // reported again.
                    if (knownCheckConfigValues.ContainsKey(item.Key))
                    {
                        if (knownCheckConfigValues[item.Key] != item.Value)
                        {
                            knownCheckConfigValues[item.Key] = item.Value;
                            configChanges.Add(item.Key);
                        }
                    }
                    else
                    {
                        knownCheckConfigValues[item.Key] = item.Value;
                        configChanges.Add(item.Key);
                    }
                }

                // The event is raised only when something changed and at least one handler is
                // attached; changes found with no subscribers are still stored as known.
                if (configChanges.Count > 0 && NewCheckConfigDataReceived != null)
                {
                    if (logger.IsDebugEnabled) { logger.Debug("Raising the NewCheckConfigDataReceived event with the following config types:"); foreach (ConfigType item in configChanges) { if (logger.IsDebugEnabled) { logger.Debug(" - " + item); } } }
                    NewCheckConfigDataReceived(configChanges.ToArray(), isXMPP);
                }
            }
            catch (Exception ex)
            {
                if (logger.IsErrorEnabled)
                { logger.ErrorFormat("Caught Exception in DealWithCheckConfigData: {0}", ex); }
            }
        }

        /// <summary>
        /// Stops the worker so no further queued checks run; the XMPP subscriptions made in the
        /// constructor stay in place.
        /// </summary>
        public void Dispose()
        {
            if (logger.IsWarnEnabled)
            {
                logger.Warn("Dispose - begin");
            }
            workerThread.Stop();
            if (logger.IsWarnEnabled)
            {
                logger.Warn("Dispose - end");
            }
        }

        /// <summary>
        /// Lists the stored signatures, one "Type = value" line each, e.g. "Job = 7". It returns an
        /// empty string before the first processed check.
        /// </summary>
        internal string GetConfigTypeSignatures()
        {
            StringWriter results = new StringWriter();
            foreach (KeyValuePair<ConfigType, long> kvp in knownCheckConfigValues)
            {
                results.WriteLine("{0} = {1}", kvp.Key, kvp.Value);
            }
            return results.ToString();
        }


    }
}
