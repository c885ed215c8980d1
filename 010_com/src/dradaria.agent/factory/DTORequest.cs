/*
 * Turns task descriptions from the central server into DTORequest objects ready to run: monitoring
 * task configs, asset-discovery jobs, actions, remote-execution tasks, management tasks and
 * upgrade file lists. Each Build method creates a DTORequest, sets its task and service ids, picks
 * the implementing class and module, fills a Hashtable of task parameters handed over through
 * SetTaskParameters, and sets the schedule, mostly through UpdateScheduling. BuildRequest is the
 * general path: it validates ids with ValidateTaskParam and copies the parameters. It then falls
 * back to ServiceToDllMap for the class, DLL and scheduler, and finally applies thresholds and
 * self-healing through SetThParameters and SetSHParameters. Malformed input mostly surfaces as
 * exceptions, though some parsing steps log and continue instead.
 */
using System;
using dradaria.agent.framework;
using dradaria.agent.framework.AssetDiscovery;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using log4net;
using System.Text;
using QTaskScheduler;

namespace dradaria.agent.factory
{
    /// <summary>
    /// Every member is static, so callers use the Build methods directly and all of them share the
    /// one logger.
    /// </summary>
    public class DTORequestBuilder
    {
        /// <summary>
        /// Shared by all builders; the IsDebugEnabled checks around it keep costly formatting, such
        /// as the parameter dump in BuildRequest, out of normal runs.
        /// </summary>
        private static AgentLog logger = new AgentLog(LogManager.GetLogger(typeof(DTORequestBuilder)));


        /// <summary>
        /// Builds a monitoring task request from a server task config. Order matters: ids and URI
        /// are validated first, and parameters are copied into the table before the class, DLL and
        /// scheduler are read back out of it. Thresholds and self-healing are applied last, and
        /// only when LastStatus is not 14.
        /// </summary>
        public static DTORequest BuildRequest(T_TaskConfig tConfig)
        {
            DTORequest request = new DTORequest();
            // TaskID and ServiceID must be present; reading .Value on a null nullable throws
            // InvalidOperationException before any validation runs.
            int taskId = tConfig.TaskID.Value;
            int serviceId = tConfig.ServiceID.Value;
            String uri = tConfig.TargetURI;
            request.TaskID = taskId;
            request.ServiceID = serviceId;
            // LastStatus is copied only when present; otherwise the request keeps its own default,
            // which is what ValidateTaskParam then receives.
            if (tConfig.LastStatus != null)
            {
                request.LastStatus = tConfig.LastStatus.Value;
            }

            // Validate
            ValidateTaskParam(taskId, serviceId, uri, request.LastStatus);

            // Populate General
            Hashtable table = new Hashtable();
            // The general keys are added first. Hashtable.Add throws on a duplicate key, so a
            // module parameter whose trimmed key equals one of these three makes the later Add
            // throw ArgumentException out of BuildRequest.
            table.Add(Keys.SERVICE_ID, serviceId);
            table.Add(Keys.TARGET_URI, uri);
            table.Add(Keys.TASK_ID, taskId);


            //// Grab specific to module
            if (tConfig.Parameter != null)
            {
                // noTrimKey names the one parameter whose value keeps its surrounding whitespace,
                // and it stays empty unless the prescan finds a complete pair. stage records how
                // far the prescan got, so a caught exception can be logged with its position.
                String noTrimKey = String.Empty;
                int stage = 1;
                try {
                    // Prescan step one looks for any parameter whose value is "Win32_Service",
                    // compared case-insensitively; a caption value is preserved only in that case.
                    bool bFindWin32_Service = false;
                    logger.DebugFormat("BuildRequest: prescan");
                    foreach( T_ConfigValue tConfigValue in tConfig.Parameter)
                    {
                        if (0 == String.Compare(tConfigValue.PValue, "Win32_Service", true)) {
                            bFindWin32_Service = true;
                            logger.DebugFormat("BuildRequest: prescan: got win32_service");
                            break;
                        }
                    }
                    if (bFindWin32_Service) {
                        stage = 2;
                        // Step two takes the key of the first parameter whose value is "caption";
                        // that key names the property, and a paired entry holds its data.
                        String captionKey = String.Empty;
                        foreach (T_ConfigValue tConfigValue in tConfig.Parameter)
                        {
                            if (0 == String.Compare(tConfigValue.PValue, "caption", true))
                            {
                                captionKey = tConfigValue.PKey;
                                logger.DebugFormat("BuildRequest: prescan: got caption key:{0}", captionKey);
                                break;
                            }
                        }
                        if (!String.IsNullOrEmpty(captionKey)) {
                            stage = 3;
                            // The paired key is derived by replacing every "Para" in the key with
                            // "Value", e.g. "Para3" becomes "Value3". Replace is case-sensitive,
                            // so "para3" is left unchanged and will not find a pair.
                            captionKey = captionKey.Replace("Para", "Value");
                            logger.DebugFormat("BuildRequest: prescan: new key:{0}", captionKey);
                            stage = 4;
                            // Step three marks the derived key as untrimmed only if a parameter
                            // with that key actually exists, compared case-insensitively. Example:
                            // {Para1="Win32_Service", Para2="caption", Value2="  My Svc "} keeps
                            // Value2 as "  My Svc " while every other value is trimmed.
                            foreach (T_ConfigValue tConfigValue in tConfig.Parameter)
                            {
                                if (0 == String.Compare(tConfigValue.PKey, captionKey, true))
                                {
                                    noTrimKey = captionKey;
                                    logger.DebugFormat("BuildRequest: prescan: got noTrimValue:{0}", noTrimKey);
                                    break;
                                }
                            }
                        }
                    }
                } catch ( Exception e) {
                    // A prescan failure is only logged with its stage, and the copy loop below
                    // then runs with noTrimKey as it stands.
                    logger.ErrorFormat("BuildRequest: prescan: exception caught: {0} stage:{1}", e.Message, stage);
                }
                // Copy loop: keys are trimmed, and values are trimmed except for the noTrimKey
                // entry. Null values are logged as errors and not stored. A null PKey throws
                // NullReferenceException at Trim, which is not caught here.
                foreach (T_ConfigValue tConfigValue in tConfig.Parameter)
                {
                    String key = tConfigValue.PKey.Trim();
                    if (tConfigValue.PValue != null)
                    {
                        String trimValue = null;
                        // The match uses the raw PKey, the same form the prescan took noTrimKey
                        // from, compared case-insensitively.
                        if (!String.IsNullOrEmpty(noTrimKey) && 0 == String.Compare(tConfigValue.PKey, noTrimKey, true)) {
                            trimValue = tConfigValue.PValue;
                            logger.DebugFormat("BuildRequest: notrimValue:{0}", trimValue);
                        } else {
                            trimValue = tConfigValue.PValue.Trim();
                        }
                        table.Add(key, trimValue);

                        // DeviceUnderDownTime is also lifted onto the request. Boolean.Parse
                        // accepts only "true" or "false" in any letter case, so any other value
                        // throws FormatException out of BuildRequest.
                        if (key.Equals(Keys.DEVICE_UNDER_DOWNTIME, StringComparison.OrdinalIgnoreCase))
                        {
                            request.DeviceUnderDownTime = Boolean.Parse(trimValue);
                        }
                    }
                    else
                    {
                        logger.ErrorFormat("T_TaskConfig KEY:{0} Value is NULL", key);
                    }
                }
            }

            // The table is handed to the request here, before the class name, DLL and scheduler
            // type are read back out of it below.
            request.SetTaskParameters(table);

            // The dump is guarded so entries are formatted only at debug level; each value is
            // passed through a Utility helper together with its key before it is written.
            if (logger.IsDebugEnabled)
            {
                logger.DebugFormat("Task Parameters for Task ID {0} / Service ID {1}", taskId, serviceId);
                foreach (DictionaryEntry o in table)
                {
                    logger.DebugFormat("  {0}: {1}", o.Key, Utility.ParamObfuscator(null, o.Key, o.Value));
                }
            }

            // The casts expect string values, which is what the copy loop stores. A missing key
            // yields null.
            String clsName = (String)table[Keys.CLASS_NAME];
            String dllName = (String)table[Keys.DLL_NAME];
            String schedulerType = (String)table[Keys.SCHEDULER_TYPE];

            // If any one of the three is missing, all three are replaced from ServiceToDllMap by
            // service id, so a partially specified set from the parameters is discarded as a
            // whole.
            if (clsName == null || dllName == null || schedulerType == null)
            {
                dllName = ServiceToDllMap.Instance.getFileName(serviceId);
                clsName = ServiceToDllMap.Instance.getClassName(serviceId);
                schedulerType = ServiceToDllMap.Instance.getSchedulerType(serviceId);
            }
                        
            // A missing SCAN_INTERVAL gives null, and ToString throws NullReferenceException. A
            // non-numeric interval or an unknown scheduler type throws from UpdateScheduling. Any
            // of these drops into the fallback below.
            try
            {
                //Update scheduling
                String scanIntervalS = table[Keys.SCAN_INTERVAL].ToString();
                // bFirstTime true is passed on, and it matters only for the cron-style scheduler
                // types.
                UpdateScheduling(request, schedulerType, scanIntervalS, true);
                request.setImplementationClass(clsName, dllName);

            }
            catch (Exception e)
            {
                logger.DebugFormat("Scan interval not initiated: {0}", e.Message);
                logger.Debug("Setting scan interval to 5 minutes.");

                //Update scheduling
                String scanIntervalS = "5";
                UpdateScheduling(request, schedulerType, scanIntervalS, true);
                request.setImplementationClass(clsName, dllName);
            }

            // With LastStatus 14 the request is returned after scheduling and class setup but
            // without LastState, thresholds or self-healing. ValidateTaskParam also lets an empty
            // URI through for this same status.
            if (request.LastStatus == 14)
            {
                return request;
            }

            //Set the start state
            if (tConfig.LastState != null) { request.LastState = tConfig.LastState.Value; }

            // Threshold
            if (tConfig.Threshold != null)
            {
                // Each threshold configuration is converted and stored on the request; an invalid
                // one throws and aborts the whole build.
                foreach (T_ThresholdConfiguration tThConfig in tConfig.Threshold)
                {
                    SetThParameters(tThConfig, ref request);
                }
            }

            //Self Healing
            if (tConfig.SelfHealing != null)
            {
                // Pairs are applied one at a time in order, so for keys that set a single property
                // a repeated key leaves the later value in place.
                foreach (T_KeyValuePair tSHConfig in tConfig.SelfHealing)
                {
                    SetSHParameters(tSHConfig, ref request);
                }
                // The raw pairs are kept on the request as well as the parsed fields set above.
                request.CachedSelfHealingParameters = tConfig.SelfHealing;
            }

            return request;
        }

        /// <summary>
        /// Builds an asset-discovery request from a server job. taskId arrives as a string and is
        /// parsed with Int32.Parse, which throws FormatException if it is not numeric, yet the
        /// table keeps the original string under TASK_ID. The nested property table carries the
        /// extra properties, SNMP profiles and credentials.
        /// </summary>
        public static DTORequest BuildAssetDiscoRequest(T_MMS_AssetJob tConfig, string taskId, int applianceID)
        {
            DTORequest request = new DTORequest();

            // Class and module are fixed asset-discovery constants, not taken from the job.
            request.setImplementationClass(ModuleInfo.ASSET_DISCO_CLASSNAME, ModuleInfo.ASSET_DISCO_MODULE);

            int serviceId = Int32.Parse(ModuleInfo.ASSET_DISCO_SERVICE_ID);
            request.TaskID = Int32.Parse(taskId);
            request.ServiceID = serviceId;

            Hashtable table = new Hashtable();
            table.Add(Keys.SERVICE_ID, serviceId);
            table.Add(Keys.TASK_ID, taskId);
            table.Add(Keys.APPLIANCE_ID, applianceID);

            table.Add(Keys.ASSET_DISCO_JOBID, tConfig.AssetJobID);
            table.Add(Keys.ASSET_DISCO_JOBNAME, tConfig.JobName);
            table.Add(Keys.ASSET_DISCO_IPRANGE, tConfig.IPRange);
            table.Add(Keys.ASSET_DISCO_NETMASK, tConfig.Netmask);
            table.Add(Keys.ASSET_DISCO_RECURRING, tConfig.Recurring);
            table.Add(Keys.ASSET_DISCO_SCANTIME, tConfig.ScanTime);
            table.Add(Keys.ASSET_DISCO_PORTS, tConfig.Ports);
            table.Add(Keys.ASSET_DISCO_MIBOID, tConfig.MIBOIDs);
            Hashtable property = new Hashtable();

            // Server-supplied properties go into the nested table first. A duplicate key, or one
            // equal to a key added later such as VMware_CREDENTIALS, makes Hashtable.Add throw
            // ArgumentException.
            if (tConfig.Properties != null)
            {
                foreach (T_KeyValuePair tDisProp in tConfig.Properties)
                {
                    property.Add(tDisProp.Key, tDisProp.Value);
                }
            }
            List<SnmpDiscoveryConfig> snmpDiscoveryConfig = new List<SnmpDiscoveryConfig>();
            // Each SNMP profile becomes one SnmpDiscoveryConfig. Parsing is wrapped per profile: a
            // failure is logged, and the config is still added with whatever fields were set
            // before the failure.
            if (tConfig.SNMPConfigProfiles != null)
            {
                foreach (T_DiscoveryConfigProfile A in tConfig.SNMPConfigProfiles)
                {
                    SnmpDiscoveryConfig discoveryConfig = new SnmpDiscoveryConfig();
                    try
                    {
                        discoveryConfig.ID = (int)A.ID;
                        if (logger.IsDebugEnabled)
                            logger.DebugFormat("SNMP profile ID is {0}", A.ID);
                        discoveryConfig.Name = A.Name;
                        discoveryConfig.Type = A.Type;
                        // An empty Version is turned into an exception so that it takes the same
                        // log-and-continue path; that profile is added with only ID, Name and Type
                        // set.
                        if (string.IsNullOrEmpty(A.Version))
                        {
                            throw new Exception("discoveryConfig.Version is null or empty");
                        }
                        discoveryConfig.Version = A.Version;

                        // Version picks the property set: "1" or "2" fills snmpV1V2Properties, "3"
                        // fills snmpV3Properties, and any other string leaves both unset. The
                        // comparison is exact, so "2c" or "v2" match neither.
                        if (A.Version == "1" || A.Version == "2")
                        {
                            SnmpV1V2Properties snmpV1V2 = new SnmpV1V2Properties();
                            if (A.Properties != null)
                            {
                                foreach (T_KeyValuePair B in A.Properties)
                                {
                                    // The community value is left out of the debug log; the other
                                    // keys are logged with their values.
                                    if (logger.IsDebugEnabled && !B.Key.Equals("SNMPCommunity"))
                                        logger.DebugFormat("SNMPv1v2 key {0} have a value {1}", B.Key, B.Value);
                                    switch (B.Key)
                                    {
                                        case "SNMPCommunity":
                                            {
                                                snmpV1V2.SNMPCommunity = B.Value;
                                                break;
                                            }
                                        case "SNMPRetry":
                                            {
                                                // TryParse sets the field to 0 on failure, so a
                                                // non-numeric retry, timeout or port becomes 0
                                                // rather than an error.
                                                int.TryParse(B.Value, out snmpV1V2.SNMPRetry);
                                                break;
                                            }
                                        case "SNMPTimeOut":
                                            {
                                                int.TryParse(B.Value, out snmpV1V2.SNMPTimeout);
                                                break;
                                            }
                                        case "SNMPPort":
                                            {
                                                int.TryParse(B.Value, out snmpV1V2.SNMPPort);
                                                break;
                                            }
                                    }
                                }
                            }
                            // The version string is copied into the v1/v2 properties so that the
                            // protocol version travels with them.
                            discoveryConfig.snmpV1V2Properties = snmpV1V2;
                            discoveryConfig.snmpV1V2Properties.SNMPVersion = discoveryConfig.Version;
                        }
                        else if (A.Version == "3")
                        {
                            SNMPV3Properties SNMPV3PropertiesObj = new SNMPV3Properties();

                            if (A.Properties != null)
                            {
                                foreach (T_KeyValuePair B in A.Properties)
                                {
                                    // Both passwords are kept out of the debug log.
                                    if (logger.IsDebugEnabled && !B.Key.Equals("SNMPEncryptionPassword") &&
                                        !B.Key.Equals("SNMPAuthPassword"))
                                        logger.DebugFormat("SNMPv3 key {0} have a value {1}", B.Key, B.Value);

                                    switch (B.Key)
                                    {
                                        case "SNMPUser":
                                            {
                                                SNMPV3PropertiesObj.snmpV3UserName = B.Value;
                                                break;
                                            }
                                        case "SNMPContextName":
                                            {
                                                SNMPV3PropertiesObj.snmpContextName = B.Value;
                                                break;
                                            }
                                        case "SNMPAuthType":
                                            {
                                                SNMPV3PropertiesObj.snmpV3AuthType = B.Value;
                                                break;
                                            }
                                        case "SNMPAuthPassword":
                                            {
                                                SNMPV3PropertiesObj.snmpV3AuthPassword = B.Value;
                                                break;
                                            }
                                        case "SNMPEncryptionPassword":
                                            {
                                                SNMPV3PropertiesObj.snmpV3EncryptionPassword = B.Value;
                                                break;
                                            }
                                        case "SNMPEncryptionType":
                                            {
                                                SNMPV3PropertiesObj.snmpV3EncryptionType = B.Value;
                                                break;
                                            }
                                        case "SNMPV3Timeout":
                                            {
                                                // Unsigned parsing treats a negative or non-numeric
                                                // value as a failure and stores 0.
                                                uint.TryParse(B.Value, out SNMPV3PropertiesObj.snmpV3Timeout);
                                                break;
                                            }
                                        case "SNMPV3Retry":
                                            {
                                                uint.TryParse(B.Value, out SNMPV3PropertiesObj.snmpV3Retry);
                                                break;
                                            }
                                        case "SNMPV3Port":
                                            {
                                                uint.TryParse(B.Value, out SNMPV3PropertiesObj.snmpV3Port);
                                                break;
                                            }
                                        // Unknown v3 keys are ignored.
                                        default:
                                            {
                                                break;
                                            }
                                    }
                                }
                            }
                            discoveryConfig.snmpV3Properties = SNMPV3PropertiesObj;
                        }

                    }
                    catch (System.Exception ex)
                    {
                        logger.Error(@"Exception when parsing SNMP config profiles" + ex);

                    }
                    snmpDiscoveryConfig.Add(discoveryConfig);
                    logger.InfoFormat("snmpDiscoveryConfig.Count [{0}] ", snmpDiscoveryConfig.Count);
                }
                // The list goes into the property table only when profiles were sent; otherwise
                // the key is absent and an error is logged.
                property.Add(Keys.SNMP_DISCOVERYCONFIG, snmpDiscoveryConfig);
            }
            else
            {
                logger.Error("BuildAssetDiscoRequest:  SNMP config profiles not found in discovery request");
            }

            // Credentials are carried as username/password pairs, and entries with empty usernames
            // are still added. Unlike the SNMP list, this list is stored even when none were sent,
            // as an empty list.
            List<KeyValuePair<string, string>> vmwareCredList = new List<KeyValuePair<string, string>>();
            if (tConfig.Credentials != null)
            {
                foreach (T_DiscoveryCredentials vmwareCredential in tConfig.Credentials)
                {
                    if (!String.IsNullOrEmpty(vmwareCredential.Username))
                    {
                        logger.DebugFormat("VmWare Credentials Config Received for username [{0}] ", vmwareCredential.Username);
                    }
                    else
                    {
                        logger.DebugFormat("VmWare Credentials Config Received for username empty  ");
                    }
                    

                    string username = vmwareCredential.Username;
                    string password = vmwareCredential.Password;
                    vmwareCredList.Add(new KeyValuePair<string, string>(username, password));
                }
            }
            property.Add(Keys.VMware_CREDENTIALS, vmwareCredList);


            // SSH credentials follow the same pattern as the VMware ones.
            List<KeyValuePair<string, string>> sshCredList = new List<KeyValuePair<string, string>>();
            if (tConfig.SSHCredentials != null)
            {
                foreach (T_DiscoveryCredentials sshCredential in tConfig.SSHCredentials)
                {
                    if (!String.IsNullOrEmpty(sshCredential.Username))
                    {
                        logger.DebugFormat("SSH Credentials Config Received for username [{0}] ", sshCredential.Username);
                    }
                    else
                    {
                        logger.DebugFormat("SSH Credentials Config Received for username empty ");
                    }


                    string username = sshCredential.Username;
                    string password = sshCredential.Password;
                    sshCredList.Add(new KeyValuePair<string, string>(username, password));
                }
            }
            property.Add(Keys.SSH_CREDENTIALS, sshCredList);
            // MAC_DEVICE is set to false for every request built here.
            property.Add(Keys.MAC_DEVICE, false);

            table.Add(Keys.ASSET_DISCO_PROPERTY, property);
            // Result dumping follows the shared DiscoveryConfig setting as it stands at build
            // time.
            table.Add(Keys.ASSET_DISCO_DUMP_TO_FILE, DiscoveryConfig.Instance.DumpResultToFile);

            request.SetTaskParameters(table);

            // Non-recurring jobs run once with the placeholder interval "1", which the run-once
            // branch does not read. Recurring jobs are cron-based, with ScanTime as the
            // expression. Recurring.Value throws InvalidOperationException when the flag is null.
            string scheduleType = Keys.SCHEDULER_RUN_ONCE;
            string scheduleInterval = "1";

            if (tConfig.Recurring.Value)
            {
                scheduleType = Keys.SCHEDULER_CRON_BASED;
                scheduleInterval = tConfig.ScanTime;
            }

            UpdateScheduling(request, scheduleType, scheduleInterval, true);


            return request;
        }

        /// <summary>
        /// Returns true only for a recurring job from the server. That needs the asset-discovery
        /// service id, a positive job id and task id, no suffix, and a true recurring flag. The
        /// built-in requests below fail this test: probe tag uses job id -2 with suffix
        /// "_ProbeTag", and small agent uses -3 with "_Small". Any exception yields false, such as
        /// a job id stored as a type other than int so that the unboxing cast fails.
        /// </summary>
        private static bool IsRecurringAssetTask(DTORequest request)
        {
            try
            {
                // Check it's probe tag
                int assetDiscoSvcId = Int32.Parse(ModuleInfo.ASSET_DISCO_SERVICE_ID);
                if (request.ServiceID == assetDiscoSvcId)
                {
                    // Grab the suffix
                    int assetJobId = 0;
                    bool recurring = false;

                    string suffix = request.getSufStr();
                    Hashtable htable = request.getTaskParameter();
                    if (htable.Contains(Keys.ASSET_DISCO_JOBID))
                    {
                        assetJobId = (int)htable[Keys.ASSET_DISCO_JOBID];
                    }
                    if (htable.Contains(Keys.ASSET_DISCO_RECURRING))
                    {
                        recurring = (bool)htable[Keys.ASSET_DISCO_RECURRING];
                    }

                    // recurring asset jobid should be greater than 0, task id is greater than 0 and no suffix
                    if (assetJobId > 0 && request.TaskID > 0 &&
                        string.IsNullOrEmpty(suffix))
                    {
                        if (recurring)
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Swallow it
            }

            return false;
        }

        /// <summary>
        /// Job names for the built-in discovery jobs; the probe-tag and small-agent names are
        /// written into the tables built below.
        /// </summary>
        public static readonly string ASSET_DISCO_JOBNAME_SIMPLE = "Agent Simple Discovery";
        public static readonly string ASSET_DISCO_JOBNAME_APPS_DISCOVERY = "Agent Applications Discovery";
        public static readonly string ASSET_DISCO_JOBNAME_PROBE_TAG = "Probe Tag Discovery";
        public static readonly string ASSET_DISCO_JOBNAME_PROBE_Topology = "Probe Topology Discovery";
        public static readonly string ASSET_DISCO_JOBNAME_SMALL_AGENT = "Small Agent Discovery";

        private static void OnAssetNextScanTimeChanged(object sender, DateTime nextScanTimeUtc)
        {
        }


        /// <summary>
        /// Builds the built-in probe-tag discovery on an interval-based schedule: 1440 minutes is
        /// stored by UpdateScheduling as 86400. The "* * * * *" scan time and the recurring flag go
        /// into the table, but the schedule comes from the interval and not from that string.
        /// </summary>
        public static DTORequest BuildAssetDiscoRequestProbeTag(string taskId, int applianceID)
        {
            int scanItervalMinutes = 1440; // One day
            string scanIntervalString = scanItervalMinutes.ToString();

            DTORequest request = new DTORequest();

            request.setImplementationClass(ModuleInfo.ASSET_DISCO_CLASSNAME, ModuleInfo.ASSET_DISCO_MODULE);

            int serviceId = Int32.Parse(ModuleInfo.ASSET_DISCO_SERVICE_ID);
            request.TaskID = Int32.Parse(taskId);
            request.ServiceID = serviceId;
            // The suffix and job id -2 are what make IsRecurringAssetTask return false for this
            // request.
            request.setSufStr("_ProbeTag");
            
            Hashtable table = new Hashtable();
            table.Add(Keys.SERVICE_ID, serviceId);
            table.Add(Keys.TASK_ID, taskId);
            table.Add(Keys.APPLIANCE_ID, applianceID);

            table.Add(Keys.ASSET_DISCO_JOBID, -2);
            table.Add(Keys.ASSET_DISCO_JOBNAME, ASSET_DISCO_JOBNAME_PROBE_TAG);
            table.Add(Keys.ASSET_DISCO_RECURRING, true);
            table.Add(Keys.ASSET_DISCO_SCANTIME, "* * * * *");

            Hashtable property = new Hashtable();
            // Only LOCAL_ASSET_SCAN_TYPE is set in the nested properties, with no SNMP profiles or
            // credentials.
            property.Add(Keys.LOCAL_ASSET_SCAN_TYPE, false);
            table.Add(Keys.ASSET_DISCO_PROPERTY, property);
            table.Add(Keys.ASSET_DISCO_DUMP_TO_FILE, DiscoveryConfig.Instance.DumpResultToFile);

            request.SetTaskParameters(table);

            string schedulerType = Keys.SCHEDULER_INTERVAL_BASED;
            // The three-argument overload passes bFirstTime false.
            UpdateScheduling(request, schedulerType, scanIntervalString);
            return request;
        }

        /// <summary>
        /// Same shape as the probe-tag builder, but with job id -3, suffix "_Small", recurring
        /// false, and a run-once schedule whose interval "1" is not read.
        /// </summary>
        public static DTORequest BuildSmallAssetDiscoRequest(string taskId, int applianceID)
        {
            DTORequest request = new DTORequest();

            request.setImplementationClass(ModuleInfo.ASSET_DISCO_CLASSNAME, ModuleInfo.ASSET_DISCO_MODULE);

            int serviceId = Int32.Parse(ModuleInfo.ASSET_DISCO_SERVICE_ID);
            request.TaskID = Int32.Parse(taskId);
            request.ServiceID = serviceId;
            request.setSufStr("_Small");

            Hashtable table = new Hashtable();
            table.Add(Keys.SERVICE_ID, serviceId);
            table.Add(Keys.TASK_ID, taskId);
            table.Add(Keys.APPLIANCE_ID, applianceID);

            table.Add(Keys.ASSET_DISCO_JOBID, -3);
            table.Add(Keys.ASSET_DISCO_JOBNAME, ASSET_DISCO_JOBNAME_SMALL_AGENT);
            table.Add(Keys.ASSET_DISCO_RECURRING, false);
            table.Add(Keys.ASSET_DISCO_SCANTIME, "* * * * *");

            Hashtable property = new Hashtable();
            property.Add(Keys.LOCAL_ASSET_SCAN_TYPE, false);
            table.Add(Keys.ASSET_DISCO_PROPERTY, property);
            table.Add(Keys.ASSET_DISCO_DUMP_TO_FILE, DiscoveryConfig.Instance.DumpResultToFile);

            request.SetTaskParameters(table);

            // We handle these as run once tasks
            string schedulerType = Keys.SCHEDULER_RUN_ONCE;
            string scheduleInterval = "1";
            UpdateScheduling(request, schedulerType, scheduleInterval);
            return request;
        }


        /// <summary>
        /// Builds a run-once action request. The scheduler is set directly and again through
        /// UpdateScheduling, whose run-once branch adds nothing, so the null interval is never
        /// read.
        /// </summary>
        public static DTORequest BuildActionTaskRequest(T_Action tAction)
        {
            DTORequest request = new DTORequest();
            request.setScheduler(dradaria.agent.framework.util.Keys.SCHEDULER_RUN_ONCE, null);
            request.setImplementationClass(ModuleInfo.ACTION_TASK_CLASSNAME, ModuleInfo.ACTION_TASK_MODULE);
            int serviceId = Int32.Parse(ModuleInfo.ACTION_TASK_SERVICE_ID);
            request.ServiceID = serviceId;
            UpdateScheduling(request, Keys.SCHEDULER_RUN_ONCE, null);

            int taskID = -1;
            Hashtable table = new Hashtable();
            // The action id is stored as a string, keyed by the ACTION_TASK_SERVICE_ID value.
            table.Add(ModuleInfo.ACTION_TASK_SERVICE_ID, tAction.ActionID.ToString());
            table.Add(Keys.ActionName, tAction.ActionName);
            table.Add(Keys.ActionType, tAction.ActionType);

            T_Parameter[] parameters = tAction.Parameters;
            if (parameters != null)
            {
                // The task id comes from the parameters, and TaskID.Value throws if one is null.
                // Parameters with null values are skipped, and duplicate keys make Add throw.
                foreach (T_Parameter tparameter in parameters)
                {
                    // -1 marks "not yet set", so a parameter whose TaskID is -1 causes the next
                    // one to be read. Example: TaskIDs [-1, 42, 7] give 42.
                    if (taskID == -1)
                    {
                        taskID = tparameter.TaskID.Value;
                    }
                    if (tparameter.PValue != null)
                    {
                        table.Add(tparameter.PKey, tparameter.PValue.ToString());
                    }
                }
            }
            // With no parameters, or with all of them carrying -1, the action id is used instead.
            // TASK_ID is added last, so a parameter already keyed TASK_ID makes the Add below
            // throw.
            if (taskID == -1)
            {
                taskID = tAction.ActionID.Value;
            }
            table.Add(Keys.TASK_ID, taskID.ToString());
            request.TaskID = taskID;
            request.SetTaskParameters(table);

            return request;
        }

        /// <summary>
        /// Builds a remote-execution request from per-target configs keyed by device URI, server
        /// properties that may replace earlier entries, optional file descriptors, and the task's
        /// own schedules.
        /// </summary>
        public static DTORequest BuildRemoteTaskRequest(T_RemoteExecutionTask tAction)
        {
            DTORequest request = new DTORequest();

            request.setImplementationClass(ModuleInfo.REMOTE_TASK_CLASSNAME, ModuleInfo.REMOTE_TASK_MODULE);
            int serviceId = Int32.Parse(ModuleInfo.REMOTE_TASK_SERVICE_ID);
            request.ServiceID = serviceId;

            int taskID = tAction.RemoteExecutionTaskID.Value;
            request.TaskID = taskID;

            Hashtable table = new Hashtable();
            table.Add(dradaria.agent.framework.util.Keys.TASK_ID, taskID.ToString());
            // The same task id string is stored under both TASK_ID and UniqueID.
            table.Add(dradaria.agent.framework.util.Keys.UniqueID, taskID.ToString());

            table.Add(dradaria.agent.framework.util.Keys.RemoteExecutionTaskID, tAction.RemoteExecutionTaskID.ToString());
            table.Add(Keys.RemoteExecutionItemName, tAction.RemoteExecutionItemName);
            table.Add(Keys.DeviceUriList, tAction.DeviceURIs);
            table.Add(Keys.RemoteExecutionItemID, tAction.RemoteExecutionItemID.ToString());
            StringBuilder sb = new StringBuilder();
            // sb collects every device URI followed by a semicolon, and
            // remoteExecutionTargetConfigs maps each URI to that target's other parameters.
            Dictionary<string, Dictionary<string, string>> remoteExecutionTargetConfigs = new Dictionary<string, Dictionary<string, string>>();
            Dictionary<string, string> remoteExecutionTargetConfigProperties = null;
            remoteExecutionTargetConfigProperties = new Dictionary<string, string>();
            string uri = string.Empty;
            if (tAction.ExecuteTargets != null)
            {
                foreach (T_TargetConfig targetConfig in tAction.ExecuteTargets)
                {
                    // A fresh dictionary and uri are used for each target, so properties do not
                    // carry over between targets.
                    remoteExecutionTargetConfigProperties = new Dictionary<string, string>();
                    uri = string.Empty;
                    if (targetConfig.Parameter != null)
                    {
                        foreach (T_ConfigValue param in targetConfig.Parameter)
                        {
                            // DeviceUri is matched case-sensitively. If a target lists it twice,
                            // both URIs are appended to sb but only the last one keys the map.
                            // Other duplicate keys within a target make Add throw.
                            if (param.PKey.Equals(Keys.DeviceUri))
                            {
                                uri = param.PValue;
                                sb.AppendFormat("{0};", uri);
                            }
                            else
                            {
                                remoteExecutionTargetConfigProperties.Add(param.PKey, param.PValue);
                            }
                        }
                    }

                    // Targets without a URI are left out of the map along with their properties,
                    // and two targets with the same URI make Add throw. Example: targets hostA and
                    // hostB give TargetIPs "hostA;hostB;".
                    if (!string.IsNullOrEmpty(uri))
                    {
                        remoteExecutionTargetConfigs.Add(uri, remoteExecutionTargetConfigProperties);
                    }
                }
            }
            table.Add(Keys.TargetIPs, sb.ToString());
            table.Add(Keys.TargetConfigs, remoteExecutionTargetConfigs);

            T_ConfigValue[] props = tAction.Properties;
            if (props != null)
            {
                foreach (T_ConfigValue prop in props)
                {
                    if (prop.PValue != null)
                    {
                        // Server properties replace earlier entries with the same key by removing
                        // and re-adding them; for example, a TASK_ID property replaces the value
                        // set above. Hashtable's default comparer makes this match case-sensitive.
                        if (table.ContainsKey(prop.PKey))
                        {
                            table.Remove(prop.PKey);
                        }

                        // Status is also copied to TaskStatusSendByDMS; "Completed" only adds an
                        // info log here.
                        if (string.Compare(prop.PKey, "Status", true) == 0)
                        {
                            if (string.Compare(prop.PValue, "Completed", true) == 0)
                            {
                                if (logger.IsInfoEnabled)
                                    logger.Info("The previous status is 'Completed' so IsFirstScan is set to FALSE");
                            }

                            request.TaskStatusSendByDMS = prop.PValue;
                        }

                        // RemoteExecutionType is mirrored onto the request as well as kept in the
                        // table.
                        if (string.Compare(prop.PKey, "RemoteExecutionType", true) == 0)
                        {
                            request.RemoteExecutionType = prop.PValue;
                        }
                        
                        table.Add(prop.PKey, prop.PValue.ToString());
                    }
                }
            }

            T_RemoteExecutionTaskFile[] fileInfos = tAction.Files;

            if (fileInfos != null)
            {
                // Each file is described by name, type, length and digest, and FileLength.Value
                // throws if it is null. The list is stored only when files were sent.
                ArrayList files = new ArrayList(fileInfos.Length);
                foreach (T_RemoteExecutionTaskFile tfile in fileInfos)
                {
                    ExeFile file = new ExeFile(tfile.FileName, tfile.FileType, tfile.FileLength.Value, tfile.FileDigest);
                    files.Add(file);
                }

                table.Add(Keys.Files, files);
            }

            // Schedules are set from the task first. The resulting scheduler type is then written
            // with the indexer, which overwrites any property of the same name instead of
            // throwing, before the table is handed over.
            request.SetSchedules(tAction.Schedules);
            table[Keys.SCHEDULER_TYPE] = request.GetSchdulerType();

            request.SetTaskParameters(table);
            return request;
        }



        /// <summary>
        /// Builds endpoint-security management tasks. TaskType picks the implementing class and
        /// which properties are copied, and an unrecognised type throws. type and typeValue start
        /// as run-once and "2", and only the WSUS and AV scan branches change them from properties.
        /// expiryTime is set only in the AV scan branch. After the branch, all types share the
        /// service id, task-id keys, Enabled flag and scheduling.
        /// </summary>
        public static DTORequest BuildManagementTaskRequest(T_ManagementTask managementTask)
        {
            DTORequest request = new DTORequest();

            Hashtable table = new Hashtable();
            string type = Keys.SCHEDULER_RUN_ONCE;
            string typeValue = "2";// recurring interval.
            DateTime? expiryTime = null;
    
            if (logger.IsDebugEnabled) logger.DebugFormat("managementTask.TaskType = {0}", managementTask.TaskType);

            if (logger.IsInfoEnabled)
                logger.Info("BuildManagementTaskRequest-Start");

            // TaskType is compared case-insensitively; a null TaskType throws
            // NullReferenceException here.
            if ( managementTask.TaskType.Equals("QuarantineManagement", StringComparison.OrdinalIgnoreCase) ) {

                T_ManagementTask tasksObj = managementTask;
                if (tasksObj != null)
                {
                    // The quarantined items are passed through as they are, and Status is fixed to
                    // "Pending" rather than read from the task.
                    request.setImplementationClass(ModuleInfo.AV_DEFENDER_QUARANTINE_MANAGEMENT_TASK_CLASSNAME,
                                                            ModuleInfo.AV_DEFENDER_SCAN_MANAGEMENT_TASK_MODULE);
                    table.Add("QuarantineItems", tasksObj.QuarantinedItems);
                    table.Add("Status", "Pending");
                }
                else
                {
                    throw new Exception("Incompatible TaskType / T_ManagementTask object type.");
                }
            } else if (managementTask.TaskType.Equals("WSUSServerCleanUp", StringComparison.OrdinalIgnoreCase)) { //WSUSServerCleanUp

                request.setImplementationClass(ModuleInfo.WSUS_CLEANUP_MANAGEMENT_TASK_CLASSNAME, ModuleInfo.WSUS_CLEANUP_MANAGEMENT_TASK_MODULE);
                // Only the listed keys are copied. SCHEDULER_TYPE and REMOTE_SCHEDULE are matched
                // exactly and also set type and typeValue, while the others match
                // case-insensitively. A repeated key makes Add throw ArgumentException.
                T_ConfigValue[] props = managementTask.Properties;
                if (props != null)
                {
                    foreach (T_ConfigValue prop in props)
                    {
                        if (prop.PKey == Keys.SCHEDULER_TYPE && prop.PValue != null)
                        {
                            table.Add(prop.PKey, prop.PValue.ToString());
                            type = prop.PValue.ToString();
                        }
                        if (prop.PKey == Keys.REMOTE_SCHEDULE && prop.PValue != null)
                        {
                            table.Add(prop.PKey, prop.PValue.ToString());
                            typeValue = prop.PValue.ToString();
                        }
                        if (string.Compare(prop.PKey, "cleanupUnneededContentFiles", true) == 0 && prop.PValue != null)
                        {
                            table.Add(prop.PKey, prop.PValue.ToString());
                        }
                        if (string.Compare(prop.PKey, "cleanupObsoleteComputers", true) == 0 && prop.PValue != null)
                        {
                            table.Add(prop.PKey, prop.PValue.ToString());
                        }
                        if (string.Compare(prop.PKey, "declineExpiredUpdates", true) == 0 && prop.PValue != null)
                        {
                            table.Add(prop.PKey, prop.PValue.ToString());
                        }
                        if (string.Compare(prop.PKey, "declineSupersededUpdates", true) == 0 && prop.PValue != null)
                        {
                            table.Add(prop.PKey, prop.PValue.ToString());
                        }
                        if (string.Compare(prop.PKey, "cleanupObsoleteUpdates", true) == 0 && prop.PValue != null)
                        {
                            table.Add(prop.PKey, prop.PValue.ToString());
                        }
                        if (string.Compare(prop.PKey, "Status", true) == 0 && prop.PValue != null)
                        {
                            table.Add(prop.PKey, prop.PValue.ToString());
                        }
                    }
                }
            }
            else if (IsAVdefenderScanTask(managementTask.TaskType))
            {
                T_ManagementTask tasksObj = managementTask;
                if (tasksObj != null)
                {
                    request.setImplementationClass(ModuleInfo.AV_DEFENDER_SCAN_MANAGEMENT_TASK_CLASSNAME,
                                                            ModuleInfo.AV_DEFENDER_SCAN_MANAGEMENT_TASK_MODULE);
                    // The whole Properties array goes in as ScanItems, and the scheduling, status,
                    // delay, expiry and time keys are also copied individually below.
                    table.Add("ScanItems", tasksObj.Properties);
                    table.Add("ScanType", tasksObj.TaskType);
                    table.Add("AdditionalDetails", tasksObj.AdditionalProperties);
                    T_ConfigValue[] props = managementTask.Properties;
                    if (props != null)
                    {
                        foreach (T_ConfigValue prop in props)
                        {
                            if (prop.PKey == Keys.SCHEDULER_TYPE && prop.PValue != null)
                            {
                                table.Add(prop.PKey, prop.PValue.ToString());
                                type = prop.PValue.ToString();
                            }
                            if (prop.PKey == Keys.REMOTE_SCHEDULE && prop.PValue != null)
                            {
                                table.Add(prop.PKey, prop.PValue.ToString());
                                typeValue = prop.PValue.ToString();
                            }
                            if (string.Compare(prop.PKey, "Status", true) == 0 && prop.PValue != null)
                            {
                                table.Add(prop.PKey, prop.PValue.ToString());
                            }
                            if (prop.PKey == Keys.TASK_DELAY_AFTER_BOOTUP && prop.PValue != null)
                            {
                                table.Add(prop.PKey, prop.PValue);
                            }
                            if (prop.PKey == Keys.TASK_DELAY_PRIOR_TORERUN && prop.PValue != null)
                            {
                                table.Add(prop.PKey, prop.PValue);
                            }
                            if (prop.PKey == Keys.TASK_EXPIRY && prop.PValue != null)
                            {
                                table.Add(prop.PKey, prop.PValue);
                            }
                            if (prop.PKey == Keys.TASK_LAST_RUN_TIME && prop.PValue != null)
                            {
                                table.Add(prop.PKey, prop.PValue);
                            }
                            if (prop.PKey == Keys.TASK_CREATED_TIME && prop.PValue != null)
                            {
                                table.Add(prop.PKey, prop.PValue);
                            }
                            // ExpiryTime is kept as received and also parsed. DateTime.Parse uses
                            // the current culture, and ToUniversalTime treats a value without an
                            // offset as local time. An unparseable value is logged and leaves
                            // expiryTime null, so the schedule gets no expiry.
                            if (prop.PKey == Keys.ExpiryTime && prop.PValue != null)
                            {
                                table.Add(prop.PKey, prop.PValue);
                                string utcExpiryTime = prop.PValue;
                                if (!string.IsNullOrEmpty(utcExpiryTime))
                                {
                                    try
                                    {
                                        var dt = DateTime.Parse(utcExpiryTime);
                                        expiryTime = dt.ToUniversalTime();
                                    }
                                    catch (Exception ex)
                                    {
                                        if (logger.IsErrorEnabled) logger.ErrorFormat(" *** ERROR *** Failed to parse expiry time: Error: {0}", ex.Message);
                                        expiryTime = null;
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    throw new Exception("T_AVDefenderManagementTask: Incompatible TaskType / T_ManagementTask object type.");
                }

            } else if ( managementTask.TaskType.Equals("AVDefenderQuarantineManagement", StringComparison.OrdinalIgnoreCase) ) {

                // Handled the same way as QuarantineManagement above.
                T_ManagementTask tasksObj = managementTask;
                if (tasksObj != null)
                {
                    request.setImplementationClass(ModuleInfo.AV_DEFENDER_QUARANTINE_MANAGEMENT_TASK_CLASSNAME,
                                                            ModuleInfo.AV_DEFENDER_SCAN_MANAGEMENT_TASK_MODULE);
                    table.Add("QuarantineItems", tasksObj.QuarantinedItems);
                    table.Add("Status", "Pending");
                }
                else
                {
                    throw new Exception("Incompatible TaskType / T_ManagementTask object type.");
                }
            } else {
                // Unknown types fail the whole build.
                throw new Exception("Unknown T_ManagementTask.TaskType: " + managementTask.TaskType );
            }

            // Every management task uses the endpoint-security service id, whichever branch ran.
            int serviceId = Int32.Parse(ModuleInfo.ENDPOINT_SECURITY_TASK_SERVICE_ID);
            request.ServiceID = serviceId;

            int taskID = managementTask.TaskID.Value;
            request.TaskID = taskID;

            // The task id string is stored under three keys; TaskID.Value throws if the id is
            // null.
            table.Add(Keys.TASK_ID, taskID.ToString());
            table.Add(Keys.UniqueID, taskID.ToString());
            table.Add(Keys.RemoteExecutionTaskID, managementTask.TaskID.ToString());

            // Enabled property.
            if (managementTask.Properties != null)
            {
                // Enabled is added only when both key and value are non-empty; a second Enabled
                // property makes Add throw.
                foreach (T_ConfigValue prop in managementTask.Properties)
                {
                    if (prop != null && 
                        !string.IsNullOrEmpty(prop.PKey) && 
                        !string.IsNullOrEmpty(prop.PValue) && 
                        prop.PKey.Equals(Keys.Enabled, StringComparison.OrdinalIgnoreCase))
                    {
                        table.Add(Keys.Enabled, prop.PValue);
                    }
                }
            }

            table.Add("RemoteExecutionType", "ManagementTask");

            // The parameters are set before SetSchedules receives type, typeValue and the optional
            // UTC expiry.
            request.SetTaskParameters(table);
            request.SetSchedules(type, typeValue, expiryTime);

            if (logger.IsDebugEnabled)
            {
                // The table values and the request are dumped in full, at debug level only.
                Utility.LogObjectVerbosely(table.Values, logger);
                Utility.LogObjectVerbosely(request, logger);
            }

            if (logger.IsInfoEnabled)
                logger.Info("BuildManagementTaskRequest-End");

            return request;
        }

        /// <summary>
        /// Determines if 'typeName' represents any AVdefender scan task.
        /// </summary>
        /// <param name="typeName">Scan task type name.</param>
        /// <returns>True if 'typeName' represents any AVdefender scan task; otherwise, false.</returns>
        private static bool IsAVdefenderScanTask(string typeName)
        {
            if (typeName.Equals("AVDefenderFullScan", StringComparison.OrdinalIgnoreCase) ||
                typeName.Equals("AVDefenderCustomScan", StringComparison.OrdinalIgnoreCase) ||
                typeName.Equals("AVDefenderQuickScan", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Builds the upgrade request for a file list with the fixed task id 203. The run-once
        /// scheduler set first is replaced when UpdateScheduling sets the interval-based type with
        /// "10", stored as 600. SERVICE_ID goes into the table as the raw string, while ServiceID
        /// holds the parsed int.
        /// </summary>
        public static DTORequest BuildUpgradeTaskRequest(String[] FileList)
        {
            DTORequest request = new DTORequest();
            request.setScheduler(dradaria.agent.framework.util.Keys.SCHEDULER_RUN_ONCE, null);
            request.setImplementationClass(ModuleInfo.UPGRADE_TASK_CLASSNAME, ModuleInfo.UPGRADE_TASK_MODULE);

            int serviceId = Int32.Parse(ModuleInfo.UPGRADE_TASK_SERVICE_ID);
            int taskId = 203;
            request.ServiceID = serviceId;
            request.TaskID = taskId;

            Hashtable table = new Hashtable();
            table.Add(Keys.SERVICE_ID, ModuleInfo.UPGRADE_TASK_SERVICE_ID);
            table.Add(Keys.TASK_ID, taskId);
            table.Add("FileList", FileList);

            request.SetTaskParameters(table);
            UpdateScheduling(request, Keys.SCHEDULER_INTERVAL_BASED, "10");
            request.setImplementationClass(ModuleInfo.UPGRADE_TASK_CLASSNAME, ModuleInfo.UPGRADE_TASK_MODULE);
            return request;
        }

        /// <summary>
        /// Maps a scheduler type and interval string onto the request. setScheduler is called first
        /// for every type, and type matching is exact and case-sensitive. Interval-based parses
        /// minutes and stores minutes×60, e.g. "5" becomes 300. Run-once-later, recurring and cron
        /// pass the interval to setCronString with bFirstTime. Quartz builds a single schedule and
        /// re-registers the task, run-once adds nothing, and any other type throws.
        /// </summary>
        public static void UpdateScheduling(DTORequest request, String schedulerType, String interval, bool bFirstTime)
        {
            String msg = String.Format("Update Scheduling for task {0}. SchedulerType = {1}, Interval = {2}.", request.TaskID, schedulerType, interval);
            if (logger.IsDebugEnabled)
            {
                logger.Debug(msg);
            }
            request.setScheduler(schedulerType, null);

            if (dradaria.agent.framework.util.Keys.SCHEDULER_INTERVAL_BASED.Equals(schedulerType))
            {
                // Double.Parse uses the current culture and throws on null or non-numeric text;
                // the exception reaches the caller, and BuildRequest catches it for its fallback.
                double scanInterval = Double.Parse(interval);
                request.setScanInterval(scanInterval * 60, DTORequest.ScanIntervalType.Normal);
                // The same seconds value is also kept as ActualScanInterval, next to the one set
                // through setScanInterval.
                request.ActualScanInterval = scanInterval * 60;

            }
            else if (dradaria.agent.framework.util.Keys.SCHEDULER_RUN_ONCE_LATER.Equals(schedulerType) ||
                     dradaria.agent.framework.util.Keys.SCHEDULER_RECURRING.Equals(schedulerType) ||
                     dradaria.agent.framework.util.Keys.SCHEDULER_CRON_BASED.Equals(schedulerType))
            {
                request.setCronString(interval, bFirstTime, null);
            }
            else if (dradaria.agent.framework.util.Keys.SCHEDULER_QUARTZ_BASED.Equals(schedulerType))
            {
                // Setup the schedule
                DTO_Request_Schedule DTORequestSchedule = new DTO_Request_Schedule(schedulerType, interval);
                // The request's schedules are replaced by this single entry before it is
                // re-registered.
                request.Schedules = new[] { DTORequestSchedule };

                // Remove task if exists and add again
                QSchedulerUtil.RemoveTaskFromQSchedule(request, Keys.Q_SERVICE_TASK);
                QSchedulerUtil.AddTask2QSchedule(request, Keys.Q_SERVICE_TASK, false);

                // Update next start time
                request.UpdateNextStartTime();
            }
            else if(dradaria.agent.framework.util.Keys.SCHEDULER_RUN_ONCE.Equals(schedulerType)){
                // Do nothing
            }
            else
            {
                // An unknown or null type throws with the task id, after setScheduler has already
                // stored that type on the request.
                throw new Exception("Failed to detect scheduler type for task: " + request.TaskID);
            }


        }

        /// <summary>
        /// Convenience overload that passes bFirstTime false; the probe-tag, small-agent and
        /// upgrade builders use it.
        /// </summary>
        public static void UpdateScheduling(DTORequest request, String schedulerType, String interval)
        {
            UpdateScheduling(request, schedulerType, interval, false);
        }

        /// <summary>
        /// A task id below 1 is accepted only for service id 200, and a service id below 1 is
        /// always rejected. A null or empty URI is accepted only with status 14. Examples: (0, 200,
        /// "x", 0) passes; (0, 5, "x", 0) throws on the task id; (7, 5, "", 14) passes; (7, 5, "",
        /// 3) throws.
        /// </summary>
        public static void ValidateTaskParam(int taskId, int serviceId, string uri, int status)
        {
            if (taskId < 1 && serviceId != 200)
            {
                throw new Exception("Invalid task id passed from central server: " + taskId);
            }
            if (serviceId < 1)
            {
                throw new Exception("Invalid service id passed from central server for task: " + taskId);
            }
            if (uri == null || uri.Length == 0)
            {
                if (status != 14)
                {
                    throw new Exception("Invalid TargetURI passed from central server for task: " + taskId);
                }
            }

        }
        /// <summary>
        /// Applies one self-healing pair: the key is lowercased and then matched. Numeric and
        /// boolean values use TryParse, with a default when the value is empty. Any exception, such
        /// as a null Value reaching ToLower, is replaced by a generic exception naming the task, so
        /// the original message survives only in the info log.
        /// </summary>
        private static void SetSHParameters(T_KeyValuePair tConfig, ref DTORequest dtoRequest)
        {
            try
            {
                string key = tConfig.Key.ToLower();
                switch (key)
                {
                    case "retrymonitoringintervalbeforeselfheal":
                        {
                            // A non-numeric value gives 0, because TryParse zeroes its output on
                            // failure.
                            dtoRequest.PreRetryInterval = 0;
                            double result = 0;
                            if (!String.IsNullOrEmpty(tConfig.Value))
                            {
                                Double.TryParse(tConfig.Value, out result);
                            }
                            dtoRequest.PreRetryInterval = result;
                            break;
                        }
                    case "retrymonitoringcountbeforeselfheal":
                        {
                            int result = 0;
                            if (!String.IsNullOrEmpty(tConfig.Value))
                            {
                                Int32.TryParse(tConfig.Value, out result);
                            }
                            dtoRequest.MaxPreRetries = result;
                            break;
                        }
                    case "executeselfheal":
                        {
                            bool result = false;
                            if (!String.IsNullOrEmpty(tConfig.Value))
                            {
                                Boolean.TryParse(tConfig.Value, out result);
                            }
                            dtoRequest.SHenabled = result;
                            break;
                        }
                    case "selfhealingtype":
                        // SHType is stored lowercased; a null value throws and reaches the catch
                        // below.
                        dtoRequest.SHType = tConfig.Value.ToLower();
                        break;
                    case "selectedservice":
                        dtoRequest.SHServiceName = tConfig.Value;
                        break;
                    case "commandlineparameters":
                        dtoRequest.SHCommandLine = tConfig.Value;
                        break;
                    case "waitintervalafterselfheal":
                        {
                            int result = 0;
                            if (!String.IsNullOrEmpty(tConfig.Value))
                            {
                                Int32.TryParse(tConfig.Value, out result);
                            }
                            dtoRequest.PauseAfterSH = result;
                            break;
                        }
                    case "retrymonitoringcountafterselfheal":
                        {
                            int result = 0;
                            if (!String.IsNullOrEmpty(tConfig.Value))
                            {
                                Int32.TryParse(tConfig.Value, out result);
                            }
                            dtoRequest.MaxPostRetries = result;
                            break;
                        }
                    case "retrymonitoringintervalafterselfheal":
                        {
                            double result = 0;
                            if (!String.IsNullOrEmpty(tConfig.Value))
                            {
                                Double.TryParse(tConfig.Value, out result);
                            }
                            dtoRequest.PostRetryInterval = result;
                            break;
                        }
                    case "selectedstatuses":
                        {
                            if (!String.IsNullOrEmpty(tConfig.Value))
                            {
                                // The value is split on commas without trimming, so "Failed,
                                // Warning" gives "Failed" and " Warning". An empty value gives an
                                // empty array rather than null.
                                dtoRequest.SHTargetStates = tConfig.Value.Split(',');
                            }
                            else
                            {
                                dtoRequest.SHTargetStates = new string[0];
                            }
                            break;
                        }
                    case "maxnumberofretriesperinterval":
                        {
                            int result = 0;
                            if (!String.IsNullOrEmpty(tConfig.Value))
                            {
                                Int32.TryParse(tConfig.Value, out result);
                            }
                            dtoRequest.SHMaxCount = result;
                            break;
                        }
                    case "selfhealingtasks: results output file uncompressed limit size":
                        {
                            // The default of 5*1024*1024 = 5242880 applies only when the value is
                            // empty. A non-empty value that fails to parse becomes 0, because
                            // TryParse overwrites result.
                            int result = 5 * 1024 * 1024;
                            if (!String.IsNullOrEmpty(tConfig.Value))
                            {
                                Int32.TryParse(tConfig.Value, out result);
                            }
                            dtoRequest.SHResultsOutputFileUncompressedLimitSize = result;
                            break;
                        }
                    case "selfhealingtasks: results output limit size":
                        {
                            // Same rule as above: an empty value keeps 500, and an unparseable one
                            // gives 0.
                            int result = 500;
                            if (!String.IsNullOrEmpty(tConfig.Value))
                            {
                                Int32.TryParse(tConfig.Value, out result);
                            }
                            dtoRequest.SHResultsOutputLimitSize = result;
                            break;
                        }
                    case "usecustomcredentials":
                        {
                            // Three choices are matched case-insensitively. Any other value leaves
                            // the selection unchanged, and a null value throws.
                            string value = tConfig.Value;
                            if (value.Equals("LocalSystem", StringComparison.OrdinalIgnoreCase))
                            {
                                dtoRequest.SelfHealingCredentialsSelection = DTORequest.SelfHealingCredentialsType.LocalSystemCredentials;
                            }
                            else if (value.Equals("DeviceCredentials", StringComparison.OrdinalIgnoreCase))
                            {
                                dtoRequest.SelfHealingCredentialsSelection = DTORequest.SelfHealingCredentialsType.DeviceCredentials;
                            }
                            else if (value.Equals("CustomCredentials", StringComparison.OrdinalIgnoreCase))
                            {
                                dtoRequest.SelfHealingCredentialsSelection = DTORequest.SelfHealingCredentialsType.CustomCredentials;
                            }
                            break;
                        }
                    case "credentialusername":
                        {
                            dtoRequest.SHCustomUserName = tConfig.Value;
                            break;
                        }
                    case "credentialpassword":
                        {
                            dtoRequest.SHCustomPassword = tConfig.Value;
                            break;
                        }
                    case "remoteexecutiontimeout":
                        {
                            // The default is 1 when the value is empty; an unparseable value gives
                            // 0, as above.
                            int result = 1;
                            if (!String.IsNullOrEmpty(tConfig.Value))
                            {
                                Int32.TryParse(tConfig.Value, out result);
                            }
                            dtoRequest.SHExecutionTimeOutInHours = result;
                            break;
                        }
                    case "selectedinterval":
                        {
                            double result = 0;
                            if (!String.IsNullOrEmpty(tConfig.Value))
                            {
                                Double.TryParse(tConfig.Value, out result);
                            }
                            dtoRequest.SHMaxCountInterval = result;
                            break;
                        }
                    case "retrymonitoringbeforeselfheal":
                        {
                            bool result = false;
                            if (!String.IsNullOrEmpty(tConfig.Value))
                            {
                                Boolean.TryParse(tConfig.Value, out result);
                            }
                            dtoRequest.PreRetryEnabled = result;
                            break;
                        }
                    case "selectedscript":
                        {
                            // Store the configure value, if enable script execution, it will load the script into SHScript
                            dtoRequest.SHSelectedScript = tConfig.Value;
                            break;
                        }
                    case "selectedautomationpolicy":
                        {
                            // This value is only logged; nothing is stored on the request.
                            if (tConfig.Value != null)
                                logger.Info(" RemoteexecutionItemId:" + tConfig.Key + " , Value:" + tConfig.Value);
                        }
                        break;
                    case "scriptfiledigest":
                        {
                            // Store md5 digest
                            dtoRequest.ScriptFileDigest = tConfig.Value;
                            break;
                        }
                    case "scriptfilelength":
                        {
                            int result = 0;
                            if (!String.IsNullOrEmpty(tConfig.Value))
                            {
                                Int32.TryParse(tConfig.Value, out result);
                            }
                            dtoRequest.ScriptFileLength = result;
                            break;
                        }
                    case "automationpolicyuuid":
                        {
                            if (null != tConfig.Value)
                            {
                                logger.Info("AutomationManager PolicyID UUID:" + tConfig.Key + " , Value:" + tConfig.Value);
                                // Stored through AddAutomationPolicySHParams under a fixed name; a
                                // null value is logged and nothing is stored.
                                dtoRequest.AddAutomationPolicySHParams("automationPolicyUUID", tConfig.Value);
                            }
                            else
                            {
                                logger.Info("AutomationManager PolicyID is NULL(maybe because this not automation policy).");
                            }
                            break;
                        }
                    case "automationmanagertaskparameters":
                        {
                            if (tConfig.Value != null )
                            {
                                dtoRequest.AddAutomationPolicySHParams("automationmanagertaskparameters", tConfig.Value);
                            }
                            else
                            {
                                logger.Info("SH_AutomationPolicy_ParamsXML value is NULL(maybe because user didn't specify it).");
                            }
                        }
                        break;
                    default:
                        {
                            // Unknown keys are logged with their value and otherwise ignored.
                            logger.Info("Attribute not understood:" + tConfig.Key + " , Value:" + tConfig.Value);
                            break;
                        }
                }
            }
            // Selfhealing scripts may throw an exception while casting a type
            catch (Exception ex)
            {
                logger.Info("Exception when procession SH parameters:" + ex.Message);
                throw new Exception("Invalid Selfheal parameters passed from central server for task: " + dtoRequest.TaskID);
            }
        }

        /// <summary>
        /// Converts one threshold config into ThresholdParams, stored under its scan detail name.
        /// Reading .Value on a missing MonitoringTypeOn, ProcessForState or band State throws. Any
        /// failure is replaced by a generic exception naming the task.
        /// </summary>
        private static void SetThParameters(T_ThresholdConfiguration ThConfig, ref DTORequest dtoRequest)
        {
            try
            {
                ThresholdParams threshold = new ThresholdParams();
                threshold.Monitoringtypeon = ThConfig.MonitoringTypeOn.Value;
                threshold.Processforstate = ThConfig.ProcessForState.Value;
                threshold.ScanDetail_Name = ThConfig.ScanDetailName;
                threshold.CookID = Convert.ToInt32(ThConfig.CookID);

                List<Threshold> lstThresholds = new List<Threshold>();
                bool valuestring_present = false;

                if (ThConfig.Thresholds != null)
                {
                    foreach (T_ThresholdBasicConfiguration config in ThConfig.Thresholds)
                    {
                        Threshold _t = new Threshold();
                        // High and low bounds go through a localized parse helper for every band,
                        // including string-type ones.
                        _t.valueHigh = Utility.LocalizedDecimalTryParse(config.ValueHigh, logger);
                        _t.valueLow = Utility.LocalizedDecimalTryParse(config.ValueLow, logger);
                        _t.state = config.State.Value;
                        // A band with only one of ValueString or ValueStringEval keeps neither,
                        // and it counts as numeric.
                        if (!string.IsNullOrEmpty(config.ValueString) &&
                            !string.IsNullOrEmpty(config.ValueStringEval))
                        {
                            _t.valueString = config.ValueString;
                            _t.valueStringEval = config.ValueStringEval;
                            valuestring_present = true;
                        }

                        lstThresholds.Add(_t);
                    }
                }

                // One string band is enough to switch the whole set to ValueString. Example: bands
                // [numeric only, ValueString="Running" with ValueStringEval set] make the type
                // ValueString; with no such band it stays NumericValue.
                if (valuestring_present)
                {
                    threshold.ThresholdTypeSelection = ThresholdParams.ThresholdType.ValueString;
                }
                else
                {
                    threshold.ThresholdTypeSelection = ThresholdParams.ThresholdType.NumericValue;
                }

                threshold.ThresholdValues = lstThresholds;

                // Set it for this task
                dtoRequest.setThresholdParam(ThConfig.ScanDetailName, threshold);
            }
            catch (Exception)
            {
                throw new Exception("Invalid Threshold parameters passed from central server for task: " + dtoRequest.TaskID);
            }
        }

    }
}
