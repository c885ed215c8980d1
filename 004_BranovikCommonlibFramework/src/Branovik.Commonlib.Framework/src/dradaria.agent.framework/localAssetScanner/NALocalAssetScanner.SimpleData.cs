/*
 * Collects a small set of local asset data and either queues it for submission or hands it back to
 * the caller. One path takes the SNMP credential sets from a task's discovery profile, tries
 * version 3 entries first, then version 2, then version 1, and queues one "snmpdiscoveryresult"
 * table under the task's job id for the first set that works. The other builds the periodic simple
 * scan: the logged-in user, compared with the user stored in DiscoveryConfig to decide whether to
 * send, plus an optional backup-job table from WMI, the pending-reboot state and an optional asset
 * tag. Shared state carries between calls through snmpCfgProp, the restarted flag and
 * DiscoveryConfig.Save. The remaining helpers map numeric codes to names and read a license type
 * from a text file.
 */
using dradaria.agent.framework.AssetDiscovery;
using dradaria.agent.framework.Configuration;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;
using dradaria.agent.framework.wmi.common;
using log4net.Repository.Hierarchy;
using NCentralAssetTag;
using SnmpComp;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace dradaria.agent.framework.localAssetScanner
{
    public partial class NALocalAssetScanner: IDTORequestProvider
    {
        /**
         *  Determine snmp configurations
         */
        public void CheckSubmitSNMPProfile(DTORequest taskParameters)
        {
            // Orders the profile's SNMP configs by version, copies each into the instance member
            // snmpCfgProp and tests it with checkAgentSnmpSuccessfulConfiguration, stopping at the
            // first success. This method does not reset snmpCfgProp, so when the profile has no
            // "SNMPDiscoveryConfig" entry, whether anything is submitted depends on the
            // validProperties value snmpCfgProp already holds on entry.
            AssetDiscovery.SnmpProperties snmpAddProp = new AssetDiscovery.SnmpProperties();

            if (logger.IsDebugEnabled) { logger.DebugFormat("NALocalAssetScanner CheckSubmitSNMPProfile started"); }

            Hashtable nhTaskParam = taskParameters.getTaskParameter();
            // Requires the task to carry a Hashtable under ASSET_DISCO_PROPERTY; a missing entry
            // yields null here, and the ContainsKey call below would then throw.
            Hashtable propertyHash = (Hashtable)nhTaskParam[Keys.ASSET_DISCO_PROPERTY];

            // Get SNMP config info in profile in priority order.
            if (propertyHash.ContainsKey("SNMPDiscoveryConfig"))
            {

                logger.DebugFormat("PopulateSNMPInterfaceInfo : SNMPDiscoveryConfig");
                // The presence test above uses the literal "SNMPDiscoveryConfig" while the read
                // uses Keys.SNMP_DISCOVERYCONFIG, so the two must name the same entry for the cast
                // to find the list.
                List<SnmpDiscoveryConfig> snmpDiscoveryConfigArray = (List<SnmpDiscoveryConfig>)propertyHash[Keys.SNMP_DISCOVERYCONFIG];

                if (logger.IsDebugEnabled) { logger.DebugFormat("Number of discoveryconfig found: [{0}]", snmpDiscoveryConfigArray.Count); }

                // Built in three passes over the profile list: every "3" entry, then every "2",
                // then every "1", each pass keeping profile order. Example: [v1 A, v3 B, v2 C, v3
                // D] becomes [B, D, C, A]. An entry whose Version is any other string, or null, is
                // dropped and never tried.
                List<SnmpDiscoveryConfig> snmpDiscoveryConfigSortedList = new List<SnmpDiscoveryConfig>();

                foreach (SnmpDiscoveryConfig snmpDiscoveryConfig in snmpDiscoveryConfigArray.ToArray<SnmpDiscoveryConfig>())
                {
                    if (snmpDiscoveryConfig.Version == "3")
                    {
                        snmpDiscoveryConfigSortedList.Add(snmpDiscoveryConfig);
                        if (logger.IsDebugEnabled) { logger.DebugFormat("v3 username sorted  : [{0}]", snmpDiscoveryConfig.snmpV3Properties.snmpV3UserName); }
                    }
                }

                
                if (logger.IsDebugEnabled) { logger.DebugFormat("Number of v3 discoveryconfig found: [{0}]", snmpDiscoveryConfigSortedList.Count); }
                
                foreach (SnmpDiscoveryConfig snmpDiscoveryConfig in snmpDiscoveryConfigArray.ToArray<SnmpDiscoveryConfig>())
                {
                    if (snmpDiscoveryConfig.Version == "2")
                    {
                        snmpDiscoveryConfigSortedList.Add(snmpDiscoveryConfig);
                        if (logger.IsDebugEnabled) { logger.DebugFormat("v2 Community sorted  : [{0}]", "********"); }
                    }
                }

                if (logger.IsDebugEnabled) { logger.DebugFormat("Number of v2+v3 discoveryconfig found: [{0}]", snmpDiscoveryConfigSortedList.Count); }

                foreach (SnmpDiscoveryConfig snmpDiscoveryConfig in snmpDiscoveryConfigArray.ToArray<SnmpDiscoveryConfig>())
                {
                    if (snmpDiscoveryConfig.Version == "1")
                    {
                        snmpDiscoveryConfigSortedList.Add(snmpDiscoveryConfig);
                        if (logger.IsDebugEnabled) { logger.DebugFormat("v1 Community sorted  : [{0}]", "********"); }
                    }
                }

                if (logger.IsDebugEnabled) { logger.DebugFormat("Number of v1+v2+v3 discoveryconfig found: [{0}]", snmpDiscoveryConfigSortedList.Count); }

                // The guard counts the unsorted list; if it holds only unrecognised versions the
                // sorted list is empty and the loop below simply makes no attempts.
                if (snmpDiscoveryConfigArray.Count > 0)
                {   
                    
                    // Each failed attempt sets validProperties to false and moves on, so when
                    // every candidate fails the flag ends false and nothing is submitted. The
                    // first success ends the loop via break.
                    foreach (SnmpDiscoveryConfig snmpDiscoveryConfig in snmpDiscoveryConfigSortedList.ToArray<SnmpDiscoveryConfig>())
                    {
                        if (logger.IsDebugEnabled) { logger.DebugFormat("snmpDiscoveryConfig.Version: {0}", snmpDiscoveryConfig.Version); }

                        if (snmpDiscoveryConfig.Version == "3")
                        {
                            // Every v3 field of the candidate is copied into snmpCfgProp.v3 before
                            // the test, overwriting whatever an earlier candidate left there, so
                            // the test always sees exactly this entry's credentials.
                            snmpCfgProp.v3.snmpV3UserName = snmpDiscoveryConfig.snmpV3Properties.snmpV3UserName;
                            if (logger.IsDebugEnabled) { logger.DebugFormat("snmpV3Properties.snmpV3UserName: [{0}]", snmpDiscoveryConfig.snmpV3Properties.snmpV3UserName); }

                            snmpCfgProp.v3.snmpContextName = snmpDiscoveryConfig.snmpV3Properties.snmpContextName;
                            if (logger.IsDebugEnabled) { logger.DebugFormat("snmpV3Properties.snmpContextName: [{0}]", snmpDiscoveryConfig.snmpV3Properties.snmpContextName); }

                            snmpCfgProp.v3.snmpV3AuthType = snmpDiscoveryConfig.snmpV3Properties.snmpV3AuthType;
                            if (logger.IsDebugEnabled) { logger.DebugFormat("snmpV3Properties.snmpV3AuthType: [{0}]", snmpDiscoveryConfig.snmpV3Properties.snmpV3AuthType); }

                            snmpCfgProp.v3.snmpV3AuthPassword = snmpDiscoveryConfig.snmpV3Properties.snmpV3AuthPassword;
                            if (logger.IsDebugEnabled) { logger.DebugFormat("snmpV3Properties.snmpV3AuthPassword: [{0}]", "********"); }

                            snmpCfgProp.v3.snmpV3EncryptionType = snmpDiscoveryConfig.snmpV3Properties.snmpV3EncryptionType;
                            if (logger.IsDebugEnabled) { logger.DebugFormat("snmpV3Properties.snmpV3EncryptionType: [{0}]", snmpDiscoveryConfig.snmpV3Properties.snmpV3EncryptionType); }

                            snmpCfgProp.v3.snmpV3EncryptionPassword = snmpDiscoveryConfig.snmpV3Properties.snmpV3EncryptionPassword;
                            if (logger.IsDebugEnabled) { logger.DebugFormat("snmpV3Properties.snmpV3EncryptionPassword: [{0}]", "********"); }

                            snmpCfgProp.v3.snmpV3Port = snmpDiscoveryConfig.snmpV3Properties.snmpV3Port;
                            if (logger.IsDebugEnabled) { logger.DebugFormat("snmpV3Properties.snmpV3Port: [{0}]", snmpDiscoveryConfig.snmpV3Properties.snmpV3Port); }

                            snmpCfgProp.v3.snmpV3Retry = snmpDiscoveryConfig.snmpV3Properties.snmpV3Retry;
                            if (logger.IsDebugEnabled) { logger.DebugFormat("snmpV3Properties.snmpV3Retry: [{0}]", snmpDiscoveryConfig.snmpV3Properties.snmpV3Retry); }

                            snmpCfgProp.v3.snmpV3Timeout = snmpDiscoveryConfig.snmpV3Properties.snmpV3Timeout;
                            if (logger.IsDebugEnabled) { logger.DebugFormat("snmpV3Properties.snmpV3Timeout: [{0}]", snmpDiscoveryConfig.snmpV3Properties.snmpV3Timeout); }

                            // On success, snmpCfgProp is replaced by the object the check returned
                            // through snmpAddProp, so the reporting block below reads SNMPVersion,
                            // validProperties and the port, retry and timeout from that object
                            // rather than from the two fields set just before the replacement.
                            if (checkAgentSnmpSuccessfulConfiguration(3, snmpCfgProp, out snmpAddProp))
                            {
                                logger.InfoFormat("Found successful snmpv3 conetxt [{0}] user [{1}]", snmpAddProp.v3.snmpContextName, snmpAddProp.v3.snmpV3UserName);

                                snmpCfgProp.SNMPVersion = "3";
                                snmpCfgProp.validProperties = true;
                                snmpCfgProp = snmpAddProp;
                                
                                break;
                            }
                            else
                            {
                                snmpCfgProp.validProperties = false;
                            }
                        }
                        else if (snmpDiscoveryConfig.Version == "1" || snmpDiscoveryConfig.Version == "2")
                        {
                            // Versions 1 and 2 share one branch and are both tested with the value
                            // 2; SNMPVersion is copied from snmpV1V2Properties, while the debug
                            // line prints the outer Version.
                            snmpCfgProp.SNMPCommunity = snmpDiscoveryConfig.snmpV1V2Properties.SNMPCommunity;
                            if (logger.IsDebugEnabled) { logger.DebugFormat("snmpV1V2Properties.SNMPCommunity: [{0}]", "********"); }

                            snmpCfgProp.SNMPPort = snmpDiscoveryConfig.snmpV1V2Properties.SNMPPort;
                            if (logger.IsDebugEnabled) { logger.DebugFormat("snmpV1V2Properties.SNMPPort: [{0}]", snmpDiscoveryConfig.snmpV1V2Properties.SNMPPort); }

                            snmpCfgProp.SNMPRetry = snmpDiscoveryConfig.snmpV1V2Properties.SNMPRetry;
                            if (logger.IsDebugEnabled) { logger.DebugFormat("snmpV1V2Properties.SNMPRetry: [{0}]", snmpDiscoveryConfig.snmpV1V2Properties.SNMPRetry); }

                            snmpCfgProp.SNMPVersion = snmpDiscoveryConfig.snmpV1V2Properties.SNMPVersion;
                            if (logger.IsDebugEnabled) { logger.DebugFormat("SNMP Version: [{0}]", snmpDiscoveryConfig.Version); }

                            snmpCfgProp.SNMPTimeout = snmpDiscoveryConfig.snmpV1V2Properties.SNMPTimeout;
                            if (logger.IsDebugEnabled) { logger.DebugFormat("snmpCfgProp.SNMPTimeout: [{0}]", snmpCfgProp.SNMPTimeout); }

                            // Same replacement as in the v3 branch: after a success the returned
                            // object becomes snmpCfgProp and its values are the ones reported.
                            if (checkAgentSnmpSuccessfulConfiguration(2, snmpCfgProp, out snmpAddProp))
                            {
                                logger.InfoFormat("Found successful snmpv1/2 version [{0}] community [{1}] SNMPPort[{2}]", snmpAddProp.SNMPVersion, "********", snmpAddProp.SNMPPort);

                                snmpCfgProp.SNMPVersion = snmpDiscoveryConfig.Version;

                                snmpCfgProp.validProperties = true;
                                snmpCfgProp = snmpAddProp;

                                break;
                            }
                            else
                            {
                                snmpCfgProp.validProperties = false;
                            }
                        }
                    }
                }
            }
            

            if (logger.IsDebugEnabled)
            {
                logger.DebugFormat("Populate Successful SNMP profile.");
            }

            // Populate SNMP discoveryresult
            List<T_CimData> tList = new List<T_CimData>();
            List<Dictionary<string, string>> snmpResults = new List<Dictionary<string, string>>();

            Dictionary<string, string> dictSNMPProfile;
  
            // A profile row is built and queued only when the chosen configuration is flagged
            // valid; otherwise only a debug line is written.
            if (snmpCfgProp.validProperties)
            {
                try
                {
                    dictSNMPProfile = new Dictionary<string, string>();

                    // Each version branch passes all seven credential names (community, userName,
                    // contextName, authType, authPassword, encryptionType, encryptionPassword),
                    // giving null for those that do not apply to that version. A SNMPVersion other
                    // than "1", "2" or "3" matches no case, so only version, port, retry and
                    // timeout are passed.
                    CimHelper.AddDataValue(dictSNMPProfile, "version", snmpCfgProp.SNMPVersion);

                    switch (snmpCfgProp.SNMPVersion)
                    {
                        case "1":
                        case "2":
                            CimHelper.AddDataValue(dictSNMPProfile, "community", snmpCfgProp.SNMPCommunity);

                            CimHelper.AddDataValue(dictSNMPProfile, "userName", null);
                            CimHelper.AddDataValue(dictSNMPProfile, "contextName", null);
                            CimHelper.AddDataValue(dictSNMPProfile, "authType", null);
                            CimHelper.AddDataValue(dictSNMPProfile, "authPassword", null);
                            CimHelper.AddDataValue(dictSNMPProfile, "encryptionType", null);
                            CimHelper.AddDataValue(dictSNMPProfile, "encryptionPassword", null);
                                                        
                            break;

                        case "3":
                            CimHelper.AddDataValue(dictSNMPProfile, "userName", snmpCfgProp.v3.snmpV3UserName);
                            CimHelper.AddDataValue(dictSNMPProfile, "contextName", snmpCfgProp.v3.snmpContextName);
                            CimHelper.AddDataValue(dictSNMPProfile, "authType", snmpCfgProp.v3.snmpV3AuthType);
                            CimHelper.AddDataValue(dictSNMPProfile, "authPassword", snmpCfgProp.v3.snmpV3AuthPassword);
                            CimHelper.AddDataValue(dictSNMPProfile, "encryptionType", snmpCfgProp.v3.snmpV3EncryptionType);
                            CimHelper.AddDataValue(dictSNMPProfile, "encryptionPassword", snmpCfgProp.v3.snmpV3EncryptionPassword);
                            CimHelper.AddDataValue(dictSNMPProfile, "community", null);
                                                        
                            break;
                    }

                    // Port, retry and timeout are always read from the top-level SNMPPort,
                    // SNMPRetry and SNMPTimeout fields, for version 3 as well, not from the v3
                    // sub-object filled above.
                    CimHelper.AddDataValue(dictSNMPProfile, "port", snmpCfgProp.SNMPPort.ToString());
                    CimHelper.AddDataValue(dictSNMPProfile, "retry", snmpCfgProp.SNMPRetry.ToString());
                    CimHelper.AddDataValue(dictSNMPProfile, "timeout", snmpCfgProp.SNMPTimeout.ToString());

                    snmpResults.Add(dictSNMPProfile);

                }
                catch (Exception ex)
                {
                    // An exception while building the row is logged only at debug level;
                    // snmpResults may then be empty, and the table below is still built and queued
                    // with no rows.
                    if (logger.IsDebugEnabled)
                    {
                        logger.DebugFormat("Exception : snmpResults [{0}]", ex);
                    }
                }
                CimHelper.AddCimDataTable(tList, "snmpdiscoveryresult", SnmpDiscoveryResultKeys.FIELDS, SnmpDiscoveryResultKeys.KEYS, snmpResults.ToArray());
                // The job id is unboxed straight to int, so the task must store it under
                // ASSET_DISCO_JOBID as a boxed int or this cast throws.
                int jobId = (int)nhTaskParam[Keys.ASSET_DISCO_JOBID];
                T_AssetData[] profile = new T_AssetData[] { CimHelper.CreateLocalAssetData(tList.ToArray(), null) };
                // The single asset, holding only the SNMP table, is queued with DataSender under
                // the same job id it carries in the response.
                DataSender.getInstance().EnqueueForSubmit(new DTOResponse(profile, jobId, false, string.Empty, true, taskParameters.GetSchdulerType()), jobId);
            }
            else
            {
                if(logger.IsDebugEnabled){ logger.DebugFormat("No successfully discovery SNMP profile will be submitted to DMS."); }
            }

            if (logger.IsDebugEnabled) { logger.DebugFormat("NALocalAssetScanner CheckSubmitSNMPProfile ended"); }

        }//end function

		private void FormatWMISimpleData(out T_AssetData asset, out bool sendResponse, bool firstScanAtStartUP)
		{
            List<T_CimData> assetResult = new List<T_CimData>();

            sendResponse = true;
            string curLoginUser = string.Empty;
			string curLoginDomain = string.Empty;
			bool curlStillLoggedIn = false;
			asset = null;

			try
			{
                GetLastLoggedInUser obj = new GetLastLoggedInUser(logger);
                string UNameWithDomain = obj.GetLoggedInUser(LOCALHOST);
				
                obj = null;

				if (logger.IsDebugEnabled) { logger.DebugFormat("FormatWMISimpleData: Current Logged In User: {0}", UNameWithDomain); }

                // Any character outside the range 0x20 to 0x7F, such as a tab or an accented
                // letter, throws into the outer catch, which drops the entire scan, not only the
                // user table. The check runs before the empty-name test below.
                if (System.Text.RegularExpressions.Regex.IsMatch(UNameWithDomain, @"[^\u0020-\u007F]"))
                {
                    throw new Exception("The username contains invalid characters.");
                }

				if (string.IsNullOrEmpty(UNameWithDomain))
				{
					// Logoff case: the stored name is reported with stillloggedin False and the
					// stored flag is cleared and saved, so the next empty result falls through to
					// the no-user branch instead of reporting the logoff again.
					if (!string.IsNullOrEmpty(DiscoveryConfig.Instance.LoggedInUserName) && DiscoveryConfig.Instance.UserLoggedIn)
					{
						curLoginUser = DiscoveryConfig.Instance.LoggedInUserName;
						curLoginDomain = DiscoveryConfig.Instance.LoggedInUserDomain;
                        DiscoveryConfig.Instance.UserLoggedIn = false;
                        DiscoveryConfig.Instance.Save();

                        sendResponse = true;

						if (logger.IsDebugEnabled)
						{
                            logger.DebugFormat("FormatWMISimpleData: {0}\\{1} has logged off.", curLoginDomain, curLoginUser);
						}
					}
					else
					{
						sendResponse = false;
						if (logger.IsDebugEnabled)
                        {
                            logger.Debug("FormatWMISimpleData: No user is logged in.");
						}
					}
				}
				else
				{
					curlStillLoggedIn = true;

					int intUName_DifPos = UNameWithDomain.LastIndexOf('\\');
					if (intUName_DifPos > 0)
					{
						curLoginDomain = UNameWithDomain.Substring(0, intUName_DifPos);
						curLoginUser = UNameWithDomain.Substring(intUName_DifPos + 1);

						if (logger.IsDebugEnabled) { logger.DebugFormat("FormatWMISimpleData: User is from domain {0}", curLoginDomain); }
					}
					else
					{
						curLoginUser = UNameWithDomain;
						curLoginDomain = Environment.MachineName;

						if (logger.IsDebugEnabled) { logger.Debug("FormatWMISimpleData: User is a local user."); }
					}



					// Both parts are compared ignoring case, and the stored flag must also be set,
					// so a user who logged off and back on is treated as a new login and saved
					// again.
					if (curLoginDomain.Equals(DiscoveryConfig.Instance.LoggedInUserDomain, StringComparison.OrdinalIgnoreCase) &&
						curLoginUser.Equals(DiscoveryConfig.Instance.LoggedInUserName, StringComparison.OrdinalIgnoreCase) &&
						DiscoveryConfig.Instance.UserLoggedIn)
					{
						sendResponse = true;

						if (logger.IsDebugEnabled)
						{
							logger.DebugFormat("FormatWMISimpleData: {0} is still logged in.", UNameWithDomain);
						}
					}
					else
					{
						// curlStillLoggedIn is always true on this branch, so the stored flag is
						// set, and the new user is saved before the table is built.
						DiscoveryConfig.Instance.LoggedInUserName = curLoginUser;
						DiscoveryConfig.Instance.LoggedInUserDomain = curLoginDomain;
						DiscoveryConfig.Instance.UserLoggedIn = curlStillLoggedIn;
						DiscoveryConfig.Instance.Save();

						sendResponse = true;

						if (logger.IsDebugEnabled)
						{
							logger.DebugFormat("FormatWMISimpleData: {0} has logged in.", UNameWithDomain);
						}
					}
				}

				// The user table is added when there is a user and sendResponse is true, or always
				// on the first scan at startup. In that first-scan case with nobody logged in and
				// nothing on record, empty strings are passed for username and userdomain and
				// "False" for stillloggedin.
				if ((!string.IsNullOrEmpty(curLoginUser) && sendResponse != false) || firstScanAtStartUP)
				{				
					Dictionary<string, string> data = new Dictionary<string, string>();
					CimHelper.AddDataValue(data, "username", curLoginUser);
					CimHelper.AddDataValue(data, "userdomain", curLoginDomain);
					CimHelper.AddDataValue(data, "stillloggedin", curlStillLoggedIn.ToString()); // We cannot depend on remote agent to determine this on server side, so the remote agent will submit this info                    
					CimHelper.AddCimDataTable(assetResult, "lastloggedinuser", LastLoginUserKeys.FIELDS, LastLoginUserKeys.KEYS, data);

					if (logger.IsDebugEnabled) { logger.Debug("FormatWMISimpleData: Formatting Current Logged In User asset data."); }
				}

                // Optional job discovery: an external script step runs first and a WMI query then
                // reads the job names, so the query only sees what is present in WMI once that
                // step finishes.
                if (DiscoveryConfig.Instance.runShadowProtectScript)
                {
                    if (logger.IsDebugEnabled) { logger.Debug(" - ShadowProtect Discovery - external script to populate ShadowProtect Jobs in WMI - start."); }
                    runShadowProtectDiscovery();
                    if (logger.IsDebugEnabled) { logger.Debug(" - ShadowProtect Discovery - external script to populate ShadowProtect Jobs in WMI - end."); }

                    bool foundSPJobs = false;
                    WMIConnection connection = new WMIConnection();
                    ArrayList list;
                    List<Dictionary<string, string>> SPJobResults = new List<Dictionary<string, string>>();

                    if (m_wmiProbe.ExecQuery(connection, NALADWmiProbe.WMI_QUERIES.WQL_ShadowProtectJobs, out list))
                    {
                        if (logger.IsDebugEnabled) { logger.DebugFormat("FormatWMISimpleData: query({0}) results({1}))", NALADWmiProbe.WMI_QUERIES.WQL_ShadowProtectJobs, "OK"); }
                        try
                        {
                            // Each row must carry a "Name" key; a missing key throws
                            // KeyNotFoundException into the catch below, and any jobs collected
                            // before it are kept and still reported, since foundSPJobs is already
                            // set.
                            foreach (Dictionary<string, string> ht in list)
                            {
                                string SPJobName = ht["Name"];
                                if (logger.IsDebugEnabled) { logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_ShadowProtectJobs found job: [{0}]", SPJobName); }

                                if (!string.IsNullOrEmpty(SPJobName))
                                {
                                    foundSPJobs = true;

                                    Dictionary<string, string> data = new Dictionary<string, string>();
                                    CimHelper.AddDataValue(data, "JobName", SPJobName);
                                    SPJobResults.Add(data);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            if (logger.IsErrorEnabled) { logger.ErrorFormat("PrepareData: Discover ShadowProtect jobs failed. Exception: {0}", e.ToString()); }
                        }
                    }
                    else
                    {
                        if (logger.IsDebugEnabled) { logger.DebugFormat("FormatWMISimpleData: query({0}) results({1}))", NALADWmiProbe.WMI_QUERIES.WQL_ShadowProtectJobs, "nOK"); }
                    }

                    // The jobs table is added only when at least one row had a non-empty name; an
                    // empty or failed query adds nothing.
                    if (foundSPJobs)
                    {
                        CimHelper.AddCimDataTable(assetResult, "ShadowProtectJobs", ShadowProtectBackupKeys.FIELDS, ShadowProtectBackupKeys.KEYS, SPJobResults);
                    }
                }



                try
                {
                    string pReason;
                    bool RebootRequired;
                    List<Dictionary<string, string>> RebootResults;
                    Dictionary<string, string> data;

                    // A non-empty pending-reboot reason is the sole test for RebootRequired. Both
                    // branches add one row with the same three names: when required, for example
                    // "True", the reason and the configured delay; otherwise "False", "" and "0".
                    pReason = ApplianceConfig.Instance.GetPendingReboots();
                    RebootRequired = !string.IsNullOrEmpty(pReason);

                    if (logger.IsDebugEnabled) { logger.Debug(" - Reboot Required discovery - start."); }
                    RebootResults = new List<Dictionary<string, string>>();
                    data = new Dictionary<string, string>();

                    if (RebootRequired)
                    {
                        DateTime RebootReqTS = ApplianceConfig.Instance.GetPendingRebootTS();
                        int RebootDelay = ApplianceConfig.Instance.GetRebootDelay();
                        bool ForceReboot = ApplianceConfig.Instance.ForceReboot;

                        CimHelper.AddDataValue(data, "RebootRequired", RebootRequired.ToString());
                        CimHelper.AddDataValue(data, "RebootReason", pReason);
                        CimHelper.AddDataValue(data, "RebootDelay", RebootDelay.ToString());
                        RebootResults.Add(data);
                    }
                    else
                    {
                        CimHelper.AddDataValue(data, "RebootRequired", RebootRequired.ToString());
                        CimHelper.AddDataValue(data, "RebootReason", "");
                        CimHelper.AddDataValue(data, "RebootDelay", "0");
                        RebootResults.Add(data);
                    }

                    CimHelper.AddCimDataTable(assetResult, "RebootRequired", RebootRequiredKeys.FIELDS, RebootRequiredKeys.KEYS, RebootResults);

                    if (logger.IsDebugEnabled) { logger.Debug(" - Reboot Required discovery - end."); }
                }
                catch (Exception e)
                {
                    if (logger.IsErrorEnabled) { logger.ErrorFormat("Caught exception collecting reboot required data: {0}", e.Message); }
                }

                //submit assetTag
                if (DiscoveryConfig.Instance.enableSimpleAssetTagCopy)
                {
                    // The copy result is only logged and does not affect sendResponse or the
                    // asset.
                    bool assetFileCopyResult = Utility.CopyAssetTagToWindowsTemp(logger);

                    if (logger.IsDebugEnabled) { logger.DebugFormat("FormatWMISimpleData: Copy asset file to windows temp result is [{0}]", assetFileCopyResult); }
                }
                else
                {
                    if (logger.IsDebugEnabled) { logger.DebugFormat("enableSimpleAssetTagCopy is [{0}]", DiscoveryConfig.Instance.enableSimpleAssetTagCopy); }
                }

                List<T_KeyValuePair> tKeyValuePairs = new List<T_KeyValuePair>();

                if (logger.IsDebugEnabled) { logger.DebugFormat("Application restarted is [{0}]", restarted); }

                // The tag is collected only when enabled and the restarted instance member is set.
                // restarted is cleared only when a tag is found, so a failed attempt is retried on
                // each later scan until one succeeds.
                if (DiscoveryConfig.Instance.enableSimpleAssetTag && restarted)
                {
                    T_KeyValuePair foundValue = NcentralAssetTagAgent();

                    if (foundValue != null)
                    {
                        tKeyValuePairs.Add(foundValue);
                        restarted = false;
                    }
                    else
                    {
                        if (logger.IsErrorEnabled)
                        {
                            logger.ErrorFormat("NcetralAssetTAg, SimpleScan, Tagging Failed");
                        }
                    }
                }
                else
                {
                    if (logger.IsDebugEnabled) { logger.DebugFormat("enableSimpleAssetTag is [{0}]", DiscoveryConfig.Instance.enableSimpleAssetTag); }
                }

                logger.InfoFormat("checking tKeyValuePairs.Count for NcentralAssetTag '{0}'", tKeyValuePairs.Count);
                // Key-value pairs are passed to CreateLocalAssetData only when a tag was found;
                // otherwise null is passed.
                if (tKeyValuePairs.Count > 0)
                {
                    asset = CimHelper.CreateLocalAssetData(assetResult.ToArray(), tKeyValuePairs.ToArray());
                }
                else
                {
                    asset = CimHelper.CreateLocalAssetData(assetResult.ToArray(), null);
                }
			}
			catch(Exception ex)
			{
				// Logs the full exception, and sets sendResponse to false so the caller sends
				// nothing; asset keeps any value it already had.
				if (logger.IsErrorEnabled)
				{
					logger.ErrorFormat("PrepareData, CurrentLoggedInUser, Exception: {0}", ex.ToString());
				}
				sendResponse = false;
			}
		}

		private T_AssetData FormatSimpleAssetData(String UNameWithDomain)
		{
			T_AssetData assetData = new T_AssetData();

			List<T_CimData> assetResult = new List<T_CimData>();


			Dictionary<String, String> newresultInfoVector = new Dictionary<String, String>();
			string currentUser = "";
			string currentDomain = Environment.MachineName;

			int intUName_DifPos = UNameWithDomain.LastIndexOf('\\');
			if (intUName_DifPos != -1)
			{
				currentUser = UNameWithDomain.Substring(intUName_DifPos + 1);
				currentDomain = UNameWithDomain.Substring(0, intUName_DifPos);
			}
			else
			{
				currentUser = UNameWithDomain;
			}

			if (!String.IsNullOrEmpty(currentUser))
			{
				CimHelper.AddDataValue(newresultInfoVector, "username", currentUser);
				CimHelper.AddDataValue(newresultInfoVector, "userdomain", currentDomain);
				CimHelper.AddCimDataTable(assetResult, "lastloggedinuser", LastLoginUserKeys.FIELDS, LastLoginUserKeys.KEYS, newresultInfoVector);
			}

			assetData = CimHelper.CreateLocalAssetData(assetResult.ToArray(), null);

			return assetData;
		}

		private String GetMemoryType(String input)
		{
			// Maps a numeric code string to a memory type name by exact string match: "21" gives
			// "DDR-2" and "11" gives "Flash". Null, empty and any unlisted string, including "0",
			// "22", "020" or " 20", return "Unknown".
			String ret = "Unknown";
			if (string.IsNullOrEmpty(input))
				return ret;

			switch (input)
			{
				case "1":
					ret = "Other";
					break;
				case "2":
					ret = "DRAM";
					break;
				case "3":
					ret = "Synchronous DRAM";
					break;
				case "4":
					ret = "Cache DRAM";
					break;
				case "5":
					ret = "EDO";
					break;
				case "6":
					ret = "EDRAM";
					break;
				case "7":
					ret = "VRAM";
					break;
				case "8":
					ret = "SRAM";
					break;
				case "9":
					ret = "RAM";
					break;
				case "10":
					ret = "ROM";
					break;
				case "11":
					ret = "Flash";
					break;
				case "12":
					ret = "EEPROM";
					break;
				case "13":
					ret = "FEPROM";
					break;
				case "14":
					ret = "EPROM";
					break;
				case "15":
					ret = "CDRAM";
					break;
				case "16":
					ret = "3DRAM";
					break;
				case "17":
					ret = "SDRAM";
					break;
				case "18":
					ret = "SGRAM";
					break;
				case "19":
					ret = "RDRAM";
					break;
				case "20":
					ret = "DDR";
					break;
				case "21":
					ret = "DDR-2";
					break;
			}
			return ret;
		}

		private String GetChassisName(String input)
		{
			// Maps a numeric code string to a chassis name by exact string match: "9" gives
			// "Laptop" and "23" gives "Rack Mount Chassis". Code "2", null, empty and every
			// unlisted string all return "Unknown".
			String ret = "Unknown";
			if (string.IsNullOrEmpty(input))
				return ret;
			switch (input)
			{
				case "1":
					ret = "Other";
					break;
				case "2":
					ret = "Unknown";
					break;
				case "3":
					ret = "Desktop";
					break;
				case "4":
					ret = "Low Profile Desktop";
					break;
				case "5":
					ret = "Pizza Box";
					break;
				case "6":
					ret = "Mini Tower";
					break;
				case "7":
					ret = "Tower";
					break;
				case "8":
					ret = "Portable";
					break;
				case "9":
					ret = "Laptop";
					break;
				case "10":
					ret = "Notebook";
					break;
				case "11":
					ret = "Handheld";
					break;
				case "12":
					ret = "Docking Station";
					break;
				case "13":
					ret = "All-in-One";
					break;
				case "14":
					ret = "Sub-Notebook";
					break;
				case "15":
					ret = "Space Saving";
					break;
				case "16":
					ret = "Lunch Box";
					break;
				case "17":
					ret = "Main System Chassis";
					break;
				case "18":
					ret = "Expansion Chassis";
					break;
				case "19":
					ret = "Sub-Chassis";
					break;
				case "20":
					ret = "Bus Expansion Chassis";
					break;
				case "21":
					ret = "Peripheral Chassis";
					break;
				case "22":
					ret = "Storage Chassis";
					break;
				case "23":
					ret = "Rack Mount Chassis";
					break;
				case "24":
					ret = "Sealed-case PC";
					break;
				default:
					ret = "Unknown";
					break;
			}

			return ret;
		}

		private String ProcessLicenseType()
		{
			// Reads the file at the fixed path line by line and uses only the first line
			// containing "EULAID:", passing the text after the first colon in that line to
			// LicenseUtil.GetLicenseType, so "EULAID:abc" passes "abc". Returns "Other" when no
			// such line exists or when opening or reading fails, which is logged as a warning.
			String licType = "Other";

			if (logger.IsDebugEnabled){ logger.Debug("PrepareData: Attempting to determine Windows license type...");}

			try
			{
				using (System.IO.TextReader reader = new System.IO.StreamReader(
					System.IO.File.Open("C:\\Windows\\system32\\eula.txt", System.IO.FileMode.Open)
					))
				{
					string line;
					while ((line = reader.ReadLine()) != null) // Find first instance where type info located
					{
						if (line.Contains("EULAID:"))
						{
							// IndexOf finds the first colon anywhere in the line, so a line
							// holding a colon before "EULAID:" passes a longer substring that
							// still includes the marker text.
							licType = LicenseUtil.GetLicenseType(line.Substring(line.IndexOf(':') + 1));

							if (logger.IsDebugEnabled)
							{
								logger.DebugFormat("PrepareData: License key type: {0}", licType);
							}
							break;
						}
					}
				}
			}
			catch (Exception)
			{
				if (logger.IsWarnEnabled)
				{
					logger.WarnFormat("PrepareData: Could not determine Windows license type");
				}
			}

			return licType;
		}
	}
}
