/*
 * Builds the ComputerSystem and OperatingSystem CIM tables for one scanned host by trying several
 * probe sources in a fixed order and merging their answers into a string dictionary. For the
 * computer, WMI comes first (topped up with AMT identifiers), then AMT alone, then NetBIOS, and
 * finally reverse name resolution; SNMP memory data is layered on only after the NetBIOS or
 * name-resolution paths. SNMP, NetBIOS and AMT probes are started only while their shared status
 * field is still Untried, and WMI results are only read, never started, here. The methods also set
 * shared scanner fields such as m_host and m_fqdn, and the WMI path adds a Memory table as well.
 * The OS table follows its own chain: WMI, then SNMP or ADSI, then an SSH override, then a remote
 * script, then a name mapping.
 */
using System;
using log4net;
using System.Collections;
using System.Collections.Generic;

using dradaria.agent.probe;
using dradaria.agent.framework;
using dradaria.agent.framework.AssetDiscovery;
using dradaria.agent.framework.serverproxy;



namespace dradaria.agent.module.asset
{
    public partial class NAAssetScanner
    {
        /// <summary>
        /// Chooses one source for the host identity and writes exactly one ComputerSystem table on
        /// every exit path. The WMI and AMT branches return early, so SNMP memory data is merged
        /// only when identity came from NetBIOS or name resolution. The order of the conditions
        /// matters: each later probe is tried only when the earlier ones yielded nothing. For an
        /// ESX host, WMI, AMT and NetBIOS are all skipped and name resolution is used directly.
        /// </summary>
        private void PopulateComputerSystem()
        {
            if (logger.IsDebugEnabled) logger.DebugFormat("{0} PrepareData: Computer System", m_ScanIP);
            // Appends a step marker to the running history string, so the history records that the
            // computer data step ran.
            m_history += "data_computer ";

            // The same dictionary is passed through every attempt. A probe that returns false may
            // already have written some keys, and a later fallback adds its values on top of them.
            Dictionary<string, string> theData = new Dictionary<string, string>();
            if (!isESX && PopulateWMIComputerResult(ref theData))
            {
                // Only the AMT identifiers are merged here, on top of the WMI data.
                // PopulateAMTComputerInfo never reports failure, so a missing or failed AMT scan
                // still leaves the WMI result in place.
                PopulateAMTComputerInfo(ref theData); // WMI case: fill up UUID
                CimHelper.AddCimDataTable(tCims, "ComputerSystem", ComputerSystemKeys.FIELDS, ComputerSystemKeys.KEYS, theData);
                return;
            }
            else if (!isESX && PopulateAMTComputer(ref theData))
            {
                CimHelper.AddCimDataTable(tCims, "ComputerSystem", ComputerSystemKeys.FIELDS, ComputerSystemKeys.KEYS, theData);
                return;
            }
            else if (isESX || !PopulateNetBiosComputer(ref theData))
            {
                if (logger.IsDebugEnabled) logger.DebugFormat("{0} PrepareData: default ResolveIP", m_ScanIP);
                bool isASetNullValue = false;
                // ResolveIP reports through the ref flag whether the returned string is a real
                // name. When the flag stays false, the name is split at its first dot. For
                // example, ws7.lab.internal gives NetbiosName ws7 and Domain lab.internal.
                string fqdn = ResolveIP(m_ipaddr, ref isASetNullValue);
                string netbiosName = "";
                string domain = "";
                if (!isASetNullValue)
                {
                    // m_fqdn is updated only for a real resolved name. When the flag is set, the
                    // returned text is used as NetbiosName without splitting, and m_fqdn keeps its
                    // earlier value.
                    m_fqdn = fqdn;
                    int dotIndex = fqdn.IndexOf('.');
                    // A name with no dot is taken whole as NetbiosName, and the empty domain then
                    // suppresses the Domain key.
                    if (-1 == dotIndex)
                        netbiosName = fqdn;
                    else
                    {
                        netbiosName = fqdn.Substring(0, dotIndex);
                        domain = fqdn.Substring(dotIndex + 1);
                    }
                }
                else
                    netbiosName = fqdn;
                if (!string.IsNullOrEmpty(domain))
                    CimHelper.AddDataValue(theData, "Domain", domain);
                CimHelper.AddDataValue(theData, "NetbiosName", netbiosName);
                // m_host always ends up as whatever this fallback chose, even when that is the raw
                // text returned with the flag set.
                m_host = netbiosName;
            }

            // The boolean result is ignored, so a failed or disabled SNMP scan still lets the
            // table be written with the identity data gathered so far.
            PopulateSNMPComputer(ref theData); // add on top of the basic data set

            CimHelper.AddCimDataTable(tCims, "ComputerSystem", ComputerSystemKeys.FIELDS, ComputerSystemKeys.KEYS, theData);
        }

        #region Populate Computer
        /// <summary>
        /// Adds TotalPhysicalMemory from the SNMP RAM query. It returns true whenever SNMP
        /// succeeded, even if no RAM rows exist. Any parse error is caught and logged, and it then
        /// returns false.
        /// </summary>
        private bool PopulateSNMPComputer(ref Dictionary<string, string> theComputerData)
        {
            try
            {
                if (logger.IsDebugEnabled) logger.DebugFormat("{0} PrepareData: PopulateSNMPComputer started", m_ScanIP);
                // Starts the SNMP probe only once per status. After this, m_Snmp holds whatever
                // TrySNMP left, and later callers reuse those results.
                if (NAScanEngineStatus.Untried == m_Snmp)
                    TrySNMP();
                if (NAScanEngineStatus.Succeeded == m_Snmp)
                {
                    if (snmpResults.ContainsKey(NASnmpProbe.SNMPQueries.RAM))
                    {
                        foreach (Dictionary<string, string> c in snmpResults[NASnmpProbe.SNMPQueries.RAM])
                        {
                            // Memory is the allocation unit times the unit count. For example,
                            // Unit 1024 and VirtualDiskSize 8388608 give 8589934592. A non-numeric
                            // field throws, which skips any remaining rows and makes the method
                            // return false.
                            long snmpTotalMemory = long.Parse(c["Unit"]) * long.Parse(c["VirtualDiskSize"]);
                            // Every RAM row writes the same key, so with several rows the stored
                            // value depends on how AddDataValue treats an existing key.
                            CimHelper.AddDataValue(theComputerData, "TotalPhysicalMemory", snmpTotalMemory.ToString());
                        }
                    }
                    return true;
                }
            }
            catch (Exception e)
            {
                if (logger.IsDebugEnabled) logger.DebugFormat("{0} Prepare Data: PopulateSNMPComputer Exception: {1}", m_ScanIP, e.ToString());
            }
            return false;
        }

        /// <summary>
        /// Supplies NetbiosName, m_host and an optional Domain from NetBIOS. It returns true only
        /// when a non-empty computer name other than localhost was found.
        /// </summary>
        private bool PopulateNetBiosComputer(ref Dictionary<string, string> theComputerData)
        {
            try
            {
                if (logger.IsDebugEnabled) logger.DebugFormat("{0} PrepareData: PopulateNetBiosComputer started", m_ScanIP);
                if (NAScanEngineStatus.Untried == m_NetBIOS)
                    TryNetBios();
                if (NAScanEngineStatus.Succeeded == m_NetBIOS
                    && nbtResults.ContainsKey(NANetBIOSProbe.NBT_ATTRIBUTES.COMPUTERNAME)
                    && !string.IsNullOrEmpty(nbtResults[NANetBIOSProbe.NBT_ATTRIBUTES.COMPUTERNAME]))
                {
                    // A probe answer of localhost in any letter case is rejected, so the caller
                    // falls back to name resolution instead of recording a loopback name.
                    if (0 != string.Compare("localhost", nbtResults[NANetBIOSProbe.NBT_ATTRIBUTES.COMPUTERNAME].ToLower()))
                    {
                        CimHelper.AddDataValue(theComputerData, "NetbiosName", nbtResults[NANetBIOSProbe.NBT_ATTRIBUTES.COMPUTERNAME]);
                        m_host = nbtResults[NANetBIOSProbe.NBT_ATTRIBUTES.COMPUTERNAME];
                        // Domain is optional. It is added only when the probe returned a non-empty
                        // value, so the NetBIOS name alone is still a success.
                        if (nbtResults.ContainsKey(NANetBIOSProbe.NBT_ATTRIBUTES.DOMAIN) && !string.IsNullOrEmpty(nbtResults[NANetBIOSProbe.NBT_ATTRIBUTES.DOMAIN]))
                            CimHelper.AddDataValue(theComputerData, "Domain", nbtResults[NANetBIOSProbe.NBT_ATTRIBUTES.DOMAIN]);
                        return true;
                    }
                    return false;
                }
            }
            catch (Exception e)
            {
                if (logger.IsDebugEnabled) logger.DebugFormat("{0} Prepare Data: PopulateNetBiosComputer Exception:{1}", m_ScanIP, e.ToString());
            }
            return false;
        }

        /// <summary>
        /// Builds the full identity from Intel AMT: UUID, version strings, manufacturer, model,
        /// serial number, domain and hostname, plus total memory. It returns false when AMT did not
        /// succeed, the computer query is null, or any attribute lookup throws. Keys written before
        /// such a throw stay in the dictionary.
        /// </summary>
        private bool PopulateAMTComputer(ref Dictionary<string, string> theComputerData)
        {
            try
            {
                if (logger.IsDebugEnabled) logger.DebugFormat("{0} PrepareData: PopulateAMTComputer started", m_ScanIP);
                if (NAScanEngineStatus.Untried == m_Amt)
                {
                    TryAMTScan();
                }
                if (NAScanEngineStatus.Succeeded == m_Amt)
                {
                    ArrayList computers = amtResults[NAIntelAMTProbe.AMT_QUERIES.COMPUTER];
                    if (computers != null)
                    {
                        // Every attribute except wirelessmanagementstate is read without a
                        // presence check. A missing one throws into the outer catch, ending the
                        // whole method with false. With several entries, m_host holds the last
                        // entry's hostname.
                        foreach (Dictionary<NAIntelAMTProbe.AMT_ATTRIBUTES, string> c in computers)
                        {
                            CimHelper.AddDataValue(theComputerData, "AMT_UUID", c[NAIntelAMTProbe.AMT_ATTRIBUTES.AMT_UUID]);
                            CimHelper.AddDataValue(theComputerData, "Version", c[NAIntelAMTProbe.AMT_ATTRIBUTES.name_and_version]);
                            CimHelper.AddDataValue(theComputerData, "Manufacturer", c[NAIntelAMTProbe.AMT_ATTRIBUTES.manufacturer]);
                            CimHelper.AddDataValue(theComputerData, "Model", c[NAIntelAMTProbe.AMT_ATTRIBUTES.model]);
                            CimHelper.AddDataValue(theComputerData, "SerialNumber", c[NAIntelAMTProbe.AMT_ATTRIBUTES.serial_number]);
                            CimHelper.AddDataValue(theComputerData, "Domain", c[NAIntelAMTProbe.AMT_ATTRIBUTES.domain]);
                            CimHelper.AddDataValue(theComputerData, "NetbiosName", c[NAIntelAMTProbe.AMT_ATTRIBUTES.hostname]);
                            CimHelper.AddDataValue(theComputerData, "AMT_Version", c[NAIntelAMTProbe.AMT_ATTRIBUTES.amt_version]);                            
                            if (c.ContainsKey(NAIntelAMTProbe.AMT_ATTRIBUTES.wirelessmanagementstate))
                                CimHelper.AddDataValue(theComputerData, "wirelessmanagementstate", c[NAIntelAMTProbe.AMT_ATTRIBUTES.wirelessmanagementstate]);
                            m_host = c[NAIntelAMTProbe.AMT_ATTRIBUTES.hostname];
                        }
                    }
                    else
                    {
                        if (logger.IsDebugEnabled) logger.DebugFormat("{0} PrepareData, AMT_QUERIES.COMPUTER contains no data", m_ScanIP);
                        return false;
                    }
                    // Memory is optional. If it is absent, the method still returns true with
                    // identity data only.
                    if (amtResults.ContainsKey(NAIntelAMTProbe.AMT_QUERIES.MEMORY))
                    {
                        ArrayList memories = amtResults[NAIntelAMTProbe.AMT_QUERIES.MEMORY];
                        if (memories != null)
                        {
                            ulong totalMemory = 0; //Total Memory Size
                            ulong tmpCapacity = 0; //Capacity for individual stick of memory
                            foreach (Dictionary<NAIntelAMTProbe.AMT_ATTRIBUTES, string> c in memories)
                            {
                                try
                                {
                                    // Entries whose capacity is missing or not an unsigned number
                                    // are skipped, and the others are summed. The inner catch only
                                    // keeps a missing key from aborting the loop.
                                    if (ulong.TryParse(c[NAIntelAMTProbe.AMT_ATTRIBUTES.Memory_Capacity] as string, out tmpCapacity))
                                        totalMemory = totalMemory + tmpCapacity;
                                }
                                catch (Exception e)
                                {
                                    if (logger.IsDebugEnabled) logger.DebugFormat("{0} PrepareData, AMT_QUERIES.MEMORY, Exception: {1}", m_ScanIP, e.ToString());
                                }
                            }
                            // The summed capacities are scaled by 1024 × 1024 before storing. For
                            // example, two entries of 4096 give 8192 × 1048576 = 8589934592. With
                            // no parsable entries, the stored value is 0.
                            totalMemory = totalMemory * 1048576;
                            CimHelper.AddDataValue(theComputerData, "TotalPhysicalMemory", totalMemory.ToString());
                        }
                    }
                    return true;
                }
            }
            catch (Exception e)
            {
                if (logger.IsDebugEnabled) logger.DebugFormat("{0} Prepare Data: PopulateAMTComputer Exception:{1}", m_ScanIP, e.ToString());
            }
            return false;
        }

        // add on top of PopulateWMIComputerResult
        private void PopulateAMTComputerInfo(ref Dictionary<string, string> theComputerData)
        {
            try
            {
                if (logger.IsDebugEnabled) logger.DebugFormat("{0} PrepareData: PopulateAMTComputerInfo started", m_ScanIP);
                // Shares the m_Amt status with PopulateAMTComputer, so the AMT scan is started
                // here only if nothing has tried it yet.
                if (NAScanEngineStatus.Untried == m_Amt)
                    TryAMTScan();
                if (NAScanEngineStatus.Succeeded == m_Amt)
                {
                    ArrayList computers = amtResults[NAIntelAMTProbe.AMT_QUERIES.COMPUTER];
                    if (computers != null)
                    {
                        foreach (Dictionary<NAIntelAMTProbe.AMT_ATTRIBUTES, string> c in computers)
                        {
                            try
                            {
                                CimHelper.AddDataValue(theComputerData, "AMT_UUID", c[NAIntelAMTProbe.AMT_ATTRIBUTES.AMT_UUID]);
                                CimHelper.AddDataValue(theComputerData, "AMT_Version", c[NAIntelAMTProbe.AMT_ATTRIBUTES.amt_version]);                                
                                if (c.ContainsKey(NAIntelAMTProbe.AMT_ATTRIBUTES.wirelessmanagementstate))
                                   CimHelper.AddDataValue(theComputerData, "wirelessmanagementstate", c[NAIntelAMTProbe.AMT_ATTRIBUTES.wirelessmanagementstate]);
                            }
                            catch (Exception e)
                            {
                                if (logger.IsDebugEnabled) logger.DebugFormat("{0} PrepareData, AMT_QUERIES.COMPUTER, Exception: {1}", m_ScanIP, e.ToString());
                            }
                        }
                    }
                    else
                    {
                        if (logger.IsDebugEnabled) logger.DebugFormat("{0} PrepareData, AMT_QUERIES.COMPUTER contains no data", m_ScanIP);
                    }
                }
            }
            catch (Exception e)
            { if (logger.IsErrorEnabled) logger.ErrorFormat("{0} PrepareData: PopulateAMTComputerInfo, exception {1}", m_ScanIP, e.ToString()); }
        }

        /// <summary>
        /// Reads the Win32_ComputerSystem rows and requires at least one. It then adds memory
        /// totals, slot counts, chassis type, serial number and UUID from related WMI queries. It
        /// returns true only when m_Wmi already succeeded and the ComputerSystem rows were read
        /// without error. It never starts WMI itself.
        /// </summary>
        private bool PopulateWMIComputerResult(ref Dictionary<string, string> theComputerData)
        {
            try
            {
                if (logger.IsDebugEnabled) logger.DebugFormat("{0} PrepareData: PopulateWMIComputerResult started", m_ScanIP);
                if (NAScanEngineStatus.Succeeded == m_Wmi)
                {
                    if (wmiResults.ContainsKey(NAWmiProbe.WMI_QUERIES.WQL_Win32_ComputerSystem))
                    {
                        ArrayList computerSystems = wmiResults[NAWmiProbe.WMI_QUERIES.WQL_Win32_ComputerSystem];
                        if (computerSystems != null && computerSystems.Count > 0)
                        {
                            if (logger.IsDebugEnabled)
                                logger.DebugFormat("{0} PrepareData: WMI_QUERIES.WQL_Win32_ComputerSystem({1})", m_ScanIP, computerSystems.Count);
                            // An exception on any row returns false at once. Keys from earlier
                            // rows stay written, and the caller then moves on to AMT with that
                            // partial data.
                            foreach (NAProbeResults<string, string> c in computerSystems)
                            {
                                try
                                {
                                    CimHelper.AddDataValue(theComputerData, "Domain", c["Domain"]);
                                    CimHelper.AddDataValue(theComputerData, "Manufacturer", c["Manufacturer"]);
                                    CimHelper.AddDataValue(theComputerData, "Model", c["Model"]);
                                    CimHelper.AddDataValue(theComputerData, "NetbiosName", c["Name"]);
                                    CimHelper.AddDataValue(theComputerData, "SystemType", c["SystemType"]);
                                    m_host = c["Name"];
                                }
                                catch (Exception e)
                                {
                                    if (logger.IsDebugEnabled) logger.DebugFormat("{0} PrepareData, WQL_Win32_ComputerSystem, Exception: {1}", m_ScanIP, e.ToString());
                                    return false;
                                }
                            }

                            // Win32_PhysicalMemory reports Capacity in bytes, so, unlike the AMT
                            // path, the sum here is used without scaling.
                            ArrayList memoryDevices = wmiResults.ContainsKey(NAWmiProbe.WMI_QUERIES.WQL_Win32_PhysicalMemory) ? wmiResults[NAWmiProbe.WMI_QUERIES.WQL_Win32_PhysicalMemory] : null;
                            ulong totalMemory = 0; //Total Memory Size
                            string tmpCapacity = "";
                            ulong nCapacity = 0; //Capacity for individual stick of memory
                            int PopulatedMemory_Slots = 0;
                            if (memoryDevices != null && memoryDevices.Count > 0)
                            {
                                List<Dictionary<string, string>> lstPhysicalMemory = new List<Dictionary<string, string>>();
                                foreach (NAProbeResults<string, string> c in memoryDevices)
                                {

                                    tmpCapacity = c["Capacity"];
                                    // Empty capacity and speed strings are turned into null before
                                    // being stored, so the per-stick row gets null rather than an
                                    // empty string.
                                    if (string.IsNullOrEmpty(tmpCapacity))
                                        tmpCapacity = null;
                                    try
                                    {
                                        Dictionary<string, string> oPhysicalMemory = new Dictionary<string, string>();
                                        CimHelper.AddDataValue(oPhysicalMemory, "Location", c["DeviceLocator"]);
                                        CimHelper.AddDataValue(oPhysicalMemory, "PartNumber", c["PartNumber"]);
                                        CimHelper.AddDataValue(oPhysicalMemory, "SerialNumber", c["SerialNumber"]);
                                        CimHelper.AddDataValue(oPhysicalMemory, "Type", GetMemoryType(c["MemoryType"]));
                                        CimHelper.AddDataValue(oPhysicalMemory, "Manufacturer", c["Manufacturer"]);
                                        CimHelper.AddDataValue(oPhysicalMemory, "Capacity", tmpCapacity);
                                        string speed = c["Speed"];
                                        if (string.IsNullOrEmpty(speed))
                                            speed = null;
                                        CimHelper.AddDataValue(oPhysicalMemory, "Speed", speed);                                      
                                        lstPhysicalMemory.Add(oPhysicalMemory);
                                    }
                                    catch (Exception e)
                                    {
                                        if (logger.IsErrorEnabled) logger.ErrorFormat("{0} PrepareData: WMI_QUERIES.WQL_Win32_PhysicalMemory: Exception {1}", m_ScanIP, e.ToString());
                                    }
                                    // The sum sits outside the try, so a stick whose detail row
                                    // failed still counts toward the total if its capacity parses.
                                    // For example, two sticks of 8589934592 give 17179869184.
                                    if ((!string.IsNullOrEmpty(tmpCapacity)) && ulong.TryParse(tmpCapacity, out nCapacity))
                                        totalMemory = totalMemory + nCapacity;
                                }
                                // The Memory table is emitted only when memory rows exist. With no
                                // rows, only the zero totals below are written.
                                CimHelper.AddCimDataTable(tCims, "Memory", RAMKeys.FIELDS, RAMKeys.KEYS, lstPhysicalMemory.ToArray());
                                // Slots in use equal the number of rows returned, including rows
                                // whose capacity was empty or whose detail row failed.
                                PopulatedMemory_Slots = memoryDevices.Count;
                            }
                            if (logger.IsDebugEnabled) logger.DebugFormat("{0} TotalPhysicalMemory:{1}", m_ScanIP, totalMemory.ToString("g"));
                            CimHelper.AddDataValue(theComputerData, "TotalPhysicalMemory", totalMemory.ToString("g"));
                            if (logger.IsDebugEnabled) logger.DebugFormat("{0} PopulatedMemory_Slots:{1}", m_ScanIP, PopulatedMemory_Slots.ToString("g"));
                            CimHelper.AddDataValue(theComputerData, "PopulatedMemory_Slots", PopulatedMemory_Slots.ToString("g"));

                            ArrayList devicesMemoryArray = wmiResults.ContainsKey(NAWmiProbe.WMI_QUERIES.WQL_Win32_PhysicalMemoryArray) ? wmiResults[NAWmiProbe.WMI_QUERIES.WQL_Win32_PhysicalMemoryArray] : null;
                            uint TotalMemory_Slots = 0;
                            uint tmpMemoryDevices = 0;
                            // The empty-list fallback turns a missing PhysicalMemoryArray query
                            // into zero iterations, leaving TotalMemory_Slots at 0.
                            foreach (NAProbeResults<string, string> c in devicesMemoryArray ?? new ArrayList())
                            {
                                string memoryDevices1 = c["MemoryDevices"];
                                if (logger.IsDebugEnabled) logger.DebugFormat("{0} PrepareData: WMI_QUERIES.WQL_Win32_PhysicalMemoryArray({1})", m_ScanIP, devicesMemoryArray.Count);
                                // Slot counts from all memory arrays are summed, and unparsable
                                // values are skipped. For example, arrays reporting 4 and 2 give
                                // 6.
                                if (!string.IsNullOrEmpty(memoryDevices1) && uint.TryParse(memoryDevices1, out tmpMemoryDevices))
                                    TotalMemory_Slots = TotalMemory_Slots + tmpMemoryDevices;
                            }
                            CimHelper.AddDataValue(theComputerData, "TotalMemory_Slots", TotalMemory_Slots.ToString("g"));
                            if (logger.IsDebugEnabled) logger.DebugFormat("{0} PrepareData: TotalMemory_Slots = {1})", m_ScanIP, TotalMemory_Slots.ToString("g"));


                            ArrayList systemEnclosures = wmiResults.ContainsKey(NAWmiProbe.WMI_QUERIES.WQL_Win32_SystemEnclosure) ? wmiResults[NAWmiProbe.WMI_QUERIES.WQL_Win32_SystemEnclosure] : null;
                            if (systemEnclosures != null && systemEnclosures.Count > 0)
                            {
                                foreach (NAProbeResults<string, string> c in systemEnclosures)
                                {
                                    if (logger.IsDebugEnabled)
                                        logger.DebugFormat("{0} PrepareData: WMI_QUERIES.WQL_Win32_SystemEnclosure({1})", m_ScanIP, systemEnclosures.Count);
                                    // Every enclosure row writes ChassisType, so with several
                                    // enclosures the final value depends on AddDataValue's
                                    // handling of an existing key.
                                    CimHelper.AddDataValue(theComputerData, "ChassisType", GetChassisName(c["ChassisTypes"]));
                                }
                            }
                        }
                        else
                        {
                            if (logger.IsDebugEnabled) logger.DebugFormat("{0} PrepareData: WMI_QUERIES.WQL_Win32_ComputerSystem: record is null", m_ScanIP);
                            return false;
                        }
                    }
                    else
                    {
                        if (logger.IsDebugEnabled) logger.DebugFormat("{0} PrepareData: WMI_QUERIES.WQL_Win32_ComputerSystem: No record for computer system", m_ScanIP);
                        return false;
                    }
                    // The product query is optional, and its failures are only logged. Neither
                    // changes the true result once the ComputerSystem rows were read.
                    if (wmiResults.ContainsKey(NAWmiProbe.WMI_QUERIES.WQL_Win32_ComputerSystemProduct))
                    {
                        ArrayList csp = wmiResults[NAWmiProbe.WMI_QUERIES.WQL_Win32_ComputerSystemProduct];
                        if (csp != null)
                        {
                            if (logger.IsDebugEnabled) logger.DebugFormat("{0} PrepareData: WMI_QUERIES.WQL_Win32_ComputerSystemProduct({1})", m_ScanIP, csp.Count);
                            foreach (NAProbeResults<string, string> c in csp)
                            {
                                try
                                {
                                    // The serial number is passed through FilterAscii, and the
                                    // UUID through reorderVMwareUUID. The UUID is added only when
                                    // non-empty, so a blank UUID never overwrites one supplied
                                    // earlier by AMT.
                                    CimHelper.AddDataValue(theComputerData, "SerialNumber", FilterAscii(c["IdentifyingNumber"]));
                                    if (!string.IsNullOrEmpty(c["UUID"]))
                                        CimHelper.AddDataValue(theComputerData, "UUID", CimHelper.reorderVMwareUUID(c["UUID"]));
                                }
                                catch (Exception e)
                                {
                                    if (logger.IsDebugEnabled) logger.DebugFormat("{0} PrepareData, WQL_Win32_ComputerSystemProduct, Exception: {1}", m_ScanIP, e.ToString());
                                }
                            }
                        }
                    }
                    return true;
                }
            }
            catch (Exception e)
            {
                if (logger.IsDebugEnabled) logger.DebugFormat("{0} PrepareData, processing WMI result, Exception: {1}", m_ScanIP, e.ToString());
            }
            return false;
        }

        #endregion Populate Computer

        #region Populate OS
        /// <summary>
        /// Fills the OperatingSystem table. A WMI result is used when available; otherwise SNMP is
        /// used when enabled, or ADSI when it is not. SSH output then overrides these whenever it
        /// names an OS. A remote discovery script runs only if no OS is known yet, and a fallback
        /// name is used if that also fails.
        /// </summary>
        private void PopulateOperatingSystem()
        {
            if (logger.IsDebugEnabled) logger.DebugFormat("{0} PrepareData: Operating System", m_ScanIP);
            m_history += "data_OS ";

            Dictionary<string, string> theOSData = new Dictionary<string, string>();
            if(!PopulateWMIOSResult(ref theOSData))
            {
                // SNMP and ADSI are alternatives chosen by m_isSnmpEnabled. The SNMP call is made
                // for its side effects on theOSData, and its result does not change what happens
                // next.
                if (m_isSnmpEnabled)
                {
                    if (PopulateSNMPOS(ref theOSData))
                    { }
                }
                else PopulateADSIOS(ref theOSData);
            }
            // The code treats a null from FindDataValue as no ReportedOS. This value decides below
            // whether the remote script is needed.
            string reportedOS = CimHelper.FindDataValue(theOSData, "ReportedOS");
            //another execute result from ssh
            try
            {
                // The SSH result is applied even when WMI succeeded, so a non-empty osName
                // replaces the ReportedOS and Version from the earlier sources.
                AppleMACInfo AMInfo = PopulateSSHCredentials();
                if (!String.IsNullOrEmpty(AMInfo.osName))
                {
                    reportedOS = AMInfo.osName;
                    CimHelper.AddDataValue(theOSData, "ReportedOS", reportedOS);
                    CimHelper.AddDataValue(theOSData, "Version", AMInfo.version);
                    if (!String.IsNullOrEmpty(AMInfo.otherDesc))
                    {
                        // The stored value is the fixed word Server whenever otherDesc is
                        // non-empty, not the text of otherDesc.
                        CimHelper.AddDataValue(theOSData, "OtherTypeDescription", "Server");
                    }
                    if (logger.IsDebugEnabled) logger.DebugFormat("{0} PrepareData: Operating System", reportedOS);
                }
            }
            catch (Exception e)
            {
                // An SSH failure is only logged, and the chain continues with whatever ReportedOS
                // was found before.
                if (logger.IsErrorEnabled) logger.ErrorFormat("{0} PrepareData: PopulateSSHCredentials failed:", e.Message);
            }
            //only if os is unknown and is not a esx we try to get os from remote
            if (reportedOS == null && !isESX)
            {
                // The script runs only if no OS name came from any earlier source and the host is
                // not ESX. It writes into theOSData, which is why the value is read again right
                // after.
                RemoteExecutionWrapper.ExecuteOSDiscoveryScript(theOSData, m_ipaddr.ToString(), CredentialsConfig.Instance.AgentUserName, CredentialsConfig.Instance.AgentPassword, logger);
            }
            reportedOS = CimHelper.FindDataValue(theOSData, "ReportedOS");
            // Guarantees that the table always carries a ReportedOS, using a fixed default name
            // when every source failed.
            if (reportedOS == null) CimHelper.AddDataValue(theOSData, "ReportedOS", "Other Operating System");
            else
            {
                // MappingOS may rename the reported OS. The key is rewritten only when the mapped
                // string differs by value, since string != compares contents.
                string RetStr=MappingOS(reportedOS);
                if( reportedOS!=RetStr) CimHelper.AddDataValue(theOSData, "ReportedOS", RetStr);
            }

            CimHelper.AddCimDataTable(tCims, "OperatingSystem", OperatingSystemKeys.FIELDS, OperatingSystemKeys.KEYS, theOSData);
        }
        #endregion Populate OS
    }

}
