/*
 * Locates one device by trying several remote query engines in a fixed order, then turns whatever
 * the winning engine collected into result tables. Scan is the main entry point: ScanDevice picks
 * the engine and records each engine's outcome in status fields. The Populate methods then fill
 * tCims, and extra key/value details such as an asset tag and an appliance ID are gathered into
 * tKeyValuePairs. ScanSNMP is a narrower entry point that tries only SNMP. Every Try method
 * appends a marker to m_history and calls StopScanner when the agent status is Stop, and the
 * per-engine status fields decide which later steps run.
 */
namespace dradaria.agent.module.asset
{
    using dradaria.agent.framework;
    using dradaria.agent.framework.AssetDiscovery;
    using dradaria.agent.framework.rpc;
    using dradaria.agent.framework.serverproxy;
    using dradaria.agent.framework.util;
    using dradaria.agent.framework.wmi.common;
    using dradaria.agent.ncentralassettag;
    using dradaria.agent.probe;
    using log4net;
    using Microsoft.Win32;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.DirectoryServices;
    using System.Management;
    using System.Security.Principal;
    using System.Threading;
    using System.Xml.XPath;

	public partial class NAAssetScanner
    {
        #region public methods

        /// <summary>
        /// Runs a full scan of m_ipaddr. After ScanDevice it fills the result tables, and then
        /// collects extra details in one of two ways. If WMI itself succeeded, it reads the tag
        /// from WMI, the registry or a remote file, may create a tag on the device, and reads an
        /// appliance ID. If another engine succeeded, it reads the tag through the ADMIN$ share
        /// instead. The outcome reaches listeners through OnNAAssetScannerComplete as "ok" or
        /// "nok"; the method's own return value is true on every path, so callers must rely on the
        /// event.
        /// </summary>
        public object Scan(object obj)
        {
            if (logger.IsDebugEnabled)
            {
                logger.DebugFormat(m_ScanIP + " Scan started, the thread is {0}", m_workItemInfo.ThreadName);
            }

            bool bSucceed = false;
            // isESX is reset on every call so a value set by an earlier scan of this instance
            // doesn't carry over; DetectVmWare may set it back to true before the Populate calls
            // run.
            isESX = false;
            try
            {
                // m_start records when this scan began; ScanSNMP sets it the same way.
                m_start = DateTime.Now;
                // bSucceed is true when any engine in ScanDevice's chain answered, not only WMI;
                // m_Wmi tells the two cases apart further down.
                bSucceed = ScanDevice();

                if (logger.IsInfoEnabled)
                {
                    if (logger.IsInfoEnabled)
                    {
                        logger.InfoFormat(m_ScanIP + " Scan for IP " + (bSucceed ? "succeeded" : "failed"));
                    }
                }

                if (bSucceed)
                {
                    if (logger.IsDebugEnabled)
                    {
                        logger.DebugFormat(m_ScanIP + " Scan started populating result");
                    }

                    // A fresh list is created only on success, so the Populate calls below start
                    // from an empty result set.
                    tCims = new List<T_CimData>();

                    // DetectVmWare runs after ScanDevice has already tried its engines, so turning
                    // m_isSnmpEnabled off here affects only later TrySNMP calls, not the SNMP
                    // attempt already made during device location.
                    DetectVmWare();

                    // The Populate calls run in this fixed order on every successful scan,
                    // whichever engine located the device.
                    PopulateComputerSystem(); // ComputerSystem
                    PopulateOperatingSystem(); // OS
                    PopulateNetworkConfiguration(); // NetworkConfiguration
                    PopulateProcessor(); // processor
                    PopulateApplication(); // application
                    PopulateFoldershare(); // foldershare
                    PopulateMappedDrive(); // mappeddrive
                    PopulatePagefile(); // pagefile
                    PopulatePatchOther(); // patchother
                    PopulateVideoController(); // Display adapter
                    PopulateMediaAccessDevice(); // MediaAccessDevice
                    PopulateLogicalDevice(); // LogicalDevice
                    PopulateService(); // service
                    PopulateBattery(); // battery
                    PopulateMotherBoard(); // motherboard
                    PopulateUSBDevices(); // usb
                    PopulatePrinters(); // Printers
                    PopulateWirelessProfile(); // Wireless
                    PopulateRAID(); // RAIDBattery
                    PopulateDellRAIDControllerBattery();// DellRaidBattery
                    PopulateInterface();
                    PopulateVMware();
                    PopulateMIB();
                    PopulatePorts();
                    PopulateBackupInfo(); // BackupInfo;
                    PopulateBIOS();//BIOS
                    PopulateServerFeature(); // ServerFeature
                    PopulatePhyEntity(); // PhyEntity
                    PopulateCUCM();//CUCM
                    PopulateTeamViewer(); // TeamViewer
                    PopulateSQLInstances(); // SQLInstances
                    PopulateHyperVGuests(); // HyperVGuests
                    PopulateApplicationPool(); // ApplicationPool
                    PopulateWebService(); // WebService
                    PopulateSNMPDiscoverySuccess(); // SNMPDiscoverySuccess - isSnmpSuccessful

                    if (logger.IsDebugEnabled)
                    {
                        logger.DebugFormat(m_ScanIP + " Scan finished populating result");
                    }

                }

                if (logger.IsInfoEnabled)
                {
                    logger.InfoFormat("WMI query returned as {0}", this.m_Wmi);
                }
                // This block needs WMI itself to have succeeded. ScanDevice sets m_Wmi to Failed
                // before falling back to other engines, so a device found by NetBIOS or ping skips
                // this block and takes the ADMIN$ branch instead.
                if (bSucceed && (NAScanEngineStatus.Succeeded == m_Wmi))
                {
                    // wnetCon is shared by the file-tag copy and the appliance-ID copy below; each
                    // copy disposes it and sets it to null when it finishes.
                    WNetConnection wnetCon = null;
                    try
                    {
                        logger.InfoFormat("WMI query is Successful checking for Registry and WMI Asset Tag values");

                        // The WMI and registry lookups both run before either value is judged,
                        // because both values are passed to CheckTagRequired later even when the
                        // WMI value wins.
                        if (CheckNcentralTagWMI(out tagValueWMI))
                        {
                            logger.DebugFormat("Ncentral Asset WMI value [{0}] ", tagValueWMI);
                        }

                        if (CheckNcentralTagReg(out tagValueReg))
                        {
                            logger.DebugFormat("Ncentral Asset Registry value [{0}] ", tagValueReg);
                        }

                        /**
                         * Check tag, priority to wmi recieved data
                         */
                        if (!string.IsNullOrEmpty(tagValueWMI) && tagValueWMI.Trim().Length == 52)
                        {
                            // Sources are tried in priority order: WMI, then registry, then the
                            // remote file. A value counts only if it is 52 characters after
                            // trimming. For example, a registry value with a trailing newline
                            // around 52 characters is accepted, while an all-space WMI value trims
                            // to length 0 and falls through to the registry check.
                            logger.InfoFormat("Passing WMI value as extra details");

                            // The list is replaced, not appended to, so the accepted tag is its
                            // only entry at this point.
                            tKeyValuePairs = new List<T_KeyValuePair>();
                            T_KeyValuePair tagWMI = new T_KeyValuePair();
                            tagWMI.Key = "NcentralTag";
                            tagWMI.Value = tagValueWMI.Trim();
                            tKeyValuePairs.Add(tagWMI);
                        }
                        else if (!string.IsNullOrEmpty(tagValueReg) && tagValueReg.Trim().Length == 52)
                        {
                            logger.InfoFormat("Passing Registry value as extra details");

                            tKeyValuePairs = new List<T_KeyValuePair>();
                            T_KeyValuePair tagReg = new T_KeyValuePair();
                            tagReg.Key = "NcentralTag";
                            tagReg.Value = tagValueReg.Trim();
                            tKeyValuePairs.Add(tagReg);
                        }

                        else
                        {
                            /**
                             * 
                             * Try Assets Folder
                             */
                            logger.DebugFormat("Ncentral Tag Not found in WMI or Registry trying to retrieve the File Tag");

                            /**
                             * This is last approach to retreive the Asset tag from Assets folder file
                             * To reduce the shares access and saving time I have moved to last 
                             * approach.
                             * */
                            logger.DebugFormat("Ncentral Tag Trying to parse the location for Asset Tag");

                            // ParseFileLocation fills branovikFolderPath, targetPath and
                            // agentFolder and may hand back a connection. Its result is kept in
                            // parseLocSuccessed so the appliance-ID step can skip a second parse.
                            parseLocSuccessed = ParseFileLocation(out wnetCon);

                            try
                            {
                                logger.DebugFormat("Checking branovikFolderPath [[{0}]", branovikFolderPath);

                                // With no folder path there is nothing to copy from, and
                                // tagValueFile keeps whatever value it already held.
                                if (!String.IsNullOrEmpty(branovikFolderPath))
                                {
                                    // The connection is opened here, before the copy thread
                                    // starts, and the thread receives the same object as its
                                    // argument.
                                    if (null != wnetCon)
                                        wnetCon.Connect();

                                    logger.DebugFormat("branovikFolderPath is [{0}] ", branovikFolderPath);
                                    logger.DebugFormat("Targetpath is [{0}] ", targetPath);

                                    // get temp folder on windows platform
                                    String outputPath = Utility.GetTempFolder();

                                    // The copy runs on its own thread so that a stalled remote
                                    // file access can be cut off. Join waits at most two minutes
                                    // and returns false on timeout.
                                    Thread tagThread = new Thread(new ParameterizedThreadStart(CopyNcentralTag));
                                    tagThread.Name = "CopyNcentralTag";
                                    tagThread.Start(wnetCon);
                                    bool acquired = tagThread.Join(new TimeSpan(0, 2, 0));

                                    try
                                    {
                                        if (acquired == false)
                                        {
                                            logger.DebugFormat("copy Ncentral Tag remotely Timed out aborting the thread");
                                            // Any exception raised by Abort is caught and logged
                                            // below, so the scan continues and still looks for a
                                            // copied file.
                                            tagThread.Abort();
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        logger.ErrorFormat("copy Ncentral Tag thread aborted {0}", e);
                                    }

                                    // The connection is released whether the copy finished or
                                    // timed out; setting it to null lets the appliance-ID step
                                    // test for it again.
                                    if (null != wnetCon)
                                    {
                                        wnetCon.Dispose();
                                        wnetCon = null;
                                    }

                                    String tagFilePath = System.IO.Path.Combine(outputPath, m_ipaddr.ToString() + ".xml");

                                    if (System.IO.File.Exists(tagFilePath))
                                    {
                                        // The file is read and then deleted, so a stale copy can't
                                        // feed a later scan of the same address.
                                        ReadXMLTag(tagFilePath, "/NcentralAsset", "NcentralAssetTag", out tagValueFile);
                                        logger.DebugFormat("Deleting the File");
                                        FileIOHelper.Delete(tagFilePath, logger);
                                    }

                                    // The same 52-character trimmed-length rule applies to the
                                    // file value as to the WMI and registry values.
                                    if (!string.IsNullOrEmpty(tagValueFile) && tagValueFile.Trim().Length == 52)
                                    {
                                        logger.InfoFormat("Passing File value as extra details");

                                        tKeyValuePairs = new List<T_KeyValuePair>();
                                        T_KeyValuePair tagFile = new T_KeyValuePair();
                                        tagFile.Key = "NcentralTag";
                                        tagFile.Value = tagValueFile.Trim();
                                        tKeyValuePairs.Add(tagFile);
                                    }
                                    else
                                    {
                                        logger.InfoFormat("Ncentral Asset tagValueFile is empty or corrupted");
                                    }
                                    //remote copy complete
                                }
                                else
                                {
                                    logger.DebugFormat("Couldn't get Asset Tag file branovikFolder path is null or empty");
                                }
                            }
                            catch (Exception e)
                            {
                                logger.ErrorFormat("Exception occurred during Ncentral File Tag Check {0} ", e);
                            }
                        }

                        logger.DebugFormat("Checking if probe tagging is enabled");

                        // Probe tagging is on only when the property exists and parses as a
                        // boolean; every other case leaves m_isProbeTaggingEnabled false.
                        if (m_prop.Contains("NcentralAssetTaggingEnabled"))
                        {
                            try
                            {
                                logger.DebugFormat("Property NcentralAssetTaggingEnabled Found parsing... ");

                                // Boolean.Parse accepts "True" or "false" in any case but throws
                                // on values such as "1" or "yes". A non-string value fails the
                                // cast. Both failures land in the catch, which turns tagging off.
                                m_isProbeTaggingEnabled = Boolean.Parse((string)m_prop["NcentralAssetTaggingEnabled"]);

                                logger.DebugFormat("m_isProbeTaggingEnabled is [{0}]", m_isProbeTaggingEnabled);
                            }
                            catch (Exception e)
                            {
                                logger.ErrorFormat("Error parsing NcentralAssetTaggingEnabled {0}", e);

                                m_isProbeTaggingEnabled = false;
                            }
                        }
                        else
                        {
                            logger.ErrorFormat("NcentralAssetTaggingEnabled was not found");

                            m_isProbeTaggingEnabled = false;
                        }

                        try
                        {
                            if (m_isProbeTaggingEnabled)
                            {
                                logger.DebugFormat("Checking if probe tagging is required");

                                bool isRequiredNeededWMITag = false;
                                bool isRequiredNeededRegistryTag = false;
                                String uuid = "";
                                // CheckTagRequired gets all three read values and reports, for WMI
                                // and for registry separately, whether a tag must be written, plus
                                // the uuid to write.
                                CheckTagRequired(tagValueWMI, out isRequiredNeededWMITag, tagValueReg, out isRequiredNeededRegistryTag, tagValueFile, out uuid);

                                logger.DebugFormat("UUID is [{0}]", uuid);
                                logger.DebugFormat("New WMI tagging is required is      [{0}]", isRequiredNeededWMITag);
                                logger.DebugFormat("New Registry tagging is required is [{0}]", isRequiredNeededRegistryTag);

                                // methodsToTag maps a storage kind ("wmi" or "registry") to the
                                // uuid. Both keys carry the same uuid when both are required.
                                Dictionary<string, string> methodsToTag = new Dictionary<string, string>();
                                Dictionary<string, string> returnedResult = new Dictionary<string, string>();

                                if (isRequiredNeededWMITag)
                                {
                                    methodsToTag.Add("wmi", uuid);
                                }

                                if (isRequiredNeededRegistryTag)
                                {
                                    methodsToTag.Add("registry", uuid);
                                }

                                string tagWMI = "";
                                string tagRegistry = "";

                                if (isRequiredNeededWMITag || isRequiredNeededRegistryTag)
                                {
                                    // The remote tagging object uses the same WMI credentials and
                                    // address as the scan, and the using block disposes it as soon
                                    // as the call returns.
                                    using (NcentralAssetTagRemote tagObj = new NcentralAssetTagRemote(logger, m_wmiUserName, m_wmiPassword, m_ipaddr.ToString()))
                                    {
                                        returnedResult = tagObj.CreateNcentralAssetTagRemote(methodsToTag, true);
                                    }

                                    // A key missing from the result leaves the out value null, and
                                    // a null or empty value is normalised to an empty string. As a
                                    // result, the checks below only need to test for emptiness.
                                    returnedResult.TryGetValue("wmi", out tagWMI);
                                    tagWMI = String.IsNullOrEmpty(tagWMI) ? string.Empty : tagWMI.Trim();

                                    returnedResult.TryGetValue("registry", out tagRegistry);
                                    tagRegistry = String.IsNullOrEmpty(tagRegistry) ? string.Empty : tagRegistry.Trim();
                                }
                                else
                                {
                                    logger.DebugFormat("Probe Tagging isn't required");
                                }

                                if (isRequiredNeededWMITag)
                                {
                                    if (!string.IsNullOrEmpty(tagWMI))
                                    {
                                        logger.DebugFormat("tagWMI was successful [{0}]", tagWMI);

                                        // A tag written by the probe is reported only when no
                                        // earlier source filled tKeyValuePairs. A tag already read
                                        // from WMI, the registry or the file takes precedence.
                                        if (tKeyValuePairs == null)
                                        {
                                            logger.InfoFormat("Passing WMI value as extra details after tagging by Probe");

                                            tKeyValuePairs = new List<T_KeyValuePair>();
                                            T_KeyValuePair probeTagWMI = new T_KeyValuePair();
                                            probeTagWMI.Key = "NcentralTag";
                                            probeTagWMI.Value = tagWMI;
                                            tKeyValuePairs.Add(probeTagWMI);
                                        }
                                    }
                                    else
                                    {
                                        logger.DebugFormat("tagWMI was not successful");
                                    }
                                }

                                if (isRequiredNeededRegistryTag)
                                {
                                    if (!string.IsNullOrEmpty(tagRegistry))
                                    {
                                        logger.DebugFormat("tagRegistry was successful [{0}]", tagRegistry);

                                        // Because the WMI branch above runs first and fills the
                                        // list, the registry result is reported only when WMI
                                        // tagging was not required or returned nothing.
                                        if (tKeyValuePairs == null)
                                        {
                                            logger.InfoFormat("Passing Registry value as extra details after tagging by Probe");

                                            tKeyValuePairs = new List<T_KeyValuePair>();
                                            T_KeyValuePair probeTag = new T_KeyValuePair();
                                            probeTag.Key = "NcentralTag";
                                            probeTag.Value = tagRegistry;
                                            tKeyValuePairs.Add(probeTag);
                                        }
                                    }
                                    else
                                    {
                                        logger.DebugFormat("tagRegistry was not successful");
                                    }
                                }
                            }

                            else
                            {
                                logger.DebugFormat("Probe tagging isn't enabled skipping the , probe tag functions ,device is agent or probe tagging is set to false");
                            }

                        }
                        catch (Exception e)
                        {
                            logger.ErrorFormat("Exception occurred during probe tagging{0} ", e);
                        }

                        /*
                         * Agent Appliance ID 
                         */

                        try
                        {
                            logger.DebugFormat("Trying to Retrieve Agent Appliance ID from ApplainceConfig agent folder");

                            // ParseFileLocation is called again only if the file-tag step did not
                            // already parse successfully, so agentFolder and the connection are
                            // set up once per scan where possible.
                            if (!parseLocSuccessed)
                            {
                                ParseFileLocation(out wnetCon);
                            }

                            if (!String.IsNullOrEmpty(agentFolder))
                            {
                                if (null != wnetCon)
                                    wnetCon.Connect();

                                String outputPath = Utility.GetTempFolder();
                                String applianceID = string.Empty;
                                

                                // This copy uses the same pattern as the tag copy: a separate
                                // thread, a two-minute Join, Abort on timeout, then disposal of
                                // the connection.
                                Thread applianceThread = new Thread(new ParameterizedThreadStart(CopyApplianceConfig));
                                applianceThread.Name = "CopyApplianceConfig";
                                applianceThread.Start(wnetCon);
                                bool acquired = applianceThread.Join(new TimeSpan(0, 2, 0));

                                try
                                {
                                    if (acquired == false)
                                    {
                                        logger.DebugFormat("copy Apppliace Config remotely Timed out aborting the thread");
                                        applianceThread.Abort();
                                    }
                                }
                                catch (Exception e)
                                {
                                    logger.DebugFormat("thread aborted {0}", e);
                                }

                                if (null != wnetCon)
                                {
                                    wnetCon.Dispose();
                                    wnetCon = null;
                                }


                                String tagFilePath = System.IO.Path.Combine(outputPath, m_ipaddr.ToString() + "_ApplianceConfig.xml");

                                if (System.IO.File.Exists(tagFilePath))
                                {
                                    ReadXMLTag(tagFilePath, "/ApplianceConfig", "ApplianceID", out applianceID);
                                    logger.DebugFormat("Deleting the File");
                                    FileIOHelper.Delete(tagFilePath, logger);
                                }

                                logger.DebugFormat("Appliance ID is [{0}]", applianceID);

                                if (!string.IsNullOrEmpty(applianceID))
                                {
                                    logger.InfoFormat("Passing Appliance ID as extra details");

                                    // Unlike the tag entries, the appliance ID is added to any
                                    // existing list rather than replacing it, so it sits alongside
                                    // the tag entry under its own key.
                                    if (tKeyValuePairs == null)
                                    {
                                        tKeyValuePairs = new List<T_KeyValuePair>();
                                    }

                                    T_KeyValuePair tagKey = new T_KeyValuePair();
                                    tagKey.Key = "Appliance ID";
                                    tagKey.Value = applianceID;
                                    tKeyValuePairs.Add(tagKey);
                                }
                                else
                                {
                                    logger.WarnFormat("ApplainceID returned null or empty from [{0}]", m_ipaddr.ToString());
                                }

                            }
                            else
                            {
                                logger.WarnFormat("Agent folder not Found [{0}]", agentFolder);
                            }
                        }
                        catch (Exception ex)
                        {
                            logger.DebugFormat("Exception occurred during Appliance ID check {0} ", ex);
                        }

                    }
                    catch (Exception e)
                    {
                        logger.DebugFormat("Exception occurred during tag, check tag or check appliance config {0} ", e);
                    }
                }

                /**
                 * Retrieve data from admin share if WMI Query Fails
                 * */
                if (bSucceed && (NAScanEngineStatus.Succeeded != m_Wmi))
                {
                    // This branch runs when the device was found by an engine other than WMI. The
                    // condition is the exact opposite of the WMI block above, so only one of the
                    // two runs per scan.
                    String networkPath = "";
                    String tagValueNetwork = "";

                    logger.DebugFormat("Trying to access admin$ as last attempt to get NcentralTag");

                    logger.DebugFormat("WMI Succedded returned as {0} Accessing the File ", m_Wmi);

                    networkPath = @"\\" + m_ipaddr.ToString() + @"\ADMIN$\";

                    logger.DebugFormat(@"TargetPath is using agent [{0}] ", networkPath);

                    // The connection is built from the WMI credentials even though WMI did not
                    // answer, and it is passed to the copy thread without an explicit Connect
                    // here.
                    dradaria.agent.framework.WNetConnection wnetCon_Temporary = new dradaria.agent.framework.WNetConnection(m_wmiUserName, m_wmiPassword, networkPath);

                    try
                    {
                        String adminTempFolder = "Temp";
                        String adminTempFile = "NcentralAsset.xml";

                        // The copy runs on its own thread with the same two-minute limit; here an
                        // exception from Abort falls to the catch below, which disposes the
                        // connection.
                        Thread adminShareCopyThread = new Thread(new ParameterizedThreadStart(CopyAdminShareTag));
                        adminShareCopyThread.Name = "copyAdminShareTagThread";
                        adminShareCopyThread.Start(wnetCon_Temporary);
                        bool acquired = adminShareCopyThread.Join(new TimeSpan(0, 2, 0));

                        if (acquired == false)
                        {
                            logger.DebugFormat("copy Ncentral Tag remotely Timed out aborting the thread");
                            adminShareCopyThread.Abort();
                        }

                        if (null != wnetCon_Temporary)
                        {
                            wnetCon_Temporary.Dispose();
                            wnetCon_Temporary = null;
                        }

                        // fileCopied is only assembled for the log line. The file actually read is
                        // the local copy named after the address.
                        String fileCopied = networkPath + adminTempFolder + "\\" + adminTempFile;
                        String tempOutputPath = Utility.GetTempFolder();
                        // This local name is the same one the WMI-branch file tag uses. The two
                        // never clash within one scan because only one branch runs.
                        String tagFilePath_Temporary = System.IO.Path.Combine(tempOutputPath, m_ipaddr.ToString() + ".xml");

                        logger.DebugFormat("File copied from [{0}] to [{1}] ", fileCopied, tagFilePath_Temporary);

                        if (System.IO.File.Exists(tagFilePath_Temporary))
                        {
                            ReadXMLTag(tagFilePath_Temporary, "/NcentralAsset", "NcentralAssetTag", out tagValueNetwork);
                            logger.DebugFormat("Deleting the File");
                            FileIOHelper.Delete(tagFilePath_Temporary, logger);
                        }

                        logger.DebugFormat("Ncetral asset Tag under Admin Share value is [{0}] ", tagValueNetwork);
                        logger.DebugFormat("Asset Tag from windows Temp is [{0}] ", tagValueNetwork);

                        // The ADMIN$ value passes the same 52-character trimmed-length check as
                        // the other sources.
                        if (!string.IsNullOrEmpty(tagValueNetwork) && tagValueNetwork.Trim().Length == 52)
                        {
                            if (tKeyValuePairs == null)
                            {
                                tKeyValuePairs = new List<T_KeyValuePair>();
                                T_KeyValuePair tagTemp = new T_KeyValuePair();
                                tagTemp.Key = "NcentralTag";
                                tagTemp.Value = tagValueNetwork.Trim();
                                tKeyValuePairs.Add(tagTemp);
                            }
                            else
                            {
                                T_KeyValuePair tagNetwork = new T_KeyValuePair();
                                tagNetwork.Key = "NcentralTag";
                                tagNetwork.Value = tagValueNetwork.Trim();
                                // When the list already exists, the tag is inserted at index 0 so
                                // it stays ahead of any entries that are already there.
                                tKeyValuePairs.Insert(0, tagNetwork);
                            }

                            logger.DebugFormat("adding Asset Tag to Key Value pairs count is [{0}] ", tKeyValuePairs.Count);
                        }
                    }
                    catch (Exception e)
                    {
                        // The connection may still be open if the failure happened before the
                        // normal dispose above, so it is released here as well.
                        if (null != wnetCon_Temporary)
                        {
                            wnetCon_Temporary.Dispose();
                            wnetCon_Temporary = null;
                        }
                        logger.DebugFormat("Exception during copy from shared admin  {0} ", e);
                    }
                }
            }
            catch (ThreadAbortException e)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat(m_ScanIP + " Scan: ThreadAbortException {0}", e);
                }

                // ResetAbort cancels the pending abort so this thread can go on to raise the
                // completion event and dispose the timer.
                Thread.ResetAbort();
                // Partial results gathered before the abort are discarded by swapping in an empty
                // list.
                tCims = new List<T_CimData>();
                StopScanner();
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat(m_ScanIP + " Scan: Exception ({0})", e.ToString());
                }

                // Any other failure reports "nok" through the event, even if ScanDevice had
                // succeeded before the error.
                bSucceed = false;
            }
            // Let's raise the event.
            if (null != OnNAAssetScannerComplete)
            {
                // The event carries the scanned address and a status text of "ok" or "nok" derived
                // from bSucceed.
                NAAssetScannerCompleteEventArgs args = new NAAssetScannerCompleteEventArgs(m_ipaddr, bSucceed ? "ok" : "nok");
                OnNAAssetScannerComplete(this, args);
            }
            if (null != m_Timer)
            {
                try
                {
                    // The timer armed in ScanDevice is disposed after the event on every path; a
                    // failure during disposal is logged and not rethrown.
                    m_Timer.Dispose();
                }
                catch (Exception e1)
                {
                    if (logger.IsErrorEnabled)
                    {
                        logger.ErrorFormat(m_ScanIP + " Scan: Exception Caught calling dispose on m_Timer: ({0})", e1.Message);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Scans the device with SNMP alone and returns whether SNMP answered. Unlike Scan, it
        /// raises no completion event and leaves m_Timer untouched. On success, it fills tCims from
        /// the SNMP Populate calls plus network and computer-system tables built here.
        /// </summary>
        public bool ScanSNMP()
        {
            bool bSucceed = false;
            try
            {
                m_start = DateTime.Now;

                // TrySNMP sets m_Snmp to Failed without querying when m_isSnmpEnabled is false,
                // for example after DetectVmWare has turned SNMP off.
                TrySNMP();

                if (logger.IsInfoEnabled)
                {
                    logger.InfoFormat("SNMP scan for IP: {0} Status:  {1}", m_ScanIP, m_Snmp.ToString());
                }

                // bSucceed is set only here, so a disabled or unreachable SNMP agent returns false
                // with tCims left as it was.
                if (NAScanEngineStatus.Succeeded == m_Snmp)
                {
                    if (logger.IsDebugEnabled)
                    {
                        logger.DebugFormat(m_ScanIP + " Scan started populating result");
                    }

                    bSucceed = true;

                    tCims = new List<T_CimData>();

                    PopulateSNMPApplication(); // application
                    PopulateSNMPLD(); // LogicalDevice
                    PopulateSNMPMAD(); // MediaAccessDevice
                    PopulateSNMPProcessor(); // Processor
                    PopulateSNMPProcessor(); // processor'
                    PopulateSNMPService(); // service
                    PopulateOperatingSystem(); // OS
                    PopulateRAID(); // RAIDBattery
                    PopulateDellRAIDControllerBattery();// DellRaidBattery
                    PopulateInterface();
                    PopulateMIB();
                    PopulateCUCM();//CUCM
                    PopulatePhyEntity();// PhyEntity
                    PopulateSNMPDiscoverySuccess(); // SNMPDiscoverySuccess - isSnmpSuccessful

                    // The two lists collect IP and DHCP settings. Network tables are completed
                    // only when PopulateSNMPNetwork reports success.
                    List<Dictionary<string, string>> tIPNetworkConfigurations = new List<Dictionary<string, string>>();
                    List<Dictionary<string, string>> tDHCPNetworkConfigurations = new List<Dictionary<string, string>>();
                    if (PopulateSNMPNetwork(ref tIPNetworkConfigurations, ref tDHCPNetworkConfigurations))
                    {
                        CompletePopulateNetwork(tIPNetworkConfigurations, tDHCPNetworkConfigurations);
                    }

                    // The computer-system values are collected into one dictionary and turned into
                    // a single "ComputerSystem" table using the ComputerSystemKeys field and key
                    // lists.
                    Dictionary<string, string> valueCollection = new Dictionary<string, string>();
                    PopulateSNMPComputer(ref valueCollection);
                    CimHelper.AddCimDataTable(tCims, "ComputerSystem", ComputerSystemKeys.FIELDS, ComputerSystemKeys.KEYS, valueCollection);

                    if (logger.IsDebugEnabled)
                    {
                        logger.DebugFormat(m_ScanIP + " Scan finished populating result");
                    }
                }
            }
            catch (ThreadAbortException e)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat(m_ScanIP + " Scan: ThreadAbortException {0}", e);
                }

                Thread.ResetAbort();
                tCims = new List<T_CimData>();
                StopScanner();
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat(m_ScanIP + " Scan: Exception ({0})", e.ToString());
                }

                bSucceed = false;
            }
            // Aborts and other exceptions both return false; after an abort, tCims is also
            // emptied.
            return bSucceed;
        }

        #endregion

        #region internal methods

        /// <summary>
        /// Decides whether the device is a hypervisor host and, if so, sets isESX and turns SNMP
        /// off for the rest of this scanner's work. The check runs only when the discovery config's
        /// DisableSNMPForVMware is set. A vCenter is not treated as a host. Every failure is logged
        /// without stopping the scan.
        /// </summary>
        private void DetectVmWare()
        {
            bool isVMWareEnanbled = false;
            try
            {
                // Reading the setting can throw when the config doesn't provide it; the catch
                // treats that as not set, so no host check is made.
                if (DiscoveryConfig.Instance.DisableSNMPForVMware)
                {
                    isVMWareEnanbled = true;
                }
            }
            catch (Exception e)
            {
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("Config for DiscoveryConfig.Instance.DisableSNMPForVMware was not available. Agent was not upgrated.", e.Message);
                }
            }

            try
            {
                if (isVMWareEnanbled)
                {

                    // A null result means no connection details are available, and the device is
                    // left as an ordinary scan target.
                    VMwareCredentals connectionInfo = IsVMwareEnabled(); // valid for bith vCenter and Virtual Host

                    if (null != connectionInfo)
                    {
                        NAVMwareProbe nVMwareProbe = new NAVMwareProbe(m_ipaddr.ToString(), connectionInfo);
                        bool isvmware = nVMwareProbe.IsVmware();

                        // Only a confirmed hypervisor that is not a vCenter turns SNMP off. A
                        // vCenter keeps m_isSnmpEnabled unchanged.
                        if (isvmware && !nVMwareProbe.IsVCenter)
                        {
                            isESX = true;
                            m_isSnmpEnabled = false;

                            if (logger.IsInfoEnabled)
                            {
                                logger.InfoFormat(" ** NOTE ** Setting SNMP to false for IP: {0} because this device is ESX box.", m_ScanIP);
                            }
                        }
                    }
                }
                else
                {
                    if (logger.IsInfoEnabled)
                    {
                        logger.InfoFormat(" ** NOTE ** SNMP for VMware is enabled as per discovery config.");
                    }
                }
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat(" *** ERROR Failed to check if box is ESX for IP: {0} Error: {1} ", m_ScanIP, e.Message);
                }
            }
        }

        /// <summary>
        /// Tries engines in a fixed order and stops at the first one that answers: WMI, then port
        /// 16992, NetBIOS, SNMP, ping, and finally tryVMWare. Each engine records its outcome in
        /// its own status field. For example, if port 135 is closed and the port 16992 probe fails
        /// but NetBIOS answers, the method returns true with m_Wmi set to Failed and m_NetBIOS set
        /// to Succeeded.
        /// </summary>
        private bool ScanDevice()
        {
            if (logger.IsDebugEnabled)
            {
                logger.DebugFormat(m_ScanIP + " Scan start locating the device");
            }

            // Start the timer
            if (null != m_Timer)
            {
                // The timer is armed here, before any probe runs, and Scan disposes it at the end.
                m_Timer.Change(m_MaxLiveTime, 0);
            }

            // A stop request is honoured before any network traffic. Scan then skips population
            // and reports "nok".
            if (StatusMachine.Instance.Status == AgentStatus.Stop)
            {
                StopScanner();
                return false;
            }


            portProbe = new NAPortProbe();
            // m_history records each step attempted, in order. In the NetBIOS example above it
            // becomes "wmi_port amt_port Net_scan ".
            m_history += "wmi_port ";

            // Port 135 is the standard RPC endpoint-mapper port that remote WMI connections go
            // through. If it is closed, the WMI attempt is skipped without trying a connection.
            if (portProbe.TCPScan(m_ipaddr, 135))
            {
                m_history += "wmi_scan ";

                WMIConnection connection = new WMIConnection(m_ipaddr.ToString(), @"root\cimv2", m_wmiUserName, m_wmiPassword);

                // The probe is built with false for the local machine and true for a remote one;
                // the same connection object is used either way.
                if (NADnsProbe.IsLocal(m_ipaddr))
                {
                    wmiProbe = new NAWmiProbe(false);
                }
                else
                {
                    wmiProbe = new NAWmiProbe(true);
                }

                // Only a successful WMI scan sets m_Wmi to Succeeded. That status is what later
                // enables the registry, tag and appliance-ID steps in Scan.
                if (wmiProbe.Scan(connection, m_ipaddr, ref wmiResults))
                {
                    m_Wmi = NAScanEngineStatus.Succeeded;

                    if (logger.IsDebugEnabled)
                    {
                        logger.DebugFormat(m_ScanIP + " wmi scan succeeded");
                    }

                    return true;
                }
                else
                {
                    if (logger.IsDebugEnabled)
                    {
                        logger.DebugFormat(m_ScanIP + " wmi scan failed");
                    }
                }
            }
            else
            {
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat(m_ScanIP + " WMI port not accessible");
                }
            }

            // fail the Wmi
            m_Wmi = NAScanEngineStatus.Failed;

            // m_Wmi has just been set to Failed, so from here on success comes from a fallback
            // engine. Those engines read no tag or appliance config; Scan only tries the ADMIN$
            // share for them.
            TryAMTScan();

            if (NAScanEngineStatus.Succeeded == m_Amt)
            {
                return true;
            }


            TryNetBios();

            if (NAScanEngineStatus.Succeeded == m_NetBIOS)
            {
                return true;
            }

            TrySNMP();

            if (NAScanEngineStatus.Succeeded == m_Snmp)
            {
                return true;
            }

            TryPing();

            if (NAScanEngineStatus.Succeeded == m_Ping)
            {
                return true;
            }

            tryVMWare();

            if (NAScanEngineStatus.Succeeded == m_VMWare)
            {
                return true;
            }

            // False here means every engine, including the final hypervisor check, failed to reach
            // the device.
            return false;
        }

        /// <summary>
        /// Probes port 16992 and, if it is open, scans with the AMT credentials, storing the data
        /// in amtResults. Every path that doesn't succeed ends with m_Amt set to Failed, so
        /// ScanDevice can test the status field directly.
        /// </summary>
        private void TryAMTScan()
        {
            if (StatusMachine.Instance.Status == AgentStatus.Stop)
            {
                StopScanner();
            }

            m_history += "amt_port ";

            if (portProbe.TCPScan(m_ipaddr, 16992))
            {
                m_history += "amt_scan ";

                amtProbe = new NAIntelAMTProbe(m_ipaddr, m_AMTUserName, m_AMTPassword);

                if (amtProbe.Scan(ref amtResults))
                {
                    m_Amt = NAScanEngineStatus.Succeeded;

                    if (logger.IsDebugEnabled)
                    {
                        logger.DebugFormat(m_ScanIP + " AMT scan succeeded");
                    }

                    return;
                }
                else
                {
                    if (logger.IsDebugEnabled)
                    {
                        logger.DebugFormat(m_ScanIP + " AMT scan failed");
                    }
                }
            }
            else
            {
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat(m_ScanIP + " AMT port not accessible");
                }
            }

            // Reached both when the port is closed and when the scan fails after the port
            // answered.
            m_Amt = NAScanEngineStatus.Failed;
        }

        /// <summary>
        /// Runs a NetBIOS asset scan into nbtResults and records the outcome in m_NetBIOS. No port
        /// check comes first, so m_history gets a single "Net_scan " marker.
        /// </summary>
        private void TryNetBios()
        {
            if (StatusMachine.Instance.Status == AgentStatus.Stop)
            {
                StopScanner();
            }

            m_history += "Net_scan ";

            nbtProbe = new NANetBIOSProbe();
            if (nbtProbe.AssetScan(m_ipaddr, out nbtResults))
            {
                m_NetBIOS = NAScanEngineStatus.Succeeded;

                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat(m_ScanIP + " NetBIOS scan succeeded");
                }
                return;
            }
            else
            {
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat(m_ScanIP + " NetBIOS scan failed");
                }
            }

            m_NetBIOS = NAScanEngineStatus.Failed;
        }

        /// <summary>
        /// Runs the SNMP asset and IMR queries into a fresh snmpResults dictionary when the initial
        /// test answers. Both ScanDevice and ScanSNMP rely on m_Snmp afterwards, so every path sets
        /// it.
        /// </summary>
        private void TrySNMP()
        {
            // With SNMP turned off, the status is set to Failed before any probe is created and no
            // marker is added to m_history, so ScanDevice falls through to ping.
            if (!m_isSnmpEnabled)
            {
                if (logger.IsInfoEnabled)
                {
                    logger.InfoFormat(" TrySNMP() is false for IP: {0}", m_ScanIP);
                }

                m_Snmp = NAScanEngineStatus.Failed;
                return;
            }

            if (StatusMachine.Instance.Status == AgentStatus.Stop)
            {
                StopScanner();
            }

            m_history += "snmp_scan ";

            snmpProbe = new NASnmpProbe(m_ipaddr, snmpCfg, m_miboids);

            if (snmpProbe.InitialTest())
            {

                // The dictionary is replaced before querying, so results from an earlier call
                // can't mix with this one; ScanAsset and ScanIMR both add to the same dictionary.
                snmpResults = new Dictionary<NASnmpProbe.SNMPQueries, ArrayList>();
                snmpProbe.ScanAsset(ref snmpResults);
                snmpProbe.ScanIMR(ref snmpResults);
                m_Snmp = NAScanEngineStatus.Succeeded;

                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat(m_ScanIP + " SNMP succeeded");
                }
                return;
            }
            else
            {
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat(m_ScanIP + " SNMP failed");
                }
            }

            m_Snmp = NAScanEngineStatus.Failed;
        }

        /// <summary>
        /// A variant of TrySNMP that runs only the IMR queries after the initial test. It also
        /// replaces snmpResults and sets m_Snmp, and adds its own "snmp_scanIM " marker to
        /// m_history.
        /// </summary>
        private void TrySNMPIntMib()
        {
            if (StatusMachine.Instance.Status == AgentStatus.Stop)
            {
                StopScanner();
            }

            m_history += "snmp_scanIM ";

            snmpProbe = new NASnmpProbe(m_ipaddr, snmpCfg, m_miboids);

            if (snmpProbe.InitialTest())
            {

                snmpResults = new Dictionary<NASnmpProbe.SNMPQueries, ArrayList>();
                snmpProbe.ScanIMR(ref snmpResults);
                m_Snmp = NAScanEngineStatus.Succeeded;

                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat(m_ScanIP + " SNMP succeeded");
                }
                return;
            }
            else
            {
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat(m_ScanIP + " SNMP failed");
                }
            }

            m_Snmp = NAScanEngineStatus.Failed;
        }

        /// <summary>
        /// Last-but-one fallback in ScanDevice. It pings the address, storing any data in
        /// pingResults, and sets m_Ping to Succeeded or Failed. A device found only this way still
        /// counts as located, so Scan populates results and tries the ADMIN$ share.
        /// </summary>
        private void TryPing()
        {
            if (StatusMachine.Instance.Status == AgentStatus.Stop)
            {
                StopScanner();
            }

            m_history += "ping_scan ";

            pingProbe = new NAPingProbe();

            if (pingProbe.AssetScan(m_ipaddr, out pingResults))
            {
                m_Ping = NAScanEngineStatus.Succeeded;

                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat(m_ScanIP + " ping scan succeeded");
                }

                return;
            }
            else
            {
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat(m_ScanIP + " ping scan failed");
                }
            }

            m_Ping = NAScanEngineStatus.Failed;
        }


        #endregion
    }
}
