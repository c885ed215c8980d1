/*
 * Scans one IP address for asset data and manages the settings and results of that scan. The
 * constructors store the target address, service ports, MIB OIDs and a property table, load WMI
 * and Intel AMT credentials from CredentialsConfig, and then pick SNMP settings by testing each
 * configured profile in v3, v2, v1 order until one succeeds. A System.Threading.Timer whose
 * callback runs OnTimerEvent ends the scan with a "timeout" status; StopScanner ends it with
 * "nok". Both go through completedHandler. A static ADSI cache of domain computers, keyed by
 * lower-case name, is shared by all scanners and reloaded once it is 23 hours old.
 */
using System;
using System.Net;
using System.DirectoryServices;
using System.Collections.Generic;
using System.Collections;
using dradaria.agent.framework;
using dradaria.agent.framework.AssetDiscovery;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.Threading;
using dradaria.agent.probe;
using dradaria.agent.framework.util;
using SolarWinds.Net.SNMP;
using System.Threading;

namespace dradaria.agent.module.asset
{
    /// <summary>
    /// This class provides the module which performs an Agent based asset scan
    /// </summary>
    public partial class NAAssetScanner
    {
        /// <summary>
        /// Constant String for LDAP provider
        /// </summary>
        private const string DEFAULT_PROVIDER = @"LDAP://";
        /// <summary>
        /// Constant String for RootDSE naming context
        /// </summary>
        private const string DEFAULT_NAMINGCONTEXT = @"rootDSE";
        /// <summary>
        /// Hour hreshold for ADSI result cache expired time
        /// </summary>
        private const int UpdateThresholdInHour = 23;

        /// <summary>
        /// Gets hostname
        /// </summary>
        public string HostName
        {
            get
            {
                // m_host starts as "", so HostName returns an empty string rather than null until
                // the field is assigned.
                return m_host;
            }
        }


        /// <summary>
        /// Gets IP Address
        /// </summary>
        public string ScanIP
        {
            get
            {
                return m_ScanIP;
            }
        }


        /// <summary>
        /// Gets FQDN
        /// </summary>
        public string FQDN
        {
            get
            {
                // Like HostName, this returns "" until m_fqdn is assigned.
                return m_fqdn;
            }
        }

        /// <summary>
        /// Timer callback for m_Timer, which the constructors create with OnTimerEvent. It runs on
        /// a thread-pool thread, so it can fire while other scan work is still running on another
        /// thread. It logs at error level before ending the scan, because reaching this point means
        /// the scan used up its whole live-time budget.
        /// </summary>
        public void OnTimerEvent(Object stateInfo)
        {
            if (logger.IsErrorEnabled)
                logger.ErrorFormat("Scan {0} reaches the max live time({1} ticks), the scan history is {2}", (object)ScanIP, (object)m_MaxLiveTime, (object)m_history);

            // The scan is ended through the same completion path as StopScanner. Only the status
            // text differs: "timeout" here, "nok" there.
            TimeoutScanner();
        }

        /// <summary>
        /// Stops the wmi probe gathering
        /// </summary>
        private void TimeoutScanner()
        {
            if (logger.IsDebugEnabled)
                logger.DebugFormat("{0} NAAssetScanner stopped (timed out)", m_ScanIP);

            // The scanner is passed as the sender together with the original IPAddress object.
            // Because completedHandler is invoked without a null check, OnNAAssetScannerComplete
            // must have a subscriber before a timeout can be reported.
            NAAssetScannerCompleteEventArgs args = new
               NAAssetScannerCompleteEventArgs(m_ipaddr, "timeout");
            completedHandler(this, args);
        }


        /// <summary>
        /// Stops the wmi probe gathering
        /// </summary>
        private void StopScanner()
        {
            if (logger.IsDebugEnabled)
                logger.DebugFormat("{0} NAAssetScanner stopped", m_ScanIP);

            // "nok" marks a scan that was stopped rather than timed out. Subscribers can tell the
            // two outcomes apart only by this status string.
            NAAssetScannerCompleteEventArgs args = new
               NAAssetScannerCompleteEventArgs(m_ipaddr, "nok");
            completedHandler(this, args);
        }

        /// <summary>
        /// Returns scantime of the device.
        /// </summary>
        public DateTime StartTime
        {
            get
            {
                // m_start holds default(DateTime), which is DateTime.MinValue, until something
                // assigns it.
                return m_start;
            }
        }

        //Added for ESX Discovery
        public string Scheduletype
        {
            get
            {
                return scheduletype;
            }
            set
            {
                // Both full constructors set this after the SNMP profile search and after the
                // timer is created, so it is still "" while InitializeScanProperty runs.
                scheduletype = value;
            }
        }
    }

    public partial class NAAssetScanner
    {
        private string m_host = "";
        private string m_fqdn = "";

        /// <summary>
        /// WMI credentials default to "" and are replaced only by non-null values from
        /// CredentialsConfig in InitializeConfiguration.
        /// </summary>
        private string m_wmiUserName = "";
        private string m_wmiPassword = "";

        private string m_AMTUserName = "";
        private string m_AMTPassword = "";


        /// <summary>
        /// This holds the working SNMP settings. InitializeScanProperty writes each candidate
        /// profile into it and, on the first success, replaces the object with the verified copy
        /// returned by checkSnmpSuccessfulConfiguration.
        /// </summary>
        SnmpProperties snmpCfg = new SnmpProperties();
        SnmpDiscoveryConfig snmpDiscoveryConfig = new SnmpDiscoveryConfig();

        List<SNMPV3Properties> v3PropertyList = new List<SNMPV3Properties>();
        private bool m_isProbeTaggingEnabled = true;

        private System.Net.IPAddress m_ipaddr;
        private string              m_ScanIP = "";
        private DateTime            m_start;
        /// <summary>
        /// The value is in milliseconds; the default 3,600,000 is one hour. The full constructors
        /// overwrite it from DiscoveryConfig.
        /// </summary>
        private int                 m_MaxLiveTime = 3600000;
        private string              m_history = "";
        private bool                isESX = false;

        string agentFolder = "";
        string probeFolder = "";
        string branovikFolderProbe = "";
        string branovikFolderAgent = "";


        string driveProbe = "";
        string driveAgent = "";
        string targetPath = "";
        string branovikFolderPath = "";

        string tagValueWMI = "";
        string tagValueReg = "";
        string tagValueFile = "";

        /// <summary>
        /// NAScanEngine Status for each probe. An enumeration
        /// containing start, retry, nok, and timeout status.
        /// </summary>
        private NAScanEngineStatus m_Ping;
        private NAScanEngineStatus m_Wmi;
        private NAScanEngineStatus m_NetBIOS;
        private NAScanEngineStatus m_Amt;
        private NAScanEngineStatus m_Snmp;
        private NAScanEngineStatus m_VMWare;

        /// <summary>
        /// NAProbe classes initialized per scan instance. 
        /// There is only one instance per type of probe invocation i.e portProbe.
        /// </summary>
        private NAPortProbe portProbe;
        private NAWmiProbe wmiProbe;
        private NAIntelAMTProbe amtProbe;
        private NANetBIOSProbe nbtProbe;
        private NASnmpProbe snmpProbe;
        private NAPingProbe pingProbe;
        private NABackupProbe asigra_backupProbe;

        /// <summary>
        /// Hashtable of records returned by each probe class
        /// The key is each WMIQUERIES enum type. It contains the results of each WMIQUERIES query.
        /// </summary>
        private Dictionary<
            NAWmiProbe.WMI_QUERIES,
                ArrayList> wmiResults;

        private Dictionary
            <NANetBIOSProbe.NBT_ATTRIBUTES,
                string> nbtResults;

        private Dictionary
            <NAPingProbe.PING_QUERIES,
                List<Dictionary
                    <NAPingProbe.PING_ATTRIBUTES,
                         string>>> pingResults;

        private Dictionary<
            NAIntelAMTProbe.AMT_QUERIES,
                ArrayList> amtResults;

        private Dictionary<
            NASnmpProbe.SNMPQueries,
                ArrayList> snmpResults;
        private Dictionary
            <NABackupProbe.BACKUP_TYPES,
                List<Dictionary<string, string>>
            > backupResults;
        private ArrayList portResults;

        private List<T_CimData> tCims = new List<T_CimData>();

        private List<T_KeyValuePair> tKeyValuePairs = new List<T_KeyValuePair>();

        private T_DiscoverService[] m_ports;
        private ArrayList m_miboids;
        private Hashtable m_prop;

        /// <summary>
        /// This defaults to false. It becomes true only when the property table has an
        /// "SNMPEnabled" entry that bool.Parse reads as true.
        /// </summary>
        private bool m_isSnmpEnabled;
        /// <summary>
        /// This stays null when the second constructor gets createTimer = false, and in the
        /// parameterless constructor.
        /// </summary>
        private Timer m_Timer;

        //Added for ESX Discovery
        private string scheduletype = "";
        private bool parseLocSuccessed = false;
        public NASWorkItemInfo m_workItemInfo;

        /// <summary>
        /// The event field is read on every access, so a completion call reaches whoever is
        /// subscribed at that moment.
        /// </summary>
        NAAssetScannerCompleteHandler completedHandler { get { return OnNAAssetScannerComplete; } }

        #region ADSI Stuff
        /// <summary>
        /// All scanners share one static cache and serialize on its lock. If the last refresh is at
        /// least 23 hours old, the cache is cleared first; an empty cache then gets up to three
        /// prescan attempts. For example, a refresh at 08:00 followed by a call at 07:30 the next
        /// day (23.5 hours later) clears the cache and reloads it.
        /// </summary>
        private static Hashtable GetADSIResult()
        {
            lock (m_ADSIResults)
            {
                TimeSpan ts = (DateTime.Now - lastUpdated);
                if (ts.TotalHours >= UpdateThresholdInHour)
                {
                    m_ADSIResults.Clear();
                }


                if (m_ADSIResults.Count == 0)
                {
                    // After each failed attempt the thread sleeps 1000 ms, including after the
                    // third. Three failures therefore hold the lock for about three seconds and
                    // block every other scanner calling this method.
                    for (int retry = 0; retry < 3; retry++)//retry 3 times
                    {
                        // A failed attempt may still have cached some entries before its
                        // exception. The next attempt then adds only names that are not yet
                        // present.
                        if (ADSIPreScan()) break; //successfully done the prescan
                        else
                        {
                            if (logger.IsDebugEnabled)
                                logger.DebugFormat("ADSIPreScan failed, retry {0}", retry);
                            System.Threading.Thread.Sleep(1000);
                        }
                    }
                }

                // The timestamp is updated even when every attempt failed. The cache stays empty
                // in that case, so the Count check still triggers a new prescan on the next call.
                lastUpdated = DateTime.Now;
            }
            // The shared dictionary itself is returned, so callers read it outside the lock while
            // a later call may be clearing or filling it.
            return m_ADSIResults;
        }

        /// <summary>
        /// Prescan all computers and cache the results
        /// </summary>
        /// <returns>If the prescan is done successfully</returns>
        private static bool ADSIPreScan()
        {
            // Reads the domain's defaultNamingContext from rootDSE and searches that domain's
            // CN=Computers container for computer objects. Each computer that has both a name and
            // an operating system is cached. Null user name and password make DirectoryEntry bind
            // with the current process's security context. The result is true whenever the search
            // returns a collection, even if nothing was cached, and false on any exception.
            if (logger.IsDebugEnabled)
                logger.Debug("ADSI pre-scan started");

            string domain;
            bool result = false;
            try
            {
                // get domain name
                using (DirectoryEntry rootDSE = new DirectoryEntry(DEFAULT_PROVIDER + DEFAULT_NAMINGCONTEXT, null, null, AuthenticationTypes.Secure))
                {
                    // If the attribute is missing, Value is null and ToString throws. The general
                    // catch below then turns this into a false result.
                    object defaultDomain = rootDSE.Properties[@"defaultNamingContext"].Value;
                    domain = defaultDomain.ToString();
                    if (logger.IsDebugEnabled)
                        logger.DebugFormat("ADSI pre-scan GetComputerAttributes: DirectoryEntry  DefaultDomain({0}):", domain);
                }

                using (DirectoryEntry Ent = new DirectoryEntry(@"LDAP://CN=Computers," + domain, null, null, AuthenticationTypes.Secure))
                {
                    DirectorySearcher Search = new DirectorySearcher(Ent);
                    Search.SearchScope = System.DirectoryServices.SearchScope.Subtree;
                    Search.Filter = @"(objectClass=computer)";

                    // add properties to be retrieved
                    Search.PropertiesToLoad.Add(@"Name");
                    // Only these attributes are requested, so each SearchResult carries just the
                    // name, OS, OS version and service pack.
                    Search.PropertiesToLoad.Add(@"operatingSystem");
                    Search.PropertiesToLoad.Add(@"operatingSystemVersion");
                    Search.PropertiesToLoad.Add(@"operatingSystemServicePack");

                    // get results and enumerate
                    SearchResultCollection results = Search.FindAll();

                    // A non-null collection counts as success even with zero entries.
                    // GetADSIResult then sees an empty cache and runs the prescan again on its
                    // next call.
                    if (results != null)
                    {
                        if (logger.IsDebugEnabled)
                            logger.DebugFormat("ADSI pre-scan retrieved {0} devices information", results.Count);

                        int count = 0;

                        foreach (SearchResult res in results)
                        {
                            string strNameVal = "";
                            string stOSVal = "";

                            // name of device
                            if (res.Properties.Contains(@"Name"))
                            {
                                // Only the first value of the multi-valued attribute is used.
                                strNameVal = res.Properties[@"Name"][0].ToString();
                            }

                            if (!string.IsNullOrEmpty(strNameVal))
                            {
                                // important to make sure the Name checks out
                                if (res.Properties.Contains(@"operatingSystem"))
                                {
                                    stOSVal = res.Properties[@"operatingSystem"][0].ToString();
                                }

                                // operating system
                                if (!string.IsNullOrEmpty(stOSVal))
                                {
                                    // NAME, OS and DOMAIN are always present in an entry.
                                    // OS_VERSION and OS_SP are added only when the directory
                                    // returned them, so readers must check for those keys.
                                    Dictionary<ADSI_ATTRIBUTES, string> attributes = new Dictionary<ADSI_ATTRIBUTES, string>();
                                    attributes.Add(ADSI_ATTRIBUTES.NAME, strNameVal);
                                    attributes.Add(ADSI_ATTRIBUTES.OS, stOSVal);
                                    attributes.Add(ADSI_ATTRIBUTES.DOMAIN, domain);

                                    // os version
                                    if (res.Properties.Contains(@"operatingSystemVersion"))
                                    {
                                        string strOSVersion = res.Properties[@"operatingSystemVersion"][0].ToString();
                                        attributes.Add(ADSI_ATTRIBUTES.OS_VERSION, strOSVersion);
                                    }

                                    // os service pack version
                                    if (res.Properties.Contains(@"operatingSystemServicePack"))
                                    {
                                        string strSPVersion = res.Properties[@"operatingSystemServicePack"][0].ToString();
                                        attributes.Add(ADSI_ATTRIBUTES.OS_SP, strSPVersion);
                                    }

                                    // Keys are lower-cased, so lookups must lower-case the host
                                    // name too. When two results share a name, the first is kept
                                    // and count includes only the entries actually added.
                                    if (!m_ADSIResults.ContainsKey(strNameVal.ToLower()))
                                    {
                                        m_ADSIResults.Add(strNameVal.ToLower(), attributes);
                                        count++;
                                    }

                                    if (logger.IsDebugEnabled)
                                        logger.DebugFormat("ADSI pre-scan {0}th device GetComputerAttributes: Name({1}), OS({2})", count, strNameVal, attributes[ADSI_ATTRIBUTES.OS]);
                                }
                            }
                        }

                        if (logger.IsDebugEnabled)
                            logger.DebugFormat("ADSI pre-scan cached {0} devices information", m_ADSIResults.Count);

                        result = true;
                    }
                    else
                    {
                        if (logger.IsDebugEnabled)
                            logger.Debug("ADSI pre-scan retrieved 0 devices information");
                    }
                }
            }
            catch (DirectoryServicesCOMException e)
            {
                // Both catch blocks log and return false, and the retry loop in GetADSIResult
                // decides whether to try again. The general handler reuses the COM-exception
                // wording in its log text.
                if (logger.IsDebugEnabled)
                    logger.DebugFormat("ADSI pre-scan: DirectoryServicesCOMException {0}", e.ToString());

                result = false;
            }
            //Any other exception that could cause failure
            catch (Exception ex)
            {
                if (logger.IsDebugEnabled)
                    logger.DebugFormat("ADSI pre-scan: DirectoryServicesCOMException {0}", ex.ToString());

                result = false;
            }
            return result;
        }

        #endregion

        /// <summary>
        /// Constructor for NAAssetScanner class.
        /// Assigns class variables for port to be scanned, 
        /// snmp mibs, thread timeout etc. 
        /// </summary>
        /// <param name="ipaddr">
        /// IP Address
        /// </param>
        /// <param name="ports">
        /// Ports to be scanned
        /// </param>
        /// <param name="miboids">
        /// Mib Oids to be queried.
        /// </param>
        /// <param name="prop">
        /// Custom properties which are port specific.
        /// </param>
        public NAAssetScanner(System.Net.IPAddress ipaddr, T_DiscoverService[] ports, ArrayList miboids, Hashtable prop, string scheduletype)
        {
            // ipaddr must not be null, because ToString is called on it before anything else.
            m_ScanIP = ipaddr.ToString();
            m_ipaddr = ipaddr;
            m_ports = ports;
            m_miboids = miboids;
            m_prop = prop;

            // The order matters. InitializeScanProperty reads m_prop, which is assigned just
            // above, and it may test SNMP profiles against the target, so the constructor does not
            // return until that search finishes.
            InitializeConfiguration();
            InitializeScanProperty();
            // Created with only a callback, the timer has an infinite due time and does not fire
            // until Change gives it a schedule.
            m_Timer = new Timer(OnTimerEvent);
            // MaxThreadLiveTime is in minutes. For example, 30 becomes 30 × 60 × 1000 = 1,800,000
            // ms. Values above 35,791 minutes overflow int.
            m_MaxLiveTime = DiscoveryConfig.Instance.MaxThreadLiveTime * 60 * 1000;
            //Add for ESX upgrade
            this.Scheduletype = scheduletype;

            if (logger.IsDebugEnabled)
                logger.DebugFormat("NAAssetScanner {0} Constructor, ScheduleType : {1}", this.m_ScanIP, this.Scheduletype);
        }

        /// <summary>
        /// This does the same as the constructor above, except that createTimer = false leaves
        /// m_Timer null, so no timeout callback can be scheduled. Calls with exactly five arguments
        /// bind to the first constructor, because C# overload resolution prefers a candidate that
        /// needs no default arguments.
        /// </summary>
        public NAAssetScanner(System.Net.IPAddress ipaddr, T_DiscoverService[] ports, ArrayList miboids, Hashtable prop, string scheduletype, bool createTimer = true)
        {
            m_ScanIP = ipaddr.ToString();
            m_ipaddr = ipaddr;
            m_ports = ports;
            m_miboids = miboids;
            m_prop = prop;

            InitializeConfiguration();
            InitializeScanProperty();
            if (createTimer)
            {
                m_Timer = new Timer(OnTimerEvent);
            }
            m_MaxLiveTime = DiscoveryConfig.Instance.MaxThreadLiveTime * 60 * 1000;
            //Add for ESX upgrade
            this.Scheduletype = scheduletype;

            if (logger.IsDebugEnabled)
                logger.DebugFormat("NAAssetScanner {0} Constructor, ScheduleType : {1}", this.m_ScanIP, this.Scheduletype);
        }

        /// <summary>
        /// Every field keeps its initializer here: no target address, empty credentials, SNMP
        /// disabled, no timer, and m_MaxLiveTime at 3,600,000.
        /// </summary>
        public NAAssetScanner()
        {

        }
        /// <summary>
        /// Initialize Configuration.
        /// </summary>
        private void InitializeConfiguration()
        {
            //Get discovery config value
            if (CredentialsConfig.Instance.AgentUserName != null)
                m_wmiUserName = CredentialsConfig.Instance.AgentUserName;

            // Each credential is copied only when the configured value is non-null. A missing
            // setting therefore reaches the probes as "" rather than null.
            if (CredentialsConfig.Instance.AgentPassword != null)
                m_wmiPassword = CredentialsConfig.Instance.AgentPassword;

            if (CredentialsConfig.Instance.AMTUserName != null)
                m_AMTUserName = CredentialsConfig.Instance.AMTUserName;

            if (CredentialsConfig.Instance.AMTPassword != null)
                m_AMTPassword = CredentialsConfig.Instance.AMTPassword;
        }
        /// <summary>
        /// Initialize Scan property.
        /// </summary>
        public void InitializeScanProperty()
        {
            // This placeholder is overwritten by the out argument of each
            // checkSnmpSuccessfulConfiguration call.
            SnmpProperties snmpPropTemp = new SnmpProperties();

            // With no property table, SNMP stays disabled and snmpCfg keeps the defaults of a
            // fresh SnmpProperties.
            if (m_prop == null) return;

            if (m_prop.Contains(@"SNMPEnabled"))
            {
                // bool.Parse accepts "true" or "false" in any letter case and throws
                // FormatException for anything else. The cast throws if the stored value is not a
                // string. Either exception propagates out of the constructor.
                m_isSnmpEnabled = bool.Parse((string)m_prop[@"SNMPEnabled"]);
            }

            if (m_isSnmpEnabled == false)
            {
                if (logger.IsDebugEnabled)
                    logger.DebugFormat("SNMP is not enabled. Return from InitializingScanProperty.");
                return;
            }

            // Presence is tested with the literal key, but the value is read through
            // Keys.SNMP_DISCOVERYCONFIG, so both must name the same entry. The value must be a
            // List<SnmpDiscoveryConfig>; a null value makes list.Count throw.
            if (m_prop.Contains(@"SNMPDiscoveryConfig"))
            {
                List<SnmpDiscoveryConfig> list = (List<SnmpDiscoveryConfig>)m_prop[Keys.SNMP_DISCOVERYCONFIG];


                if (logger.IsDebugEnabled)
                    logger.DebugFormat("Number of discoveryconfig found: [{0}]", list.Count);

                // Three passes build a list ordered v3, then v2, then v1, keeping the original
                // order within each version. Profiles with any other Version string are dropped.
                // For example, [v1 A, v3 B, v2 C, v3 D] becomes [B, D, C, A].
                List<SnmpDiscoveryConfig> sortedList = new List<SnmpDiscoveryConfig>();

                //Sort the list to create a new list where all the snmpv3UserNames are added first
                //then v2 communities next then v1 communities

                foreach (SnmpDiscoveryConfig cfg in list.ToArray())
                {
                    if (cfg.Version == "3")
                    {
                        sortedList.Add(cfg);

                        if (logger.IsDebugEnabled)
                            logger.DebugFormat("v3 username sorted  : [{0}]", cfg.snmpV3Properties.snmpV3UserName);
                    }
                }


                if (logger.IsDebugEnabled)
                    logger.DebugFormat("Number of v3 discoveryconfig found: [{0}]", sortedList.Count);

                foreach (SnmpDiscoveryConfig cfg in list.ToArray())
                {
                    if (cfg.Version == "2")
                    {
                        sortedList.Add(cfg);

                        if (logger.IsDebugEnabled)
                            logger.DebugFormat("v2 Community sorted  : [{0}]", "****");
                    }
                }

                if (logger.IsDebugEnabled)
                    logger.DebugFormat("Number of v2+v3 discoveryconfig found: [{0}]", sortedList.Count);

                foreach (SnmpDiscoveryConfig cfg in list.ToArray())
                {
                    if (cfg.Version == "1")
                    {
                        sortedList.Add(cfg);

                        if (logger.IsDebugEnabled)
                            logger.DebugFormat("v1 Community sorted  : [{0}]", "****");
                    }
                }


                if (logger.IsDebugEnabled)
                    logger.DebugFormat("Number of v1+v2+v3 discoveryconfig found: [{0}]", sortedList.Count);

                // sortedList comes from list, so an empty list leaves nothing to try and the
                // method falls through to its end.
                if (list.Count > 0)
                {
                    // The loop variable hides the snmpDiscoveryConfig field of the same name, so
                    // this block reads only the local profile.
                    foreach (SnmpDiscoveryConfig snmpDiscoveryConfig in sortedList.ToArray())
                    {

                        if (logger.IsDebugEnabled)
                            logger.DebugFormat("snmpDiscoveryConfig.Version: {0}", snmpDiscoveryConfig.Version);

                        // Every candidate is written into the same snmpCfg object. Fields set by
                        // an earlier failed candidate, such as v3 values while a v2 profile is
                        // being tested, stay in place.
                        if (snmpDiscoveryConfig.Version == "3")
                        {

                            if (logger.IsDebugEnabled)
                                logger.DebugFormat("Preparing to check ProfileID: [{0}] ProfileName[{1}]", snmpDiscoveryConfig.ID, snmpDiscoveryConfig.Name);

                            snmpCfg.v3.snmpV3UserName = snmpDiscoveryConfig.snmpV3Properties.snmpV3UserName;

                            if (logger.IsDebugEnabled)
                                logger.DebugFormat("snmpV3Properties.snmpV3UserName: [{0}]", snmpDiscoveryConfig.snmpV3Properties.snmpV3UserName);

                            snmpCfg.v3.snmpContextName = snmpDiscoveryConfig.snmpV3Properties.snmpContextName;

                            if (logger.IsDebugEnabled)
                                logger.DebugFormat("snmpV3Properties.snmpContextName: [{0}]", snmpDiscoveryConfig.snmpV3Properties.snmpContextName);

                            snmpCfg.v3.snmpV3AuthType = snmpDiscoveryConfig.snmpV3Properties.snmpV3AuthType;

                            if (logger.IsDebugEnabled)
                                logger.DebugFormat("snmpV3Properties.snmpV3AuthType: [{0}]", snmpDiscoveryConfig.snmpV3Properties.snmpV3AuthType);

                            // The authentication and encryption passwords are copied like the
                            // other v3 fields but are never logged.
                            snmpCfg.v3.snmpV3AuthPassword = snmpDiscoveryConfig.snmpV3Properties.snmpV3AuthPassword;

                            snmpCfg.v3.snmpV3EncryptionType = snmpDiscoveryConfig.snmpV3Properties.snmpV3EncryptionType;

                            if (logger.IsDebugEnabled)
                                logger.DebugFormat("snmpV3Properties.snmpV3EncryptionType: [{0}]", snmpDiscoveryConfig.snmpV3Properties.snmpV3EncryptionType);
                            snmpCfg.v3.snmpV3EncryptionPassword = snmpDiscoveryConfig.snmpV3Properties.snmpV3EncryptionPassword;

                            snmpCfg.v3.snmpV3Port = snmpDiscoveryConfig.snmpV3Properties.snmpV3Port;

                            if (logger.IsDebugEnabled)
                                logger.DebugFormat("snmpV3Properties.snmpV3Port: [{0}]", snmpDiscoveryConfig.snmpV3Properties.snmpV3Port);

                            snmpCfg.v3.snmpV3Retry = snmpDiscoveryConfig.snmpV3Properties.snmpV3Retry;

                            if (logger.IsDebugEnabled)
                                logger.DebugFormat("snmpV3Properties.snmpV3Retry: [{0}]", snmpDiscoveryConfig.snmpV3Properties.snmpV3Retry);

                            snmpCfg.v3.snmpV3Timeout = snmpDiscoveryConfig.snmpV3Properties.snmpV3Timeout;

                            if (logger.IsDebugEnabled)
                                logger.DebugFormat("snmpV3Properties.snmpV3Timeout: [{0}]", snmpDiscoveryConfig.snmpV3Properties.snmpV3Timeout);

                            // The first profile that checkSnmpSuccessfulConfiguration accepts
                            // wins. Its returned object becomes snmpCfg and the method returns, so
                            // later profiles are never tested.
                            if (checkSnmpSuccessfulConfiguration(3, snmpCfg, out snmpPropTemp))
                            {
                                logger.InfoFormat("Found successful snmpv3 context [{0}] user [{1}]", snmpPropTemp.v3.snmpContextName, snmpPropTemp.v3.snmpV3UserName);
                                logger.InfoFormat("                 Profile ID [{0}] ProfileName [{1}]", snmpDiscoveryConfig.ID, snmpDiscoveryConfig.Name);

                                snmpCfg.SNMPVersion = "3";

                                snmpCfg.validProperties = true;

                                snmpCfg = snmpPropTemp;
                                return;
                            }
                            else
                                snmpCfg.validProperties = false;
                        }
                        else if (snmpDiscoveryConfig.Version == "1" || snmpDiscoveryConfig.Version == "2")
                        {
                            if (logger.IsDebugEnabled)
                                logger.DebugFormat("Preparing to check ProfileID: [{0}] ProfileName[{1}]", snmpDiscoveryConfig.ID, snmpDiscoveryConfig.Name);

                            // The community string is always masked as "****" in the log output.
                            snmpCfg.SNMPCommunity = snmpDiscoveryConfig.snmpV1V2Properties.SNMPCommunity;

                            if (logger.IsDebugEnabled)
                                logger.DebugFormat("snmpV1V2Properties.SNMPCommunity: [{0}]", "****");
                            snmpCfg.SNMPPort = snmpDiscoveryConfig.snmpV1V2Properties.SNMPPort;

                            if (logger.IsDebugEnabled)
                                logger.DebugFormat("snmpV1V2Properties.SNMPPort: [{0}]", snmpDiscoveryConfig.snmpV1V2Properties.SNMPPort);

                            snmpCfg.SNMPRetry = snmpDiscoveryConfig.snmpV1V2Properties.SNMPRetry;

                            if (logger.IsDebugEnabled)
                                logger.DebugFormat("snmpV1V2Properties.SNMPRetry: [{0}]", snmpDiscoveryConfig.snmpV1V2Properties.SNMPRetry);
                            snmpCfg.SNMPVersion = snmpDiscoveryConfig.Version;

                            if (logger.IsDebugEnabled)
                                logger.DebugFormat("snmpCfg.SNMPVersion: [{0}]", snmpCfg.SNMPVersion);

                            if (logger.IsDebugEnabled)
                                logger.DebugFormat("SNMP Version: [{0}]", snmpDiscoveryConfig.Version);

                            snmpCfg.SNMPTimeout = snmpDiscoveryConfig.snmpV1V2Properties.SNMPTimeout;

                            if (logger.IsDebugEnabled)
                                logger.DebugFormat("snmpCfg.SNMPTimeout: [{0}]", snmpCfg.SNMPTimeout);

                            if (logger.IsDebugEnabled)
                                logger.DebugFormat("SNMP Version: [{0}]", snmpDiscoveryConfig.Version);


                            // Version 1 and version 2 profiles both pass 2 here. The actual
                            // version is carried in snmpCfg.SNMPVersion, which is set from the
                            // profile above.
                            if (checkSnmpSuccessfulConfiguration(2, snmpCfg, out snmpPropTemp))
                            {
                                logger.InfoFormat("Found successful snmpv1/2 version [{0}] community [{1}] SNMPPort[{2}]", snmpPropTemp.SNMPVersion, "****", snmpPropTemp.SNMPPort);
                                logger.InfoFormat("                 Profile ID [{0}] ProfileName [{1}]", snmpDiscoveryConfig.ID, snmpDiscoveryConfig.Name);

                                snmpCfg.SNMPVersion = snmpDiscoveryConfig.Version;
                                snmpCfg.validProperties = true;

                                snmpCfg = snmpPropTemp;
                                return;
                            }
                            else
                                snmpCfg.validProperties = false;
                        }
                    }
                }
            }
            // If no profile succeeds, snmpCfg keeps the values of the last profile tried with
            // validProperties false, and m_isSnmpEnabled stays true.
            return;
        }

        /// <summary>
        /// Maps the text ignoring case: "md5" gives MD5 and "Sha1" gives SHA1. Null or any unlisted
        /// name, such as "SHA-256", falls back to NONE.
        /// </summary>
        public SNMPAuth checkAuthType(string authType)
        {
            if (authType != null)
            {
                if (authType.Equals(@"NONE", StringComparison.OrdinalIgnoreCase))
                    return SNMPAuth.NONE;
                else if (authType.Equals(@"MD5", StringComparison.OrdinalIgnoreCase))
                    return SNMPAuth.MD5;
                else if (authType.Equals(@"SHA1", StringComparison.OrdinalIgnoreCase))
                    return SNMPAuth.SHA1;
                else
                    return SNMPAuth.NONE;
            }
            else
                return SNMPAuth.NONE;
        }

        /// <summary>
        /// The names must contain the space: "aes 128" gives AES128, while "AES128" is unrecognised
        /// and returns NONE, as does null.
        /// </summary>
        public SNMPPriv checkEncruptType(string encrruptType)
        {
            if (encrruptType != null)
            {
                if (encrruptType.Equals(@"NONE", StringComparison.OrdinalIgnoreCase))
                    return SNMPPriv.NONE;
                else if (encrruptType.Equals(@"DES 56", StringComparison.OrdinalIgnoreCase))
                    return SNMPPriv.DES56;
                else if (encrruptType.Equals(@"AES 128", StringComparison.OrdinalIgnoreCase))
                    return SNMPPriv.AES128;
                else if (encrruptType.Equals(@"AES 192", StringComparison.OrdinalIgnoreCase))
                    return SNMPPriv.AES192;
                else if (encrruptType.Equals(@"AES 256", StringComparison.OrdinalIgnoreCase))
                    return SNMPPriv.AES256;
                else
                    return SNMPPriv.NONE;
            }
            else
                return SNMPPriv.NONE;
        }
        /// <summary>
        /// purpose :INFRA-953
        /// Decides about the authentication and privacy types to be used for v3 SNMP packets
        /// </summary>
        /// <param name="v3">
        /// v3 SNMP properties
        /// </param>
        /// <returns>
        /// of type SNMPV3SecurityOption
        /// </returns>
        public SNMPv3SecurityOption authPrivToUse(SNMPV3Properties v3)
        {
            //AUTH_NOPRIV = auth, authentication only
            //AUTH_PRIV = authPriv , authentication and encryption
            SNMPv3SecurityOption authPrivOption = SNMPv3SecurityOption.AUTH_PRIV;
            // Authentication type "none" decides the result whatever the encryption type is.
            // Otherwise encryption "none" gives AUTH_NO_PRIV and anything else gives AUTH_PRIV;
            // for example, MD5 with "AES 128" gives AUTH_PRIV. Unlike checkAuthType, a null auth
            // type, or a null encryption type once auth is not "none", throws here.
            if (v3.snmpV3AuthType.ToLower().Equals("none"))
            {
                authPrivOption = SNMPv3SecurityOption.NO_AUTH_NO_PRIV;
            }
            else
            {
                if (v3.snmpV3EncryptionType.ToLower().Equals("none"))
                {
                    authPrivOption = SNMPv3SecurityOption.AUTH_NO_PRIV;
                }
                else
                {
                    authPrivOption = SNMPv3SecurityOption.AUTH_PRIV;
                }
            }
            return authPrivOption;
        }
    }
}
