/*
 * Runs follow-up discovery for one scanned device and then works out its asset tag. Two backup
 * discoveries and an NAVMwareProbe check are switched on by device properties in m_prop. The tag
 * is read first from WMI and registry rows already stored in wmiResults. Failing that, it comes
 * from an XML file next to the agent or probe install folder, which ParseFileLocation finds and
 * reaches over a drive admin share when the device is remote. ParseFileLocation fills shared
 * fields (folder paths, drive letters, targetPath) that the Copy methods read later, so it must
 * run first. CheckTagRequired then settles on one tag value and reports which stores need writing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Management;
using System.Net.NetworkInformation;
using System.Xml;
using dradaria.agent.framework;
using dradaria.agent.framework.rpc;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;
using dradaria.agent.probe;
using dradaria.agent.ncentralassettag;
using SolarWinds.Net.SNMP;
using SolarWinds.SNMPComponent;
using Assettag = dradaria.agent.ncentralassettag.NcentralAssetTag;

namespace dradaria.agent.module.asset
{
    public partial class NAAssetScanner
    {
        /// <summary>
        /// Declared here but not raised by any method in this part of the class.
        /// </summary>
        public event NAAssetScannerCompleteHandler OnNAAssetScannerComplete;

        /// <summary>
        /// Returns a fresh array built with ToArray from the scanner's collected CIM data, or null
        /// while that collection hasn't been created. Callers get a copy they can hold without
        /// seeing later additions.
        /// </summary>
        public T_CimData[] TCIM
        {
            get
            {
                return tCims == null ? null : tCims.ToArray();
            }
        }

        /// <summary>
        /// Same pattern as TCIM for the collected key/value pairs: a ToArray snapshot, or null when
        /// the backing collection is null.
        /// </summary>
        public T_KeyValuePair[] TKeyValuePairs
        {
            get
            {
                return tKeyValuePairs == null ? null : tKeyValuePairs.ToArray();
            }
        }


        /// <summary>
        /// Runs up to two backup discoveries, each gated by its own boolean device property, and
        /// stores their results in the shared backupResults. Returns true if at least one of them
        /// completed without throwing, and false when neither flag is set or both fail.
        /// </summary>
        private bool TryBackups()
        {
            // StopScanner is called here but nothing returns afterwards, so whatever it does, the
            // method carries on unless it throws.
            if (StatusMachine.Instance.Status == AgentStatus.Stop)
                StopScanner();
            // Appends a marker to m_history so the record of scan stages shows that this step was
            // reached.
            m_history += "backups_scan ";
            // Defaults used when the device properties don't supply a port or credentials. With no
            // properties at all, the probe is built with this port and two empty strings.
            int XAPORT = 4411;
            string XAUSERNAME = string.Empty;
            string XAPASSWORD = string.Empty;
            bool result = false;
            //Getting Backup credentials from Device properties
            if (m_prop.ContainsKey(Keys.ASIGRA_DISCO_PORT))
            {
                // int.Parse sits outside any try block here, so a non-numeric port property throws
                // out of TryBackups instead of falling back to the default.
                XAPORT = int.Parse((string)m_prop[Keys.ASIGRA_DISCO_PORT]);
                if (logger.IsDebugEnabled)
                    logger.DebugFormat("{0}: XAPORT: {1}", m_ScanIP, XAPORT);
            }

            if (m_prop.ContainsKey(Keys.ASIGRA_DISCO_USERNAME))
            {
                // Credentials arrive Base64 encoded in the property table and are decoded as UTF-8
                // before use. Only the username is written to the debug log; the password step
                // logs just the fact that it was received.
                XAUSERNAME = Utility.Base64DecodeUTF8((string)m_prop[Keys.ASIGRA_DISCO_USERNAME]);
                if (logger.IsDebugEnabled)
                    logger.DebugFormat("{0}: XAUSERNAME: {1}", m_ScanIP, XAUSERNAME);
            }

            if (m_prop.ContainsKey(Keys.ASIGRA_DISCO_PASSWORD))
            {
                XAPASSWORD = Utility.Base64DecodeUTF8((string)m_prop[Keys.ASIGRA_DISCO_PASSWORD]);
                if (logger.IsDebugEnabled)
                    logger.DebugFormat("{0}: XAPASSWORD received", m_ScanIP);
            }

            //Creating NABackupProbe object
            asigra_backupProbe = new NABackupProbe(XAPORT, XAUSERNAME, XAPASSWORD);

            // Asigra Discovery
            if (m_prop.ContainsKey(Keys.ASSET_DISCO_ASIGRA) && bool.Parse(m_prop[Keys.ASSET_DISCO_ASIGRA].ToString()))
            {
                // Sets a static flag on NAAssetMgr, shared by every scanner, the first time any
                // device has this discovery enabled. Nothing here ever sets it back to false.
                if (!NAAssetMgr.XA_ENABLED)
                    NAAssetMgr.XA_ENABLED = true;
                // A failure here is only logged at debug level and leaves result unchanged, so the
                // second block below still runs.
                try
                {
                    // The probe writes its findings directly into the shared backupResults
                    // collection rather than returning them.
                    asigra_backupProbe.DoXADisco(m_ipaddr.ToString(), backupResults);
                    if (logger.IsDebugEnabled)
                        logger.DebugFormat("{0} asigra scan succeeded", m_ScanIP);
                    result = true;
                }
                catch (Exception)
                {
                    if (logger.IsDebugEnabled)
                        logger.DebugFormat("{0} asigra scan failed", m_ScanIP);
                }
            }

            // Backup Exec Discovery
            if (m_prop.ContainsKey(Keys.ASSET_DISCO_BACKUP_EXEC) && bool.Parse(m_prop[Keys.ASSET_DISCO_BACKUP_EXEC].ToString()))
            {
                // Same one-way static switch as above, for the second discovery type.
                if (!NAAssetMgr.EXEC_ENABLED)
                    NAAssetMgr.EXEC_ENABLED = true;
                try
                {
                    // Each parameter is read from m_prop through ExtractParameter. The account and
                    // password are additionally Base64 decoded, as with the first discovery's
                    // credentials.
                    string instance = Utility.ExtractParameter(m_prop, Keys.EXEC_DISCO_INSTANCE);
                    string executionAccount = Utility.Base64DecodeUTF8(Utility.ExtractParameter(m_prop, Keys.EXEC_DISCO_ACCOUNT));
                    string executionPassword = Utility.Base64DecodeUTF8(Utility.ExtractParameter(m_prop, Keys.EXEC_DISCO_PASSWORD));
                    string database = Utility.ExtractParameter(m_prop, Keys.EXEC_DISCO_DB);
                    string ip = m_ipaddr.ToString();
                    
                    // Creates the user before running the discovery
                    CreateBackupExecUser.Execute(logger,ip,executionAccount, executionPassword, instance, database);

                    List<Dictionary<string, string>> tmpResults = BackupExecDiscovery.DoBackupExecDiscovery(logger, instance, executionAccount, executionPassword, database, ip);
                    // Results are stored under the EXEC key. result is only set to true once both
                    // the discovery and this Add have completed.
                    backupResults.Add(NABackupProbe.BACKUP_TYPES.EXEC, tmpResults);
            
                    result = true;

                    if (logger.IsDebugEnabled)
                        logger.DebugFormat("{0} BackupExec datasets found : {1}", m_ScanIP, tmpResults.Count);

                    if (logger.IsDebugEnabled)
                        logger.DebugFormat("{0} backup exec scan succeeded", m_ScanIP);
                }
                catch (Exception e)
                {
                    if (logger.IsErrorEnabled)
                        logger.ErrorFormat("{0} backup exec scan failed: Exception: {1}", m_ScanIP, e);
                }
            }

            return result;
        }

        /// <summary>
        /// Probes the device with NAVMwareProbe only when IsVMwareEnabled returns credentials, and
        /// records the outcome in m_VMWare as Succeeded or Failed. When credentials are null, or
        /// when anything throws, m_VMWare keeps whatever value it had before.
        /// </summary>
        private void tryVMWare()
        {
            if (StatusMachine.Instance.Status == AgentStatus.Stop)
                StopScanner();
            try
            {
                VMwareCredentals creds = IsVMwareEnabled();
                if (creds != null)
                {
                    // The probe is built from the device address and the returned credentials.
                    // IsVmware decides between the two status values set below.
                    NAVMwareProbe probe = new NAVMwareProbe(m_ipaddr.ToString(), creds);
                    if (probe.IsVmware())
                    {
                        m_VMWare = NAScanEngineStatus.Succeeded;
                        if (logger.IsDebugEnabled)
                            logger.DebugFormat("{0} vmware scan succeeded", m_ScanIP);
                    }
                    else
                    {
                        if (logger.IsDebugEnabled)
                            logger.DebugFormat("{0} vmware scan succeeded", m_ScanIP);
                        m_VMWare = NAScanEngineStatus.Failed;
                    }
                }
                else
                {
                    if (logger.IsDebugEnabled)
                        logger.DebugFormat("{0} vmware not enabled, vmware scan skipped", m_ScanIP);
                }
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled)
                    logger.ErrorFormat("{0} vmware scan failed: Exception: {1}", m_ScanIP, e);
            }
        }

        /// <summary>
        /// Checks to find a Branovik Tag from the WMI query result
        /// </summary>
        /// <returns>True if it finds the NcentralAssetTag is found</returns>
        private bool CheckNcentralTagWMI(out string NcentralAssetTagWMI)
        {
            // Assigned before the try block so the out value is defined on every return path,
            // including the exception paths.
            NcentralAssetTagWMI =string.Empty;
            try
            {
                //Let's see if we got results from the WMI queries we called
                ArrayList rows;
                // wmiResults is only filled by earlier WMI/registry queries. If this query never
                // ran there is no key, and the method returns false without logging.
                if (wmiResults.ContainsKey(NAWmiProbe.WMI_QUERIES.WQL_NcentralAssetTag))
                {
                    //Yes they got executed at some point.
                    rows = wmiResults[NAWmiProbe.WMI_QUERIES.WQL_NcentralAssetTag];
                    if (rows != null)
                    {
                        if (logger.IsDebugEnabled)
                            logger.DebugFormat("{0} PrepareData: WMI_QUERIES.WQL_NcentralAssetTag({1})", m_ScanIP, rows.Count);

                        // Rows are scanned in order and the first qualifying row wins. An
                        // exception on any single row ends the whole search with false rather than
                        // moving on to the next row.
                        foreach (NAProbeResults<string, string> row in rows)
                        {
                            try
                            {
                                //key1 s the ID the second key is the UUID we want to find.
                                var key1 = row["Id"];
                                var key2 = row["UUID"];
                                if (logger.IsDebugEnabled)
                                {
                                    //Can place to debug UUID queries via WMI
                                    logger.DebugFormat("WMI id=[{0}] and WMI NcentralAssetTag=[{1}]", key1, key2);
                                }

                                // A row qualifies only when its Id trims to "1" and its UUID trims
                                // to exactly 52 characters. That is the length of a generated tag:
                                // a 36-character GUID, a dash and a 15-character timestamp (see
                                // CheckTagRequired). The stored tag is the trimmed value.
                                if (!String.IsNullOrEmpty(key2) && key2.Trim().Length==52 && !String.IsNullOrEmpty(key1) && String.Equals("1",key1.Trim()))
                                {                                   
                                    NcentralAssetTagWMI = key2.Trim();
                                    return true;
                                }
                            }
                            catch (Exception e)
                            {
                                if (logger.IsDebugEnabled)
                                    logger.DebugFormat("{0} PrepareData, CheckNcentralTagWMI, Exception: {1}", m_ScanIP, e.ToString());
                                return false;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (logger.IsDebugEnabled)
                    logger.DebugFormat("{0} PrepareData,General CheckNcentralTagWMI, Exception: {1}", m_ScanIP, ex.ToString());
                return false;
            }
            return false;
        }

        /// <summary>
        /// Checks to find a Branovik Tag from the Registry query result
        /// </summary>
        /// <returns>True if it finds the NcentralAssetTag is found</returns>
        private bool CheckNcentralTagReg(out string NcentralAssetTagReg)
        {
            NcentralAssetTagReg =string.Empty;
            try
            {
                //Let's see if we got results from the Registry call
                ArrayList rows;
                if (wmiResults.ContainsKey(NAWmiProbe.WMI_QUERIES.REG_NcentralAssetTag))
                {
                    //Yes they got executed at some point.
                    rows = wmiResults[NAWmiProbe.WMI_QUERIES.REG_NcentralAssetTag];
                    if (rows != null)
                    {
                        if (logger.IsDebugEnabled)
                            logger.DebugFormat("{0} PrepareData: WMI_QUERIES.REG_NcentralAssetTag({1})", m_ScanIP, rows.Count);

                        foreach (NAProbeResults<string, string> row in rows)
                        {
                            try
                            {                          
                                var regKey = row["NcentralAssetTag"];
                                if (logger.IsDebugEnabled)
                                {
                                    logger.DebugFormat("Registry and Registry NcentralAssetTag=[{0}]", regKey);
                                }

                                // Unlike the WMI check, there is no Id condition here; the length
                                // test alone decides whether a row is a valid tag.
                                if (!String.IsNullOrEmpty(regKey)&& regKey.Trim().Length ==52)
                                {
                                    NcentralAssetTagReg = regKey.Trim();
                                    return true;
                                }
                            }
                            catch (Exception e)
                            {
                                if (logger.IsDebugEnabled)
                                    logger.DebugFormat("{0} PrepareData, CheckNcentralTagReg, Exception: {1}", m_ScanIP, e.ToString());
                                return false;
                            }

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (logger.IsDebugEnabled)
                    logger.DebugFormat("{0} PrepareData,General CheckNcentralTagReg, Exception: {1}", m_ScanIP, ex.ToString());
                return false;
            }
            return false;
        }

        /// <summary>
        /// Checks the registry to find the agent install folder and then the working directory of the agent and loags it 
        /// </summary>
        /// <returns>True if the agent working directory was found</returns>
        private bool CheckAgentInstallFolder(out string branovikFolder, out string agentFolder, out string drive)
        {
            // All three outputs start empty, so callers can test them with IsNullOrEmpty even when
            // this method returns false.
            agentFolder = string.Empty;
            branovikFolder = string.Empty;
            drive = string.Empty;
            try
            {
                //Let's see if we got results from the Registry call
                ArrayList rows;
                if (wmiResults.ContainsKey(NAWmiProbe.WMI_QUERIES.REG_NcTag_AgentFileLocation))
                {
                    //Yes they got executed at some point.
                    rows = wmiResults[NAWmiProbe.WMI_QUERIES.REG_NcTag_AgentFileLocation];
                    if (rows != null)
                    {
                        if (logger.IsDebugEnabled)
                            logger.DebugFormat("{0} PrepareData: WMI_QUERIES.REG_NcTag_AgentFileLocation({1})", m_ScanIP, rows.Count);

                        foreach (NAProbeResults<string, string> row in rows)
                        {
                            try
                            {
                                var fullPath = row["WorkingDir"];
                                if (logger.IsDebugEnabled)
                                {
                                    logger.DebugFormat("Full folder Path=[{0}]", fullPath);
                                }

                                if (!string.IsNullOrEmpty(fullPath))
                                {
                                    DirectoryInfo di = null;
                                    // GetParent strips a trailing separator first, so WorkingDir
                                    // "...\bin\" and "...\bin" both step up to the folder that
                                    // contains bin.
                                    di = GetParent(fullPath);
                                    if (di != null)
                                    {
                                        // Path.GetPathRoot("C:\Apps\...") is "C:\", and its first
                                        // character becomes the drive letter that is later turned
                                        // into the admin share "C$". A relative path has an empty
                                        // root, so Substring throws and the catch below returns
                                        // false.
                                        drive = Path.GetPathRoot(fullPath).Substring(0,1);
                                        agentFolder = di.FullName;
                                        di = GetParent(di.FullName);
                                    }
                                    if (di != null)
                                    {
                                        branovikFolder = di.FullName;
                                    }                                  
                                    // Returns true as soon as a non-empty WorkingDir is seen, even
                                    // if one or both parent lookups came back null and left the
                                    // folder outputs empty.
                                    return true;
                                }
                            }
                            catch (Exception e)
                            {
                                if (logger.IsDebugEnabled)
                                    logger.DebugFormat("{0} PrepareData, CheckAgentInstallFolder, Exception: {1}", m_ScanIP, e.ToString());
                                return false;
                            }

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (logger.IsDebugEnabled)
                    logger.DebugFormat("{0} PrepareData,General CheckAgentInstallFolder, Exception: {1}", m_ScanIP, ex.ToString());
                return false;
            }
            return false;
        }
        /// <summary>
        /// Checks the registry to find the probe install folder and then the working directory of the agent and loags it 
        /// </summary>
        /// <returns>True if the probe working directory was found</returns>
        private bool CheckProbeInstallFolder(out string branovikFolder, out string probeFolder, out string drive)
        {
            probeFolder = string.Empty;
            branovikFolder = string.Empty;
            drive = string.Empty;
            try
            {
                //Let's see if we got results from the Registry call                
                ArrayList rows;
                if (wmiResults.ContainsKey(NAWmiProbe.WMI_QUERIES.REG_NcTag_ProbeFileLocation))
                {
                    //Yes they got executed at some point.
                    rows = wmiResults[NAWmiProbe.WMI_QUERIES.REG_NcTag_ProbeFileLocation];
                    if (rows != null)
                    {
                        if (logger.IsDebugEnabled)
                            logger.DebugFormat("{0} PrepareData: WMI_QUERIES.REG_NcTag_ProbeFileLocation({1})", m_ScanIP, rows.Count);

                        foreach (NAProbeResults<string, string> row in rows)
                        {
                            try
                            {
                                var fullPath = row["WorkingDir"];
                                if (logger.IsDebugEnabled)
                                {
                                    logger.DebugFormat("Full folder Path=[{0}]", fullPath);
                                }

                                if (!string.IsNullOrEmpty(fullPath))
                                {
                                    DirectoryInfo di = null;
                                    di = GetParent(fullPath);
                                    if (di != null)
                                    {
                                        drive = Path.GetPathRoot(fullPath).Substring(0, 1);
                                        probeFolder = di.FullName;
                                        di = GetParent(di.FullName);
                                    }
                                    if (di != null)
                                    {
                                        branovikFolder = di.FullName;
                                    }
                                    return true;
                                }
                            }
                            catch (Exception e)
                            {
                                if (logger.IsDebugEnabled)
                                    logger.DebugFormat("{0} PrepareData, CheckProbeInstallFolder, Exception: {1}", m_ScanIP, e.ToString());
                                return false;
                            }

                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (logger.IsDebugEnabled)
                    logger.DebugFormat("{0} PrepareData,General CheckAgentInstallFolder, Exception: {1}", m_ScanIP, ex.ToString());
                return false;
            }
            return false;
        }

        /// <summary>
        /// Checks to find a Branovik Tag from the asset file in the Branovik folder
        /// </summary>
        /// <returns>True if it finds the tag file and the NcentralAssetTag is found</returns>
        private bool CheckNcentralTagFile(WNetConnection m_wnetConnection, string targetPath, string branovikFolder, string fileName, string IP, out string fileValue)
        {
            bool result = false;
            fileValue = string.Empty;
            string tmpDir = Utility.GetTempFolder();
            string filelocationIP = string.Empty;
            logger.DebugFormat("File name is [{0}] ", fileName);
            string filelocationfull = Path.Combine(branovikFolder, fileName);
            logger.DebugFormat("filelocationfull to be  copied from is [{0}] ", filelocationfull);
            // Removes the drive root so the rest of the path can be appended to a share.
            // "C:\Apps\Vendor\NcentralAsset.xml" has root "C:\" (length 3), which leaves
            // "Apps\Vendor\NcentralAsset.xml".
            filelocationIP = filelocationfull.Substring(Path.GetPathRoot(filelocationfull).Length);
            logger.DebugFormat("filelocationfull to be  copied from , with drive info removed is [{0}] ", filelocationIP);
            if (!string.IsNullOrEmpty(filelocationIP))
            {
                // Leading separators are trimmed so that joining with targetPath and a single
                // backslash never produces a doubled separator in the share path.
                if (filelocationIP.StartsWith(@"\") || filelocationIP.StartsWith(@"\\") || filelocationIP.StartsWith("/") || filelocationIP.StartsWith("//"))
                {
                    char[] charsToTrim ={'\\','/'};
                    filelocationIP = filelocationIP.TrimStart(charsToTrim);                   
                }
                string filelocationto = Path.Combine(tmpDir, IP + ".xml");
                logger.DebugFormat("Full Uri is [{0}] ", targetPath + @"\" + filelocationIP);
                logger.DebugFormat("filelocation copied to is [{0}] ", filelocationto);               

                if (!string.IsNullOrEmpty(filelocationto))
                {
                    // With a connection, the source is the remote share path, e.g.
                    // "\\host\C$\Apps\Vendor\NcentralAsset.xml". Without one (a local scan), the
                    // original local path is copied directly.
                    if (m_wnetConnection != null)
                        FileIOHelper.CopySimple(m_wnetConnection, targetPath + @"\" + filelocationIP, filelocationto, false);
                    else
                        FileIOHelper.CopySimple(m_wnetConnection, filelocationfull, filelocationto, false);

                    if (File.Exists(filelocationto))
                    {
                        // The temp file is read and then removed, so no copy of the tag file is
                        // left behind after a successful read.
                        ReadXMLTag(filelocationto, "/NcentralAsset", "NcentralAssetTag", out fileValue);
                        logger.DebugFormat("Deleting the File", new Object[0]);
                        FileIOHelper.Delete(filelocationto, logger);
                        result = true;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Attempts to copy the NcentralTag from the agent folder to TEMP
        /// </summary>
        private void CopyNcentralTag(object obj)
        {
            try
            {

                
                WNetConnection m_wnetConnection = null;
                if (obj != null)
                    m_wnetConnection= (WNetConnection)obj;             
                
                string fileName = "NcentralAsset.xml";
                string tmpDir = Utility.GetTempFolder();
                string filelocationIP = string.Empty;
                logger.DebugFormat("File name is [{0}] ", fileName);
                string filelocationfull = Path.Combine(branovikFolderPath, fileName);
                logger.DebugFormat("filelocationfull to be  copied from is [{0}] ", filelocationfull);
                filelocationIP = filelocationfull.Substring(Path.GetPathRoot(filelocationfull).Length);
                logger.DebugFormat("filelocationfull to be  copied from , with drive info removed is [{0}] ", filelocationIP);
                if (!string.IsNullOrEmpty(filelocationIP))
                {
                    if (filelocationIP.StartsWith(@"\") || filelocationIP.StartsWith(@"\\") || filelocationIP.StartsWith("/") || filelocationIP.StartsWith("//"))
                    {
                        char[] charsToTrim ={'\\', '/'};
                        filelocationIP = filelocationIP.TrimStart(charsToTrim);
                    }
                    // This is the same destination name that CheckNcentralTagFile and
                    // CopyAdminShareTag use, so whichever copy runs last decides what that file
                    // holds.
                    string filelocationto = Path.Combine(tmpDir, m_ipaddr.ToString() + ".xml");
                    logger.DebugFormat("Full Uri is [{0}] ", targetPath + @"\" + filelocationIP);
                    logger.DebugFormat("filelocation copied to is [{0}] ", filelocationto);

                    if (!string.IsNullOrEmpty(filelocationto))
                    {
                        if (m_wnetConnection != null)
                        {
                            logger.DebugFormat("m_wnetConnection isn't null", new Object[0]);
                            FileIOHelper.CopySimple(m_wnetConnection, targetPath + @"\" + filelocationIP, filelocationto, false);
                        }
                        else
                        {
                            logger.DebugFormat("m_wnetConnection is null", new Object[0]);
                            FileIOHelper.CopySimple(m_wnetConnection, filelocationfull, filelocationto, false);
                        }
                    }
                   
                }
            }
            catch (Exception e)
            {
                logger.DebugFormat("Attempting to Access to Admin$ Failed [{0}] ", e);
            }
        }  

        /// <summary>
        /// Attempts to copy the appliance configuration from the agent folder to TEMP
        /// </summary>
        private void CopyApplianceConfig(object obj)
        {
            try
            {
                WNetConnection m_wnetConnection = null;
                if (obj != null)
                    m_wnetConnection = (WNetConnection)obj;

                // With agentFolder "C:\Apps\Vendor\Agent", the source is
                // "C:\Apps\Vendor\Agent\Config\ApplianceConfig.xml", and the share form is
                // targetPath + "\Apps\Vendor\Agent\Config\ApplianceConfig.xml".
                string applianceFolder = agentFolder + "\\Config";
                string fileName = "ApplianceConfig.xml";
                string tmpDir = Utility.GetTempFolder();
                string filelocationIP = string.Empty;
                logger.DebugFormat("File name is [{0}] ", fileName);
                string filelocationfull = Path.Combine(applianceFolder, fileName);
                logger.DebugFormat("filelocationfull to be  copied from is [{0}] ", filelocationfull);
                filelocationIP = filelocationfull.Substring(Path.GetPathRoot(filelocationfull).Length);
                logger.DebugFormat("filelocationfull to be  copied from , with drive info removed is [{0}] ", filelocationIP);
                if (!string.IsNullOrEmpty(filelocationIP))
                {
                    if (filelocationIP.StartsWith(@"\") || filelocationIP.StartsWith(@"\\") || filelocationIP.StartsWith("/") || filelocationIP.StartsWith("//"))
                    {
                        char[] charsToTrim ={'\\', '/'};
                        filelocationIP = filelocationIP.TrimStart(charsToTrim);
                    }
                    string filelocationto = Path.Combine(tmpDir, m_ipaddr.ToString() + "_ApplianceConfig.xml");
                    logger.DebugFormat("Full Uri is [{0}] ", targetPath + @"\" + filelocationIP);
                    logger.DebugFormat("filelocation copied to is [{0}] ", filelocationto);

                    if (!string.IsNullOrEmpty(filelocationto))
                    {
                        if (m_wnetConnection != null)
                        {
                            logger.DebugFormat("m_wnetConnection isn't null", new Object[0]);
                            FileIOHelper.CopySimple(m_wnetConnection, targetPath + @"\" + filelocationIP, filelocationto, false);
                        }
                        else
                        {
                            logger.DebugFormat("m_wnetConnection is null", new Object[0]);
                            FileIOHelper.CopySimple(m_wnetConnection, filelocationfull, filelocationto, false);
                        }
                    }               
                }
            }
            catch (Exception e)
            {
                logger.DebugFormat("Attempting to Access to Ncenral Tag Failed [{0}] ", e);
            }
        }

        /// <summary>
        /// Hopefully the last attempt but Pasing file location we already got possible file location. this is if we still have nothing
        /// </summary>
        private void CopyAdminShareTag(object obj)
        {
            try
            {
                WNetConnection m_wnetConnection = (WNetConnection)obj;
                string site = "";
                string TEMP = "Temp";
                string fileName = "NcentralAsset.xml";
                logger.DebugFormat("Trying to access admin$ as last attempt to get NcentralTag", new Object[0]);
                logger.DebugFormat("WMI Succedded returned as {0} Accessing the File ", m_Wmi);
                // For a device at address A, the source becomes
                // "\\A\ADMIN$\Temp\NcentralAsset.xml". Any failure, including a failed cast of
                // obj, is only logged at debug level.
                site = @"\\" + m_ipaddr.ToString() + @"\ADMIN$\";
                string filewlocation = site + TEMP + "\\" + fileName;
                string tmpDir = Utility.GetTempFolder();
                string filelocationto = Path.Combine(tmpDir, m_ipaddr.ToString() + ".xml");
                logger.DebugFormat("File copied from [{0}] to [{1}] ", filewlocation, filelocationto);
                FileIOHelper.CopySimple(m_wnetConnection, filewlocation, filelocationto, false);
            }
            catch (Exception e)
            {
                logger.DebugFormat("Attempting to Access to Admin$ Failed [{0}] ", e);
            }
        } 

        /// <summary>
        /// Parses the current location of the agent folders to find the probe our else the agent folder and sets the working location
        /// </summary>        
        private bool ParseFileLocation(out WNetConnection wnetConnection)
        {
            wnetConnection = null;
            logger.DebugFormat("WMI query unsuccessful trying to get the Asset Tag from File", new Object[0]);
            bool mWNetConnetion = false;            
            try
            {
                logger.DebugFormat("Parsing File location", new Object[0]);
                // Both lookups always run; neither result short-circuits the other, so the agent
                // and probe fields are filled from whatever each query returned.
                if (CheckAgentInstallFolder(out branovikFolderAgent,out agentFolder, out driveAgent ))
                {
                    logger.DebugFormat("Agent Folder From Agent         [{0}] ", agentFolder);
                    logger.DebugFormat("Branovik Folder From Agent        [{0}] ", branovikFolderAgent);
                    logger.DebugFormat("Drive of From Agent Folder      [{0}] ", driveAgent);
                }
                else
                {
                    logger.DebugFormat("Agent Folder parsing From Agent returned false ", new Object[0]);
                }
                if (CheckProbeInstallFolder(out branovikFolderProbe,out probeFolder, out driveProbe ))
                {                    
                    logger.DebugFormat("Probe Folder From probe         [{0}] ", probeFolder);
                    logger.DebugFormat("Branovik Folder Folder From Probe [{0}] ", branovikFolderProbe);
                    logger.DebugFormat("Drive of From Probe Folder      [{0}] ", driveProbe);
                }
                else
                {
                    logger.DebugFormat("Probe Folder parsing From probe returned false ", new Object[0]);
                }

                // Agent data takes priority over probe data. If neither lookup produced a parent
                // folder, false is returned, but the share setup below still runs.
                if (!string.IsNullOrEmpty(branovikFolderAgent))
                {
                    //Go with the Agent 
                    branovikFolderPath = branovikFolderAgent;                   
                    mWNetConnetion = true;                   
                }
                else if (!string.IsNullOrEmpty(branovikFolderProbe))
                {
                    branovikFolderPath = branovikFolderProbe;                    
                    mWNetConnetion = true;                    
                }
                else
                {
                    logger.DebugFormat("Warning branovik folder was not found!, Canceling File tag Retrieval", new Object[0]);
                    mWNetConnetion = false;
                }

                // For a local address wnetConnection stays null, which makes the copy methods use
                // plain local paths instead of a share.
                if (!NADnsProbe.IsLocal(m_ipaddr))
                {
                    // The drive is chosen separately from the folder above, with the agent drive
                    // again preferred. When both drives are empty, targetPath keeps its earlier
                    // value, yet a connection is still created with it.
                    if (!string.IsNullOrEmpty(driveAgent))
                    {
                        // Drive "C" gives targetPath "\\<device address>\C$", the administrative
                        // share that the relative file paths are appended to.
                        targetPath = @"\\" + m_ipaddr.ToString() + @"\" + driveAgent + "$";
                        logger.DebugFormat("TargetPath is using agent [{0}] ", targetPath);
                    }
                    else if (!string.IsNullOrEmpty(driveProbe))
                    {
                        targetPath = @"\\" + m_ipaddr.ToString() + @"\" + driveProbe + "$";
                        logger.DebugFormat("TargetPath is using probe  [{0}] ", targetPath);
                    }
                    wnetConnection = new WNetConnection(m_wmiUserName, m_wmiPassword, targetPath);
                }
                else
                {
                    logger.DebugFormat("probe discovery of local IP [{0}] ", m_ipaddr);
                }               
            }
            catch (Exception ex)
            {
                logger.DebugFormat("Error Trying to Parse the location [{0}] ", ex);
                mWNetConnetion = false;
            }

            return mWNetConnetion;
        }

        /// <summary>
        /// Reads the required XML tag from the file provided then stripes it to the out parameter
        /// </summary>
        /// <param name="fullPath"></param>
        /// <param name="nodes"></param>
        /// <param name="node"></param>
        /// <param name="fileValue"></param>
        public void ReadXMLTag(string fullPath, string nodes, string node, out string fileValue)
        {
            fileValue = string.Empty;
            logger.DebugFormat("Reading XML file value from  is [{0}]", fullPath);
            try
            {
                XmlDocument doc = new XmlDocument();
                // A null XmlResolver stops XmlDocument from fetching external resources such as
                // DTDs referenced by the file.
                doc.XmlResolver = null;
                doc.Load(fullPath);
                var Root = doc.SelectNodes(nodes);
                // xn[node] returns the first child element with that name. The loop breaks at the
                // first matched element that has one, so later matches are ignored.
                foreach (XmlNode xn in Root)
                {
                    try
                    {
                        if (xn[node] != null)
                        {
                            fileValue = xn[node].InnerText;
                            logger.DebugFormat("file node: [{0}] value : [{1}]", node, fileValue);
                            break;
                        }
                    }
                    catch
                    {
                        //no need to rethrow the exception. Continuing on I guess. 
                    }
                }
            }
            catch (Exception e)
            {
                if (logger != null)
                    logger.ErrorFormat("Exception During ReadXMLTag from file {0}", e);
            }
        }
        
        /// <summary>
        /// Based on the values provided determines if a tag should be written to the NcentralTag and Registry, and provides a GUID is none of thevalues are found. an
        /// </summary>
        private void CheckTagRequired(string wmiValue, out bool tagWMI, string regValue, out bool tagReg, string fileValue, out string UUID)
        {
            tagWMI = false;
            tagReg = false;          
            UUID = "";
            try
            {
                // what do we want to put in our tags.
                if (!string.IsNullOrEmpty(wmiValue) && wmiValue.Trim().Length == 52)
                {
                    wmiValue = wmiValue.Trim();
                    if (logger != null)
                        logger.DebugFormat("WMI value Found [{0}] Setting the tagging value to WMi value", wmiValue);
                    UUID = wmiValue;
                    if (logger != null)
                        logger.DebugFormat("Checking for Registry Value");
                    if (!string.IsNullOrEmpty(regValue) && string.Equals(regValue.Trim(), wmiValue))
                    {
                        if (logger != null)
                            logger.DebugFormat("Reg value Found [{0}]",  regValue);
                        if (logger != null)
                            logger.DebugFormat("WMI and REG values are equal no need for tagging either");
                    }
                    else
                    {
                        if (logger != null)
                            logger.DebugFormat("Reg value Found [{0}]", regValue);
                        tagReg = true;
                        if (logger != null)
                            logger.DebugFormat("WMI and REG values are not equal Setting reg tag to [{0}]", tagReg);
                    }

                }
                else if (!string.IsNullOrEmpty(regValue) && regValue.Trim().Length == 52)
                {
                    regValue = regValue.Trim();
                    if (logger != null)
                        logger.DebugFormat("Reg value Found [{0}] Setting the tagging value to WMi value", regValue);   
                    UUID = regValue;                    
                    tagWMI = true;
                }
                else if (!string.IsNullOrEmpty(fileValue) && fileValue.Trim().Length == 52)
                {
                    fileValue = fileValue.Trim();
                    if (logger != null)
                        logger.DebugFormat("File value Found Setting the tagging value to File value    [{0}] ", fileValue);
                    UUID = fileValue;
                    tagReg = true;
                    tagWMI = true;
                }
                else
                {
                    // Builds a new tag from a GUID in default "D" form (36 characters), a dash,
                    // and the local time as yyyyMMdd-HHmmss (15 characters). That makes 36 + 1 +
                    // 15 = 52, which is exactly the length the checks above and the Check*Tag
                    // methods accept.
                    string UID = string.Empty;  
                    Guid g = Guid.NewGuid();
                    DateTime c = DateTime.Now;
                    string format = "yyyyMMdd-HHmmss";            
                    string myValue = c.ToString(format);
                    UID = g.ToString();
                    UID = UID + "-" + myValue;                    
                    UUID = UID;
                    if (logger != null)
                        logger.DebugFormat("No tag value Found Setting the tagging value to a new value [{0}]  ", UUID);                         
                    tagReg = true;
                    tagWMI = true;
                }
                
            }
            catch (Exception e)
            {
                // Any exception resets all outputs to "nothing to write" with an empty UUID, so
                // callers don't act on half-decided values.
                tagWMI = false;
                tagReg = false;
                UUID = "";
                if (logger != null)
                    logger.ErrorFormat("Exception occurred during TagRequied execution ex is {0}", e);
            }

        }

        /// <summary>
        /// Get parent directory from a given path
        /// </summary>        
        /// <param name="path"></param>
        /// <returns>String path of the parent folder</returns>
        public DirectoryInfo GetParent(string path)
            {
            DirectoryInfo di = null;
            try
                {
                if (logger != null)
                    logger.DebugFormat("Get Parent path is" + path);
                string WinDir = "\\";
                string LinuxDir = "/";
                // Only one trailing separator is removed; a path ending in two separators still
                // has one left when passed to GetParent.
                if (path.EndsWith(WinDir) || path.EndsWith(LinuxDir))
                    {
                    //remove last slash from the path for proper handling by DirectoryInfo.GetParent
                    path = path.Substring(0, path.Length - 1);
                    if (logger != null)
                        logger.DebugFormat("Removed Last slash from path" + path);
                    }
                // For "C:\Apps\Vendor\Agent\bin" this yields "C:\Apps\Vendor\Agent". The
                // install-folder methods call it twice to climb two levels.
                di = Directory.GetParent(path);
                if (logger != null)
                    logger.DebugFormat(di.FullName);
                }
            catch (ArgumentNullException)
                {
                if (logger != null)
                    logger.ErrorFormat("Path is a null reference.");
                }
            catch (ArgumentException)
                {
                if (logger != null)
                    logger.ErrorFormat("Path is an empty string, contains only white spaces, or contains invalid characters.");
                }            
            return di;
            }
        }        
    }
