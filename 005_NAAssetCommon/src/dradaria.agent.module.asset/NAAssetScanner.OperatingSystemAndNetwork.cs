/*
 * Builds the operating-system record and the network-adapter tables for one scanned host from
 * probe results gathered earlier, trying several sources in a fixed order. The OS readers each
 * fill a shared name-to-value dictionary passed by reference: WMI data from wmiResults (plus
 * registry license data), ADSI directory attributes matched on the lower-cased host name, and SNMP
 * results, which are fetched on demand when SNMP has not been tried yet.
 * PopulateNetworkConfiguration walks WMI, AMT, SNMP, NetBIOS and a remote script in turn. It hands
 * the lists from the first source that reports success to CompletePopulateNetwork, which turns
 * them into CIM tables in tCims, and falls back to PopulateDefaultNetworkInfo when none succeeds.
 * The WMI, ADSI and SNMP readers depend on scan state in m_Wmi, m_Snmp, wmiResults and
 * snmpResults. They catch their own exceptions and report failure through a false return.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Net;
using System.Collections;
using System.Management;
using System.Net.Sockets;
using System.Xml.XPath;

using dradaria.agent.probe;
using dradaria.agent.framework;
using dradaria.agent.framework.AssetDiscovery;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.util;

namespace dradaria.agent.module.asset
{
    /// <summary> This Class to get the asset. if general feached is Ok as we
    /// find if else goes to next and apply the mechanism.
    /// If general is false it does not go for next and return false.
    /// In result if we found full information or failed the status is also provided.</summary>
    public partial class NAAssetScanner
    {
        /// <summary>
        /// Fills theOSData from the WMI operating-system query, then adds license fields from
        /// registry data. It uses the FULL query result when its key is present and the basic query
        /// only otherwise. Returns true once an OS result list was found, even if that list is
        /// empty. Returns false when WMI did not succeed, when neither OS query key exists, when
        /// the chosen list is null, or when an exception escapes the per-row handlers.
        /// </summary>
        private bool PopulateWMIOSResult(ref Dictionary<string, string> theOSData)
        {
            try
            {
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("{0} PrepareData: PopulateWMIOSResult started", m_ScanIP);
                }

                // Only a successful WMI scan has rows to read; any other status returns false at
                // the end of this if.
                if (NAScanEngineStatus.Succeeded == m_Wmi)
                {
                    string strInstallDate = string.Empty;
                    string strLocalDateTime = string.Empty;

                    // The FULL query is checked first because its branch also reads
                    // OSArchitecture, OperatingSystemSKU, OSProductSuite, OtherTypeDescription and
                    // SuiteMask, which the basic branch below never writes.
                    if (wmiResults.ContainsKey(NAWmiProbe.WMI_QUERIES.WQL_Win32_OperatingSystem_FULL))
                    {
                        ArrayList alWmiResults = wmiResults[NAWmiProbe.WMI_QUERIES.WQL_Win32_OperatingSystem_FULL];

                        // A null list ends the method with false here, which also skips the
                        // license section further down; an empty list instead falls through, and
                        // the method returns true without any OS values.
                        if (alWmiResults != null)
                        {
                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Win32_OperatingSystem_FULL({0})", alWmiResults.Count);
                            }

                            // With several rows in the list, each row writes the same keys again
                            // in turn; nothing here stops after the first row.
                            foreach (NAProbeResults<string, string> winQuery in alWmiResults)
                            {
                                string reportedOS = FormateOSName(winQuery["Caption"]);
                                strInstallDate = winQuery["InstallDate"];
                                string installDate = null;
                                // An empty or missing InstallDate skips parsing and stores null. A
                                // string FormatTimeString cannot read also ends as null, whether
                                // the call returns null or throws; only the null return is traced.
                                if (!string.IsNullOrEmpty(strInstallDate))
                                {
                                    try
                                    {
                                        installDate = Utility.FormatTimeString(strInstallDate);
                                        if (installDate == null)
                                        {
                                            logger.TraceFormat("PopulateWMIOSResult - FULL: Unrecognized date format found [{0}], ignoring value.", strInstallDate);
                                        }
                                    }
                                    catch
                                    {
                                        installDate = null;
                                    }
                                }
                                // InstallDate is passed to AddDataValue even when it ended as
                                // null.
                                CimHelper.AddDataValue(theOSData, "InstallDate", installDate);

                                strLocalDateTime = winQuery["LocalDateTime"];
                                string osArchitecture = winQuery["OSArchitecture"];

                                // OSArchitecture is taken from WMI when present. Otherwise the
                                // first PA_Environment row decides: a VariableValue of exactly
                                // "x86" gives "32-bit" and any other value gives "64-bit". A
                                // missing, null or empty PA_Environment result throws inside the
                                // try and leaves null.
                                if (string.IsNullOrEmpty(osArchitecture))
                                {
                                    try
                                    {
                                        ArrayList arrProcessArchitecture = (ArrayList)wmiResults[NAWmiProbe.WMI_QUERIES.PA_Environment];
                                        NAProbeResults<string, string> result = (NAProbeResults<string, string>)arrProcessArchitecture[0];
                                        osArchitecture = (result["VariableValue"].Equals("x86")) ? "32-bit" : "64-bit";
                                    }
                                    catch
                                    {
                                        osArchitecture = null;
                                    }
                                }
                                CimHelper.AddDataValue(theOSData, "OSArchitecture", osArchitecture);
                                CimHelper.AddDataValue(theOSData, "ReportedOS", reportedOS);
                                // This branch stores these columns as read; the basic branch below
                                // passes the version and service-pack columns through FilterAscii
                                // first.
                                CimHelper.AddDataValue(theOSData, "CSDVersion", winQuery["CSDVersion"]);
                                CimHelper.AddDataValue(theOSData, "ServicePackMajor", winQuery["ServicePackMajorVersion"]);
                                CimHelper.AddDataValue(theOSData, "ServicePackMinor", winQuery["ServicePackMinorVersion"]);
                                CimHelper.AddDataValue(theOSData, "SerialNumber", winQuery["SerialNumber"]);
                                CimHelper.AddDataValue(theOSData, "Version", winQuery["Version"]);
                                CimHelper.AddDataValue(theOSData, "OSType", winQuery["OSType"]);
                                CimHelper.AddDataValue(theOSData, "OperatingSystemSKU", winQuery["OperatingSystemSKU"]);
                                CimHelper.AddDataValue(theOSData, "OSProductSuite", winQuery["OSProductSuite"]);
                                CimHelper.AddDataValue(theOSData, "OtherTypeDescription", winQuery["OtherTypeDescription"]);
                                CimHelper.AddDataValue(theOSData, "SuiteMask", winQuery["SuiteMask"]);
                                CimHelper.AddDataValue(theOSData, "Publisher", winQuery["Manufacturer"]);
                                CimHelper.AddDataValue(theOSData, "WProductType", winQuery["ProductType"]);
                                // Boot time and uptime are handled in their own try, so a missing
                                // or malformed LastBootUpTime only skips these two keys and the
                                // rest of the row is kept. A null value throws on ToString.
                                try
                                {
                                    // ManagementDateTimeConverter parses the WMI DMTF datetime
                                    // string into a local DateTime, which is then compared with
                                    // DateTime.Now below.
                                    DateTime dtLastBoot = System.Management.ManagementDateTimeConverter.ToDateTime(winQuery["LastBootUpTime"].ToString());
                                    // When CimHelper.ValidateDate returns a different date, the
                                    // replacement is logged and used for both the stored boot time
                                    // and the uptime.
                                    DateTime dtlastboot = CimHelper.ValidateDate(dtLastBoot);
                                    if (dtLastBoot != dtlastboot)
                                    {
                                        if (logger.IsDebugEnabled)
                                        {
                                            logger.DebugFormat("win32_OperatingSystem : LastBootUpTime:{0} failded validation. LastBootUpTim set to {1}", 
                                                dtLastBoot.DtTm_ToString_InvariantCulture("yyyy-MM-dd HH:mm:ss.fff"), dtlastboot.DtTm_ToString_InvariantCulture("yyyy-MM-dd HH:mm:ss.fff"));
                                        }
                                        dtLastBoot = dtlastboot;
                                    }

                                    // Uptime is the gap between now on the scanning machine and
                                    // the boot time. The "#" format rounds it to whole seconds, so
                                    // 3600.6 seconds becomes "3601", and a value that rounds to
                                    // zero becomes an empty string.
                                    TimeSpan ts = DateTime.Now.Subtract(dtLastBoot);
                                    string SystemUptimeInSecs = ts.TotalSeconds.ToString("#");
                                    // The boot time is stored with the pattern yyyy-MM-dd
                                    // HH:mm:ss.fff, the same pattern used in the log lines.
                                    CimHelper.AddDataValue(theOSData, "LastBootUpTime", dtLastBoot.DtTm_ToString_InvariantCulture("yyyy-MM-dd HH:mm:ss.fff"));
                                    CimHelper.AddDataValue(theOSData, "TimeSystemUp", SystemUptimeInSecs);
                                    if (logger.IsDebugEnabled)
                                    {
                                        logger.DebugFormat("win32_OperatingSystem : LastBootUpTime:{0} , SystemUptimeInSecs:{1}",
                                            dtLastBoot.DtTm_ToString_InvariantCulture("yyyy-MM-dd HH:mm:ss.fff"), SystemUptimeInSecs);
                                    }
                                }
                                catch (Exception e)
                                {
                                    if (logger.IsErrorEnabled)
                                    {
                                        logger.ErrorFormat("Not able to process win32_OperatingSystem : LastBootUpTime. Exception: {0}", e);
                                    }
                                }
                            }
                        }
                        else
                        {
                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("{0} PrepareData, WQL_Win32_OperatingSystem_Full contains no data", m_ScanIP);
                            }
                            return false;
                        }
                    }
                    else if (wmiResults.ContainsKey(NAWmiProbe.WMI_QUERIES.WQL_Win32_OperatingSystem))
                    {
                        ArrayList alWmiResults = wmiResults[NAWmiProbe.WMI_QUERIES.WQL_Win32_OperatingSystem];

                        if (alWmiResults != null)
                        {
                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("{0} PrepareData: WMI_QUERIES.WQL_Win32_OperatingSystem({1})", m_ScanIP, alWmiResults.Count);
                            }

                            // Each row is read as in the FULL branch apart from the architecture
                            // source, the FilterAscii calls and the smaller set of columns
                            // written.
                            foreach (NAProbeResults<string, string> winQuery in alWmiResults)
                            {
                                string reportedOS = FormateOSName(winQuery["Caption"]);

                                strInstallDate = winQuery["InstallDate"];
                                string installDate = null;
                                if (!string.IsNullOrEmpty(strInstallDate))
                                {
                                    try
                                    {
                                        installDate = Utility.FormatTimeString(strInstallDate);
                                        if (installDate == null)
                                        {
                                            logger.TraceFormat("PopulateWMIOSResult: Unrecognized date format found [{0}], ignoring value.", strInstallDate);
                                        }
                                    }
                                    catch
                                    {
                                        installDate = null;
                                    }
                                }
                                CimHelper.AddDataValue(theOSData, "InstallDate", installDate);

                                strLocalDateTime = winQuery["LocalDateTime"];
                                string osArchitecture = null;

                                // Same rule as the FULL fallback: the first PA_Environment row
                                // with "x86" gives "32-bit", anything else gives "64-bit", and any
                                // failure gives null.
                                try
                                {
                                    ArrayList arrProcessArchitecture = (ArrayList)wmiResults[NAWmiProbe.WMI_QUERIES.PA_Environment];
                                    NAProbeResults<string, string> result = (NAProbeResults<string, string>)arrProcessArchitecture[0];
                                    osArchitecture = (result["VariableValue"].Equals("x86")) ? "32-bit" : "64-bit";
                                }
                                catch
                                {
                                    osArchitecture = null;
                                }
                                CimHelper.AddDataValue(theOSData, "OSArchitecture", osArchitecture);


                                CimHelper.AddDataValue(theOSData, "ReportedOS", reportedOS);
                                // FilterAscii is applied to the version, service-pack and serial
                                // columns of this branch only. OSType, Manufacturer and
                                // ProductType are stored as read.
                                CimHelper.AddDataValue(theOSData, "CSDVersion", FilterAscii(winQuery["CSDVersion"]));
                                CimHelper.AddDataValue(theOSData, "ServicePackMajor", FilterAscii(winQuery["ServicePackMajorVersion"]));
                                CimHelper.AddDataValue(theOSData, "ServicePackMinor", FilterAscii(winQuery["ServicePackMinorVersion"]));
                                CimHelper.AddDataValue(theOSData, "SerialNumber", FilterAscii(winQuery["SerialNumber"]));
                                CimHelper.AddDataValue(theOSData, "Version", FilterAscii(winQuery["Version"]));
                                CimHelper.AddDataValue(theOSData, "OSType", winQuery["OSType"]);
                                CimHelper.AddDataValue(theOSData, "Publisher", winQuery["Manufacturer"]);
                                CimHelper.AddDataValue(theOSData, "WProductType", winQuery["ProductType"]);
                                // Same boot-time handling as the FULL branch; a failure here skips
                                // only LastBootUpTime and TimeSystemUp.
                                try
                                {
                                    DateTime dtLastBoot = System.Management.ManagementDateTimeConverter.ToDateTime(winQuery["LastBootUpTime"].ToString());
                                    DateTime dtlastboot = CimHelper.ValidateDate(dtLastBoot);
                                    if (dtLastBoot != dtlastboot)
                                    {
                                        if (logger.IsDebugEnabled)
                                        {
                                            logger.DebugFormat("win32_OperatingSystem : LastBootUpTime:{0} failed validation. LastBootUpTime set to {1}",
                                                dtLastBoot.DtTm_ToString_InvariantCulture("yyyy-MM-dd HH:mm:ss.fff"), dtlastboot.DtTm_ToString_InvariantCulture("yyyy-MM-dd HH:mm:ss.fff"));
                                        }
                                        dtLastBoot = dtlastboot;
                                    }

                                    TimeSpan ts = DateTime.Now.Subtract(dtLastBoot);
                                    string SystemUptimeInSecs = ts.TotalSeconds.ToString("#");
                                    CimHelper.AddDataValue(theOSData, "LastBootUpTime", dtLastBoot.DtTm_ToString_InvariantCulture("yyyy-MM-dd HH:mm:ss.fff"));
                                    CimHelper.AddDataValue(theOSData, "TimeSystemUp", SystemUptimeInSecs);
                                    if (logger.IsDebugEnabled)
                                    {
                                        logger.DebugFormat("win32_OperatingSystem : LastBootUpTime:{0} , SystemUptimeInSecs:{1}", dtLastBoot.DtTm_ToString_InvariantCulture("yyyy-MM-dd HH:mm:ss.fff"), SystemUptimeInSecs);
                                    }
                                }
                                catch (Exception e)
                                {
                                    if (logger.IsErrorEnabled)
                                    {
                                        logger.ErrorFormat("Not able to process win32_OperatingSystem : LastBootUpTime. Exception: {0}", e);
                                    }
                                }
                            }
                        }
                        else
                        {
                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("{0} PrepareData, WQL_Win32_OperatingSystem contains no data", m_ScanIP);
                            }
                            return false;
                        }
                    }
                    else
                    {
                        // Neither OS query key is present, so there is nothing to read; the
                        // license section is skipped and the method returns false.
                        if (logger.IsDebugEnabled)
                        {
                            logger.DebugFormat("{0} PrepareData, WMI OperatingSystem contains no data", m_ScanIP); 
                        }
                        return false;
                    }

                    // License data is optional. Without the REG_LicenseInfo key, or with a null
                    // list, the method still returns true with the OS values already written.
                    if (wmiResults.ContainsKey(NAWmiProbe.WMI_QUERIES.REG_LicenseInfo))
                    {
                        ArrayList alWmiResults = wmiResults[NAWmiProbe.WMI_QUERIES.REG_LicenseInfo];

                        if (alWmiResults != null)
                        {
                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("PrepareData: WMI_QUERIES.REG_LicenseInfo({0})", alWmiResults.Count);
                            }
                            string licenseType = string.Empty;
                            string licensePartial = string.Empty;

                            // License type and partial key come from the software-licensing result
                            // only when it holds exactly one row. With zero or several rows both
                            // stay empty strings, so LicenseType is written as empty and no
                            // partial key is appended.
                            if (wmiResults.ContainsKey(NAWmiProbe.WMI_QUERIES.WQL_SoftwareLicenseService))
                            {
                                ArrayList arrLicType = wmiResults[NAWmiProbe.WMI_QUERIES.WQL_SoftwareLicenseService];
                                if (arrLicType.Count == 1)
                                {
                                    Dictionary<string, string> tempProbeRes = (Dictionary<string, string>)arrLicType[0];
                                    licenseType = LicenseUtil.GetLicenseType(tempProbeRes["Description"]);
                                    licensePartial = tempProbeRes["PartialProductKey"];
                                }
                            }

                            // Each license row writes LicenseKey and LicenseType. LicenseType is
                            // the same for every row because it came from the single
                            // software-licensing row above.
                            foreach (NAProbeResults<string, string> winQuery in alWmiResults)
                            {
                                try
                                {
                                    string licenseKey = winQuery["DigitalProductId"];
                                    string volumeKeyTmp = String.Empty;
                                    // IsVolumeLicenseKey judges the DigitalProductId. When it
                                    // returns true, its out value replaces the raw
                                    // DigitalProductId, and a non-empty partial key is appended
                                    // after " - Partial Key: ". Otherwise the DigitalProductId
                                    // string is stored unchanged.
                                    if (LicenseUtil.IsVolumeLicenseKey(licenseKey, out volumeKeyTmp))
                                    {
                                        licenseKey = volumeKeyTmp;
                                        if (!string.IsNullOrEmpty(licensePartial))
                                        {
                                            licenseKey = licenseKey + " - Partial Key: " + licensePartial;
                                        }
                                    }
                                    CimHelper.AddDataValue(theOSData, "LicenseKey", licenseKey);
                                    CimHelper.AddDataValue(theOSData, "LicenseType", licenseType);
                                }
                                catch (Exception ex)
                                {
                                    // A failure on a license row is logged, writes null for
                                    // LicenseKey and LicenseType, and the loop moves on to the
                                    // next row.
                                    if (logger.IsDebugEnabled)
                                    {
                                        logger.DebugFormat("{0} PrepareData, REG_LicenseInfo, Exception: {1}", m_ScanIP, ex.ToString());
                                    }
                                    CimHelper.AddDataValue(theOSData, "LicenseKey", null);
                                    CimHelper.AddDataValue(theOSData, "LicenseType", null);
                                }
                            }
                        }
                        else
                        {
                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("{0} PrepareData, REG_LicenseInfo contains no data", m_ScanIP);
                            }
                        }
                    }
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (System.Exception exception)
            {
                // Any exception that escapes the inner handlers, such as a row that is not an
                // NAProbeResults, is logged at debug level. The method then returns false even if
                // some values were already written to theOSData.
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("{0} PrepareData, PopulateWMIOSResult, Exception: {1}", m_ScanIP, exception.ToString());
                }
            }
            return false;
        }

        /// <summary>
        /// Adds OS name, version and service pack from the directory attributes that GetADSIResult
        /// returns. Returns true whenever m_host is found in that table, even if it carries none of
        /// the three attributes. Returns false when the host is not found or anything throws,
        /// including a null m_host, since ToLower is called on it.
        /// </summary>
        private bool PopulateADSIOS(ref Dictionary<string, string> theOSData)
        {
            try
            {
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("{0} PrepareData: ADSI query the devicename is {1}", m_ScanIP, m_host);
                }
                // Records in the scan history that an ADSI lookup was tried, whether or not it
                // finds the host.
                m_history += "ADSI_scan ";

                Hashtable htbADSI = GetADSIResult();

                // The lookup uses m_host in lower case, so it only finds entries that
                // GetADSIResult keyed in lower case.
                if (htbADSI.ContainsKey(m_host.ToLower()))
                {
                    Dictionary<ADSI_ATTRIBUTES, string> dicADSI = (Dictionary<ADSI_ATTRIBUTES, string>)htbADSI[m_host.ToLower()];

                    string strOS = null;
                    string strSP = null;
                    string strOSVersion = null;

                    // Each attribute is optional; a missing one stays null and is skipped below.
                    if (dicADSI.ContainsKey(ADSI_ATTRIBUTES.OS))
                    {
                        strOS = dicADSI[ADSI_ATTRIBUTES.OS];
                    }

                    if (dicADSI.ContainsKey(ADSI_ATTRIBUTES.OS_SP))
                    {
                        strSP = dicADSI[ADSI_ATTRIBUTES.OS_SP];
                    }

                    if (dicADSI.ContainsKey(ADSI_ATTRIBUTES.OS_VERSION))
                    {
                        strOSVersion = dicADSI[ADSI_ATTRIBUTES.OS_VERSION];
                    }

                    if (!string.IsNullOrEmpty(strOS))
                    {
                        string os = "";
                        // A directory OS name containing "Windows" (case-sensitive) gets a
                        // "Microsoft " prefix, so "Windows Server" becomes "Microsoft Windows
                        // Server"; any other name is kept as is.
                        if (strOS.IndexOf("Windows") == -1)
                        {
                            os = strOS;
                        }
                        else
                        {
                            os = "Microsoft " + strOS;
                        }

                        // ReportedOS is added only when FindDataValue returns null for it. An
                        // existing value, for example one written by the WMI pass, stays unchanged
                        // in the dictionary.
                        string reportedOS = CimHelper.FindDataValue(theOSData, "ReportedOS");

                        if (reportedOS == null)
                        {
                            CimHelper.AddDataValue(theOSData, "ReportedOS", os);
                        }
                        else
                        {
                            reportedOS = os;
                        }
                    }

                    // Version and CSDVersion are written only for non-empty directory values.
                    if (!string.IsNullOrEmpty(strOSVersion))
                    {
                        CimHelper.AddDataValue(theOSData, "Version", strOSVersion);
                    }

                    if (!string.IsNullOrEmpty(strSP))
                    {
                        CimHelper.AddDataValue(theOSData, "CSDVersion", strSP);
                    }

                    return true;
                }
            }
            catch (Exception ex)
            {
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("{0} PrepareData, ADSI query Exception: {1}", m_ScanIP, ex.ToString());
                }
            }

            // Reached when the host is not in the ADSI table or the lookup threw.
            return false;
        }

        /// <summary>
        /// Sets ReportedOS from the SNMP OS results and returns true only if at least one caption
        /// does not contain "Windows". An SNMP answer naming a Windows system still writes
        /// ReportedOS but reports false. If SNMP fails, has no OS result, or a caption is null
        /// (Contains then throws and is logged), the result is whatever was found before that
        /// point.
        /// </summary>
        private bool PopulateSNMPOS(ref Dictionary<string, string> theOSData)
        {
            bool bRet = false;
            try
            {
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("{0} PrepareData: PopulateSNMPOS ", m_ScanIP);
                }

                // SNMP is run on demand only when it has never been tried; any other status that
                // is not Succeeded is not retried. m_Snmp is read again below, after TrySNMP has
                // run.
                if (NAScanEngineStatus.Untried == m_Snmp)
                {
                    TrySNMP();
                }

                if (NAScanEngineStatus.Succeeded == m_Snmp)
                {
                    if (snmpResults.ContainsKey(NASnmpProbe.SNMPQueries.OS))
                    {
                        ArrayList alSnmpResults = snmpResults[NASnmpProbe.SNMPQueries.OS];

                        // With several OS rows, each one writes ReportedOS in turn, and a single
                        // non-Windows caption such as "Linux" is enough for true.
                        foreach (Dictionary<string, string> osDic in alSnmpResults)
                        {
                            string strOSName = osDic["Caption"];

                            if (!strOSName.Contains("Windows"))
                            {
                                bRet = true;
                            }

                            CimHelper.AddDataValue(theOSData, "ReportedOS", strOSName);
                        }
                    }
                }
            }
            catch (System.Exception exception)
            {
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("{0} PrepareData, PopulateSNMPOS, Exception: {1}", m_ScanIP, exception.ToString());
                }
            }

            return bRet;
        }

        /// <summary>
        /// Builds the NetworkAdapterConfiguration and NetworkAdapter tables from the first source
        /// whose populate call returns true, in the order WMI, AMT, SNMP, NetBIOS, remote script.
        /// Once one succeeds, its lists become tables and the rest are not tried. When all fail,
        /// PopulateDefaultNetworkInfo runs and CompletePopulateNetwork is not called.
        /// </summary>
        private void PopulateNetworkConfiguration()
        {
            if (logger.IsDebugEnabled)
            {
                logger.DebugFormat("{0} PrepareData: NetworkConfiguration", m_ScanIP);
            }
            m_history += "data_Net ";

            // The same two lists go to every source in turn and are not cleared here, so a source
            // starts with whatever an earlier, failed source left in them. The WMI readers clear a
            // list only once they have a non-null result.
            List<Dictionary<string, string>> alNACs = new List<Dictionary<string, string>>();
            List<Dictionary<string, string>> alNetAdapters = new List<Dictionary<string, string>>();

            if (PopulateWMINetwork(ref alNACs, ref alNetAdapters))
            {
                CompletePopulateNetwork(alNACs, alNetAdapters);
                return;
            }

            if (PopulateAMTNetwork(ref alNACs, ref alNetAdapters))
            {
                CompletePopulateNetwork(alNACs, alNetAdapters);
                return;
            }

            if (PopulateSNMPNetwork(ref alNACs, ref alNetAdapters))
            {
                CompletePopulateNetwork(alNACs, alNetAdapters);
                return;
            }

            if (PopulateNetbiosNetwork(ref alNACs, ref alNetAdapters))
            {
                CompletePopulateNetwork(alNACs, alNetAdapters);
                return;
            }

            // The remote discovery script is skipped for ESX hosts. Otherwise it runs against
            // m_ipaddr with the agent credentials from CredentialsConfig and fills the same lists.
            if (!isESX && RemoteExecutionWrapper.ExecuteNetworkDiscoveryScript(alNACs, alNetAdapters, m_ipaddr.ToString(), CredentialsConfig.Instance.AgentUserName, CredentialsConfig.Instance.AgentPassword, logger))
            {
                CompletePopulateNetwork(alNACs, alNetAdapters);
                return;
            }

            PopulateDefaultNetworkInfo();
        }

        /// <summary>
        /// Turns the collected rows into two CIM tables in tCims, one per list, each with its own
        /// field and key set. It is called only after a source reported success.
        /// </summary>
        private void CompletePopulateNetwork(List<Dictionary<string, string>> alNACs, List<Dictionary<string, string>> alNetAdapters)
        {
            CimHelper.AddCimDataTable(tCims, "NetworkAdapterConfiguration",
                NetworkAdapterConfigurationKeys.FIELDS,
                NetworkAdapterConfigurationKeys.KEYS, alNACs.ToArray());

            CimHelper.AddCimDataTable(tCims, "NetworkAdapter",
                NetworkAdapterKeys.FIELDS,
                NetworkAdapterKeys.KEYS, alNetAdapters.ToArray());
        }

        /// <summary>
        /// Both WMI readers run before their results are combined, so the configuration list is
        /// filled even when the adapter list fails. The method returns true only when both kept at
        /// least one row; adapters found but no configurations gives false, and the cascade moves
        /// on to AMT.
        /// </summary>
        private bool PopulateWMINetwork(ref List<Dictionary<string, string>> alNACs, ref List<Dictionary<string, string>> alNetAdapters)
        {
            bool bNA = PopulateWMINA(ref alNetAdapters);
            bool bNAC = PopulateWMINAC(ref alNACs);

            return (bNA && bNAC);
        }

        /// <summary>
        /// Fills alNetAdapters with one row per WMI network adapter that has both a Description and
        /// a MAC address, storing DeviceID as AdapterID and the MAC in lower case. Returns false
        /// when WMI did not succeed, the query key is missing, the result list is null or no row
        /// qualifies.
        /// </summary>
        private bool PopulateWMINA(ref List<Dictionary<string, string>> alNetAdapters)
        {
            try
            {
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("{0} PrepareData: PopulateWMINA started", m_ScanIP);
                }

                if (NAScanEngineStatus.Succeeded == m_Wmi)
                {
                    if (wmiResults.ContainsKey(NAWmiProbe.WMI_QUERIES.WQL_Win32_NetworkAdapter))
                    {
                        ArrayList alWmiResults = wmiResults[NAWmiProbe.WMI_QUERIES.WQL_Win32_NetworkAdapter];

                        if (alWmiResults != null)
                        {
                            // Clearing happens only after a non-null result list exists, so
                            // earlier contents survive every early false return.
                            alNetAdapters.Clear();

                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("{0} PrepareData: WMI_QUERIES.WQL_Win32_NetworkAdapter({1})", m_ScanIP, alWmiResults.Count);
                            }

                            // A row that throws while being read is logged and skipped, and the
                            // others are still kept. For example, three adapters where one has no
                            // MAC give two rows and a true result.
                            foreach (NAProbeResults<string, string> winQuery in alWmiResults)
                            {
                                try
                                {
                                    if (!string.IsNullOrEmpty(winQuery["Description"]) && !string.IsNullOrEmpty(winQuery["MACAddress"]))
                                    {
                                        Dictionary<String, String> misc = new Dictionary<String, String>();

                                        CimHelper.AddDataValue(misc, "AdapterID", winQuery["DeviceID"]);
                                        CimHelper.AddDataValue(misc, "MACAddress", winQuery["MACAddress"].ToLower());
                                        CimHelper.AddDataValue(misc, "Description", winQuery["Description"]);

                                        alNetAdapters.Add(misc);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    if (logger.IsDebugEnabled)
                                    {
                                        logger.DebugFormat("{0} PrepareData, WQL_Win32_NetworkAdapter, Exception: {1}", m_ScanIP, ex.ToString());
                                    }
                                }
                            }

                            if (alNetAdapters.Count != 0)
                            {
                                return true;
                            }
                        }
                        else
                        {
                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("{0} PrepareData: WMI_QUERIES.WQL_Win32_NetworkAdapter: No record for network adapter", m_ScanIP);
                            }
                        }
                    }
                }
            }
            catch (System.Exception exception)
            {
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("{0} PrepareData, PopulateWMINA, Exception: {1}", m_ScanIP, exception.ToString());
                }
            }
            return false;
        }

        /// <summary>
        /// Fills alNACs from WMI adapter configurations that have both a MAC address and a
        /// Description. It writes one row per IP address, or a single row without address fields
        /// when IPAddress is empty, and returns true only when at least one row was kept.
        /// </summary>
        private bool PopulateWMINAC(ref List<Dictionary<string, string>> alNACs)
        {
            try
            {
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("{0} PrepareData: PopulateWMINAC started", m_ScanIP);
                }

                if (NAScanEngineStatus.Succeeded == m_Wmi)
                {
                    if (wmiResults.ContainsKey(NAWmiProbe.WMI_QUERIES.WQL_Win32_NetworkAdapterConfiguration))
                    {
                        ArrayList alWmiResults = wmiResults[NAWmiProbe.WMI_QUERIES.WQL_Win32_NetworkAdapterConfiguration];

                        if (alWmiResults != null)
                        {
                            alNACs.Clear();

                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("{0} PrepareData: WMI_QUERIES.WQL_Win32_NetworkAdapterConfiguration({1})", m_ScanIP, alWmiResults.Count);
                            }

                            foreach (NAProbeResults<string, string> winQuery in alWmiResults)
                            {
                                try
                                {
                                    if (!string.IsNullOrEmpty(winQuery["MACAddress"]) && !string.IsNullOrEmpty(winQuery["Description"]))
                                    {
                                        if (!string.IsNullOrEmpty(winQuery["IPAddress"]))
                                        {
                                            // IPAddress is passed through FilterIPv6 and split on
                                            // commas. A configuration whose filtered list holds
                                            // two comma-separated addresses yields two rows
                                            // sharing the same description, MAC, gateway, DHCP and
                                            // DNS values.
                                            string tmpIPs = FilterIPv6(winQuery["IPAddress"]);
                                            foreach (string ip in tmpIPs.Split(','))
                                            {
                                                Dictionary<String, String> misc = new Dictionary<String, String>();

                                                CimHelper.AddDataValue(misc, "Description", winQuery["Description"]);
                                                CimHelper.AddDataValue(misc, "IPAddresses", ip);
                                                CimHelper.AddDataValue(misc, "Gateway", winQuery["DefaultIPGateway"]);
                                                CimHelper.AddDataValue(misc, "DHCPServer", winQuery["DHCPServer"]);
                                                CimHelper.AddDataValue(misc, "DNSServer", winQuery["DNSServerSearchOrder"]);
                                                // AdapterType is written as null in both forms of
                                                // the row.
                                                CimHelper.AddDataValue(misc, "AdapterType", null);

                                                // Each address is resolved separately, and HostName
                                                // is added only when ResolveIPs returns a non-empty
                                                // name, so rows from one configuration can differ in
                                                // whether they carry it.
                                                string resolvedName = ResolveIPs(ip);

                                                if (!string.IsNullOrEmpty(resolvedName))
                                                {
                                                    CimHelper.AddDataValue(misc, "HostName", resolvedName);
                                                }

                                                CimHelper.AddDataValue(misc, "MACAddress", winQuery["MACAddress"].ToLower());

                                                alNACs.Add(misc);
                                            }
                                        }
                                        else
                                        {
                                            // Without an IP address the row has no IPAddresses or
                                            // HostName entry, but keeps the MAC, gateway, DHCP and
                                            // DNS values.
                                            Dictionary<String, String> misc = new Dictionary<String, String>();

                                            CimHelper.AddDataValue(misc, "Description", winQuery["Description"]);
                                            CimHelper.AddDataValue(misc, "MACAddress", winQuery["MACAddress"].ToLower());
                                            CimHelper.AddDataValue(misc, "Gateway", winQuery["DefaultIPGateway"]);
                                            CimHelper.AddDataValue(misc, "DHCPServer", winQuery["DHCPServer"]);
                                            CimHelper.AddDataValue(misc, "DNSServer", winQuery["DNSServerSearchOrder"]);
                                            CimHelper.AddDataValue(misc, "AdapterType", null);

                                            alNACs.Add(misc);
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    if (logger.IsDebugEnabled)
                                    {
                                        logger.DebugFormat("{0} PrepareData, WQL_Win32_NetworkAdapterConfiguration, Exception: {1}", m_ScanIP, ex.ToString());
                                    }
                                }
                            }

                            if (alNACs.Count != 0)
                            {
                                return true;
                            }
                        }
                        else
                        {
                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("{0} PrepareData: WMI_QUERIES.WQL_Win32_NetworkAdapterConfiguration: No record for network configuration", m_ScanIP);
                            }
                        }
                    }
                }
            }
            catch (System.Exception exception)
            {
                // Failures that escape the row loop here are logged at error level rather than
                // debug. The method then returns false, keeping any rows already added to alNACs.
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat("{0} PrepareData, PopulateWMINAC, Exception: {1}", m_ScanIP, exception.ToString());
                }
            }
            return false;
        }
    }
}
