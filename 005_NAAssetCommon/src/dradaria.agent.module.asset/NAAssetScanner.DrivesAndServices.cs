/*
 * Turns the scanner's stored probe results into CIM-style tables of media access devices, logical
 * devices and services. Each row is a string dictionary, and each table is appended to tCims
 * through CimHelper.AddCimDataTable. Each Populate builder returns true only when it added at
 * least one row, and the logical device and service entry points use that flag to fall back from
 * WMI to SNMP. WMI data is read only when m_Wmi already reports success, while the AMT and SNMP
 * builders start their own scan when they find that engine Untried, so later builders reuse the
 * stored results. A failure on one probe row is logged and skips only that row; a failure outside
 * the row loop is logged at debug level and the builder reports false.
 */
namespace dradaria.agent.module.asset
{
	#region using directive
	using System;
	using System.IO;
	using System.Management;
	using System.Collections;
    using System.Collections.Generic;
    using dradaria.agent.probe;
	using dradaria.agent.framework;
    using dradaria.agent.framework.AssetDiscovery;
    using dradaria.agent.framework.serverproxy;
    using dradaria.agent.framework.util;
    #endregion
	public partial class NAAssetScanner
    {
        #region Populate Info Functions
        /// <summary>
        /// Fills in missing serial numbers on media access device rows that were already built,
        /// using the WMI physical media results. The dictionaries in alMADs are changed in place
        /// and the list itself is never replaced. Nothing happens unless the WMI scan succeeded and
        /// returned this query.
        /// </summary>
        private void PopulateWMIMADSerialNumber(ref List<Dictionary<string, string>> alMADs)
        {
            try
            {
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("{0} Prepare Data: PopulateWMIMADSerialNumber", m_ScanIP);
                }
                if (NAScanEngineStatus.Succeeded == m_Wmi && wmiResults.ContainsKey(NAWmiProbe.WMI_QUERIES.WQL_Win32_PhysicalMedia))
                {
                    // If the stored list is null, the foreach below throws and the outer catch
                    // logs it, so no serial is added to any device.
                    System.Collections.ArrayList alResults = wmiResults[NAWmiProbe.WMI_QUERIES.WQL_Win32_PhysicalMedia];
                    if (alResults != null && logger.IsDebugEnabled)
                        logger.DebugFormat("{0} PrepareData: WMI_QUERIES.WQL_Win32_PhysicalMedia({1})", m_ScanIP, alResults.Count);

                    /// add Serial Number to the Mad Info
                    foreach (NAProbeResults<string, string> nProbeResults in alResults)
                    {
                        try
                        {
                            // A physical media row matches a device row when its Tag equals the
                            // device's UniqueID exactly, which is an ordinal, case-sensitive
                            // comparison. Rows with no Tag or no serial are skipped because there
                            // is nothing to match or copy.
                            string key = nProbeResults["Tag"];
                            if (String.IsNullOrEmpty(key) || String.IsNullOrEmpty(nProbeResults["SerialNumber"]))
                                continue;
                            // find and populate the MAD sn.
                            for (int i = 0; i < alMADs.Count; i++)
                            {
                                Dictionary<string, string> dMad = alMADs[i];
                                string id = CimHelper.FindDataValue(dMad, "UniqueID");
                                // Only the first device with a matching UniqueID is considered,
                                // and the loop breaks after it whether or not a serial was
                                // written.
                                if (id.Equals(key))
                                {
                                    string sn = CimHelper.FindDataValue(dMad, "SerialNumber");
                                    if (!String.IsNullOrEmpty(sn)) // do not overwrite existing serial number
                                        break;
                                    CimHelper.AddDataValue(dMad, "SerialNumber", nProbeResults["SerialNumber"]);
                                    break;
                                }
                            }
                        }
                        catch (Exception exc)
                        {
                            // Logged at error level, unlike the outer catch, which logs only at
                            // debug level; processing continues with the next physical media row.
                            if (logger.IsErrorEnabled)
                            {
                                logger.ErrorFormat("{0} PrepareData, WMI_QUERIES.WQL_Win32_PhysicalMedia, Exception: {1}", m_ScanIP, exc.ToString());
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("{0} Prepare Data: PopulateWMIMADSerialNumber Exception {1}", m_ScanIP, ex.ToString());
                }
            }
        }

        /// <summary>
        /// Builds the MediaAccessDevice table from Intel AMT media results, running the AMT scan
        /// first if it has not been tried yet. Returns true only when at least one row was added,
        /// and false when AMT did not succeed, returned no media query, or nothing survived
        /// filtering.
        /// </summary>
        private bool PopulateAMTMAD()
        {
            try
            {
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("{0} Prepare Data: PopulateAMTMAD", m_ScanIP);
                }
                if (NAScanEngineStatus.Untried == m_Amt)
                {
                    // Runs the AMT scan on demand; the check below reads the status it leaves in
                    // m_Amt, so any status other than Succeeded makes this method return false.
                    TryAMTScan();
                }
                if (NAScanEngineStatus.Succeeded == m_Amt && amtResults.ContainsKey(NAIntelAMTProbe.AMT_QUERIES.MEDIA))
                {
                    // A null list here makes the foreach throw into the outer catch, which ends
                    // the method with false.
                    System.Collections.ArrayList alAmtResults = amtResults[NAIntelAMTProbe.AMT_QUERIES.MEDIA];
                    if (alAmtResults != null && logger.IsDebugEnabled)
                        logger.DebugFormat("{0} PrepareData: AMT_QUERIES.MEDIA({1})", m_ScanIP, alAmtResults.Count);
                    List<Dictionary<string, string>> listMads = new List<Dictionary<string, string>>();
                    // Counter for the synthetic UniqueIDs. It advances only for media that reach
                    // the UniqueID step, so for capacities 0, 500 and 250 the two kept devices
                    // become PHYSICALDRIVE0 and PHYSICALDRIVE1.
                    int deviceNumber = 0;
                    foreach (Dictionary<NAIntelAMTProbe.AMT_ATTRIBUTES, string> AMT_MAD in alAmtResults)
                    {
                        // Media with zero or negative capacity are dropped. This parse sits
                        // outside the per-item try, so a missing or non-numeric capacity throws to
                        // the outer catch, discarding every AMT row built so far and returning
                        // false.
                        if (long.Parse(AMT_MAD[NAIntelAMTProbe.AMT_ATTRIBUTES.MEDIA_Capacity]) > 0)
                        {
                            // A missing model or serial attribute throws inside this block and
                            // skips only this media. Because UniqueID is set last, deviceNumber
                            // does not advance for a skipped item and the numbering stays
                            // contiguous.
                            try
                            {
                                Dictionary<string, string> CimItem = new Dictionary<string, string>();
                                // capability
                                string capability = "3,4";	// readwrite
                                // Capabilities and MediaType are the same fixed values for every
                                // AMT device; only capacity, model, serial and the numbered
                                // UniqueID come from the probe.
                                CimHelper.AddDataValue(CimItem, "Capabilities", capability);
                                // capacity
                                string capacity = AMT_MAD[NAIntelAMTProbe.AMT_ATTRIBUTES.MEDIA_Capacity];
                                CimHelper.AddDataValue(CimItem, "Capacity", capacity);
                                // type
                                CimHelper.AddDataValue(CimItem, "MediaType", "Fixed hard disk media");
                                // model
                                CimHelper.AddDataValue(CimItem, "ModelNumber", AMT_MAD[NAIntelAMTProbe.AMT_ATTRIBUTES.MEDIA_Model]);
                                // SN
                                CimHelper.AddDataValue(CimItem, "SerialNumber", AMT_MAD[NAIntelAMTProbe.AMT_ATTRIBUTES.MEDIA_Serlal]);
                                // UniqueID
                                CimHelper.AddDataValue(CimItem, "UniqueID", String.Format(@"\\.\PHYSICALDRIVE{0}", deviceNumber++));
                                
                                listMads.Add(CimItem);
                                
                            }
                            catch (Exception exc)
                            {
                                if (logger.IsErrorEnabled)
                                {
                                    logger.ErrorFormat("{0} PrepareData, AMT_QUERIES.COMPUTER, Exception: {1}", m_ScanIP, exc.ToString());
                                }
                            }
                        }
                    }
                    // The table is added only when it has rows, so an empty AMT result returns
                    // false and adds no MediaAccessDevice table.
                    if (listMads.Count > 0)
                    {
                        CimHelper.AddCimDataTable(tCims, "MediaAccessDevice", MediaAccessDeviceKeys.FIELDS, MediaAccessDeviceKeys.KEYS, listMads.ToArray());
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("{0} Prepare Data: PopulateAMTMAD Exception {1}", m_ScanIP, ex.ToString());
                }
            }
            return false;
        }

        /// <summary>
        /// Builds the MediaAccessDevice table from SNMP storage device rows, running the SNMP scan
        /// first if it is still Untried. Each row's UniqueID is its Description. MapLogicalDrives
        /// returns that same Description for logical drives, so SNMP logical device rows and media
        /// device rows can share an identifier.
        /// </summary>
        private bool PopulateSNMPMAD()
        {
            try
            {
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("{0} Prepare Data: PopulateSNMPMAD", m_ScanIP);
                }
                if (NAScanEngineStatus.Untried == m_Snmp)
                {
                    TrySNMP();
                }

                if (NAScanEngineStatus.Succeeded == m_Snmp && snmpResults.ContainsKey(NASnmpProbe.SNMPQueries.MAD))
                {
                    List<Dictionary<string, string>> listMads = new List<Dictionary<string, string>>();
                    foreach (Dictionary<string, string> nProbeResults in snmpResults[NASnmpProbe.SNMPQueries.MAD])
                    {
                        try
                        {
                            // A missing key, a non-numeric capacity or an empty Type throws inside
                            // this block and drops only this device row.
                            Dictionary<string, string> CimItem = new Dictionary<string, string>();
                            // uniqueID
                            CimHelper.AddDataValue(CimItem, "UniqueID", nProbeResults["Description"]);
                            // capability
                            CimHelper.AddDataValue(CimItem, "Capabilities", nProbeResults["Capability"].Equals("1") ? "readWrite" : "readOnly");
                            // capacity
                            long capacity = long.Parse(nProbeResults["Capacity"]) > 0 ? long.Parse(nProbeResults["Capacity"]) * 1024 : 0;
                            // Capacity is multiplied by 1024 when positive and forced to 0
                            // otherwise; for example "500" becomes "512000" and "-1" becomes "0".
                            CimHelper.AddDataValue(CimItem, "Capacity", capacity.ToString());
                            // mediaType
                            string mediaType = null;
                            // Only the first character of Type is read, so "3" and "35" both map
                            // to hardDisk. A first character outside 1 to 8 leaves mediaType null,
                            // and an empty Type throws IndexOutOfRangeException, which drops the
                            // row. MapLogicalDrives relies on the same first-character codes.
                            switch (nProbeResults["Type"][0])
                            {
                                case '1':
                                    mediaType = "other";
                                    break;
                                case '2':
                                    mediaType = "unknown";
                                    break;
                                case '3':
                                    mediaType = "hardDisk";
                                    break;
                                case '4':
                                    mediaType = "floppyDisk";
                                    break;
                                case '5':
                                    mediaType = "opticalDiskROM";
                                    break;
                                case '6':
                                    mediaType = "opticalDiskWORM";
                                    break;
                                case '7':
                                    mediaType = "opticalDiskRW";
                                    break;
                                case '8':
                                    mediaType = "ramDisk";
                                    break;
                                default:
                                    break;
                            }
                            CimHelper.AddDataValue(CimItem, "MediaType", mediaType);
                            listMads.Add(CimItem);
                        }
                        catch (Exception exc)
                        {
                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("{0} PrepareData, SNMPQueries.MAD, Exception: {1}", m_ScanIP, exc.ToString());
                            }
                        }
                    }
                    if (listMads.Count > 0)
                    {
                        CimHelper.AddCimDataTable(tCims, "MediaAccessDevice", MediaAccessDeviceKeys.FIELDS, MediaAccessDeviceKeys.KEYS, listMads.ToArray());
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("{0} Prepare Data: PopulateSNMPMAD Exception {1}", m_ScanIP, ex.ToString());
                }
            }
            return false;
        }

        /// <summary>
        /// Adds the LogicalDevice table, trying WMI first. SNMP is consulted only when WMI produced
        /// no rows and m_isSnmpEnabled is set. A marker is appended to m_history on every call,
        /// whichever source supplies the data.
        /// </summary>
        private void PopulateLogicalDevice()
        {
            if (logger.IsDebugEnabled)
            {
                logger.DebugFormat("{0} Prepare Data: PopulateLogicalDevice", m_ScanIP);
            }
            m_history += "data_LD ";
            if (!PopulateWMILD() && m_isSnmpEnabled)
                PopulateSNMPLD();
        }

        /// <summary>
        /// Builds LogicalDevice rows from Win32_LogicalDisk results. It reads only WMI data already
        /// gathered and never starts a scan, so it returns false when the WMI scan has not
        /// succeeded.
        /// </summary>
        private bool PopulateWMILD()
        {
            try
            {
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("{0} Prepare Data: PopulateWMILD", m_ScanIP);
                }
                if (NAScanEngineStatus.Succeeded == m_Wmi && wmiResults.ContainsKey(NAWmiProbe.WMI_QUERIES.WQL_Win32_LogicalDisk))
                {
                    ArrayList alWmiResults = wmiResults[NAWmiProbe.WMI_QUERIES.WQL_Win32_LogicalDisk];
                    if (alWmiResults != null)
                    {
                        if (logger.IsDebugEnabled)
                            logger.DebugFormat("{0} PrepareData: WMI_QUERIES.WQL_Win32_LogicalDisk({1})", m_ScanIP, alWmiResults.Count);
                        List<Dictionary<string, string>> listLds = new List<Dictionary<string, string>>();
                        foreach (NAProbeResults<string, string> result in alWmiResults)
                        {
                            try
                            {
                                // One row per disk: VolumeName and ProviderName are FilterAscii
                                // copies of DeviceID and ProviderName, DriveType is copied
                                // unchanged, and an empty Size is stored as "0".
                                Dictionary<string, string> CimItem = new Dictionary<string, string>();
                                // VolumeName
                                CimHelper.AddDataValue(CimItem, "VolumeName", FilterAscii(result["DeviceID"]));
                                // MaxCapacity
                                CimHelper.AddDataValue(CimItem, "MaxCapacity", String.IsNullOrEmpty(result["Size"]) ? "0" : result["Size"]);
                                // providerName
                                CimHelper.AddDataValue(CimItem, "ProviderName", FilterAscii(result["ProviderName"]));
                                // driveType
                                CimHelper.AddDataValue(CimItem, "DriveType", result["DriveType"]);
                                // uniqueID
                                if (dradaria.agent.framework.ApplianceConfig.Instance.DeployType == ApplianceConfig.AgentDeployType.INTERNAL_PROBE)
                                {
                                    // UniqueID is set only when the agent is deployed as
                                    // INTERNAL_PROBE; for other deploy types the row carries no
                                    // UniqueID. GetHardDriveName receives the unfiltered DeviceID
                                    // and the raw DriveType.
                                    string uid = GetVolumeInformation.GetHardDriveName(result["DeviceID"], result["DriveType"], logger);
                                    CimHelper.AddDataValue(CimItem, "UniqueID", uid);
                                }
                                listLds.Add(CimItem);
                            }
                            catch (Exception exc)
                            {
                                if (logger.IsDebugEnabled)
                                {
                                    logger.DebugFormat("{0} PrepareData, WQL_Win32_LogicalDisk, Exception: {1}", m_ScanIP, exc.ToString());
                                }
                            }
                        }
                        if (listLds.Count > 0)
                        {
                            CimHelper.AddCimDataTable(tCims, "LogicalDevice", LogicalDeviceKeys.FIELDS, LogicalDeviceKeys.KEYS, listLds.ToArray());
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("{0} Prepare Data: PopulateWMILD Exception {1}", m_ScanIP, ex.ToString());
                }
            }
            return false;
        }

        /// <summary>
        /// Builds LogicalDevice rows from SNMP storage rows, running the SNMP scan first if it is
        /// still Untried. Each row keeps its SNMP index as StorageSNMPIndex.
        /// </summary>
        private bool PopulateSNMPLD()
        {
            try
            {
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("{0} Prepare Data: PopulateSNMPLD", m_ScanIP);
                }
                if (NAScanEngineStatus.Untried == m_Snmp)
                {
                    TrySNMP();
                }

                if (NAScanEngineStatus.Succeeded == m_Snmp && snmpResults.ContainsKey(NASnmpProbe.SNMPQueries.LD))
                {
                    List<Dictionary<string, string>> listLds = new List<Dictionary<string, string>>();
                    foreach (Dictionary<string, string> nProbeResults in snmpResults[NASnmpProbe.SNMPQueries.LD])
                    {
                        try
                        {
                            // DriveType is converted by MapDriveType before it is stored, while
                            // MapLogicalDrives below receives the unconverted SNMP type, because
                            // its tests rely on the raw trailing digit.
                            Dictionary<string, string> CimItem = new Dictionary<string, string>();
                            // VolumeName
                            CimHelper.AddDataValue(CimItem, "VolumeName", nProbeResults["Volumn"]);
                            // MaxCapacity
                            long capacity = long.Parse(nProbeResults["UnitCount"]) * long.Parse(nProbeResults["UnitSize"]);
                            // MaxCapacity is UnitCount times UnitSize; for example 1000 units of
                            // 4096 give 4096000. A missing or non-numeric value throws and drops
                            // only this row.
                            CimHelper.AddDataValue(CimItem, "MaxCapacity", capacity.ToString());
                            // driveType
                            CimHelper.AddDataValue(CimItem, "DriveType",  MapDriveType(nProbeResults["DriveType"]));
                            // m_Index
                            CimHelper.AddDataValue(CimItem, "StorageSNMPIndex", nProbeResults["Index"]);
                            // uniqueID
                            String uniqueid = "";
                            // UniqueID is looked up only when SNMP media device results exist.
                            // MapLogicalDrives sees the full LD and MAD lists and returns an empty
                            // string unless the match is unambiguous, in which case the UniqueID
                            // column is left out of the row.
                            if(snmpResults.ContainsKey(NASnmpProbe.SNMPQueries.MAD))
                            {
                                uniqueid = MapLogicalDrives(nProbeResults["DriveType"], snmpResults[NASnmpProbe.SNMPQueries.LD], snmpResults[NASnmpProbe.SNMPQueries.MAD], logger);
                            }
                            if (!String.IsNullOrEmpty(uniqueid))
                            {
                                CimHelper.AddDataValue(CimItem, "UniqueID", uniqueid); ;
                            }
                            listLds.Add(CimItem);

                        }
                        catch (Exception exc)
                        {
                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("{0} PrepareData, SNMPQueries.LD, Exception: {1}", m_ScanIP, exc.ToString());
                            }
                        }
                    }
                    if (listLds.Count > 0)
                    {
                        CimHelper.AddCimDataTable(tCims, "LogicalDevice", LogicalDeviceKeys.FIELDS, LogicalDeviceKeys.KEYS, listLds.ToArray());
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("{0} Prepare Data: PopulateSNMPLD Exception {1}", m_ScanIP, ex.ToString());
                }
            }
            return false;
        }

        /// <summary>
        /// Converts an SNMP storage type into the DriveType value stored for logical devices, using
        /// only its final character, since each test is EndsWith on one digit. A type ending in 4
        /// yields "3"; 2 or 8 yields "6"; 5 or 6 yields "2"; 7 yields "5"; and 1, 3, 9, 0 or
        /// anything else yields "0". A null input throws, and PopulateSNMPLD's per-row catch turns
        /// that into a skipped row.
        /// </summary>
        string MapDriveType(string strSnmpType)
        {
            if (strSnmpType.EndsWith("1"))
                return "0";

            if (strSnmpType.EndsWith("2"))
                return "6";

            if (strSnmpType.EndsWith("3"))
                return "0";

            if (strSnmpType.EndsWith("4"))
                return "3";

            if (strSnmpType.EndsWith("5"))
                return "2";

            if (strSnmpType.EndsWith("6"))
                return "2";

            if (strSnmpType.EndsWith("7"))
                return "5";

            if (strSnmpType.EndsWith("8"))
                return "6";

            return "0";
        }

		/// <summary>
		/// Picks one media device Description to serve as a logical drive's UniqueID, but only when
		/// that choice is unambiguous for the drive's category; every other case returns an empty
		/// string, including any exception. The drive's category comes from the last character of
		/// its raw SNMP type, and a media device's category from the first character of its Type.
		/// m_logger only decides whether to log, and the messages are written through the
		/// instance's logger field.
		/// </summary>
		public string MapLogicalDrives(string drivetype, System.Collections.ArrayList allLDs, System.Collections.ArrayList alMADs , IAgentLog m_logger )
		{
            int numberOfPhyDisk=0;
			int numberOfFloppyandRemovable = 0;
			int numberOfCD = 0;
			String tag ="";
			try
			{
                if (m_logger != null)
                {
                    logger.DebugFormat("drivetype  [{0}]", drivetype);
                }
                // Type ending in 4: succeeds only when exactly one media device has a Type
                // starting with '3'. In that case every partition of that type, such as both C:
                // and D:, gets that one disk's Description; with two disks, every partition gets
                // an empty string.
                if (drivetype.EndsWith("4")) // Disk
				{
                    if (m_logger != null)
                    {
                        logger.DebugFormat("Disk partition detected {0}", drivetype );
                    }
                    foreach (Dictionary<string, string> MAD in alMADs)
                    {
                        if (MAD["Type"][0] == '3')
                        {
                            numberOfPhyDisk++;
                            tag = MAD["Description"];
                        }
                    }
                    if (numberOfPhyDisk ==0 || numberOfPhyDisk > 1)
                    {
                        if (m_logger != null)
                        {
                            logger.DebugFormat("number of physical disks are [{0}] setting return to empty", numberOfPhyDisk);
                        }
                        return "";
                    }
                    if (m_logger != null)
                    {
                        logger.DebugFormat("number of physical disk is 1 setting unqiue Id to [{0}] ", tag);
                    }

                    return tag;
				}
				else if(drivetype.EndsWith("6")||drivetype.EndsWith("5"))  // Floppy/Removable
				{
					// For types ending in 5 or 6, the logical drives are counted first, including
					// the current one. If more than one ends in 5 or 6, the result is empty
					// without looking at media devices; otherwise exactly one media device with a
					// Type starting with '4' is required.
					int numberOfRemovableLDs = 0;
					if (m_logger != null)
					{
						logger.DebugFormat("Floppy disk detected {0}", drivetype );
					}
					
					foreach (Dictionary<string, string> LD in allLDs)
					{
						if (LD["DriveType"].EndsWith("6")||LD["DriveType"].EndsWith("5"))

							numberOfRemovableLDs++;
					}

					if (m_logger != null)
					{
						logger.DebugFormat("numberofFloppyandRemovable [{0}]", numberOfRemovableLDs);
					}
					if (numberOfRemovableLDs > 1)
					{
						return "";
					}

					foreach (Dictionary<string, string> MAD in alMADs)
					{
						if (MAD["Type"][0] == '4')
						{
							numberOfFloppyandRemovable++;
							tag = MAD["Description"];
						}
					}
					if (numberOfFloppyandRemovable ==0 || numberOfFloppyandRemovable > 1)
					{
						if (m_logger != null)
						{
							logger.DebugFormat("number of floppy disks is [{0}] setting unique id to empty", numberOfFloppyandRemovable);
						}
						return "";
					}
					if (m_logger != null)
					{
						logger.DebugFormat("number of floppy disks is 1  setting unique id to empty [{0}]", tag  );
					}
					return tag;


				}
				else if (drivetype.EndsWith("7"))// CD /DVD
				{
					if (m_logger != null)
					{
						logger.DebugFormat("CD/DVD detected {0}", drivetype);
					}
					
					// For types ending in 7, media devices with a Type starting with 5, 6 or 7 are
					// counted and exactly one is required. Unlike the removable branch, logical
					// drives of this type are not counted, so two CD/DVD logical drives with one
					// optical device both receive its Description.
					foreach (Dictionary<string, string> MAD in alMADs)
					{
						if (MAD["Type"][0] == '5'||MAD["Type"][0] == '6'||MAD["Type"][0] == '7')
						{
							numberOfCD++;
							tag = MAD["Description"];
						}
					}
					if (numberOfCD < 1 || numberOfCD > 1)
					{
						if (m_logger != null)
						{
							logger.DebugFormat("number of CD/DVD is [{0}] setting unique id to empty", numberOfCD);
						}
						return "";
					}
					if (m_logger != null)
					{
						logger.DebugFormat("number of CD/DVD is 1 setting unqiue Id to " , tag );
					}

					return tag;
	
				}
				else
				{
					// Any other drive type gets no UniqueID.
					if (m_logger != null)
					{
						logger.DebugFormat("Drive type isn't a disk . floopy or CD/ DVD passing unique Id matching ", drivetype);

					}
					return "";
				}
			}
			catch (Exception exception)
			{
				// Any exception, for example a media device with an empty Type or a missing
				// Description, returns an empty string, so the caller omits UniqueID instead of
				// failing the row.
				if (m_logger != null)
				{
					logger.ErrorFormat("Error While executing MapLogicalDrives {0} ", exception);
				}
				return "";
			}

        }

        /// <summary>
        /// Adds the CIMService table from WMI, falling back to SNMP when WMI yields no rows. Unlike
        /// PopulateLogicalDevice, this fallback does not check m_isSnmpEnabled, so
        /// PopulateSNMPService may start an SNMP scan from here.
        /// </summary>
        private void PopulateService()
        {
            if (logger.IsDebugEnabled)
            {
                logger.DebugFormat("{0} Prepare Data: PopulateService", m_ScanIP);
            }
            m_history += "data_service ";
            if (!PopulateWMIService())
                PopulateSNMPService();
        }

        /// <summary>
        /// Builds CIMService rows from Win32_Service results, using only WMI data already gathered.
        /// The filtered service name decides whether a row is kept: an empty result skips that
        /// service.
        /// </summary>
        private bool PopulateWMIService()
        {
            try
            {
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("{0} Prepare Data: PopulateWMIService", m_ScanIP);
                }
                if (NAScanEngineStatus.Succeeded == m_Wmi && wmiResults.ContainsKey(NAWmiProbe.WMI_QUERIES.WQL_Win32_Service))
                {
                    ArrayList alWmiResults = wmiResults[NAWmiProbe.WMI_QUERIES.WQL_Win32_Service];
                    if (alWmiResults != null)
                    {
                        if (logger.IsDebugEnabled)
                            logger.DebugFormat("{0} PrepareData: WMI_QUERIES.WQL_Win32_Service({1})", m_ScanIP, alWmiResults.Count);
                        List<Dictionary<string, string>> listSvcs = new List<Dictionary<string, string>>();
                        foreach (NAProbeResults<string, string> nProbeResults in alWmiResults)
                        {
                            try
                            {
                                string name = FilterAscii(nProbeResults["Name"]);
                                if (!String.IsNullOrEmpty(name))
                                {
                                    // ExecutableName is GetExeName applied to the service's
                                    // PathName and then filtered; the start mode, the account and
                                    // the caption are FilterAscii copies of the WMI fields.
                                    Dictionary<string, string> CimItem = new Dictionary<string, string>();
                                    // name
                                    CimHelper.AddDataValue(CimItem, "ServiceName", name);
                                    // exe name
                                    CimHelper.AddDataValue(CimItem, "ExecutableName", FilterAscii(GetExeName(nProbeResults["PathName"])));
                                    // startup type
                                    CimHelper.AddDataValue(CimItem, "StartupType", FilterAscii( nProbeResults["StartMode"] ));
                                    // User account
                                    CimHelper.AddDataValue(CimItem, "UserAccount", FilterAscii( nProbeResults["StartName"] ));
                                    // Display name
                                    CimHelper.AddDataValue(CimItem, "Caption", FilterAscii(nProbeResults["Caption"]));

                                    listSvcs.Add(CimItem);
                                }
                            }
                            catch (Exception exc)
                            {
                                if (logger.IsDebugEnabled)
                                {
                                    logger.DebugFormat("{0} PrepareData, WQL_Win32_Service, Exception: {1}", m_ScanIP, exc.ToString());
                                }
                            }
                        }
                        if (listSvcs.Count > 0)
                        {
                            CimHelper.AddCimDataTable(tCims, "CIMService", ServiceKeys.FIELDS, ServiceKeys.KEYS, listSvcs.ToArray());
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("{0} Prepare Data: PopulateWMIService Exception {1}", m_ScanIP, ex.ToString());
                }
            }
            return false;
        }

        /// <summary>
        /// Builds CIMService rows from SNMP running-software entries, running the SNMP scan first
        /// if it is still Untried. The entry's Name fills ServiceName, ExecutableName and Caption,
        /// and its index is kept as SWRunSNMPindex.
        /// </summary>
        private bool PopulateSNMPService()
        {
            try
            {
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("{0} Prepare Data: PopulateSNMPService", m_ScanIP);
                }
                if (NAScanEngineStatus.Untried == m_Snmp)
                {
                    TrySNMP();
                }

                if (NAScanEngineStatus.Succeeded == m_Snmp && snmpResults.ContainsKey(NASnmpProbe.SNMPQueries.SW))
                {
                    List<Dictionary<string, string>> listSvcs = new List<Dictionary<string, string>>();
                    foreach (Dictionary<string, string> nProbeResults in snmpResults[NASnmpProbe.SNMPQueries.SW])
                    {
                        // This check sits outside the per-row try, so an entry with no Name key
                        // throws to the outer catch, which drops every row built so far and
                        // returns false; entries with an empty name are skipped.
                        if (!String.IsNullOrEmpty(nProbeResults["Name"]))
                        {
                            try
                            {
                                Dictionary<string, string> CimItem = new Dictionary<string, string>();
                                // name
                                CimHelper.AddDataValue(CimItem, "ServiceName", nProbeResults["Name"]);
                                // exe name
                                CimHelper.AddDataValue(CimItem, "ExecutableName", nProbeResults["Name"]);
                                // index
                                CimHelper.AddDataValue(CimItem, "SWRunSNMPindex", nProbeResults["Index"]);
                                // Display name
                                CimHelper.AddDataValue(CimItem, "Caption", nProbeResults["Name"]);

                                listSvcs.Add(CimItem);
                            }
                            catch (Exception exc)
                            {
                                if (logger.IsDebugEnabled)
                                {
                                    logger.DebugFormat("{0} PrepareData, SNMPQueries.SW, Exception: {1}", m_ScanIP, exc.ToString());
                                }
                            }
                        }
                    }
                    // The table is added only when it has rows; otherwise false is returned and no
                    // CIMService table is added.
                    if (listSvcs.Count > 0)
                    {
                        CimHelper.AddCimDataTable(tCims, "CIMService", ServiceKeys.FIELDS, ServiceKeys.KEYS, listSvcs.ToArray());
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("{0} Prepare Data: PopulateWMIService Exception {1}", m_ScanIP, ex.ToString());
                }
            }
            return false;
        }
        #endregion
	}
}
