/*
 * Turns probe results already gathered for one scanned host into named CIM data tables in tCims,
 * covering applications, folder shares, mapped drives, page files, other patches, video
 * controllers and media access devices. Each Populate method first checks that the engine status
 * field for its source (m_Wmi, m_Snmp or m_Amt) is Succeeded. It then reads an ArrayList of rows
 * from wmiResults, snmpResults or amtResults by query id, reshapes each row into a string
 * dictionary through CimHelper.AddDataValue, and registers the array with
 * CimHelper.AddCimDataTable. SNMP and AMT are probed lazily through TrySNMP and TryAMTScan while
 * their status is still Untried. A failing row is logged at debug level and skipped, while a
 * failure outside the row loop ends the method, which then returns false where it returns a bool.
 * Media devices come from WMI disks and CD-ROM drives, enriched from AMT; when WMI yields none,
 * PopulateAMTMAD and then PopulateSNMPMAD are tried in turn.
 */
namespace dradaria.agent.module.asset
{
    using dradaria.agent.framework;
    using dradaria.agent.framework.AssetDiscovery;
    using System;
    using dradaria.agent.framework.serverproxy;
    using System.Collections;
    using System.Collections.Generic;
    using dradaria.agent.probe;

    /// <summary>
    /// This class is main class in NAAssetScanner module.
    /// </summary>
    public partial class NAAssetScanner
    {
        /// <summary>
        /// Builds the "Application" table from the WMI REG_Uninstall rows and returns false only
        /// when WMI did not succeed or an exception escapes the row loop. When the query key is
        /// absent or its list is null, it still returns true but adds no table. Each row is dropped
        /// if it has an empty DisplayName with a non-empty ParentDisplayName, or if IsNotHotFix
        /// returns false for it. Surviving rows are de-duplicated on a composite text key, so the
        /// first occurrence wins.
        /// </summary>
        private bool PopulateWMIApplication() {
            bool succeed = true;
            try {
                if (logger.IsDebugEnabled) {
                    logger.DebugFormat("{0} Prepare Data: PopulateWMIApplication", this.m_ScanIP);
                }
                // Appends this step's tag to m_history, which accumulates one tag for each
                // Populate step in the order the steps run.
                this.m_history = this.m_history + "data_app ";
                if (NAAssetScanner.NAScanEngineStatus.Succeeded == this.m_Wmi) {
                    if (this.wmiResults.ContainsKey(NAWmiProbe.WMI_QUERIES.REG_Uninstall)) {
                        ArrayList apps = this.wmiResults[NAWmiProbe.WMI_QUERIES.REG_Uninstall];
                        if (apps != null) {
                            if (logger.IsDebugEnabled) {
                                logger.DebugFormat("{0} PrepareData: WMI_QUERIES.REG_Uninstall({1})", this.m_ScanIP, apps.Count);
                            }
                            List<Dictionary<string, string>> appList = new List<Dictionary<string, string>>();
                            List<string> list2 = new List<string>();
                            foreach (NAProbeResults<string, string> results in apps) {
                                try {
                                    // A row with both DisplayName and ParentDisplayName empty
                                    // passes this check and is kept with an empty name.
                                    if (string.IsNullOrEmpty(results["DisplayName"]) && !string.IsNullOrEmpty(results["ParentDisplayName"])) {
                                        if (logger.IsDebugEnabled) {
                                            logger.DebugFormat("PopulateWMIApplication: DisplayName Missing:({0}). Dropping item", results["Publisher"]);
                                        }
                                        continue;
                                    }
                                    // IsNotHotFix is given the raw DisplayName, before the cleanup
                                    // below is applied.
                                    if (!IsNotHotFix(results["Publisher"], results["DisplayName"])) {
                                        if (logger.IsDebugEnabled) {
                                            logger.DebugFormat("PopulateWMIApplication: MS Hotfix detected:({0}). Dropping item", results["DisplayName"]);
                                        }
                                        continue;
                                    }
                                    Dictionary<string, string> data = new Dictionary<string, string>();
                                    // str is only a de-duplication key and is never stored. For
                                    // DisplayName "Foo", Publisher "Acme" and DisplayVersion
                                    // "1.0", it ends as "(Foo)\(Acme)\(1.0))\()\()\()". Null
                                    // fields concatenate as empty text. The key omits the install
                                    // date, so rows that differ only in InstallDate collapse into
                                    // the first one.
                                    string str = "(";
                                    // The cleaned name goes into both the row and the key, so two
                                    // raw names that clean to the same text are treated as
                                    // duplicates when the other fields also match.
                                    string displayName = DiscoveryUtil.CleanupApplicationDisplayName(results["DisplayName"], logger);
                                    CimHelper.AddDataValue(data, "DisplayName", displayName);
                                    str = str + displayName+ ")\\(";
                                    CimHelper.AddDataValue(data, "Publisher", results["Publisher"]);
                                    str = str + results["Publisher"] + ")\\(";
                                    CimHelper.AddDataValue(data, "Version", results["DisplayVersion"]);
                                    str = str + results["DisplayVersion"] + ")";
                                    // No source column is read for ProductId, LicenseKey or
                                    // LicenseType; these three fields are passed null.
                                    CimHelper.AddDataValue(data, "ProductId", null);
                                    str = str + ")\\(";
                                    CimHelper.AddDataValue(data, "LicenseKey", null);
                                    str = str + ")\\(";
                                    CimHelper.AddDataValue(data, "LicenseType", null);
                                    str = str + ")\\(";
                                    string installDate = null;
                                    // A date that cannot be parsed leaves installDate null instead
                                    // of dropping the row. A null result from FormatTimeString is
                                    // traced, and an exception from it is swallowed.
                                    if (!string.IsNullOrEmpty(results["InstallDate"])) {
                                        try {
                                            installDate = dradaria.agent.framework.util.Utility.FormatTimeString(results["InstallDate"]);
                                            if (installDate == null) {
                                                logger.TraceFormat("PopulateWMIApplication: Unrecognized date format found [{0}], ignoring value.", results["InstallDate"]);
                                            }
                                        } catch {
                                            installDate = null;
                                        }
                                    }
                                    CimHelper.AddDataValue(data, "InstallationDate", installDate);
                                    str = str + ")";
                                    // The linear Contains check keeps the first row seen for each
                                    // key, at a cost quadratic in the row count.
                                    if (!list2.Contains(str)) {
                                        appList.Add(data);
                                        list2.Add(str);
                                    }
                                } catch (Exception exception) {
                                    if (logger.IsDebugEnabled) {
                                        logger.DebugFormat("{0} PrepareData, REG_Uninstall, Exception: {1}", this.m_ScanIP, exception.ToString());
                                    }
                                }
                            }
                            // The table is added even when every row was filtered out, giving an
                            // empty array.
                            CimHelper.AddCimDataTable(this.tCims, "Application", ApplicationKeys.FIELDS, ApplicationKeys.KEYS, appList.ToArray());
                        }
                    }
                } else {
                    // WMI not having succeeded is the only early false result here; a successful
                    // WMI run with no uninstall data still counts as success.
                    succeed = false;
                }
            } catch (Exception exception2) {
                if (logger.IsDebugEnabled) {
                    logger.DebugFormat("{0} Prepare Data: REG_Uninstall Exception {1}", this.m_ScanIP, exception2.ToString());
                }
                succeed = false;
            }
            if (logger.IsDebugEnabled) {
                logger.DebugFormat("{0} Prepare Data: PopulateWMIApplication return with {1}", this.m_ScanIP, succeed);
            }
            return succeed;
        }

        /// <summary>
        /// Returns true only when the key is present and its value is neither null nor empty; a
        /// missing key does not throw.
        /// </summary>
        private bool KeyExists(Dictionary<string, string> dict, string name) {
            return (dict.ContainsKey(name) && !string.IsNullOrEmpty(dict[name]));
        }
        
        /// <summary>
        /// Builds the "Application" table from SNMP APP rows, filling only the DisplayName field.
        /// Returns false when SNMP is still not Succeeded after the lazy attempt, or when an
        /// exception escapes the row loop. A missing APP key still returns true and adds no table.
        /// </summary>
        private bool PopulateSNMPApplication()
        
        {
            bool succeed = true;
            try
            {
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("{0} Prepare Data: PopulateSNMPApplication", this.m_ScanIP);
                }
                // Runs the SNMP probe only once. Any status other than Untried, such as an earlier
                // failure, is not retried, so the check below sees whatever TrySNMP left in
                // m_Snmp.
                if (NAScanEngineStatus.Untried == this.m_Snmp)
                {
                    TrySNMP();
                }
                if (NAScanEngineStatus.Succeeded == this.m_Snmp)
                {
                    if (snmpResults.ContainsKey(NASnmpProbe.SNMPQueries.APP))
                    {
                        if (logger.IsDebugEnabled)
                        {
                            logger.DebugFormat("{0} PrepareData, PopulateSNMPApplication, count is {1}", this.m_ScanIP, this.snmpResults[NASnmpProbe.SNMPQueries.APP].Count);
                        }
                        List<Dictionary<string, string>> list = new List<Dictionary<string, string>>();
                        List<string> processedPublisher = new List<string>();
                        // Rows are Dictionary<string,string>, so a row missing "AppName" or
                        // "Publisher" throws KeyNotFoundException, and the per-row catch below
                        // skips that row.
                        foreach (Dictionary<string, string> results in this.snmpResults[NASnmpProbe.SNMPQueries.APP])
                        {
                            try
                            {
                                // IsNotHotFix receives the raw AppName here, while de-duplication
                                // below uses the cleaned form.
                                if (!string.IsNullOrEmpty(results["AppName"]) && IsNotHotFix(results["Publisher"],results["AppName"]))
                                {
                                    Dictionary<string, string> dictionary2 = new Dictionary<string, string>();
                                    // Commas become spaces and the ends are trimmed, so "Foo, Inc
                                    // " becomes "Foo  Inc". That result is both the stored
                                    // DisplayName and the de-duplication key, despite the
                                    // variable's name.
                                    string publisherKey = results["AppName"].Replace(',', ' ').Trim();
                                    CimHelper.AddDataValue(dictionary2, "DisplayName", publisherKey);
                                    // Only the first row with a given cleaned name is kept; the
                                    // comparison is case-sensitive.
                                    if (!processedPublisher.Contains(publisherKey))
                                    {
                                        list.Add(dictionary2);
                                        processedPublisher.Add(publisherKey);    
                                    }                                    
                                }
                            }
                            catch (Exception exception)
                            {
                                if (logger.IsDebugEnabled)
                                {
                                    logger.DebugFormat("{0} PrepareData, PopulateSNMPApplication, Exception: {1}", this.m_ScanIP, exception.ToString());
                                }
                            }
                        }
                        // Like the WMI variant, this writes a table named "Application" and adds
                        // it even when the list is empty.
                        CimHelper.AddCimDataTable(this.tCims, "Application", ApplicationKeys.FIELDS, ApplicationKeys.KEYS, list.ToArray());
                    }
                }
                else
                {
                    succeed = false;
                }
            }
            catch (Exception exception2)
            {
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("{0} Prepare Data: PopulateSNMPApplication Exception {1}", this.m_ScanIP, exception2.ToString());
                }
                succeed = false;
            }
            if (logger.IsDebugEnabled)
            {
                logger.DebugFormat("{0} Prepare Data: PopulateSNMPApplication return with {1}", this.m_ScanIP, succeed);
            }
            return succeed;
        }

        /// <summary>
        /// Builds the "FolderForShare" table with one row per WMI share, passing Name and Path
        /// through FilterAscii. No filtering or de-duplication is done. When WMI did not succeed or
        /// the query is absent, nothing is added and no failure is reported, since the method
        /// returns void.
        /// </summary>
        private void PopulateFoldershare() {
            try {
                if (logger.IsDebugEnabled) {
                    logger.DebugFormat("{0} Prepare Data: PopulateFoldershare", this.m_ScanIP);
                }
                this.m_history = this.m_history + "data_folder ";
                if ((NAAssetScanner.NAScanEngineStatus.Succeeded == this.m_Wmi) && this.wmiResults.ContainsKey(NAWmiProbe.WMI_QUERIES.WQL_Win32_Share)) {
                    ArrayList shares = this.wmiResults[NAWmiProbe.WMI_QUERIES.WQL_Win32_Share];
                    if (shares != null) {
                        if (logger.IsDebugEnabled) {
                            logger.DebugFormat("{0} PrepareData: WMI_QUERIES.WQL_Win32_Share({1})", this.m_ScanIP, shares.Count);
                        }
                        List<Dictionary<string, string>> al = new List<Dictionary<string, string>>();
                        foreach (NAProbeResults<string, string> results in shares) {
                            try {
                                Dictionary<string, string> data = new Dictionary<string, string>();
                                // A row lacking "Name" or "Path" throws inside this try and is
                                // skipped alone, without affecting the other shares.
                                CimHelper.AddDataValue(data, "ShareName", FilterAscii(results["Name"]));
                                CimHelper.AddDataValue(data, "Path", FilterAscii(results["Path"]));
                                al.Add(data);
                            } catch (Exception exception) {
                                if (logger.IsDebugEnabled) {
                                    logger.DebugFormat("{0} PrepareData, WQL_Win32_Share, Exception: {1}", this.m_ScanIP, exception.ToString());
                                }
                            }
                        }
                        // The table is added even when it holds no rows, provided the shares list
                        // itself was not null.
                        CimHelper.AddCimDataTable(this.tCims, "FolderForShare", FolderForShareKeys.FIELDS, FolderForShareKeys.KEYS, al.ToArray());
                    }
                }
            } catch (Exception exception2) {
                if (logger.IsDebugEnabled) {
                    logger.DebugFormat("{0} Prepare Data: PopulateFoldershare Exception {1}", this.m_ScanIP, exception2.ToString());
                }
            }
        }

        /// <summary>
        /// Builds the "MappedDrive" table from WMI network connections, keeping only connections
        /// that have a LocalName. Connections without a local drive letter are ignored. Both values
        /// are passed through FilterAscii.
        /// </summary>
        private void PopulateMappedDrive() {
            try {
                if (logger.IsDebugEnabled) {
                    logger.DebugFormat("{0} Prepare Data: PopulateMappedDrive", this.m_ScanIP);
                }
                this.m_history = this.m_history + "data_Drive ";
                if ((NAAssetScanner.NAScanEngineStatus.Succeeded == this.m_Wmi) && this.wmiResults.ContainsKey(NAWmiProbe.WMI_QUERIES.WQL_Win32_NetWorkConnection)) {
                    ArrayList connections = this.wmiResults[NAWmiProbe.WMI_QUERIES.WQL_Win32_NetWorkConnection];
                    if (connections != null) {
                        if (logger.IsDebugEnabled)
                        {
                            logger.DebugFormat("{0} PrepareData: WMI_QUERIES.WQL_Win32_NetWorkConnection({1})", this.m_ScanIP, connections.Count);
                        }
                        List<Dictionary<string, string>> al = new List<Dictionary<string, string>>();
                        foreach (NAProbeResults<string, string> results in connections) {
                            try {
                                // An empty or null LocalName skips the row, so RemotePath is only
                                // read for connections that are kept.
                                if (!string.IsNullOrEmpty(results["LocalName"])) {
                                    Dictionary<string, string> data = new Dictionary<string, string>();
                                    CimHelper.AddDataValue(data, "DriveName", FilterAscii(results["LocalName"]));
                                    CimHelper.AddDataValue(data, "RemotePath", FilterAscii(results["RemotePath"]));
                                    al.Add(data);
                                }
                            } catch (Exception exception) {
                                if (logger.IsDebugEnabled) {
                                    logger.DebugFormat("{0} PrepareData, WQL_Win32_NetWorkConnection, Exception: {1}", this.m_ScanIP, exception.ToString());
                                }
                            }
                        }
                        CimHelper.AddCimDataTable(this.tCims, "MappedDrive", MappedDriveKeys.FIELDS, MappedDriveKeys.KEYS, al.ToArray());
                    }
                }
            } catch (Exception exception2) {
                if (logger.IsDebugEnabled) {
                    logger.DebugFormat("{0} Prepare Data: PopulateMappedDrive Exception {1}", this.m_ScanIP, exception2.ToString());
                }
            }
        }

        /// <summary>
        /// Builds the "PageFile" table with one row per WMI page file, storing Name as FileName and
        /// FileSize as given. Nothing is added when WMI did not succeed or the query is absent.
        /// </summary>
        private void PopulatePagefile() {
            try {
                if (logger.IsDebugEnabled) {
                    logger.DebugFormat("{0} Prepare Data: PopulatePagefile", this.m_ScanIP);
                }
                this.m_history = this.m_history + "data_PF ";
                if ((NAAssetScanner.NAScanEngineStatus.Succeeded == this.m_Wmi) && this.wmiResults.ContainsKey(NAWmiProbe.WMI_QUERIES.WQL_Win32_PageFile)) {
                    ArrayList files = this.wmiResults[NAWmiProbe.WMI_QUERIES.WQL_Win32_PageFile];
                    if (files != null) {
                        if (logger.IsDebugEnabled) {
                            logger.DebugFormat("{0} PrepareData: WMI_QUERIES.WQL_Win32_PageFile({1})", this.m_ScanIP, files.Count);
                        }
                        List<Dictionary<string, string>> al = new List<Dictionary<string, string>>();
                        foreach (NAProbeResults<string, string> results in files) {
                            try {
                                Dictionary<string, string> data = new Dictionary<string, string>();
                                CimHelper.AddDataValue(data, "FileName", results["Name"]);
                                string fileSize = results["FileSize"];
                                // An empty FileSize string is turned into null so that every
                                // missing size is passed the same way; FileName gets no such
                                // normalisation.
                                if (string.IsNullOrEmpty(fileSize)) {
                                    fileSize = null;
                                }
                                CimHelper.AddDataValue(data, "FileSize", fileSize);
                                al.Add(data);
                            } catch (Exception exception) {
                                if (logger.IsDebugEnabled) {
                                    logger.DebugFormat("{0} PrepareData, PopulatePagefile, Exception: {1}", this.m_ScanIP, exception.ToString());
                                }
                            }
                        }
                        CimHelper.AddCimDataTable(this.tCims, "PageFile", PageFileKeys.FIELDS, PageFileKeys.KEYS, al.ToArray());
                    }
                }
            } catch (Exception exception2) {
                if (logger.IsDebugEnabled) {
                    logger.DebugFormat("{0} Prepare Data: PopulatePagefile Exception {1}", this.m_ScanIP, exception2.ToString());
                }
            }
        }

        /// <summary>
        /// Builds the "patch_other" table from WMI QuickFixEngineering rows. Each patch gets a
        /// title that includes its KB id where one applies, an install date when it parses, and a
        /// fixed "Installed" result. Rows with neither a Description nor a HotFixID are dropped.
        /// </summary>
        private void PopulatePatchOther() {
            try {
                if (logger.IsDebugEnabled) {
                    logger.DebugFormat("{0} Prepare Data: PopulatePatchOther", this.m_ScanIP);
                }
                this.m_history = this.m_history + "data_patch_other ";
                if (NAAssetScanner.NAScanEngineStatus.Succeeded == this.m_Wmi) {
                    if (this.wmiResults.ContainsKey(NAWmiProbe.WMI_QUERIES.WQL_Win32_QuickFixEngineering)) {
                        ArrayList patches = this.wmiResults[NAWmiProbe.WMI_QUERIES.WQL_Win32_QuickFixEngineering];
                        if (patches != null) {
                            if (logger.IsDebugEnabled) {
                                logger.DebugFormat("{0} PrepareData: WMI_QUERIES.WQL_Win32_QuickFixEngineering({1})", this.m_ScanIP, patches.Count);
                            }
                            List<Dictionary<string, string>> al = new List<Dictionary<string, string>>();
                            // These three variables are declared outside the loop but are
                            // reassigned at the start of every iteration, so no value carries over
                            // into a row that is kept.
                            string title = null;
                            string kBArticleIDs = null;
                            string str3 = "";
                            foreach (NAProbeResults<string, string> results in patches) {
                                try {
                                    title = results["Description"];
                                    kBArticleIDs = results["HotFixID"];
                                    str3 = results["InstallDate"];
                                    string installedDate = null;
                                    // A missing or unparseable InstallDate leaves installedDate
                                    // null without dropping the row.
                                    if (!string.IsNullOrEmpty(str3)) {
                                        try {
                                            installedDate = dradaria.agent.framework.util.Utility.FormatTimeString(str3);
                                        } catch {
                                            installedDate = null;
                                        }
                                    }
                                    // This trace fires for any empty result, including when
                                    // InstallDate was simply absent.
                                    if (string.IsNullOrEmpty(installedDate)) {
                                        logger.TraceFormat("PopulateWMIApplication: Unrecognized date format found [{0}], ignoring value.", results["InstallDate"]);
                                    }
                                    // Appends the KB id to the title only when both are present,
                                    // the id starts with "KB" (case-sensitive) and the title has
                                    // no "(KB" yet. For example, "Security Update" with "KB123"
                                    // becomes "Security Update (KB123)". A title already
                                    // containing "(KB" is left as it is.
                                    if ((!string.IsNullOrEmpty(title) && !string.IsNullOrEmpty(kBArticleIDs)) && (kBArticleIDs.StartsWith("KB") && !title.Contains("(KB"))) {
                                        title = string.Format("{0} ({1})", title, kBArticleIDs);
                                    }
                                    // A row is kept when at least one of title or kBArticleIDs is
                                    // non-empty.
                                    if (!(string.IsNullOrEmpty(title) && string.IsNullOrEmpty(kBArticleIDs))) {
                                        Dictionary<string, string> data = new Dictionary<string, string>();
                                        // The possibly extended title is stored in both
                                        // Description and Title, and Caption is stored as
                                        // MoreInfoURLs.
                                        CimHelper.AddDataValue(data, "Description", title);
                                        CimHelper.AddDataValue(data, "KBArticleIDs", kBArticleIDs);
                                        CimHelper.AddDataValue(data, "Title", title);
                                        CimHelper.AddDataValue(data, "MoreInfoURLs", results["Caption"]);
                                        CimHelper.AddDataValue(data, "InstalledDate", installedDate);
                                        CimHelper.AddDataValue(data, "InstallationResult", "Installed");
                                        al.Add(data);
                                    }
                                } catch (Exception exception) {
                                    if (logger.IsDebugEnabled) {
                                        logger.DebugFormat("{0} PrepareData, WQL_Win32_QuickFixEngineering, Exception: {1}", this.m_ScanIP, exception.ToString());
                                    }
                                }
                            }
                            // This registers with CimPatchOtherKeys.KEYS_PROBE rather than a KEYS
                            // member, unlike the other tables in this class.
                            CimHelper.AddCimDataTable(this.tCims, "patch_other", CimPatchOtherKeys.FIELDS, CimPatchOtherKeys.KEYS_PROBE, al.ToArray());
                        }
                    }
                }
            } catch (Exception exception2) {
                if (logger.IsDebugEnabled) {
                    logger.DebugFormat("{0} Prepare Data: PopulatePatchOther Exception {1}", this.m_ScanIP, exception2.ToString());
                }
            }
        }

        /// <summary>
        /// Builds the "VideoController" table from WMI video controllers. A row is kept only when
        /// Name is non-empty and contains neither "Mirror Driver" nor "video hook driver", and
        /// Description is non-empty. The string matches are case-sensitive.
        /// </summary>
        private void PopulateVideoController() {
            try {
                if (logger.IsDebugEnabled) {
                    logger.DebugFormat("{0} Prepare Data: PopulateVideoController", this.m_ScanIP);
                }
                this.m_history = this.m_history + "data_VC ";
                if ((NAAssetScanner.NAScanEngineStatus.Succeeded == this.m_Wmi) && this.wmiResults.ContainsKey(NAWmiProbe.WMI_QUERIES.WQL_Win32_VideoController)) {
                    ArrayList controllers = this.wmiResults[NAWmiProbe.WMI_QUERIES.WQL_Win32_VideoController];
                    if (controllers != null) {
                        if (logger.IsDebugEnabled) {
                            logger.DebugFormat("{0} PrepareData: WMI_QUERIES.WQL_Win32_VideoController({1})", this.m_ScanIP, controllers.Count);
                        }
                        List<Dictionary<string, string>> al = new List<Dictionary<string, string>>();
                        foreach (NAProbeResults<string, string> results in controllers) {
                            try {
                                if (((!string.IsNullOrEmpty(results["Name"]) && !results["Name"].Contains("Mirror Driver")) && !results["Name"].Contains("video hook driver")) && !string.IsNullOrEmpty(results["Description"])) {
                                    Dictionary<string, string> data = new Dictionary<string, string>();
                                    CimHelper.AddDataValue(data, "VideoControllerID", FilterAscii(results["DeviceID"]));
                                    // An empty AdapterRAM is stored as "0" and is not passed
                                    // through FilterAscii, unlike the other three fields.
                                    CimHelper.AddDataValue(data, "AdapterRAM", string.IsNullOrEmpty(results["AdapterRAM"]) ? "0" : results["AdapterRAM"]);
                                    CimHelper.AddDataValue(data, "Name", FilterAscii(results["Name"]));
                                    CimHelper.AddDataValue(data, "Description", FilterAscii(results["Description"]));
                                    al.Add(data);
                                }
                            } catch (Exception exception) {
                                if (logger.IsDebugEnabled) {
                                    logger.DebugFormat("{0} PrepareData, WQL_Win32_VideoController, Exception: {1}", this.m_ScanIP, exception.ToString());
                                }
                            }
                        }
                        CimHelper.AddCimDataTable(this.tCims, "VideoController", VideoControllerKeys.FIELDS, VideoControllerKeys.KEYS, al.ToArray());
                    }
                }
            } catch (Exception exception2) {
                if (logger.IsDebugEnabled) {
                    logger.DebugFormat("{0} Prepare Data: PopulateVideoController Exception {1}", this.m_ScanIP, exception2.ToString());
                }
            }
        }

        /// <summary>
        /// Collects media devices into one list shared through ref. When PopulateWMIMAD finds rows,
        /// the AMT and serial-number steps run on those same dictionary objects. Otherwise
        /// PopulateAMTMAD is tried, and PopulateSNMPMAD runs only if that also returns false. This
        /// method does not register the table itself.
        /// </summary>
        private void PopulateMediaAccessDevice() {
            if (logger.IsDebugEnabled) {
                logger.DebugFormat("{0} Prepare Data: PopulateMediaAccessDevice", this.m_ScanIP);
            }
            this.m_history = this.m_history + "data_MAD ";
            List<Dictionary<string, string>> al = new List<Dictionary<string, string>>();
            // PopulateWMIMAD returns true only after it has added a non-empty "MediaAccessDevice"
            // table, so the AMT and serial-number steps never run on an empty list.
            if (this.PopulateWMIMAD(ref al)) {
                this.PopulateAMTMADAddition(ref al);
                this.PopulateWMIMADSerialNumber(ref al);
            }
            else if (!this.PopulateAMTMAD()) {
                this.PopulateSNMPMAD();
            }
        }

        /// <summary>
        /// Appends one row per WMI disk drive and then per CD-ROM drive to alMADs. It registers
        /// them as "MediaAccessDevice" and returns true only when WMI succeeded and the list ends
        /// non-empty. Every other path, including an exception outside the row loops, returns
        /// false, which makes the caller fall back to the next source.
        /// </summary>
        private bool PopulateWMIMAD(ref List<Dictionary<string, string>> alMADs) {
            bool succeed = true;
            try {
                if (logger.IsDebugEnabled) {
                    logger.DebugFormat("{0} Prepare Data: PopulateWMIMAD", this.m_ScanIP);
                }
                if (NAAssetScanner.NAScanEngineStatus.Succeeded == this.m_Wmi) {
                    if (this.wmiResults.ContainsKey(NAWmiProbe.WMI_QUERIES.WQL_Win32_DiskDrive)) {
                        ArrayList disks = this.wmiResults[NAWmiProbe.WMI_QUERIES.WQL_Win32_DiskDrive];
                        if (disks != null) {
                            if (logger.IsDebugEnabled) {
                                logger.DebugFormat("{0} PrepareData: WMI_QUERIES.WQL_Win32_DiskDrive({1})", this.m_ScanIP, disks.Count);
                            }
                            foreach (NAProbeResults<string, string> results in disks) {
                                try {
                                    // A row whose Capabilities or MediaType fails IsAsciiOnly is
                                    // skipped entirely; such values are not filtered down.
                                    if (IsAsciiOnly(results["Capabilities"]) && IsAsciiOnly(results["MediaType"])) {
                                        Dictionary<string, string> data = new Dictionary<string, string>();
                                        // UniqueID holds the filtered DeviceID, which
                                        // PopulateAMTMADAddition later compares against generated
                                        // physical drive paths.
                                        CimHelper.AddDataValue(data, "UniqueID", FilterAscii(results["DeviceID"]));
                                        CimHelper.AddDataValue(data, "Capabilities", results["Capabilities"]);
                                        // An empty Size is stored as "0", so Capacity always has a
                                        // value.
                                        CimHelper.AddDataValue(data, "Capacity", string.IsNullOrEmpty(results["Size"]) ? "0" : results["Size"]);
                                        CimHelper.AddDataValue(data, "ModelNumber", results["Model"]);
                                        CimHelper.AddDataValue(data, "MediaType", results["MediaType"]);
                                        alMADs.Add(data);
                                    }
                                } catch (Exception exception) {
                                    if (logger.IsDebugEnabled) {
                                        logger.DebugFormat("{0} PrepareData, WQL_Win32_DiskDrive, Exception: {1}", this.m_ScanIP, exception.ToString());
                                    }
                                }
                            }
                        }
                    }
                    // This check runs even when the disk-drive query was absent, so CD-ROM drives
                    // alone can make the step succeed.
                    if (this.wmiResults.ContainsKey(NAWmiProbe.WMI_QUERIES.WQL_Win32_CDROMDrive)) {
                        ArrayList cdroms = this.wmiResults[NAWmiProbe.WMI_QUERIES.WQL_Win32_CDROMDrive];
                        if (cdroms != null) {
                            if (logger.IsDebugEnabled) {
                                logger.DebugFormat("{0} PrepareData: WMI_QUERIES.WQL_Win32_CDROMDrive({1})", this.m_ScanIP, cdroms.Count);
                            }
                            foreach (NAProbeResults<string, string> results2 in cdroms) {
                                try {
                                    // CD-ROM rows get the same ASCII checks as disks but no
                                    // ModelNumber field.
                                    if (IsAsciiOnly(results2["Capabilities"]) && IsAsciiOnly(results2["MediaType"])) {
                                        Dictionary<string, string> item = new Dictionary<string, string>();
                                        CimHelper.AddDataValue(item, "UniqueID", FilterAscii(results2["DeviceID"]));
                                        CimHelper.AddDataValue(item, "Capabilities", results2["Capabilities"]);
                                        CimHelper.AddDataValue(item, "Capacity", string.IsNullOrEmpty(results2["Size"]) ? "0" : results2["Size"]);
                                        CimHelper.AddDataValue(item, "MediaType", results2["MediaType"]);
                                        alMADs.Add(item);
                                    }
                                } catch (Exception exception2) {
                                    if (logger.IsDebugEnabled) {
                                        logger.DebugFormat("{0} PrepareData, WQL_Win32_CDROMDrive, Exception: {1}", this.m_ScanIP, exception2.ToString());
                                    }
                                }
                            }
                        }
                    }
                    // Unlike the other tables, this one is added only when non-empty, because an
                    // empty result must return false so the caller tries AMT or SNMP.
                    if (alMADs.Count != 0) {
                        CimHelper.AddCimDataTable(this.tCims, "MediaAccessDevice", MediaAccessDeviceKeys.FIELDS, MediaAccessDeviceKeys.KEYS, alMADs.ToArray());
                        return succeed;
                    }
                }
            } catch (Exception exception3) {
                if (logger.IsDebugEnabled) {
                    logger.DebugFormat("{0} Prepare Data: PopulateWMIMAD Exception {1}", this.m_ScanIP, exception3.ToString());
                }
            }
            return false;
        }
        
        /// <summary>
        /// Adds AMT model and serial numbers to WMI media rows by position. The n-th AMT media
        /// entry, counting from 0, is matched to every row whose UniqueID equals
        /// \\.\PHYSICALDRIVEn, so the second entry targets \\.\PHYSICALDRIVE1. The match therefore
        /// relies on AMT listing media in drive-number order. Rows without a match are left
        /// unchanged.
        /// </summary>
        private void PopulateAMTMADAddition(ref List<Dictionary<string, string>> alMADs) {
            try {
                if (logger.IsDebugEnabled) {
                    logger.DebugFormat("{0} Prepare Data: PopulateAMTMADAddition", this.m_ScanIP);
                }
                // Runs the AMT scan only once; a status that is already Failed or Succeeded is
                // used as it stands.
                if (NAAssetScanner.NAScanEngineStatus.Untried == this.m_Amt) {
                    TryAMTScan();
                }
                if ((NAAssetScanner.NAScanEngineStatus.Succeeded == this.m_Amt) && this.amtResults.ContainsKey(NAIntelAMTProbe.AMT_QUERIES.MEDIA)) {
                    ArrayList medias = this.amtResults[NAIntelAMTProbe.AMT_QUERIES.MEDIA];
                    // When medias is null only this log is skipped. The foreach below then throws,
                    // and the outer catch logs it with alMADs left unchanged.
                    if (medias != null && logger.IsDebugEnabled) {
                        logger.DebugFormat("{0} PrepareData: AMT_QUERIES.MEDIA({1})", this.m_ScanIP, medias.Count);
                    }
                    int diskNo = 0;
                    foreach (Dictionary<NAIntelAMTProbe.AMT_ATTRIBUTES, string> results in medias) {
                        try {
                            // The counter advances before any lookup, so an exception later in
                            // this iteration still moves the next AMT entry on to the next drive
                            // number.
                            string devicePath = string.Format(@"\\.\PHYSICALDRIVE{0}", diskNo++);
                            for (int i = 0; i < alMADs.Count; i++) {
                                Dictionary<string, string> data = alMADs[i];
                                string id = CimHelper.FindDataValue(data, "UniqueID");
                                // The comparison is exact and case-sensitive against the filtered
                                // DeviceID stored by PopulateWMIMAD.
                                if (id.Equals(devicePath)) {
                                    CimHelper.AddDataValue(data, "ModelNumber", results[NAIntelAMTProbe.AMT_ATTRIBUTES.ModelNumber]);
                                    CimHelper.AddDataValue(data, "SerialNumber", results[NAIntelAMTProbe.AMT_ATTRIBUTES.SerialNumber]);
                                }
                            }
                        } catch (Exception exception) {
                            // Per-entry failures here are logged at error level, unlike the
                            // debug-level logging used by every other row loop in this class.
                            if (logger.IsErrorEnabled) {
                                logger.ErrorFormat("{0} PrepareData, AMT_QUERIES.COMPUTER, Exception: {1}", this.m_ScanIP, exception.ToString());
                            }
                        }
                    }
                }
            } catch (Exception exception2) {
                if (logger.IsDebugEnabled) {
                    logger.DebugFormat("{0} Prepare Data: PopulateAMTMADAddition Exception {1}", this.m_ScanIP, exception2.ToString());
                }
            }
        }
    }
}
