/*
 * Turns the probe results gathered for one scanned host into named CimData tables in tCims. Most
 * methods follow the same pattern. They check the engine status in m_Wmi or m_Snmp, read the rows
 * for one query from wmiResults or snmpResults, and copy chosen fields into a new string
 * dictionary per row. Then they pass the rows to AddCimDataTable with the matching FIELDS and KEYS
 * definitions. The SNMP methods start the SNMP probe through TrySNMPIntMib when its status is
 * still Untried, so whichever of them runs first triggers the probe and the others reuse its
 * outcome. The SSH, log-copy and SQL methods contact the host directly, and errors are logged and
 * swallowed so a failing source only leaves its table out.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Management;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;

using dradaria.agent.framework;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.AssetDiscovery;
using dradaria.agent.framework.util;
using dradaria.agent.probe;

using dradaria.agent.ncentralassettag;

using SolarWinds.Net.SNMP;

using SnmpComp;



namespace dradaria.agent.module.asset
{
    /// <summary>
    /// Summary description for NAAssetScanner.
    /// </summary>
    public partial class NAAssetScanner
    {
        #region PopulateWMIPrinters

        /// Populates the WMI Printers results into the CimData
        private bool PopulateWMIPrinters()
        {
            // The outer catch turns any failure outside the per-row handling into a false result,
            // so the caller never sees an exception from this method.
            try
            {
                if (logger.IsDebugEnabled) { logger.DebugFormat("{0} Prepare Data: PopulateWMIPrinters", m_ScanIP); }
                // Printer rows are read only from a WMI scan that already ran. Unlike the SNMP
                // methods below, this method never starts a probe itself, so it returns false when
                // WMI was untried or failed.
                if (NAScanEngineStatus.Succeeded == m_Wmi)
                {
                    if (wmiResults.ContainsKey(NAWmiProbe.WMI_QUERIES.WQL_Win32_Printer))
                    {
                        ArrayList printerList = wmiResults[NAWmiProbe.WMI_QUERIES.WQL_Win32_Printer];
                        // The key can be present with a null list, and that case falls through to
                        // the false return.
                        if (null != printerList)
                        {
                            if (logger.IsDebugEnabled) { logger.DebugFormat("{0} PrepareData: WMI_QUERIES.WQL_Win32_Printer({1})", m_ScanIP, printerList.Count); }
                            List<Dictionary<string, string>> alPrinters = new List<Dictionary<string, string>>();
                            // Each row is expected to be an NAProbeResults; an element of any
                            // other type makes the cast throw, and the outer catch then abandons
                            // the whole list.
                            foreach (NAProbeResults<string, string> printerinfo in printerList)
                            {
                                try
                                {
                                    Dictionary<string, string> htPrinterInfo = new Dictionary<string, string>();

                                    // Fields are renamed on the way in: the driver name becomes
                                    // Name, the WMI Name (the printer path) becomes Path, PortName
                                    // becomes Port and Default becomes SystemDefault, so the
                                    // table's columns do not match the WMI property names.
                                    htPrinterInfo.AddDataValue("Name", printerinfo["DriverName"]);
                                    htPrinterInfo.AddDataValue("Path", printerinfo["Name"]);
                                    htPrinterInfo.AddDataValue("Port", printerinfo["PortName"]);
                                    htPrinterInfo.AddDataValue("SystemDefault", printerinfo["Default"]);
                                    alPrinters.Add(htPrinterInfo);
                                }
                                catch (Exception e2)
                                {
                                    // A row that fails while its fields are copied is logged and
                                    // skipped, and the remaining printers are still collected.
                                    logger.DebugFormat("{0} PrepareData, PopulateWMIPrinters, Exception: {1}", m_ScanIP, e2.ToString());
                                }
                            }
                            // The table is added and true returned only when at least one printer
                            // row survived. An empty or fully failed list adds nothing and returns
                            // false.
                            if (alPrinters.Count > 0)
                            {
                                tCims.AddCimDataTable("Printer", PrinterKeys.FIELDS, PrinterKeys.KEYS, alPrinters.ToArray());
                                return true;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                logger.DebugFormat("{0} Prepare Data: PopulateWMIPrinters Exception {1}", m_ScanIP, e.ToString());
            }
            // Reached when WMI did not succeed, the query is missing, the list is null, no row
            // survived, or an exception was caught.
            return false;
        }
        #endregion //PopulateWMIPrinters

        #region PopulateCUCM
        /// <summary>
        /// Populates the Cisco Unified Communications Manager results into the CimData
        /// </summary>
        private void PopulateCUCM()
        {
            try
            {
                if (logger.IsDebugEnabled) { logger.DebugFormat("{0} Prepare Data: Populate CiscoUCM", m_ScanIP); }
                // m_history collects a space-separated trail of tokens, one per data step, in the
                // order the steps ran.
                m_history += "data_cucm ";
                // The first SNMP step to run while the status is Untried triggers the probe. Later
                // steps see Succeeded or a failure status and do not probe again.
                if (NAScanEngineStatus.Untried == m_Snmp) TrySNMPIntMib();
                if (NAScanEngineStatus.Succeeded == m_Snmp)
                {
                    if (snmpResults.ContainsKey(NASnmpProbe.SNMPQueries.CUCM))
                    {
                        List<Dictionary<string, string>> alCucmInfo = new List<Dictionary<string, string>>();
                        // Rows are cast to Dictionary<string, string>, so a missing key such as
                        // ccmName throws KeyNotFoundException. The inner catch then skips just
                        // that row.
                        foreach (Dictionary<string, string> cucmInfo in snmpResults[NASnmpProbe.SNMPQueries.CUCM])
                        {
                            try
                            {
                                Dictionary<string, string> htGetCucmInfo = new Dictionary<string, string>();
                                // Only the name, version and Index are carried over, and Index
                                // presumably keeps rows distinct under CUCMKeys.KEYS.
                                htGetCucmInfo.AddDataValue("ccmName", cucmInfo["ccmName"]);
                                htGetCucmInfo.AddDataValue("ccmVersion", cucmInfo["ccmVersion"]);
                                htGetCucmInfo.AddDataValue("Index", cucmInfo["Index"]);
                                alCucmInfo.Add(htGetCucmInfo);
                            }
                            catch (Exception e2)
                            {
                                logger.DebugFormat("{0} PrepareData, SNMPQueries.CUCM, Exception: {1}", m_ScanIP, e2.ToString());
                            }
                        }

                        // Unlike the printer step, the table is added even when every row was
                        // skipped, so an empty array can reach AddCimDataTable.
                        tCims.AddCimDataTable("Cucmdiscovery", CUCMKeys.FIELDS, CUCMKeys.KEYS, alCucmInfo.ToArray());
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure outside the per-row loop, including one from TrySNMPIntMib, is
                // logged and swallowed, and no table is added.
                logger.DebugFormat("{0} Prepare Data: PopulateInterface Exception {1}", m_ScanIP, e.ToString());
            }
        }
        #endregion //PopulateCUCM

        #region PopulatePhyEntity
        /// <summary>
        /// Populates the PhyEntity results into the CimData
        /// </summary>
        private void PopulatePhyEntity()
        {
            try
            {
                if (logger.IsDebugEnabled) { logger.DebugFormat("{0} Prepare Data: Populate PhyEntity", m_ScanIP); }
                m_history += "data_phyentity ";
                // Shares the lazy SNMP probe with the other SNMP steps; whichever step runs first
                // pays for it.
                if (NAScanEngineStatus.Untried == m_Snmp) TrySNMPIntMib();
                if (NAScanEngineStatus.Succeeded == m_Snmp)
                {
                    if (snmpResults.ContainsKey(NASnmpProbe.SNMPQueries.PHYENTITY))
                    {
                        List<Dictionary<string, string>> alPhyEntitys = new List<Dictionary<string, string>>();
                        // A row lacking any of Model, Serialnumber, Manufacturer or Index throws
                        // on lookup and is skipped by the inner catch.
                        foreach (Dictionary<string, string> phyEntityinfo in snmpResults[NASnmpProbe.SNMPQueries.PHYENTITY])
                        {
                            try
                            {
                                Dictionary<string, string> htPhyEntityInfo = new Dictionary<string, string>();
                                // Model, serial number, manufacturer and Index are copied under
                                // the same names the SNMP probe used.
                                htPhyEntityInfo.AddDataValue("Model", phyEntityinfo["Model"]);
                                htPhyEntityInfo.AddDataValue("Serialnumber", phyEntityinfo["Serialnumber"]);
                                htPhyEntityInfo.AddDataValue("Manufacturer", phyEntityinfo["Manufacturer"]);
                                htPhyEntityInfo.AddDataValue("Index", phyEntityinfo["Index"]);

                                alPhyEntitys.Add(htPhyEntityInfo);
                                // This logs the field count of the row just built, not the number
                                // of rows collected so far.
                                logger.Debug("PopulatePhyEntity alPhyentity.Count [" + htPhyEntityInfo.Count + "]");
                            }
                            catch (Exception e2)
                            {
                                logger.DebugFormat("{0} PrepareData, SNMPQueries.phyEntity, Exception: {1}", m_ScanIP, e2.ToString());
                            }
                        }

                        // As with CUCM, the table is added even when the list is empty. The row
                        // count is logged right after.
                        tCims.AddCimDataTable("PhyEntity", PhyEntityKeys.FIELDS, PhyEntityKeys.KEYS, alPhyEntitys.ToArray());
                        logger.DebugFormat("{0} PopulateOhyEntity Done AddCimDataTable PhyEntitysKeys ", m_ScanIP + " alPhyEntitys.Count "+ alPhyEntitys.Count);

                    }
                }
            }
            catch (Exception e)
            {
                logger.DebugFormat("{0} Prepare Data: PopulateInterface Exception {1}", m_ScanIP, e.ToString());
            }
        }

        #endregion //PopulatePhyEntity

        #region PopulateSNMPDiscoverySuccess
        /// <summary>
        /// Populates the SNMPDiscoverySuccess results into the CimData
        /// </summary>
        private void PopulateSNMPDiscoverySuccess()
        {
            try
            {
                if (logger.IsDebugEnabled) { logger.DebugFormat("{0} Prepare Data: snmpDiscoverySuccess", m_ScanIP); }
                m_history += "data_SNMPSUCCESS ";
                // Relies on the same lazy probe start, so calling this first also fills
                // snmpResults for the other SNMP steps.
                if (NAScanEngineStatus.Untried == m_Snmp) TrySNMPIntMib();
                if (NAScanEngineStatus.Succeeded == m_Snmp)
                {
                    if (snmpResults.ContainsKey(NASnmpProbe.SNMPQueries.SNMPSUCCESS))
                    {
                        List<Dictionary<string, string>> alsnmpdiscsucess = new List<Dictionary<string, string>>();
                        foreach (Dictionary<string, string> snmpDiscSuccess in snmpResults[NASnmpProbe.SNMPQueries.SNMPSUCCESS])
                        {
                            try
                            {
                                Dictionary<string, string> htsnmpdisc = new Dictionary<string, string>();

                                // The version is stored first for every row. Reading it throws if
                                // the key is absent, and the inner catch then skips the row.
                                htsnmpdisc.AddDataValue("version", snmpDiscSuccess["version"]);
                                String version = snmpDiscSuccess["version"];

                                // Versions 1 and 2 carry only a community string, so the six v3
                                // fields are written as null to give every row the same columns. A
                                // null version throws here and the row is skipped.
                                if (version.Equals("1") || version.Equals("2"))
                                {
                                    // For example, a row with version 2 gets its community value
                                    // and null for userName, contextName, authType, authPassword,
                                    // encryptionType and encryptionPassword.
                                    htsnmpdisc.AddDataValue("community", snmpDiscSuccess["community"]);
                                    htsnmpdisc.AddDataValue("userName", null);
                                    htsnmpdisc.AddDataValue("contextName", null);
                                    htsnmpdisc.AddDataValue("authType", null);
                                    htsnmpdisc.AddDataValue("authPassword", null);
                                    htsnmpdisc.AddDataValue("encryptionType", null);
                                    htsnmpdisc.AddDataValue("encryptionPassword", null);
                                }
                                else if (version.Equals("3"))
                                {
                                    // Version 3 copies the user, context, authentication and
                                    // encryption fields and writes community as null, which
                                    // mirrors the v1/v2 branch.
                                    htsnmpdisc.AddDataValue("userName", snmpDiscSuccess["userName"]);
                                    htsnmpdisc.AddDataValue("contextName", snmpDiscSuccess["contextName"]);
                                    htsnmpdisc.AddDataValue("authType", snmpDiscSuccess["authType"]);
                                    htsnmpdisc.AddDataValue("authPassword", snmpDiscSuccess["authPassword"]);
                                    htsnmpdisc.AddDataValue("encryptionType", snmpDiscSuccess["encryptionType"]);
                                    htsnmpdisc.AddDataValue("encryptionPassword", snmpDiscSuccess["encryptionPassword"]);
                                    htsnmpdisc.AddDataValue("community", null);
                                }

                                // Any other version value, such as 4, matches neither branch, so
                                // its row holds only version, port, retry and timeout.
                                htsnmpdisc.AddDataValue("port", snmpDiscSuccess["port"]);
                                htsnmpdisc.AddDataValue("retry", snmpDiscSuccess["retry"]);
                                htsnmpdisc.AddDataValue("timeout", snmpDiscSuccess["timeout"]);

                                alsnmpdiscsucess.Add(htsnmpdisc);
                            }
                            catch (Exception e2)
                            {
                                logger.DebugFormat("{0} PrepareData, SNMPQueries.SNMPSUCCESS, Exception: {1}", m_ScanIP, e2.ToString());
                            }

                        }

                        // One row per successful SNMP parameter set is stored, and the table is
                        // added even if the list is empty.
                        tCims.AddCimDataTable("snmpdiscoveryresult", SnmpDiscoveryResultKeys.FIELDS, SnmpDiscoveryResultKeys.KEYS, alsnmpdiscsucess.ToArray());
                    }
                }
            }
            catch (Exception e)
            {
                logger.DebugFormat("{0} Prepare Data: PopulateInterface Exception {1}", m_ScanIP, e.ToString());
            }
        }
        #endregion //PopulateSNMPDiscoverySuccess

        #region PopulateSSHCredentials

        /// <summary>
        /// Populates the PopulateSSHCredentials results into the CimData
        /// </summary>
        private AppleMACInfo PopulateSSHCredentials()
        {
            // Tries each configured SSH credential in list order, stops at the first that logs in,
            // and returns an AppleMACInfo. The fields of that AppleMACInfo stay at their defaults
            // unless the host is recognised as a Mac.
            logger.InfoFormat("PopulateSSHCredentials: begin");
            String cmdUsername = "";
            String cmdpwd = "";
            String os = String.Empty;

            AppleMACInfo mi = new AppleMACInfo();
            // Without the SSH_CREDENTIALS property, nothing is tried and a default AppleMACInfo is
            // returned.
            if (m_prop.ContainsKey(Keys.SSH_CREDENTIALS)){
                // The property must hold a List<KeyValuePair<string, string>> of user name and
                // password. Any other type makes this cast throw, and since no catch surrounds it,
                // the exception leaves the method.
                List<KeyValuePair<String, String>> credentials = (List<KeyValuePair<String, String>>)m_prop[Keys.SSH_CREDENTIALS];
                foreach (KeyValuePair<String, String> kvp in credentials)
                {
                    try
                    {
                        if (logger.IsDebugEnabled) { logger.DebugFormat("PopulateSSHCredentials: SSH using user:{0}", kvp.Key);}

                        // A new PlinkSSH session is created per credential and runs sw_vers, whose
                        // output is later searched with IsExists and GetMatch.
                        PlinkSSH plinkSSH = new PlinkSSH(logger);
                        String[] cmds = new String[] { "sw_vers" };
                        plinkSSH.RequestInfo(m_ipaddr.ToString(), kvp.Key, kvp.Value, cmds, logger);
                        // A successful login is recognised by the text Last login in the captured
                        // output. Any other output counts as a failed attempt and the next
                        // credential is tried.
                        if (plinkSSH.IsExists("Last login"))
                        {
                            if (logger.IsInfoEnabled){ logger.DebugFormat("PopulateSSHCredentials:Connected to {0}", m_ipaddr.ToString()); }
                            try
                            {
                                // The output is treated as a Mac only if it contains MAC, mac or
                                // Mac followed by a space.
                                if (plinkSSH.IsExists("MAC ") || plinkSSH.IsExists("mac ") || plinkSSH.IsExists("Mac "))
                                { //MAC OS X
                                    // Setting MAC_DEVICE in m_prop flags the host as a Mac for any
                                    // later code that reads that shared property.
                                    m_prop[Keys.MAC_DEVICE] = true;

                                    // GetMatch is expected to return the matching text including
                                    // the label. With a line such as ProductVersion: 10.15.7,
                                    // splitting on the colon and trimming gives 10.15.7, and
                                    // osName becomes Mac OS X 10.15.7.
                                    String buildVersion = plinkSSH.GetMatch("ProductVersion:");
                                    String productName = plinkSSH.GetMatch("ProductName:");
                                    logger.DebugFormat("PopulateSSHCredentials: MAC Name:{0} version:{1}", productName, buildVersion);

                                    if (!String.IsNullOrEmpty(buildVersion))
                                    {
                                        // If the matched text has no colon, name_val[1] throws,
                                        // and the inner catch logs it while the credential still
                                        // counts as connected.
                                        String[] name_val = buildVersion.Split(':');
                                        os = "Mac OS X " + name_val[1].Trim();
                                        mi.osName = os;
                                        mi.version = name_val[1].Trim();
                                        // The product name decides the server flag; a product name
                                        // containing " Server" sets otherDesc to Server.
                                        if (productName.Contains(" Server"))
                                        {
                                            mi.otherDesc = "Server"; //OSDESCRIPTOR_OSX_SERVER
                                            logger.InfoFormat("PopulateSSHCredentials: Its a MAC Server ");
                                        }
                                    }
                                }
                                logger.InfoFormat("PopulateSSHCredentials: host: {0}, username: {1}. os:{2}.", m_ipaddr.ToString(), kvp.Key, os);
                            }
                            catch (Exception ee)
                            {
                                if (logger.IsErrorEnabled) { logger.ErrorFormat("PopulateSSHCredentials: host: {0}, username: {1}. Connected but failed to run sw_vers command {2}", m_ipaddr.ToString(), kvp.Key, ee.Message); }
                            }
                            
                            // Credentials are stored only after the login check passed, even if
                            // the Mac detection above failed. Both values are Base64-encoded
                            // before they go into the table.
                            cmdUsername = Utility.Base64Encode(kvp.Key);
                            cmdpwd = Utility.Base64Encode(kvp.Value);
                            if (logger.IsDebugEnabled) { logger.DebugFormat("PopulateSSHCredentials: host: {0}, username: {1}. Connected!", m_ipaddr.ToString(), kvp.Key); }
                            // Leaving the loop here means later credentials are never tried once
                            // one has logged in.
                            break;
                        }
                        else
                        {
                            logger.InfoFormat("PopulateSSHCredentials: Failed to connect using SSH");
                        }
                    }
                    catch (Exception ee)
                    {
                        if (logger.IsErrorEnabled) { logger.ErrorFormat("PopulateSSHCredentials: host: {0}, username: {1}, exception: {2}", m_ipaddr.ToString(), kvp.Key, ee.Message); }
                    }
                }
                // Login_Info is written only when some credential logged in. If none did, both
                // strings stay empty and no table is added.
                if(!String.IsNullOrEmpty(cmdUsername) || !String.IsNullOrEmpty(cmdpwd))
                {
                    Dictionary<String, String> htLoginCredentails = new Dictionary<String, String>();
                    htLoginCredentails.AddDataValue("UserName", cmdUsername);
                    htLoginCredentails.AddDataValue("Password", cmdpwd);
                    // A single dictionary row is passed here rather than an array, so this uses
                    // the AddCimDataTable overload for one row.
                    tCims.AddCimDataTable("Login_Info", SSHCredentialKeys.FIELDS, SSHCredentialKeys.KEYS, htLoginCredentails);

                }
               
            }
            else
            {
                // Logs the absence of the property. The value printed is always false in this
                // branch.
                if (logger.IsDebugEnabled) { logger.DebugFormat("PopulateSSHCredentials: Property contains no SSH credentials:{0}", m_prop.ContainsKey(Keys.SSH_CREDENTIALS)); }
            }
            logger.InfoFormat("PopulateSSHCredentials: end");
            return mi;
        }
        /// <summary>
        /// Does the same credential walk as PopulateSSHCredentials but through SshExecDerived. Here
        /// login is judged by Connected, and Mac detection by the exit code and output of sw_vers.
        /// </summary>
        private AppleMACInfo _PopulateSSHCredentials()
        {
            logger.InfoFormat("PopulateSSHCredentials: begin");
            String cmdUsername = "";
            String cmdpwd = "";
            String os = String.Empty;
           
            AppleMACInfo mi = new AppleMACInfo();
            if (m_prop.ContainsKey(Keys.SSH_CREDENTIALS))
            {
                // The same cast rule applies: the property must be a list of user name and
                // password pairs, or the exception leaves the method.
                List<KeyValuePair<String, String>> credentials = (List<KeyValuePair<String, String>>)m_prop[Keys.SSH_CREDENTIALS];
                foreach (KeyValuePair<String, String> kvp in credentials)
                {
                    try
                    {
                        if (logger.IsDebugEnabled) { logger.DebugFormat("PopulateSSHCredentials: SSH using user:{0}", kvp.Key); }
                        // Each credential gets its own SshExecDerived, and Connect must be called
                        // before Connected is checked.
                        SshExecDerived ce = new SshExecDerived(m_ipaddr.ToString(), kvp.Key, kvp.Value);
                        ce.Connect();
                        // A credential that does not connect is logged and the loop moves on to
                        // the next one.
                        if (ce.Connected)
                        {
                            try
                            {
                                //get OSX version info if its available
                                String resultOut = string.Empty;
                                String resultErr = string.Empty;

                                // RunCommand fills standard output and standard error through the
                                // ref strings and returns the remote exit code.
                                int exitCode = ce.RunCommand("sw_vers", ref resultOut, ref resultErr); // if a MAC, this command will succeed - false positives still possible
                                // A zero exit code is required before the output is parsed.
                                if (exitCode == 0) // mimic linux check for os
                                {
                                    try
                                    {
                                        // The same case variants of Mac followed by a space as in
                                        // PopulateSSHCredentials decide whether the host is
                                        // treated as a Mac.
                                        if (resultOut.Contains("MAC ") || resultOut.Contains("mac ") || resultOut.Contains("Mac "))
                                        { //MAC OS X
                                            m_prop[Keys.MAC_DEVICE] = true;

                                            // The version is taken from the second output line.
                                            // For output starting ProductName: Mac OS X, then
                                            // ProductVersion: 10.15.7, line index 1 splits to give
                                            // 10.15.7. Output with fewer lines throws, and the
                                            // inner catch logs a parse failure.
                                            String[] name_val = resultOut.Split('\n')[1].Split(':');
                                            os = "Mac OS X " + name_val[1].Trim();
                                            mi.osName = os;
                                            mi.version = name_val[1].Trim();
                                            // The server check here looks at the composed os
                                            // string rather than a separate product name.
                                            if (os.Contains(" Server "))
                                            {
                                                mi.otherDesc = "Server"; //OSDESCRIPTOR_OSX_SERVER
                                            }
                                        }
                                        logger.InfoFormat("PopulateSSHCredentials: host: {0}, username: {1}. os:{2}.", m_ipaddr.ToString(), kvp.Key, os);
                                    }
                                    catch (Exception ee)
                                    {
                                        if (logger.IsErrorEnabled) { logger.ErrorFormat("PopulateSSHCredentials: host: {0}, username: {1}. Connected but failed to parse sw_vers command results {2}", m_ipaddr.ToString(), kvp.Key, ee.Message); }
                                    }
                                }
                                else
                                {
                                    logger.ErrorFormat("PopulateSSHCredentials: host: {0}, username: {1}. Connected but failed to run sw_vers command.", m_ipaddr.ToString(), kvp.Key);
                                    // A non-zero exit ends the whole credential loop at once. No
                                    // later credential is tried, and no Login_Info is stored for
                                    // this one.
                                    break;
                                }
                            }
                            catch (Exception ee)
                            {
                                if (logger.IsErrorEnabled) { logger.ErrorFormat("PopulateSSHCredentials: host: {0}, username: {1}. Connected but failed to run sw_vers command {2}", m_ipaddr.ToString(), kvp.Key, ee.Message); }
                            }
                            // Once sw_vers has run, with or without a parse error, CreateEvent is
                            // called and the session is closed. Only then are the credentials
                            // recorded as the working pair.
                            ce.CreateEvent();
                            ce.Close();
                            // As in the other variant, the user name and password are
                            // Base64-encoded before they are stored.
                            cmdUsername = Utility.Base64Encode(kvp.Key);
                            cmdpwd = Utility.Base64Encode(kvp.Value);
                            if (logger.IsDebugEnabled) { logger.DebugFormat("PopulateSSHCredentials: host: {0}, username: {1}. Connected!", m_ipaddr.ToString(), kvp.Key); }
                            break;
                        }
                        else
                        {
                            logger.InfoFormat("PopulateSSHCredentials: Failed to connect using SSH");
                        }
                    }
                    catch (Exception ee)
                    {
                        if (logger.IsErrorEnabled) { logger.ErrorFormat("PopulateSSHCredentials: host: {0}, username: {1}, exception: {2}", m_ipaddr.ToString(), kvp.Key, ee.Message); }
                    }
                }
                // Writes Login_Info only when a credential connected and sw_vers exited with zero.
                if (!String.IsNullOrEmpty(cmdUsername) || !String.IsNullOrEmpty(cmdpwd))
                {
                    Dictionary<String, String> htLoginCredentails = new Dictionary<String, String>();
                    htLoginCredentails.AddDataValue("UserName", cmdUsername);
                    htLoginCredentails.AddDataValue("Password", cmdpwd);
                    tCims.AddCimDataTable("Login_Info", SSHCredentialKeys.FIELDS, SSHCredentialKeys.KEYS, htLoginCredentails);

                }

            }
            else
            {
                if (logger.IsDebugEnabled) { logger.DebugFormat("PopulateSSHCredentials: Property contains no SSH credentials:{0}", m_prop.ContainsKey(Keys.SSH_CREDENTIALS)); }
            }
            logger.InfoFormat("PopulateSSHCredentials: end");
            return mi;
        }

        #endregion //PopulateSSHCredentials
        #region PopulateTeamViewer
        /// <summary>
        /// Populates the teamviewer results into the CimData
        /// </summary>
        private void PopulateTeamViewer()
        {
            if (logger.IsDebugEnabled) { logger.DebugFormat("{0} PrepareData: PopulateTeamViewer", m_ScanIP); }
            // The boolean result is discarded, so callers of this method cannot tell whether a row
            // was added.
            PopulateWMITeamViewer();
        }

        /// <summary>
        /// Gets Team Viewer information from WMI results
        /// </summary>
        private bool PopulateWMITeamViewer()
        {
            // Becomes true once any matching registry entry yields a row; several matching entries
            // can each add their own teamviewer row.
            bool result = false;
            String version = "";
            try
            {
                if (logger.IsDebugEnabled) { logger.DebugFormat("{0} Prepare Data: PopulateWMITeamViewer", m_ScanIP); }

                m_history += "data_team viewer ";

                // Registry rows come from a WMI scan that already ran. This method never starts
                // WMI itself.
                if (NAScanEngineStatus.Succeeded == m_Wmi)
                {
                    if (wmiResults.ContainsKey(NAWmiProbe.WMI_QUERIES.WQL_TEAMVIEWER_Registry))
                    {
                        ArrayList tvInfoList = wmiResults[NAWmiProbe.WMI_QUERIES.WQL_TEAMVIEWER_Registry];

                        // Each element is cast to Dictionary<string, string>, so a missing
                        // DisplayName, DisplayVersion or InstallLocation key throws. The outer
                        // catch then ends processing of all entries, not just this one.
                        foreach (Dictionary<string, string> productInfo in tvInfoList)
                        {
                            // Before continuing, verify the product actually has "TeamViewer" in the display name
                            string displayName = productInfo["DisplayName"];
                            // The product name must be at the very start of the display name
                            // (IndexOf returning 0), with case ignored. A name that only contains
                            // it further in is not accepted.
                            if (!string.IsNullOrEmpty(displayName) && displayName.IndexOf("TeamViewer", StringComparison.OrdinalIgnoreCase) == 0)
                            {
                                    string displayVersion = productInfo["DisplayVersion"];
                                    string installLocation = productInfo["InstallLocation"];
                                    // Entries without an install location are skipped, because the
                                    // log file path is built from it.
                                    if (!String.IsNullOrEmpty(installLocation))
                                    {
                                        // The version is taken from the install path after its
                                        // last occurrence of version, up to the next backslash.
                                        // For example, a path ending in Version7\Files gives 7.
                                        int idx = installLocation.LastIndexOf("version", StringComparison.OrdinalIgnoreCase);
                                        if (idx != -1)
                                        {
                                            version = installLocation.Substring(idx + "version".Length);
                                            idx = version.IndexOf('\\');
                                            if (idx != -1)
                                            {
                                                version = version.Substring(0, idx);
                                            }
                                        }
                                        else
                                        {
                                            // Without version in the path, the major part of
                                            // DisplayVersion is used, so 15.2.3 gives 15. A
                                            // DisplayVersion with no dot is used whole.
                                            version = displayVersion;
                                            idx = version.IndexOf('.');
                                            if (idx != -1)
                                            {
                                                version = version.Substring(0, idx);
                                            }
                                        }

                                        // With version 7 the file name becomes
                                        // TeamViewer7_Logfile.log.
                                        string logFileName = "TeamViewer*_Logfile.log".Replace("*", version);
                                        string remoteFile = @"\\" + m_ScanIP + @"\" + installLocation.Replace(':', '$') + @"\" + logFileName;
                                        // The local copy goes to a Temp folder beside the agent's
                                        // install root. The base directory is cut at its first
                                        // \bin, so C:\Agent\bin\ becomes C:\Agent\Temp.
                                        string currentPath = AppDomain.CurrentDomain.BaseDirectory;
                                        int ix = currentPath.IndexOf(@"\bin", StringComparison.OrdinalIgnoreCase);
                                        if (ix != -1)
                                        {
                                            currentPath = currentPath.Substring(0, ix);
                                        }
                                        currentPath += @"\Temp";
                                        string localFile = currentPath + "\\" + logFileName;

                                        // Because the version comes from registry text, the file
                                        // name is rejected if it holds characters invalid in a
                                        // file name. It is also rejected if the local path
                                        // resolves outside the Temp folder, and either case skips
                                        // the entry.
                                        if (logFileName.IndexOfAny(Path.GetInvalidFileNameChars()) != -1 || !IsPathInsideFolder(localFile, currentPath))
                                        {
                                            if (logger.IsDebugEnabled) { logger.DebugFormat("PopulateWMITeamViewer: skipping log file name {0}, scanned IP {1}", logFileName, m_ScanIP); }
                                            continue;
                                        }

                                        if (logger.IsDebugEnabled) { logger.DebugFormat("PopulateWMITeamViewer remote file {0}, local file {1}, scanned IP {2}", remoteFile, localFile, m_ScanIP); }
                                        // The flag makes the loop run once and repeat only after
                                        // an access-denied error, giving at most two copy attempts
                                        // with a one-second pause between them.
                                        bool DebugMode = true;
                                        bool copied = false;
                                        int retry = 0;
                                        while (DebugMode && retry < 2)
                                        {
                                            DebugMode = false;
                                            try
                                            {
                                                // The copy overwrites an earlier local file of the
                                                // same name. A missing remote file ends the loop
                                                // without a retry, and other IO errors are not
                                                // caught here, so they reach the outer catch.
                                                System.IO.File.Copy(remoteFile, localFile, true);
                                                copied = true;
                                            }
                                            catch (System.IO.FileNotFoundException fnf)
                                            {
                                                if (logger.IsDebugEnabled) { logger.DebugFormat("PopulateWMITeamViewer: Exception: " + fnf.Message); }
                                            }
                                            catch (System.UnauthorizedAccessException uae)
                                            {
                                                // Access denied is the only error that sets the flag
                                                // again, and only then is a retry counted and the
                                                // pause taken.
                                                if (logger.IsDebugEnabled) { logger.DebugFormat("TeamViewer: Exception: " + uae.Message); }
                                                DebugMode = true;
                                            }
                                            if (DebugMode)
                                            {
                                                retry++;
                                                System.Threading.Thread.Sleep(1000);
                                            }
                                        }


                                        String TeamViewerID = "";
                                        // The ID is read from the copied local log only when the
                                        // copy succeeded; a failed copy or an ID that cannot be
                                        // read adds no row for this entry.
                                        if (copied && TeamViewerHelper.GetTeamviewerVersionID(localFile, ref TeamViewerID))
                                        {
                                            Dictionary<String, String> htTeamViewerinfo = new Dictionary<String, String>();
                                            // The row stores the full DisplayVersion from the
                                            // registry, not the shortened version used to build
                                            // the file name.
                                            htTeamViewerinfo.AddDataValue("version", displayVersion);
                                            htTeamViewerinfo.AddDataValue("id", TeamViewerID);
                                            tCims.AddCimDataTable("teamviewer", TeamViewerKeys.FIELDS, TeamViewerKeys.KEYS, htTeamViewerinfo);
                                            result = true;
                                        }
                                    }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
               logger.DebugFormat("PopulateWMITeamViewer exception; {0}, scanned IP {1}", e.ToString(), m_ScanIP);
            }

            // False when WMI did not succeed, no entry matched, every copy or ID read failed, or
            // an exception was caught.
            return result;
        }

        /// <summary>
        /// Checks that a file path resolves to a location within the given folder
        /// </summary>
        private static bool IsPathInsideFolder(string filePath, string folder)
        {
            // The folder is normalised to exactly one trailing separator, so a sibling such as
            // C:\Agent\Temp2\x does not pass as inside C:\Agent\Temp.
            string fullFolder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullFile = Path.GetFullPath(filePath);
            // GetFullPath resolves segments such as .., so Temp\..\other.log becomes
            // C:\Agent\other.log and fails the prefix test. The comparison ignores case.
            return fullFile.StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase);
        }

        #endregion //PopulateTeamViewer

        #region PopulateSQLInstances

        /// <summary>
        /// Gets Installed SQL instances information from results
        /// </summary>
        private void PopulateSQLInstances()
        {
            ArrayList alSQLInstances = null;
            try
            {
                if (logger.IsDebugEnabled) { logger.DebugFormat("PopulateSQLInstances started, scanned IP {0}", m_ScanIP); }

                // Defaults to 32-bit when the operating system rows are absent or none has an
                // OSArchitecture value.
                bool isMachineSupports64Bit = false;
                if (wmiResults.ContainsKey(NAWmiProbe.WMI_QUERIES.WQL_Win32_OperatingSystem))
                {
                    ArrayList WQL_Win32_OperatingSystem_Data = wmiResults[NAWmiProbe.WMI_QUERIES.WQL_Win32_OperatingSystem];
                    if (null != WQL_Win32_OperatingSystem_Data)
                    {
                        // The first row with a non-empty OSArchitecture decides the answer, and
                        // both branches leave the loop at once.
                        foreach (NAProbeResults<string, string> props in WQL_Win32_OperatingSystem_Data)
                        {
                            String osArchit = props["OSArchitecture"];

                            if (!String.IsNullOrEmpty(osArchit))
                            {
                                // Any value containing 64, such as 64-bit, selects the 64-bit
                                // registry view.
                                if (osArchit.Contains("64"))
                                {
                                    isMachineSupports64Bit = true;
                                    break;
                                }
                                else
                                {
                                    isMachineSupports64Bit = false;
                                    break;
                                }
                            }
                        }
                    }
                }
                // This reads the SQL instances from the remote registry using the WMI user and
                // password, filling alSQLInstances by reference. It runs whatever the WMI status
                // is.
                SQLInstancesHelper.GetSQLInstancesFromRegistryRemote(ref alSQLInstances, m_wmiUserName, m_wmiPassword, m_ipaddr.ToString(), isMachineSupports64Bit);
                if (null != alSQLInstances && alSQLInstances.Count > 0)
                {
                    int idx = 0;
                    // Each instance dictionary is expected to be a Dictionary<string, string>, and
                    // a failure on any of them ends the loop through the outer catch.
                    foreach (Dictionary<string, string> sqlinstances in alSQLInstances)
                    {
                        idx++;
                        Dictionary<string, string> htSQLInstancesInfo = new Dictionary<string, string>();
                        foreach (KeyValuePair<string, string> kvp in sqlinstances)
                        {
                            htSQLInstancesInfo.AddDataValue(kvp.Key, kvp.Value);
                        }
                        // Each instance is copied key by key and added through its own
                        // AddCimDataTable call, so several instances produce several calls to the
                        // sql_wmi_commands table.
                        tCims.AddCimDataTable("sql_wmi_commands", SQLInstanceKeys.FIELDS, SQLInstanceKeys.KEYS, htSQLInstancesInfo);
                    }
                }
            }
            catch (Exception e)
            {
                logger.DebugFormat("PopulateSQLInstances exception; {0}, scanned IP {1}", e.ToString(), m_ScanIP);
            }
        }
        #endregion //PopulateSQLInstances
    }
}
