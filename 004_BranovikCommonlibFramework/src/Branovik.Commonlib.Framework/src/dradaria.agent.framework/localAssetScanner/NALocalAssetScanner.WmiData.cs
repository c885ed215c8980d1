/*
 * Turns one scan's worth of WMI and registry probe results into the agent's asset tables. The
 * input maps each probe query to a list of rows, and each row maps property names to string
 * values. FormatWMIData walks the query sections in a fixed order and reshapes each row into field
 * dictionaries, which it passes to CimHelper under a table name. Some sections feed shared
 * accumulators instead of emitting at once: the computer-system and operating-system dictionaries,
 * the adapter lists, and the media and battery lists. A few sections read or clear entries that
 * later sections also use, so the order of the blocks matters. After the main sections, it emits
 * the accumulated tables, adds a few non-WMI tables, and returns whether formatting got through.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Microsoft.Win32;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Net;
using dradaria.agent.framework.agent_telnet;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.AssetDiscovery;
using dradaria.agent.framework.snmp;

using log4net;
using dradaria.framework.Log4Net;

using dradaria.agent.framework.util;

// Patch Management

using NCentralAutomation.NcentralCustomActionPlugin;
using Microsoft.UpdateServices.Administration;
using System.Management.Automation;

using dradaria.agent.framework.xmpp;
using dradaria.agent.framework.processes;
using System.DirectoryServices;
using dradaria.agent.framework.DnsQuery;

namespace dradaria.agent.framework.localAssetScanner
{
    public partial class NALocalAssetScanner : IDTORequestProvider
    {
		/// <summary>
		/// Formats one scan result set. wmiResults is keyed by probe query, and each value is an
		/// ArrayList of Dictionary&lt;string,string&gt; rows. tCims receives every table built
		/// here, and tKeyValuePairs receives at most the one asset-tag pair. It returns false if
		/// the computer-system, network-adapter or adapter-configuration entry is present but holds
		/// a null list, or if an exception escapes every inner handler. When IsInitialScan is true,
		/// the osfeatures collection is skipped. bIsQstEnabled only becomes the qstenabled flag on
		/// the ComputerSystem table.
		/// </summary>
		private bool FormatWMIData(Dictionary<NALADWmiProbe.WMI_QUERIES, ArrayList> wmiResults, bool bIsQstEnabled, out List<T_CimData> tCims,
                                                                                               out List<T_KeyValuePair> tKeyValuePairs, bool IsInitialScan)
        {
            if (logger.IsDebugEnabled)
            {
                logger.DebugFormat("FormatWMIData started");
            }

			// Both out lists are created before anything else. A caller therefore gets real lists
			// even when the method returns false part way through, and those lists may already
			// hold the tables built before the early return.
			tCims = new List<T_CimData>();
            tKeyValuePairs = new List<T_KeyValuePair>();

            // Collects the fields of the single-row ComputerSystem table. Several sections write
            // into it: computer system, memory, slots, chassis and product. It is only emitted
            // near the end, after the qstenabled and Timezone fields are added.
            Dictionary<string, string> htData = new Dictionary<string, string>();
            // Collects the fields of the single-row OperatingSystem table. Both operating-system
            // sections and the license section write into it. Before it is emitted at the end,
            // ReportedOS and Version are backfilled if they are still missing or blank.
            Dictionary<string, string> htOfData = new Dictionary<string, string>();
            // These two adapter lists are filled inside the main block but emitted only after it.
            // So they are submitted even when their sections are absent, in which case they are
            // empty lists.
            List<Dictionary<string, string>> alData_NetworkAdapter = new List<Dictionary<string, string>>();
            List<Dictionary<string, string>> alData_NetworkAdapterConfiguration = new List<Dictionary<string, string>>();
            // Filled from the TeamViewer uninstall rows. It is submitted at the end only when the
            // results also hold a REG_Uninstall entry, which is a different key from the one that
            // fills it.
            List<Dictionary<string, string>> alData_TeamViewer = new List<Dictionary<string, string>>();
            // Every SQL instance row is copied key for key into this list. It is emitted
            // unconditionally after the main block, so an empty table is sent when no SQL data
            // exists.
            List<Dictionary<string, string>> alData_SQLInstance = new List<Dictionary<string, string>>();
            // Hyper-V guest rows, meaning every MSVM computer-system entry except the host itself,
            // gather here. Like the SQL list, this list is emitted unconditionally at the end.
            List<Dictionary<string, string>> alData_HyperVGuest = new List<Dictionary<string, string>>();

            // An exception that no inner handler catches lands in the outer catch, which logs it
            // and returns false. Tables already added to tCims stay there, because nothing removes
            // them on failure.
            try
            {
                // getting WMI data.
                if (wmiResults != null)
                {
                    // The disk-drive and CD-ROM sections both add rows to this list. The
                    // physical-media section then fills SerialNumber into those rows in place.
                    // That is why it is declared here and emitted only after all three sections
                    // have run.
                    List<Dictionary<string, string>> alData_MediaAccessDevice = new List<Dictionary<string, string>>();

                    // Computer System attributes - Computer System, OS
                    int idx;
                    // A scratch string that is reused for the InstallDate and FileSize values of
                    // different sections. No value carries from one section to the next, because
                    // each use assigns it first.
                    string sz;
                    sz = "";

                    if (logger.IsDebugEnabled)
                    {
                        logger.DebugFormat("PrepareData: WMI_QUERIES({0})", wmiResults.Count);
                    }

                    // The memory, slot-count and chassis work below is nested inside the non-null
                    // branch of this check. It only runs when the computer-system entry exists and
                    // holds a list, even though it reads other query entries.
                    if (wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.WQL_Win32_ComputerSystem))
                    {
                        ArrayList alWtD;
                        alWtD = (ArrayList)wmiResults[NALADWmiProbe.WMI_QUERIES.WQL_Win32_ComputerSystem];
                        if (alWtD != null)
                        {
                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Win32_ComputerSystem({0})", alWtD.Count);
                            }

                            idx = 0;
                            // Every computer-system row writes into the same htData keys. With
                            // more than one row, later rows call AddDataValue again on keys
                            // already set. If a row throws part way, the fields it added before
                            // the failure stay, and the loop moves on to the next row.
                            foreach (Dictionary<string, string> ht in alWtD)
                            {
                                idx++;
                                try
                                {
                                    CimHelper.AddDataValue(htData, "Domain", ht["Domain"]);
									CimHelper.AddDataValue(htData, "Manufacturer", ht["Manufacturer"]);                                    
									CimHelper.AddDataValue(htData, "Model", ht["Model"]);
                                    // The WMI Name property is stored under the NetbiosName field,
                                    // not under a field called Name.
                                    CimHelper.AddDataValue(htData, "NetbiosName", ht["Name"]);                                                                        
                                    CimHelper.AddDataValue(htData, "SystemType", ht["SystemType"]);    
                                }
                                catch (Exception exp)
                                {
									if (logger.IsErrorEnabled)
                                    {
                                        logger.ErrorFormat("PrepareData: WMI_QUERIES.WQL_Win32_ComputerSystem record({0}), Exception {1}", idx, exp.ToString());

                                    }

                                    continue;
                                }

                            }

                            // Total physical memory and populated slots.
                            ArrayList alWtD_lev1;
                            // A missing PhysicalMemory entry gives null here. In that case no
                            // Memory table is added, and the total and populated-slot count stay 0
                            // unless the native memory query below raises the total.
                            alWtD_lev1 = wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.WQL_Win32_PhysicalMemory) ? (ArrayList)wmiResults[NALADWmiProbe.WMI_QUERIES.WQL_Win32_PhysicalMemory] : null;

                            // These hold the running sum of module capacities, the current row's
                            // capacity text and its parsed value, and the populated-slot count.
                            // All of them start at zero, so no memory rows means zeros are
                            // reported.
                            ulong ulTotalPhysicalMemory = 0;
                            string strCaptacity = "";
                            ulong ulCaptacity = 0;
                            int iPopulatedSlots = 0;

                            if (alWtD_lev1 != null && alWtD_lev1.Count > 0)
                            {
                                // One field dictionary per memory module. It becomes the multi-row
                                // Memory table, separate from the totals written into htData.
                                List<Dictionary<string, string>> alData_Limit = new List<Dictionary<string, string>>();
                                idx = 0;
                                foreach (Dictionary<string, string> ht in alWtD_lev1)
                                {
                                    idx++;
                                    // if capacity isn't zero then slot is populated
                                    strCaptacity = ht["Capacity"];
                                    // An empty capacity becomes null. AddDataValue then receives
                                    // null rather than an empty string, and the summing step below
                                    // skips this module.
                                    if (string.IsNullOrEmpty(strCaptacity))
                                    {
                                        strCaptacity = null;
                                    }
                                    try
                                    {
                                        Dictionary<string, string> htMemory = new Dictionary<string, string>();
                                        CimHelper.AddDataValue(htMemory, "Location", ht["DeviceLocator"]);
                                        CimHelper.AddDataValue(htMemory, "PartNumber", ht["PartNumber"]);
                                        CimHelper.AddDataValue(htMemory, "SerialNumber", ht["SerialNumber"]);
                                        // The raw MemoryType code is handed to GetMemoryType
                                        // before it is stored, so the Type field holds whatever
                                        // that helper returns for the code rather than the WMI
                                        // number.
                                        CimHelper.AddDataValue(htMemory, "Type", GetMemoryType(ht["MemoryType"]));
                                        CimHelper.AddDataValue(htMemory, "Manufacturer", ht["Manufacturer"]);
                                        CimHelper.AddDataValue(htMemory, "Capacity", strCaptacity);
                                        string sMemoryClass = ht["Speed"];
                                        // An empty speed is normalised to null in the same way as
                                        // capacity, so blank properties all reach AddDataValue as
                                        // null.
                                        if (string.IsNullOrEmpty(sMemoryClass))
                                        {
                                            sMemoryClass = null;
                                        }
                                        CimHelper.AddDataValue(htMemory, "Speed", sMemoryClass);                                
                                        alData_Limit.Add(htMemory);
                                    }
                                    catch (Exception exp)
                                    {
                                        if (logger.IsErrorEnabled)
                                        {
                                            logger.ErrorFormat("PrepareData: WMI_QUERIES.WQL_Win32_PhysicalMemory record ({0}) Exception {1}", idx, exp.ToString());
                                        }
                                    }

                                    // Summing happens outside the row's try. A module whose Memory
                                    // row failed to build still counts toward TotalPhysicalMemory
                                    // as long as its capacity text parses.
                                    if (!string.IsNullOrEmpty(strCaptacity))
                                    {
                                        // Capacity text that is not a valid unsigned integer is
                                        // ignored and not counted. For example, module capacities
                                        // "4294967296" and "4294967296" sum to 8589934592.
                                        if (ulong.TryParse(strCaptacity, out ulCaptacity))
                                        {
                                            ulTotalPhysicalMemory += ulCaptacity;
                                        }
                                    }
                                }
                                // Emitted only when PhysicalMemory returned at least one row. With
                                // zero rows the Memory table is not added at all, which is
                                // different from adding an empty one.
                                CimHelper.AddCimDataTable(tCims, "Memory", RAMKeys.FIELDS, RAMKeys.KEYS, alData_Limit.ToArray());
                                // The populated-slot count is the number of PhysicalMemory rows
                                // returned. Rows whose capacity was empty are counted too, so the
                                // count does not depend on the capacity test above.
                                iPopulatedSlots = alWtD_lev1.Count;

                            }
                   

                            try
                            {
                                if (logger.IsDebugEnabled)
                                {
                                    logger.DebugFormat("Checking memory with p invoke.");
                                }
                                // A native memory status query acts as a second source for total
                                // memory. If it throws, the catch below keeps the figure summed
                                // from the WMI modules.
                                PinvokeGlobalMemStatEx pgms = new PinvokeGlobalMemStatEx();
                                PinvokeGlobalMemStatEx.MEMORYSTATUSEX msex = pgms.GetMemDetails();

                                //Multiply by 1024 instead of 1000.
                                var actualphysicalmemory = msex.ullTotalPhys * 1024;
                                if (logger.IsDebugEnabled)
                                {
                                    logger.DebugFormat("TotalPhysicalMemory: {0}", actualphysicalmemory.ToString("g"));

                                }

                                // The larger figure wins. For example, if the modules sum to
                                // 8589934592 and ullTotalPhys times 1024 is 8600000000, the native
                                // value replaces the WMI sum. If the native product is smaller,
                                // the sum of the modules is kept.
                                if (actualphysicalmemory > ulTotalPhysicalMemory)
                                {
                                    ulTotalPhysicalMemory = actualphysicalmemory;
                                    if (logger.IsDebugEnabled)
                                    {
                                        logger.DebugFormat("Overriding value from WMI.");
                                    }
                                }
                                else
                                {
                                    if (logger.IsDebugEnabled)
                                    {
                                        logger.DebugFormat("WMI value is higher.");
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failed native query is logged, and the total summed from WMI
                                // goes through unchanged. Whatever ulTotalPhysicalMemory held at
                                // the moment of failure is what gets reported.
                                if (logger.IsErrorEnabled)
                                {
                                    logger.ErrorFormat("Error: {0}", ex.ToString());
                                }

                            }

                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("TotalPhysicalMemory:" + ulTotalPhysicalMemory.ToString("g"));
                            }

                            // The "g" format of an unsigned integer gives plain digits with no
                            // separators, for example 8589934592. It is written whether the value
                            // came from WMI or from the native query.
                            CimHelper.AddDataValue(htData, "TotalPhysicalMemory", ulTotalPhysicalMemory.ToString("g"));

                            // The populated-slot count is written as plain digits and is "0" when
                            // PhysicalMemory was missing or empty.
                            CimHelper.AddDataValue(htData, "PopulatedMemory_Slots", iPopulatedSlots.ToString("g"));

                            if (logger.IsDebugEnabled)
                            {
                                logger.Debug("PopulatedMemory_Slots:" + iPopulatedSlots.ToString("g"));
                            }

                            //Get total memory slots
                            alWtD_lev1 = wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.WQL_Win32_PhysicalMemoryArray) ? (ArrayList)wmiResults[NALADWmiProbe.WMI_QUERIES.WQL_Win32_PhysicalMemoryArray] : null;
                            // The total slot count is summed over every PhysicalMemoryArray row. A
                            // machine reporting two arrays with MemoryDevices "4" and "2" gets
                            // "6".
                            uint iTotalSlot = 0;
                            uint iSlot = 0;

                            // Coalescing to a new empty ArrayList lets the loop run zero times
                            // when the array entry is missing. TotalMemory_Slots is then written
                            // as "0".
                            foreach (Dictionary<string, string> ht in alWtD_lev1 ?? new ArrayList())
                            {
                                var strMemDevices = ht["MemoryDevices"];
                                if (!string.IsNullOrEmpty(strMemDevices))
                                {
                                    // A MemoryDevices value that is empty or not a valid unsigned
                                    // integer adds nothing to the total. The loop does not stop on
                                    // such a value.
                                    if (uint.TryParse(strMemDevices, out iSlot))
                                    {
                                        iTotalSlot = iTotalSlot + iSlot;
                                    }
                                }
                            }
                            CimHelper.AddDataValue(htData, "TotalMemory_Slots", iTotalSlot.ToString("g"));
                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("TotalMemory_Slots:)", iTotalSlot.ToString("g"));
                            }

                            // Chassis Type ---
                            ArrayList alWtD_Tier1;
                            //Determine whether computer is a laptop or desktop.
                            alWtD_Tier1 = wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.WQL_Win32_SystemEnclosure) ? (ArrayList)wmiResults[NALADWmiProbe.WMI_QUERIES.WQL_Win32_SystemEnclosure] : null;
                            // Only enclosures with at least one row reach the chassis lookup.
                            // Without a row, htData gets no ChassisType field from here.
                            if (alWtD_Tier1 != null && alWtD_Tier1.Count > 0 )
                            {
                                foreach (Dictionary<string, string> ht in alWtD_Tier1)
                                {
                                    if (logger.IsDebugEnabled)
                                    {
                                        logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Win32_SystemEnclosure({0})", alWtD_Tier1.Count);
                                    }
                                    // Each enclosure row calls AddDataValue on the same
                                    // ChassisType key. The raw ChassisTypes text goes through
                                    // GetChassisName first, so the stored value is that helper's
                                    // result rather than the WMI code.
                                    CimHelper.AddDataValue(htData, "ChassisType", GetChassisName(ht["ChassisTypes"]));
                                }
                            }
                            //  ---
                        }
                        else
                        {
                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Win32_ComputerSystem: No record for computer system");
                            }
                            // A computer-system entry that exists but holds no list ends the
                            // method with false. No tables have been added to tCims at this point,
                            // because the Memory table is built only inside the non-null branch.
                            return (false);
                        }
                    }

                    if (wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.WQL_Win32_ComputerSystemProduct))
                    {
                        ArrayList alWtD;
                        // A missing product entry or a null product list is skipped without error.
                        // SerialNumber and UUID then simply never reach htData.
                        alWtD = (ArrayList)wmiResults[NALADWmiProbe.WMI_QUERIES.WQL_Win32_ComputerSystemProduct];
                        if (alWtD != null)
                        {
                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Win32_ComputerSystemProduct({0})", alWtD.Count);
                            }

                            idx = 0;
                            foreach (Dictionary<string, string> ht in alWtD)
                            {
                                try
                                {
                                    idx++;                                    
                                    // IdentifyingNumber becomes SerialNumber. A UUID is stored
                                    // only when it is non-empty, and it goes through
                                    // CimHelper.reorderVMwareUUID before it is stored.
                                    CimHelper.AddDataValue(htData, "SerialNumber", ht["IdentifyingNumber"]);
                                    //The Windows Management Instrumentation (WMI) provider of Dell System BIOS (1.0) incorrectly 
                                    //reports the UUID in reverse order. Dell OpenManage Inventory Agent 6.5 and earlier use 
                                    //the WMI provider (Dell System BIOS) to discover the UUID. Therefore, the value of the UUID 
                                    //is listed as reverse order when viewing the system information through the DELL OpenManage iDRAC.
                                    if (!string.IsNullOrEmpty(ht["UUID"]))
                                        CimHelper.AddDataValue(htData, "UUID", CimHelper.reorderVMwareUUID(ht["UUID"]));                                    
                                }
                                catch (Exception ex)
                                {
                                    if (logger.IsErrorEnabled)
                                    {
                                        logger.ErrorFormat("PrepareData: WMI_QUERIES.WQL_Win32_ComputerSystemProduct record({0}), Exception {1}", idx, ex.ToString());
                                    }
                                }
                            }
                        }
                    }

                    if (wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.WQL_Win32_OperatingSystem_FULL))
                    {
                        ArrayList alWtD;
                        // This is the fuller of the two operating-system sections. It writes its
                        // fields into htOfData. If the plain operating-system section below also
                        // runs, it writes many of the same keys again.
                        alWtD = (ArrayList)wmiResults[NALADWmiProbe.WMI_QUERIES.WQL_Win32_OperatingSystem_FULL];
                        if (alWtD != null)
                        {
                            idx = 0;

                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Win32_OperatingSystem_FULL({0})", alWtD.Count);

                            }                        

                            foreach (Dictionary<string, string> ht in alWtD)
                            {
                                idx++;

                                try
                                {
									string strOSName;
                                    // The caption goes through FormateOSName, and the result is
                                    // stored later as ReportedOS. If it comes out blank, the
                                    // fallback after the main block replaces it.
                                    strOSName = FormateOSName(ht["Caption"]);

                                    sz = ht["InstallDate"];
                                    string sInstallDate;
                                    sInstallDate = null;
                                    // A non-empty InstallDate is converted by
                                    // Utility.FormatTimeString. A conversion failure is swallowed
                                    // and leaves null, so InstallDate is still added, only without
                                    // a value.
                                    if (!string.IsNullOrEmpty(sz))
                                    {
                                        try {
											sInstallDate = Utility.FormatTimeString(sz);
										} catch {
											sInstallDate = null;
										}
                                    }
                                    // InstallDate is always added here, possibly as null. The
                                    // license section later checks this entry to decide whether to
                                    // use the registry install time instead.
                                    CimHelper.AddDataValue(htOfData, "InstallDate", sInstallDate);

                                    string sLocalDateTimeOS;
                                    sLocalDateTimeOS = ht["LocalDateTime"]; // this is the local data and time

                                    string os_architecture;
                                    os_architecture = ht["OSArchitecture"];
                                    // When the OS row has no OSArchitecture, the architecture is
                                    // taken from the first row of the environment query instead.
                                    if (string.IsNullOrEmpty(os_architecture))
                                    {
										try
										{											
											// Indexing the entry directly throws when
											// WQL_Win32_Environment is absent or its list is
											// empty. The catch below handles that case, and
											// os_architecture stays at the value it had.
											ArrayList alresults_evn = (ArrayList)wmiResults[NALADWmiProbe.WMI_QUERIES.WQL_Win32_Environment];
											Dictionary<string, string> htresults_env = (Dictionary<string, string>)alresults_evn[0];
											// Exactly "x86" maps to "32-bit", and any other value
											// maps to "64-bit", including an empty string or a
											// differently cased "X86".
											os_architecture = htresults_env["VariableValue"].Equals("x86") ? "32-bit" : "64-bit";
											// Clearing empties the shared environment row and list
											// inside wmiResults. Any later read of the same entry
											// during this call, such as the one in the plain
											// operating-system section, finds no row at index 0
											// and falls into its catch.
											htresults_env.Clear();
											alresults_evn.Clear();
										}
										catch (Exception exp)
										{
											// A failed fallback is only logged. OSArchitecture is
											// still added below, with an empty or null value.
											if (logger.IsErrorEnabled)
											{
												logger.ErrorFormat("Not able to detect the OS_ARCHITECTURE : LastBootUpTime. Exception: {0}", exp);
											}
										}
                                    }

                                    CimHelper.AddDataValue(htOfData, "OSArchitecture", os_architecture);
                                    CimHelper.AddDataValue(htOfData, "ReportedOS", strOSName);
                                    CimHelper.AddDataValue(htOfData, "CSDVersion", ht["CSDVersion"]);
                                    CimHelper.AddDataValue(htOfData, "ServicePackMajor", ht["ServicePackMajorVersion"]);
                                    CimHelper.AddDataValue(htOfData, "ServicePackMinor", ht["ServicePackMinorVersion"]);
                                    CimHelper.AddDataValue(htOfData, "SerialNumber", ht["SerialNumber"]);
                                    CimHelper.AddDataValue(htOfData, "Version", ht["Version"]);
                                    CimHelper.AddDataValue(htOfData, "OSType", ht["OSType"]);
                                    CimHelper.AddDataValue(htOfData, "OperatingSystemSKU", ht["OperatingSystemSKU"]);
                                    CimHelper.AddDataValue(htOfData, "OSProductSuite", ht["OSProductSuite"]);
                                    CimHelper.AddDataValue(htOfData, "OtherTypeDescription", ht["OtherTypeDescription"]);
                                    CimHelper.AddDataValue(htOfData, "SuiteMask", ht["SuiteMask"]);
                                    // The OS row's Manufacturer property is stored under the
                                    // Publisher field.
                                    CimHelper.AddDataValue(htOfData, "Publisher", ht["Manufacturer"]);

                                    try
                                    {

                                        DateTime dtSystemUPTime;

                                        // ManagementDateTimeConverter parses the DMTF-format boot
                                        // time and returns a local DateTime. A null property makes
                                        // ToString throw, and the catch at the end of this try
                                        // skips uptime and product type.
                                        dtSystemUPTime = ManagementDateTimeConverter.ToDateTime(ht["LastBootUpTime"].ToString()); // local time

                                        DateTime dtValidatedSystemUpTime; //assume server is set up correctly.
                                        // ValidateDate may return a different time. When it does,
                                        // the validated value replaces the parsed one for both
                                        // LastBootUpTime and the uptime calculation, and the
                                        // difference is logged.
                                        dtValidatedSystemUpTime = CimHelper.ValidateDate(dtSystemUPTime);

                                        if (dtSystemUPTime != dtValidatedSystemUpTime)
                                        {
                                            if (logger.IsDebugEnabled)
                                            {
                                                logger.DebugFormat("win32_OperatingSystem : LastBootUpTime:{0} failded validation. LastBootUpTim set to {1}", Utility.DtTm_ToString_InvariantCulture(dtSystemUPTime, "yyyy-MM-dd HH:mm:ss.fff"), Utility.DtTm_ToString_InvariantCulture(dtValidatedSystemUpTime, "yyyy-MM-dd HH:mm:ss.fff"));
                                            }
                                            dtSystemUPTime = dtValidatedSystemUpTime;
                                        }


                                        DateTime dt_Now = System.DateTime.Now;
                                        // Uptime is the current local time minus the boot time.
                                        // The "#" format rounds to whole seconds with no decimals,
                                        // so 7230.6 seconds becomes "7231". A zero difference
                                        // formats as an empty string.
                                        TimeSpan ts = dt_Now.Subtract(dtSystemUPTime);
                                        double dbl = ts.TotalSeconds;
                                        string sSystemUptimeInSecs = dbl.ToString("#"); // secs

                                        // The boot time is written in invariant culture as
                                        // year-month-day hours:minutes:seconds.milliseconds, so
                                        // the format does not change with the agent's locale.
                                        CimHelper.AddDataValue(htOfData, "LastBootUpTime", Utility.DtTm_ToString_InvariantCulture(dtSystemUPTime, "yyyy-MM-dd HH:mm:ss.fff")); // local time
                                        CimHelper.AddDataValue(htOfData, "TimeSystemUp", sSystemUptimeInSecs);

                                        if (logger.IsDebugEnabled)
                                        {
                                            logger.DebugFormat("win32_OperatingSystem : LastBootUpTime:{0} , SystemUptimeInSecs:{1}", Utility.DtTm_ToString_InvariantCulture(dtSystemUPTime, "yyyy-MM-dd HH:mm:ss.fff"), sSystemUptimeInSecs);
                                        }

                                        // added product_type code
                                        try
                                        {
                                            // In this section the product type is nested inside
                                            // the boot-time try. A boot-time failure therefore
                                            // also skips WProductType, while a product-type
                                            // failure falls back to "0".
                                            Utility.ProductType wProductType = Utility.getProductType();
                                            // The enum is cast to byte before it is turned into
                                            // text, so the field carries the numeric code rather
                                            // than the enum name that the debug line logs.
                                            CimHelper.AddDataValue(htOfData, "WProductType", ((byte)wProductType).ToString());

                                            if (logger.IsDebugEnabled)
                                            {
                                                logger.DebugFormat("OS data FULL - wProductType = [{0}] ({1})", ((byte)wProductType).ToString(), wProductType.ToString());
                                            }
                                        }
                                        catch (System.Exception ex)
                                        {
                                            if (logger.IsErrorEnabled)
                                            {
                                                logger.ErrorFormat("OS data FULL - Caught exception calling getProductType(): {0}", ex.Message);
                                            }
                                            // If getProductType throws, the field is still
                                            // populated, with "0", so a WProductType entry is
                                            // present whenever this point is reached.
                                            CimHelper.AddDataValue(htOfData, "WProductType", "0");
                                        }
                                    }
                                    catch (Exception exp)
                                    {
                                        // When this catch runs, LastBootUpTime, TimeSystemUp and
                                        // WProductType are all missing from this row's
                                        // contribution. The fields stored before the try are kept.
                                        if (logger.IsErrorEnabled)
                                        {
                                            logger.ErrorFormat("Not able to process win32_OperatingSystem : LastBootUpTime. Exception: {0}", exp);
                                        }
                                    }
                                }
                                catch (Exception exp)
                                {
                                    if (logger.IsErrorEnabled)
                                    {
                                        // The outer per-row catch covers failures before the
                                        // boot-time block. One example is a missing key in the row
                                        // dictionary, which throws KeyNotFoundException from the
                                        // indexer.
                                        logger.ErrorFormat("PrepareData: WMI_QUERIES.WQL_Win32_OperatingSystem_FULL record({0}), Exception {1}", idx, exp.ToString());
                                    }

                                }


                            }
                        }
                    }
                    //File added into AssetManager
                    if (wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.WQL_Win32_OperatingSystem))
                    {
                        ArrayList alWtD;
                        // This is the plain operating-system section. Compared with the full
                        // section, it omits OperatingSystemSKU and SuiteMask. It always takes the
                        // architecture from the environment query, and it gets the product type
                        // outside the boot-time try.
                        alWtD = (ArrayList)wmiResults[NALADWmiProbe.WMI_QUERIES.WQL_Win32_OperatingSystem];
                        if (alWtD != null)
                        {
                            idx = 0;

                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Win32_OperatingSystem({0})", alWtD.Count);
                            }                        

                            foreach (Dictionary<string, string> ht in alWtD)
                            {
                                idx++;

                                try
                                {
                                    string strOSName;
                                    strOSName = FormateOSName(ht["Caption"]);

                                    sz = ht["InstallDate"];
                                    string sInstallDate;
                                    sInstallDate = null;
                                    if (!string.IsNullOrEmpty(sz))
                                    {
										try {
											// A failed InstallDate conversion is swallowed here
											// the same way as in the full section, leaving a null
											// InstallDate.
											sInstallDate = Utility.FormatTimeString(sz);
										} catch {
											sInstallDate = null;
										}
                                    }
                                    CimHelper.AddDataValue(htOfData, "InstallDate", sInstallDate);

                                    string sLocalDateTimeOS;
                                    sLocalDateTimeOS = ht["LocalDateTime"]; // this is the local data and time

                                    CimHelper.AddDataValue(htOfData, "ReportedOS", strOSName);
                                    CimHelper.AddDataValue(htOfData, "CSDVersion", ht["CSDVersion"]);
                                    CimHelper.AddDataValue(htOfData, "ServicePackMajor", ht["ServicePackMajorVersion"]);
                                    CimHelper.AddDataValue(htOfData, "ServicePackMinor", ht["ServicePackMinorVersion"]);
                                    CimHelper.AddDataValue(htOfData, "SerialNumber", ht["SerialNumber"]);
                                    CimHelper.AddDataValue(htOfData, "Version", ht["Version"]);
                                    CimHelper.AddDataValue(htOfData, "OSType", ht["OSType"]);                                    
                                    CimHelper.AddDataValue(htOfData, "OSProductSuite", ht["OSProductSuite"]);
                                    CimHelper.AddDataValue(htOfData, "OtherTypeDescription", ht["OtherTypeDescription"]);                                    
                                    CimHelper.AddDataValue(htOfData, "Publisher", ht["Manufacturer"]);

                                    try
                                    {

                                        DateTime dtSystemUPTime;

                                        // A null or malformed boot time throws inside this try.
                                        // The catch below skips only LastBootUpTime and
                                        // TimeSystemUp, and processing carries on to architecture
                                        // and product type.
                                        dtSystemUPTime = ManagementDateTimeConverter.ToDateTime(ht["LastBootUpTime"].ToString()); // local time

                                        DateTime dtValidatedSystemUpTime; //assume server is set up correctly.
                                        // Whenever ValidateDate changes the boot time, the
                                        // adjusted value is what feeds both the stored
                                        // LastBootUpTime and the uptime in seconds.
                                        dtValidatedSystemUpTime = CimHelper.ValidateDate(dtSystemUPTime);

                                        if (dtSystemUPTime != dtValidatedSystemUpTime)
                                        {
                                            if (logger.IsDebugEnabled)
                                            {
                                                logger.DebugFormat("win32_OperatingSystem : LastBootUpTime:{0} failed validation. LastBootUpTime set to {1}", Utility.DtTm_ToString_InvariantCulture(dtSystemUPTime, "yyyy-MM-dd HH:mm:ss.fff"), Utility.DtTm_ToString_InvariantCulture(dtValidatedSystemUpTime, "yyyy-MM-dd HH:mm:ss.fff"));
                                            }
                                            dtSystemUPTime = dtValidatedSystemUpTime;
                                        }

                                        DateTime dt_Now = System.DateTime.Now;

                                        // This works the same way as the full section. For
                                        // example, with a boot time one hour ago the difference is
                                        // about 3600 seconds, and "#" gives "3600".
                                        TimeSpan ts = dt_Now.Subtract(dtSystemUPTime);
                                        double dbl = ts.TotalSeconds;
                                        string sSystemUptimeInSecs = dbl.ToString("#"); // secs

                                        CimHelper.AddDataValue(htOfData, "LastBootUpTime", Utility.DtTm_ToString_InvariantCulture(dtSystemUPTime, "yyyy-MM-dd HH:mm:ss.fff")); // local time
                                        CimHelper.AddDataValue(htOfData, "TimeSystemUp", sSystemUptimeInSecs);

                                        if (logger.IsDebugEnabled)
                                        {
                                            logger.DebugFormat("win32_OperatingSystem : LastBootUpTime:{0} , SystemUptimeInSecs:{1}", Utility.DtTm_ToString_InvariantCulture(dtSystemUPTime, "yyyy-MM-dd HH:mm:ss.fff"), sSystemUptimeInSecs);
                                        }

                                    }
                                    catch (Exception exp)
                                    {
                                        if (logger.IsErrorEnabled)
                                        {
                                            logger.ErrorFormat("Not able to process win32_OperatingSystem : LastBootUpTime. Exception: {0}", exp);
                                        }
                                    }

                                    string os_architecture;
                                    os_architecture = null;
                                    try
                                    {
                                        // Unlike the full section, this read does not first check
                                        // OSArchitecture on the row. If the full section has
                                        // already cleared the environment list, index 0 throws,
                                        // and OSArchitecture is added as null.
                                        ArrayList alresults_evn = (ArrayList)wmiResults[NALADWmiProbe.WMI_QUERIES.WQL_Win32_Environment];
                                        Dictionary<string, string> htresults_env = (Dictionary<string, string>)alresults_evn[0];
                                        // Only the exact string "x86" yields "32-bit". Any other
                                        // value yields "64-bit".
                                        os_architecture = htresults_env["VariableValue"].Equals("x86") ? "32-bit" : "64-bit";
                                        htresults_env.Clear();
                                        alresults_evn.Clear();

                                    }
                                    catch (Exception exp)
                                    {
                                        if (logger.IsErrorEnabled)
                                        {
                                            logger.ErrorFormat("Not able to detect the OS_ARCHITECTURE : LastBootUpTime. Exception: {0}", exp);
                                        }
                                    }

                                    // The architecture is added whether or not detection
                                    // succeeded. A failed detection stores null.
                                    CimHelper.AddDataValue(htOfData, "OSArchitecture", os_architecture);
                                    // added product_type code
                                    try
                                    {
                                        // Here the product type does not depend on the boot-time
                                        // parse, so WProductType is set even when the boot time
                                        // could not be read.
                                        Utility.ProductType wProductType = Utility.getProductType();
                                        CimHelper.AddDataValue(htOfData, "WProductType", ((byte)wProductType).ToString());

                                        if (logger.IsDebugEnabled)
                                        {

                                            logger.DebugFormat("OS data - wProductType = [{0}] ({1})", ((byte)wProductType).ToString(), wProductType.ToString());
                                        }

                                    }
                                    catch (System.Exception ex)
                                    {
                                        if (logger.IsErrorEnabled)
                                        {
                                            logger.ErrorFormat("Caught exception calling getProductType(): {0}", ex.Message);
                                        }
                                        // The numeric fallback "0" keeps the field present after a
                                        // failed product-type call.
                                        CimHelper.AddDataValue(htOfData, "WProductType", "0");

                                    }
                                }
                                catch (Exception exp)
                                {
                                    if (logger.IsErrorEnabled)
                                    {
                                        logger.ErrorFormat("PrepareData: WMI_QUERIES.WQL_Win32_OperatingSystem record({0}), Exception {1}", idx, exp.ToString());
                                    }

                                }


                            }
                        }
                    }

                    // license information is in the registery.
                    // added into AssetManager
                    if (wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.REG_LicenseInfo))
                    {

                        ArrayList alWtD;
                        // The license entry comes from registry reads rather than WQL. LicenseKey
                        // and LicenseType go into htOfData, so they are submitted with the
                        // OperatingSystem table instead of a table of their own.
                        alWtD = (ArrayList)wmiResults[NALADWmiProbe.WMI_QUERIES.REG_LicenseInfo];
                        if (alWtD != null)
                        {
                            idx = 0;

                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("PrepareData: WMI_QUERIES.REG_LicenseInfo({0})", alWtD.Count);
                            }

                            // The license type and partial key default to empty strings. They stay
                            // empty when the SoftwareLicensingProduct entry holds any number of
                            // rows other than one.
                            string strLicenseType = string.Empty;
                            string strPartialKey = string.Empty;
                            if (!wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.WQL_SoftwareLicensingProduct))
                            {
                                // Without a SoftwareLicensingProduct entry, the type comes from
                                // ProcessLicenseType, and no partial key is available.
                                strLicenseType = ProcessLicenseType();
                            }
                            else
                            {
                                var alLicenseType = (ArrayList)wmiResults[NALADWmiProbe.WMI_QUERIES.WQL_SoftwareLicensingProduct];
                                // The type and partial key are taken only when exactly one
                                // licensing product row exists. With zero or several rows, both
                                // stay empty.
                                if (alLicenseType.Count == 1)
                                {
                                    var htLicenseType = (Dictionary<string, string>)alLicenseType[0];
                                    strLicenseType = LicenseUtil.GetLicenseType(htLicenseType["Description"]);
                                    strPartialKey = htLicenseType["PartialProductKey"];
                                }
                            }
                            // Every registry row writes the same LicenseKey and LicenseType keys
                            // in htOfData, so with several rows the result depends on how
                            // AddDataValue handles a repeated key.
                            foreach (Dictionary<string, string> ht in alWtD)
                            {
                                idx++;
                                try
                                {
                                    var digitalProductId = ht["DigitalProductId"];
                                    //Handle Volume in Microsoft-Volume-Activation-Reference
                                    var strKey = string.Empty;

                                    // When IsVolumeLicenseKey recognises the product id, the key
                                    // it returns through strKey replaces the raw DigitalProductId.
                                    if (LicenseUtil.IsVolumeLicenseKey(digitalProductId, out strKey))
                                    {
                                        digitalProductId = strKey;
                                        if (!string.IsNullOrEmpty(strPartialKey))
                                        {
                                            // The partial key is appended only to recognised
                                            // volume keys. For example, key "K" with partial key
                                            // "P" becomes "K - Partial Key: P".
                                            digitalProductId = digitalProductId + " - Partial Key: " + strPartialKey;
                                        }
                                    }

                                    CimHelper.AddDataValue(htOfData, "LicenseKey", digitalProductId);
                                    CimHelper.AddDataValue(htOfData, "LicenseType", strLicenseType);

                                    // The registry install time is used only when neither
                                    // operating-system section produced a usable InstallDate and
                                    // the registry row carries one.
                                    if (string.IsNullOrEmpty(htOfData["InstallDate"]) && !string.IsNullOrEmpty(ht["InstallDate"]))
                                    {
                                        var iUnixTime = 0;

                                        // The registry value must parse as a positive int. A value
                                        // such as 1500000000 is treated as Unix seconds, while 0,
                                        // negative or non-numeric text leaves InstallDate as it
                                        // was.
                                        if (int.TryParse(ht["InstallDate"], out iUnixTime) && (iUnixTime > 0))
                                        {

                                            var dtVal = Utility.UnixTimeToDateTime(iUnixTime);

                                            // The converted DateTime is formatted by this class's
                                            // FormatTimeString overload. It is not passed through
                                            // Utility.FormatTimeString as the WMI text was.
                                            CimHelper.AddDataValue(htOfData, "InstallDate", FormatTimeString(dtVal));

                                        }
                                    }
                                }
                                catch (Exception exp)
                                {
                                    if (logger.IsErrorEnabled)
                                    {
                                        logger.ErrorFormat("PrepareData: WMI_QUERIES.REG_LicenseInfo record({0}), Exception {1}", idx, exp.ToString());
                                    }

                                    // After a row failure, both license fields are reset to null
                                    // so the OperatingSystem table does not carry a key from a
                                    // half-processed row. Later rows are still processed.
                                    CimHelper.AddDataValue(htOfData, "LicenseKey", null);
                                    CimHelper.AddDataValue(htOfData, "LicenseType", null);
                                    //  don't bail out yet continue processing.
                                }

                            }
                        }
                    }

                    // Both flags default to false. If the version checks throw, only the
                    // XmppHeartbeat attribute is emitted.
                    Boolean isVista = false;
                    Boolean isWin8Above = false;

                    try
                    {
                        isVista = Utility.IsVistaAndAbove();
                        isWin8Above = Utility.IsWin8AndAbove();
                    }
                    catch (Exception exp)
                    {
                        if (logger.IsDebugEnabled)
                        {
                            logger.DebugFormat("PrepareData, Agent_Attributes, Exception: {0}", exp.Message);
                        }
                    }

                    try
                    {
                        // Each attribute becomes its own name/value row in the agent_attributes
                        // table. Values are lower-case boolean text, so true gives "true".
                        List<Dictionary<string, string>> alData_Agent_Attributes = new List<Dictionary<string, string>>();
                        Dictionary<string, string> htData1;

                        //which agent version changed xml_connection_heartbeat separated from main heartbeat
                        htData1 = new Dictionary<string, string>();
                        CimHelper.AddDataValue(htData1, "name", "XmppHeartbeat");
                        // XmppHeartbeat is reported as "true" unconditionally. It is added before
                        // any version check.
                        CimHelper.AddDataValue(htData1, "value", true.ToString().ToLower());
                        alData_Agent_Attributes.Add(htData1);

                        // The startup-delay and registry-QWORD attributes, the Windows 8 attribute
                        // and BootMode are all added only when the Vista check succeeded. The
                        // Windows 8 flag is checked only inside this branch.
                        if (isVista == true)
                        {
                            htData1 = new Dictionary<string, string>();
                            CimHelper.AddDataValue(htData1, "name", "SupportServiceStartupDelay");
                            CimHelper.AddDataValue(htData1, "value", isVista.ToString().ToLower());
                            alData_Agent_Attributes.Add(htData1);

                            htData1 = new Dictionary<string, string>();
                            CimHelper.AddDataValue(htData1, "name", "SupportRegistryQWORD");
                            CimHelper.AddDataValue(htData1, "value", isVista.ToString().ToLower());
                            alData_Agent_Attributes.Add(htData1);

                            if (isWin8Above == true)
                            {
                                htData1 = new Dictionary<string, string>();
                                CimHelper.AddDataValue(htData1, "name", "SupportStartupExtendedData");
                                CimHelper.AddDataValue(htData1, "value", isWin8Above.ToString().ToLower());
                                alData_Agent_Attributes.Add(htData1);
                            }

                            htData1 = new Dictionary<string, string>();
                            CimHelper.AddDataValue(htData1, "name", "BootMode");
                            // BootMode holds whatever Rebooter.GetCurrentBootMode returns,
                            // converted to text.
                            CimHelper.AddDataValue(htData1, "value", Rebooter.GetCurrentBootMode().ToString());
                            alData_Agent_Attributes.Add(htData1);
                        }

                        // If building any attribute row throws, this emit is skipped, and the
                        // agent_attributes table is not added at all for this scan.
                        CimHelper.AddCimDataTable(tCims, "agent_attributes", AgentAttributesKeys.FIELDS, AgentAttributesKeys.KEYS, alData_Agent_Attributes.ToArray());
                    }
                    catch (Exception exp)
                    {
                        if (logger.IsDebugEnabled)
                        {
                            logger.DebugFormat("AddData, " + "Agent_Attributes" + ", Exception: {0}", exp.Message);
                        }
                    }


                    // NetworkAdapter added into Asset Mananger
                    if (wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.WQL_Win32_NetworkAdapter))
                    {
                        ArrayList alWtD;
                        // An adapter entry that exists but holds a null list returns false. Tables
                        // already added, such as Memory or Processor, stay in tCims, but the
                        // ComputerSystem and OperatingSystem tables are never added.
                        alWtD = (ArrayList)wmiResults[NALADWmiProbe.WMI_QUERIES.WQL_Win32_NetworkAdapter];
                        if (alWtD != null)
                        {
                            alData_NetworkAdapter.Clear();

                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Win32_NetworkAdapter({0})", alWtD.Count);
                            }                        

                            idx = 0;

                            foreach (Dictionary<string, string> ht in alWtD)
                            {
                                idx++;
                                try
                                {
                                    // Adapters without a description or without a MAC address are
                                    // dropped. This leaves out entries that have no hardware
                                    // address.
                                    if (!string.IsNullOrEmpty(ht["Description"]) && !string.IsNullOrEmpty(ht["MACAddress"]))
                                    {
                                        Dictionary<string, string> htData1 = new Dictionary<string, string>();
                                        CimHelper.AddDataValue(htData1, "AdapterID", ht["DeviceID"]);
                                        // MAC addresses are lower-cased here and in the
                                        // configuration section, so the two tables carry the same
                                        // spelling.
                                        CimHelper.AddDataValue(htData1, "MACAddress", ht["MACAddress"].ToLower());
                                        CimHelper.AddDataValue(htData1, "Description", ht["Description"]);
                                        alData_NetworkAdapter.Add(htData1);
                                    }
                                }
                                catch (Exception exp)
                                {
                                    if (logger.IsErrorEnabled)
                                    {
                                        logger.ErrorFormat("PrepareData: WMI_QUERIES.WQL_Win32_NetworkAdapter record({0}), Exception {1}", idx, exp.ToString());
                                    }

                                }

                            }
                        }
                        else
                        {
                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Win32_NetworkAdapter: No record for network adapter");
                            }
                            return (false);
                        }
                    }

                    // add into Asset Mangager
                    if (wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.WQL_Win32_NetworkAdapterConfiguration))
                    {
                        ArrayList alWtD;
                        // A configuration entry that holds a null list also returns false, after
                        // the same partial set of tables as the adapter section.
                        alWtD = (ArrayList)wmiResults[NALADWmiProbe.WMI_QUERIES.WQL_Win32_NetworkAdapterConfiguration];
                        if (alWtD != null)
                        {
                            alData_NetworkAdapterConfiguration.Clear();

                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Win32_NetworkAdapterConfiguration({0})", alWtD.Count);
                            }                       

                            idx = 0;
                            foreach (Dictionary<string, string> ht in alWtD)
                            {
                                idx++;
                                try
                                {
                                    // Rows need both a MAC address and a description. Rows with
                                    // neither an IP nor a gateway are still kept, as long as those
                                    // two are present.
                                    if (!string.IsNullOrEmpty(ht["MACAddress"]) && !string.IsNullOrEmpty(ht["Description"]) )
                                    {                                        
                                        if (!string.IsNullOrEmpty(ht["IPAddress"]))
                                        {
                                            string sIPs = FilterIPv6(ht["IPAddress"]);
                                            foreach (string sIP in sIPs.Split(new char[] { ',' }))
                                            {
                                                Dictionary<string, string> htData1 = new Dictionary<string, string>();

                                                CimHelper.AddDataValue(htData1, "Description", ht["Description"]);
                                                // Each row carries exactly one address under
                                                // IPAddresses, even though the field name is plural.
                                                CimHelper.AddDataValue(htData1, "IPAddresses", sIP);                                                
                                                //Assume one gateway per network adapter
                                                CimHelper.AddDataValue(htData1, "Gateway", ht["DefaultIPGateway"]);
                                                CimHelper.AddDataValue(htData1, "DNSServer", ht["DNSServerSearchOrder"]);
                                                CimHelper.AddDataValue(htData1, "DHCPServer", ht["DHCPServer"]);
                                                CimHelper.AddDataValue(htData1, "AdapterType", null);
                                                // ResolveIPs is called once per address, and
                                                // HostName is added only when it returns a non-empty
                                                // name. Rows whose address does not resolve simply
                                                // lack the field.
                                                String hostName = ResolveIPs(sIP);
                                                if (!string.IsNullOrEmpty(hostName))
                                                {
                                                    CimHelper.AddDataValue(htData1, "HostName", hostName);
                                                }
                                                // Because one adapter can yield several rows, the
                                                // MAC address repeats across them. The IP address is
                                                // what tells those rows apart.
                                                CimHelper.AddDataValue(htData1, "MACAddress", ht["MACAddress"].ToLower());
                                                alData_NetworkAdapterConfiguration.Add(htData1);
                                            }
                                        }
                                        else
                                        {
                                            // An adapter with no IP address still gets one row. It
                                            // has no IPAddresses or HostName field, so the
                                            // adapter's configuration is still reported.
                                            Dictionary<string, string> htData1 = new Dictionary<string, string>();

                                            CimHelper.AddDataValue(htData1, "Description", ht["Description"]);
                                            CimHelper.AddDataValue(htData1, "MACAddress", ht["MACAddress"].ToLower());
                                            //Assume one gateway per network adapter
                                            CimHelper.AddDataValue(htData1, "Gateway", ht["DefaultIPGateway"]);
                                            CimHelper.AddDataValue(htData1, "DNSServer", ht["DNSServerSearchOrder"]);
                                            CimHelper.AddDataValue(htData1, "DHCPServer", ht["DHCPServer"]);
                                            CimHelper.AddDataValue(htData1, "AdapterType", null);
                                            alData_NetworkAdapterConfiguration.Add(htData1);
                                        }
                                    }

                                }
                                catch (Exception exp)
                                {
                                    if (logger.IsErrorEnabled)
                                    {
                                        logger.ErrorFormat("PrepareData: WMI_QUERIES.WQL_Win32_NetworkAdapterConfiguration record({0}), Exception {1}", idx, exp.ToString());
                                    }

                                }

                            }
                        }
                        else
                        {
                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Win32_NetworkAdapterConfiguration: No record for network configuration");
                            }

                            return (false);
                        }

                    }

                    // add into Asset Mangager
                    if (wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.WQL_Win32_BaseBoard))
                    {
                        ArrayList alWtD;
                        // Motherboard rows copy four properties as they are. A failed row is
                        // logged and left out, and the remaining rows are still emitted.
                        alWtD = (ArrayList)wmiResults[NALADWmiProbe.WMI_QUERIES.WQL_Win32_BaseBoard];
                        if (alWtD != null)
                        {
                            List<Dictionary<string, string>> alMBs;
                            alMBs = new List<Dictionary<string, string>>();

                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Win32_BaseBoard({0})", alWtD.Count);
                            }                       

                            idx = 0;
                            foreach (Dictionary<string, string> ht in alWtD)
                            {
                                idx++;
                                try
                                {
                                    Dictionary<string, string> htMB;
                                    htMB = new Dictionary<string, string>();
                                    CimHelper.AddDataValue(htMB, "Manufacturer", ht["Manufacturer"]);
                                    CimHelper.AddDataValue(htMB, "Product", ht["Product"]);
                                    CimHelper.AddDataValue(htMB, "Version", ht["Version"]);
                                    CimHelper.AddDataValue(htMB, "SerialNumber", ht["SerialNumber"]);
                                    alMBs.Add(htMB);
                                }
                                catch (Exception exp)
                                {
                                    if (logger.IsErrorEnabled)
                                    {
                                        logger.ErrorFormat("PrepareData: WMI_QUERIES.WQL_Win32_BaseBoard record {0}, Exception {1}", idx, exp.ToString());
                                    }

                                }

                            }
                            // The Motherboard table is added whenever the entry holds a list,
                            // including an empty one.
                            CimHelper.AddCimDataTable(tCims, "Motherboard", MotherboardKeys.FIELDS, MotherboardKeys.KEYS, alMBs.ToArray());

                        }
                    }

                    // add into asset manager
                    if (wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.WQL_Win32_Processor))
                    {
                        ArrayList alWtD;
                        // Processor rows are reshaped and emitted as the Processor table only when
                        // the entry exists and holds a list.
                        alWtD = (ArrayList)wmiResults[NALADWmiProbe.WMI_QUERIES.WQL_Win32_Processor];

                        if (alWtD != null)
                        {
                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Win32_Processor({0})", alWtD.Count);
                            }

                            List<Dictionary<string, string>> alCPUs;
                            alCPUs = new List<Dictionary<string, string>>();

                            idx = 0;
                            foreach (Dictionary<string, string> ht in alWtD)
                            {
                                idx++;
                                try
                                {
                                    string sProID;
                                    sProID = null;
                                    // A socket name makes the processor id unique per socket. Id
                                    // "P1" in socket "CPU0" gives "P1-CPU0", and without a socket
                                    // the bare ProcessorId is used.
                                    if (!string.IsNullOrEmpty(ht["SocketDesignation"]))
                                    {
                                        sProID = ht["ProcessorId"] + "-" + ht["SocketDesignation"];
                                    }
                                    else
                                    {
                                        sProID = ht["ProcessorId"];
                                    }

                                    Dictionary<string, string> htCPU;
                                    htCPU = new Dictionary<string, string>();
                                    CimHelper.AddDataValue(htCPU, "CPUID", ht["DeviceID"]);
                                    // The clock speed goes through RoundNumber with 10 before it
                                    // is stored, so it is not the raw WMI value.
                                    CimHelper.AddDataValue(htCPU, "MaxClockSpeed", RoundNumber(ht["MaxClockSpeed"], 10));
                                    // A missing processor description is replaced by "Other", so
                                    // the field is never blank.
                                    CimHelper.AddDataValue(htCPU, "Description", string.IsNullOrEmpty(ht["Description"]) ? "Other" : ht["Description"]);
                                    CimHelper.AddDataValue(htCPU, "Name", ht["Name"]);
                                    CimHelper.AddDataValue(htCPU, "ProcessorID", sProID);
                                    CimHelper.AddDataValue(htCPU, "NumberCpuCores", ht["NumberOfCores"]);
                                    CimHelper.AddDataValue(htCPU, "ProcessorType", ht["ProcessorType"]);
                                    CimHelper.AddDataValue(htCPU, "Architecture", ht["Architecture"]);
                                    alCPUs.Add(htCPU);
                                }
                                catch (Exception exp)
                                {
                                    if (logger.IsErrorEnabled)
                                    {
                                        logger.ErrorFormat("PrepareData: WMI_QUERIES.WQL_Win32_Processor record({0}), Exception {1}", idx, exp.ToString());
                                    }

                                }
                            }

                            CimHelper.AddCimDataTable(tCims, "Processor", ProcessorKeys.FIELDS, ProcessorKeys.KEYS, alCPUs.ToArray());
                        }
                    }

                    // logical disk data
                    // MaxMediaSize
                    if (wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.WQL_Win32_LogicalDisk))
                    {
                        ArrayList alWtD;
                        // Each logical disk becomes one LogicalDevice row. A disk whose row throws
                        // is logged and left out.
                        alWtD = (ArrayList)wmiResults[NALADWmiProbe.WMI_QUERIES.WQL_Win32_LogicalDisk];
                        if (alWtD != null)
                        {
                            idx = 0;
                            // added in NA release 3.2
                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Win32_LogicalDisk({0})", alWtD.Count);
                            }

                            List<Dictionary<string, string>> alHardDisks;
                            alHardDisks = new List<Dictionary<string, string>>();

                            foreach (Dictionary<string, string> ht in alWtD)
                            {
                                idx++;
                                try
                                {
                                    Dictionary<string, string> htHardDisk;

                                    htHardDisk = new Dictionary<string, string>();
                                    CimHelper.AddDataValue(htHardDisk, "VolumeName", ht["DeviceID"]);
                                    // An empty Size is sent as "0", so MaxCapacity always holds a
                                    // number-like string even for drives with no media.
                                    CimHelper.AddDataValue(htHardDisk, "MaxCapacity", string.IsNullOrEmpty(ht["Size"]) ? "0" : ht["Size"]); // in NA release 3.2
                                    CimHelper.AddDataValue(htHardDisk, "ProviderName", ht["ProviderName"]);
                                    CimHelper.AddDataValue(htHardDisk, "DriveType", ht["DriveType"]);
                                    // UniqueID comes from GetVolumeInformation.GetHardDriveName,
                                    // called with the device id and drive type. It is not copied
                                    // from a WMI property.
                                    CimHelper.AddDataValue(htHardDisk, "UniqueID", GetVolumeInformation.GetHardDriveName(ht["DeviceID"], ht["DriveType"], logger));

                                    alHardDisks.Add(htHardDisk);
                                }
                                catch (Exception exp)
                                {
                                    if (logger.IsErrorEnabled)
                                    {
                                        logger.ErrorFormat("PrepareData: WMI_QUERIES.WQL_Win32_LogicalDisk record({0}), Exception {1}", idx, exp.ToString());
                                    }
                                }
                            }
                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("LogicalDeviceKeys AddCimDataTable size [{0}]", alHardDisks.Count);
                            }
                            CimHelper.AddCimDataTable(tCims, "LogicalDevice", LogicalDeviceKeys.FIELDS, LogicalDeviceKeys.KEYS, alHardDisks.ToArray());
                        }
                    }

                    if (wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.WQL_Win32_NetWorkConnection))
                    {
                        ArrayList alWtD; // this is probe data
                        // Only network connections with a local drive name are kept, and they are
                        // emitted as the MappedDrive table.
                        alWtD = (ArrayList)wmiResults[NALADWmiProbe.WMI_QUERIES.WQL_Win32_NetWorkConnection];

                        if (alWtD != null)
                        {
                            idx = 0;
                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Win32_NetWorkConnection({0})", alWtD.Count);
                            }

                            List<Dictionary<string, string>> alMaps;
                            alMaps = new List<Dictionary<string, string>>();

                            foreach (Dictionary<string, string> ht in alWtD)
                            {
                                idx++;
                                try
                                {
                                    // A connection without a LocalName has no drive letter to
                                    // report, so it is skipped and not counted as an error.
                                    if (!string.IsNullOrEmpty(ht["LocalName"]))
                                    {
                                        Dictionary<string, string> htMap;
                                        htMap = new Dictionary<string, string>();
                                        CimHelper.AddDataValue(htMap, "DriveName", ht["LocalName"]);
                                        CimHelper.AddDataValue(htMap, "RemotePath", ht["RemotePath"]);
                                        alMaps.Add(htMap);
                                    }
                                }
                                catch (Exception exp)
                                {
                                    if (logger.IsErrorEnabled)
                                    {
                                        logger.ErrorFormat("PrepareData: WMI_QUERIES.WQL_Win32_NetWorkConnection record({0}), Exception {1}", idx, exp.ToString());
                                    }
                                }
                            }

                            CimHelper.AddCimDataTable(tCims, "MappedDrive", MappedDriveKeys.FIELDS, MappedDriveKeys.KEYS, alMaps.ToArray());
                        }
                    }

                    // added in release 3.2
                    if (wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.WQL_Win32_DiskDrive))
                    {
                        ArrayList alWtD; // this is probe data
                        // Disk drives feed the shared media list rather than a table of their own.
                        // The MediaAccessDevice table is emitted only after the physical-media
                        // pass.
                        alWtD = (ArrayList)wmiResults[NALADWmiProbe.WMI_QUERIES.WQL_Win32_DiskDrive];
                        if (alWtD != null)
                        {
                            idx = 0;
                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Win32_DiskDrive({0})", alWtD.Count);
                            }

                            foreach (Dictionary<string, string> ht in alWtD)
                            {
                                idx++;
                                try
                                {
                                    Dictionary<string, string> htData1 = new Dictionary<string, string>();
                                    CimHelper.AddDataValue(htData1, "UniqueID", ht["DeviceID"]); // this is the key for joing Win32_DiskDrive and Win32_LogicalDisk
                                    CimHelper.AddDataValue(htData1, "Capabilities", ht["Capabilities"]);
                                    // An empty Size becomes "0", the same rule the logical-disk
                                    // section uses for MaxCapacity.
                                    CimHelper.AddDataValue(htData1, "Capacity", string.IsNullOrEmpty(ht["Size"]) ? "0" : ht["Size"]);
                                    CimHelper.AddDataValue(htData1, "ModelNumber", ht["Model"]);
                                    CimHelper.AddDataValue(htData1, "MediaType", ht["MediaType"]); // new

                                    // Rows join the list shared with CD-ROM drives. Their UniqueID
                                    // is what the physical-media pass below matches against Tag.
                                    alData_MediaAccessDevice.Add(htData1);

                                }
                                catch (Exception exp)
                                {
                                    if (logger.IsErrorEnabled)
                                    {
                                        logger.ErrorFormat("PrepareData: WMI_QUERIES.WQL_Win32_DiskDrive record({0}), Exception {1}", idx, exp.ToString());
                                    }
                                }
                            }
                        }
                    }

                    if (wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.WQL_Win32_CDROMDrive))
                    {
                        ArrayList alWtD; // this is probe data
                        // CD-ROM rows go into the same media list. They have no ModelNumber, and
                        // their UniqueID is the CD-ROM DeviceID.
                        alWtD = (ArrayList)wmiResults[NALADWmiProbe.WMI_QUERIES.WQL_Win32_CDROMDrive];
                        if (alWtD != null)
                        {
                            idx = 0;
                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Win32_CDROMDrive({0})", alWtD.Count);
                            }

                            foreach (Dictionary<string, string> ht in alWtD)
                            {
                                idx++;
                                try
                                {
                                    Dictionary<string, string> htData1 = new Dictionary<string, string>();
                                    CimHelper.AddDataValue(htData1, "UniqueID", ht["DeviceID"]);
                                    CimHelper.AddDataValue(htData1, "Capabilities", ht["Capabilities"]);
                                    // An empty CD-ROM Size becomes "0", so an empty drive still
                                    // reports a capacity string.
                                    CimHelper.AddDataValue(htData1, "Capacity", string.IsNullOrEmpty(ht["Size"]) ? "0" : ht["Size"]);
                                    CimHelper.AddDataValue(htData1, "MediaType", ht["MediaType"]); // new
                                    alData_MediaAccessDevice.Add(htData1);
                                }
                                catch (Exception exp)
                                {
                                    if (logger.IsErrorEnabled)
                                    {
                                        logger.ErrorFormat("PrepareData: WMI_QUERIES.WQL_Win32_CDROMDrive record({0}), Exception {1}", idx, exp.ToString());
                                    }
                                }
                            }
                        }
                    }
                    if (wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.WQL_Win32_PhysicalMedia))
                    {
                        ArrayList alWin32DiskDrive;
                        // Physical media rows add nothing new. They only attach serial numbers to
                        // disk and CD-ROM rows already in the media list.
                        alWin32DiskDrive = (ArrayList)wmiResults[NALADWmiProbe.WMI_QUERIES.WQL_Win32_PhysicalMedia];
                        if (alWin32DiskDrive != null)
                        {
                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Win32_PhysicalMedia({0})", alWin32DiskDrive.Count);
                            }
                        }
                        // A missing entry or null list coalesces to an empty list, so the loop
                        // runs zero times and the media rows keep no serial number.
                        foreach (Dictionary<string, string> ht in alWin32DiskDrive ?? new ArrayList())
                        {
                            try
                            {
                                string uniqueId = ht["Tag"];
                                // A physical-media row without a Tag or a serial number has
                                // nothing to join or to add, so it is skipped.
                                if (string.IsNullOrEmpty(uniqueId) || string.IsNullOrEmpty(ht["SerialNumber"]))
                                    continue;
                                // This is a linear search that stops at the first media row whose
                                // UniqueID equals the Tag. For example, Tag \\.\PHYSICALDRIVE0
                                // matches the disk row with that DeviceID.
                                for (int index = 0; index < alData_MediaAccessDevice.Count; index++)
                                {
                                    Dictionary<string, string> htData1 = alData_MediaAccessDevice[index];
                                    string id = CimHelper.FindDataValue(htData1, "UniqueID");
                                    // The match uses String.Equals, which is ordinal and
                                    // case-sensitive. A Tag that differs only in letter case does
                                    // not match its disk row.
                                    if (id.Equals(uniqueId))
                                    {
                                        string sn = CimHelper.FindDataValue(htData1, "SerialNumber");
                                        // A serial number already on the matched row is kept. The
                                        // first value attached wins, and later physical-media rows
                                        // with the same Tag are ignored.
                                        if (!string.IsNullOrEmpty(sn))
                                            break;
                                        CimHelper.AddDataValue(htData1, "SerialNumber", ht["SerialNumber"]);
                                        break;
                                    }
                                }
                            }
                            catch (Exception exp)
                            {
                                if (logger.IsErrorEnabled)
                                {
                                    logger.ErrorFormat("{0} PrepareData, WMI_QUERIES.WQL_Win32_PhysicalMedia, Exception: {0}", exp.ToString());
                                }
                            }
                        }
                    }

                    // The MediaAccessDevice table is emitted even when no disk or CD-ROM section
                    // ran, in which case it is empty.
                    CimHelper.AddCimDataTable(tCims, "MediaAccessDevice", MediaAccessDeviceKeys.FIELDS, MediaAccessDeviceKeys.KEYS, alData_MediaAccessDevice.ToArray());



                    if (wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.WQL_Win32_Share))
                    {
                        ArrayList alWtD; // this is probe data
                        // Each share becomes a FolderForShare row with its name and path. The
                        // table is added whenever the entry holds a list.
                        alWtD = (ArrayList)wmiResults[NALADWmiProbe.WMI_QUERIES.WQL_Win32_Share];
                        if (alWtD != null)
                        {
                            idx = 0;

                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Win32_Share({0})", alWtD.Count);
                            }

                            List<Dictionary<string, string>> alShares;
                            alShares = new List<Dictionary<string, string>>();

                            foreach (Dictionary<string, string> ht in alWtD)
                            {
                                idx++;
                                try
                                {
                                    Dictionary<string, string> htShare;
                                    htShare = new Dictionary<string, string>();
                                    CimHelper.AddDataValue(htShare, "ShareName", ht["Name"]);
                                    CimHelper.AddDataValue(htShare, "Path", ht["Path"]);
                                    alShares.Add(htShare);
                                }
                                catch (Exception exp)
                                {
                                    if (logger.IsErrorEnabled)
                                    {
                                        logger.ErrorFormat("PrepareData: WMI_QUERIES.WQL_Win32_Share record({0}), Exception {1}", idx, exp.ToString());
                                    }
                                }
                            }
                            CimHelper.AddCimDataTable(tCims, "FolderForShare", FolderForShareKeys.FIELDS, FolderForShareKeys.KEYS, alShares.ToArray());
                        }
                    }

                    //Windows_VideoController added into AssetManager
                    if (wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.WQL_Win32_VideoController))
                    {
                        ArrayList alWtD; // this is probe data
                        // Video controllers are filtered before they are emitted, and only the
                        // kept ones form the VideoController table.
                        alWtD = (ArrayList)wmiResults[NALADWmiProbe.WMI_QUERIES.WQL_Win32_VideoController];
                        if (alWtD != null)
                        {
                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Win32_VideoController({0})", alWtD.Count);

                            }                    
                            List<Dictionary<string, string>> alVideoControllers;
                            alVideoControllers = new List<Dictionary<string, string>>();
                            idx = 0;
                            foreach (Dictionary<string, string> ht in alWtD)
                            {
                                idx++;
                                try
                                {
                                    // Controllers with no name, no description, or a name
                                    // containing "Mirror Driver" or "video hook driver" are
                                    // dropped. The substring test is case-sensitive, so "mirror
                                    // driver" in lower case passes through.
                                    if (!string.IsNullOrEmpty(ht["Name"]) && !ht["Name"].Contains("Mirror Driver") && !ht["Name"].Contains("video hook driver") && !string.IsNullOrEmpty(ht["Description"]) )
                                    {
                                        Dictionary<string, string> htVideoController;
                                        htVideoController = new Dictionary<string, string>();
                                        CimHelper.AddDataValue(htVideoController, "VideoControllerID", ht["DeviceID"]);
                                        // An empty AdapterRAM is sent as "0".
                                        CimHelper.AddDataValue(htVideoController, "AdapterRAM", string.IsNullOrEmpty(ht["AdapterRAM"]) ? "0" : ht["AdapterRAM"]);
                                        CimHelper.AddDataValue(htVideoController, "Name", ht["Name"]);
                                        CimHelper.AddDataValue(htVideoController, "Description", ht["Description"]);
                                        alVideoControllers.Add(htVideoController);
                                    }
                                }
                                catch (Exception exp)
                                {
                                    if (logger.IsErrorEnabled)
                                    {
                                        logger.ErrorFormat("PrepareData: WMI_QUERIES.WQL_Win32_VideoController record ({0}) Exception {1}", idx, exp.ToString());
                                    }
                                }
                            }
                            CimHelper.AddCimDataTable(tCims, "VideoController", VideoControllerKeys.FIELDS, VideoControllerKeys.KEYS, alVideoControllers.ToArray());
                        }
                    }

                    // added in NA release 3.2 adding FormatApplicationData
                    // product code
                    FormatApplicationData(wmiResults, tCims);                 

                    // added in release 3.2
                    if (wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.WQL_Win32_PageFile))
                    {
                        ArrayList alWtD; // this is probe data
                        // Each page file becomes a PageFile row with its name and its size in KB.
                        alWtD = (ArrayList)wmiResults[NALADWmiProbe.WMI_QUERIES.WQL_Win32_PageFile];
                        if (alWtD != null)
                        {
                            idx = 0;

                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Win32_PageFile({0})", alWtD.Count);
                            }                      

                            List<Dictionary<string, string>> alPageFiles;
                            alPageFiles = new List<Dictionary<string, string>>();
                            foreach (Dictionary<string, string> ht in alWtD)
                            {
                                idx++;
                                try
                                {
                                    Dictionary<string, string> htData1 = new Dictionary<string, string>();
                                    CimHelper.AddDataValue(htData1, "FileName", ht["Name"]);
                                    //e.g.: 3410704384, value in KB.
                                    sz = ht["FileSize"];
                                    // An empty size is normalised to null, so the row still
                                    // appears but without a size value.
                                    if (string.IsNullOrEmpty(sz))
                                    {
                                        sz = null;
                                    }
                                    CimHelper.AddDataValue(htData1, "FileSize", sz); // value in KB.                                    
                                    alPageFiles.Add(htData1);
                                }
                                catch (Exception exp)
                                {
                                    if (logger.IsErrorEnabled)
                                    {
                                        logger.ErrorFormat("PrepareData: WMI_QUERIES.WQL_Win32_PageFile record ({0}) Exception {1}", idx, exp.ToString());
                                    }

                                }
                            }
                            CimHelper.AddCimDataTable(tCims, "PageFile", PageFileKeys.FIELDS, PageFileKeys.KEYS, alPageFiles.ToArray());


                        }
                    }
                    // Windows_Service added into AssetManager
                    if (wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.WQL_Win32_Service))
                    {
                        ArrayList alWtD; // this is probe data
                        // Services become CIMService rows. Only services with both a name and a
                        // caption are kept.
                        alWtD = (ArrayList)wmiResults[NALADWmiProbe.WMI_QUERIES.WQL_Win32_Service];
                        if (alWtD != null)
                        {
                            idx = 0;
                            // added in NA release 3.2
                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Win32_Service({0})", alWtD.Count);
                            }

                            List<Dictionary<string, string>> alServices;
                            alServices = new List<Dictionary<string, string>>();
                            foreach (Dictionary<string, string> ht in alWtD)
                            {
                                idx++;
                                try
                                {
                                    string sName;
                                    string sCaption;

                                    sName = ht["Name"];
                                    sCaption = ht["Caption"];
                                    // A service missing either its name or its caption is skipped
                                    // quietly, without a log entry.
                                    if (!string.IsNullOrEmpty(sName) && !string.IsNullOrEmpty(sCaption))
                                    {
                                        Dictionary<string, string> htService;

                                        htService = new Dictionary<string, string>();
                                        CimHelper.AddDataValue(htService, "ServiceName", sName);
                                        // The full service path is reduced by GetExeName before it
                                        // is stored as ExecutableName.
                                        CimHelper.AddDataValue(htService, "ExecutableName", GetExeName(ht["PathName"]));
                                        CimHelper.AddDataValue(htService, "StartupType", ht["StartMode"]);
                                        CimHelper.AddDataValue(htService, "UserAccount", ht["StartName"]);
                                        CimHelper.AddDataValue(htService, "Caption", sCaption);
                                        alServices.Add(htService);
                                    }
                                }
                                catch (Exception exp)
                                {
                                    if (logger.IsErrorEnabled)
                                    {
                                        logger.ErrorFormat("PrepareData: WMI_QUERIES.WQL_Win32_Service record ({0}) Exception {1}", idx, exp.ToString());
                                    }
                                }
                            }

                            CimHelper.AddCimDataTable(tCims, "CIMService", ServiceKeys.FIELDS, ServiceKeys.KEYS, alServices.ToArray());
                        }
                    }

                    // USB_Devices added into AssetManager
                    if (wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.WQL_Win32_USBController))
                    {

                        ArrayList alWtD; // this is probe data
                        // Each USB controller becomes a USBDevice row with caption, manufacturer
                        // and status. The table is added whenever the entry holds a list.
                        alWtD = (ArrayList)wmiResults[NALADWmiProbe.WMI_QUERIES.WQL_Win32_USBController];
                        if (alWtD != null)
                        {
                            idx = 0;
                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Win32_USBController({0})", alWtD.Count);
                            }

                            List<Dictionary<string, string>> alUSBs;
                            alUSBs = new List<Dictionary<string, string>>();
                            foreach (Dictionary<string, string> ht in alWtD)
                            {
                                idx++;
                                try
                                {
                                    Dictionary<string, string> htUSB;
                                    htUSB = new Dictionary<string, string>();
                                    CimHelper.AddDataValue(htUSB, "Caption", ht["Caption"]);
                                    CimHelper.AddDataValue(htUSB, "Manufacturer", ht["Manufacturer"]);
                                    CimHelper.AddDataValue(htUSB, "Status", ht["Status"]);
                                    alUSBs.Add(htUSB);
                                }
                                catch (Exception exp)
                                {
                                    if (logger.IsErrorEnabled)
                                    {
                                        logger.ErrorFormat("PrepareData: WMI_QUERIES.WQL_Win32_USBController record ({0}) Exception {1}", idx, exp.ToString());
                                    }
                                }
                            }
                            CimHelper.AddCimDataTable(tCims, "USBDevice", USBDeviceKeys.FIELDS, USBDeviceKeys.KEYS, alUSBs.ToArray());
                        }
                    }

                    // Windows_BIOS added into AssetManager
                    if (wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.WQL_Win32_BIOS))
                    {
                        ArrayList alWtD; // this is probe data
                        // Each BIOS row is added to the list only after every field has been
                        // built. An error at any step drops the whole row, not just one field.
                        alWtD = (ArrayList)wmiResults[NALADWmiProbe.WMI_QUERIES.WQL_Win32_BIOS];
                        if (alWtD != null)
                        {
                            idx = 0;

                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Win32_BIOS({0})", alWtD.Count);
                            }
                            List<Dictionary<string, string>> alBioses;
                            alBioses = new List<Dictionary<string, string>>();

                            foreach (Dictionary<string, string> ht in alWtD)
                            {
                                idx++;
                                try
                                {
                                    Dictionary<string, string> htBIOS;
                                    htBIOS = new Dictionary<string, string>();
                                    CimHelper.AddDataValue(htBIOS, "CurrentLanguage", ht["CurrentLanguage"]);
                                    CimHelper.AddDataValue(htBIOS, "Manufacturer", ht["Manufacturer"]);

                                    DateTime dtBiosReleaseTimeInAM;
                                    // ManagementDateTimeConverter needs a valid DMTF string. A
                                    // null or malformed ReleaseDate throws, and because of that
                                    // the BIOS row is left out of the table.
                                    dtBiosReleaseTimeInAM = ManagementDateTimeConverter.ToDateTime(ht["ReleaseDate"]);
                                    DateTime dtBiosReleaseTime;
                                    // The parsed release date is converted to local time and then
                                    // formatted with FormatTimeString.
                                    dtBiosReleaseTime = dtBiosReleaseTimeInAM.ToLocalTime();
                                    string sReleaseDate;

                                    sReleaseDate = FormatTimeString(dtBiosReleaseTime);
                                    CimHelper.AddDataValue(htBIOS, "ReleaseDate", sReleaseDate);

                                    CimHelper.AddDataValue(htBIOS, "SerialNumber", ht["SerialNumber"]);
                                    CimHelper.AddDataValue(htBIOS, "SMBIOSBIOSVersion", ht["SMBIOSBIOSVersion"]);

                                    string sSMBIOSMajorVersion;
                                    string sSMBIOSMinorVersion;
                                    string sSMBIOSVersion;

                                    sSMBIOSMajorVersion = ht["SMBIOSMajorVersion"];
                                    sSMBIOSMinorVersion = ht["SMBIOSMinorVersion"];
                                    // The SMBIOS version joins the major and minor numbers with a
                                    // dot, so "2" and "7" give "2.7". When both are missing,
                                    // string concatenation treats the nulls as empty and gives
                                    // ".".
                                    sSMBIOSVersion = sSMBIOSMajorVersion + "." + sSMBIOSMinorVersion;
                                    CimHelper.AddDataValue(htBIOS, "SMBIOSVersion", sSMBIOSVersion);
                                    alBioses.Add(htBIOS);

                                }
                                catch (Exception exp)
                                {
                                    if (logger.IsErrorEnabled)
                                    {
                                        logger.ErrorFormat("PrepareData: WMI_QUERIES.WQL_Win32_BIOS record ({0}) Exception {1}", idx, exp.ToString());
                                    }
                                }
                            }

                            CimHelper.AddCimDataTable(tCims, "BIOS", BIOSKeys.FIELDS, BIOSKeys.KEYS, alBioses.ToArray());
                        }
                    }

                    //Added into AssetManager. Windows_Server_Feature is a server feature subsection

                    if (wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.WQL_Win32_ServerFeature))
                    {
                        ArrayList alWtD; // this is probe data
                        // Server features become ServerFeature rows that keep Name, ID and
                        // ParentID, so the table keeps the parent-child links between features.
                        alWtD = (ArrayList)wmiResults[NALADWmiProbe.WMI_QUERIES.WQL_Win32_ServerFeature];
                        if (alWtD != null)
                        {
                            idx = 0;
                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Win32_ServerFeature({0})", alWtD.Count);
                            }
                            List<Dictionary<string, string>> alServerFeatures;
                            alServerFeatures = new List<Dictionary<string, string>>();

                            foreach (Dictionary<string, string> ht in alWtD)
                            {
                                idx++;
                                try
                                {
                                    Dictionary<string, string> htServerFeature;
                                    htServerFeature = new Dictionary<string, string>();
                                    CimHelper.AddDataValue(htServerFeature, "Name", ht["Name"]);
                                    CimHelper.AddDataValue(htServerFeature, "ID", ht["ID"]);
                                    CimHelper.AddDataValue(htServerFeature, "ParentID", ht["ParentID"]);
                                    alServerFeatures.Add(htServerFeature);

                                }
                                catch (Exception exp)
                                {
                                    if (logger.IsErrorEnabled)
                                    {
                                        logger.ErrorFormat("PrepareData: WMI_QUERIES.WQL_Win32_ServerFeature record ({0}) Exception {1}", idx, exp.ToString());
                                    }
                                }
                            }
                            CimHelper.AddCimDataTable(tCims, "ServerFeature", ServerFeaturesKeys.FIELDS, ServerFeaturesKeys.KEYS, alServerFeatures.ToArray());

                        }
                    }

                    // Printer added into AssetManager
                    if (wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.WQL_Win32_Printer))
                    {
                        ArrayList alWtD; // this is probe data
                        // Printers become Printer rows. The driver name is stored as Name, the
                        // printer's own name as Path, and its port and default flag as they are.
                        alWtD = (ArrayList)wmiResults[NALADWmiProbe.WMI_QUERIES.WQL_Win32_Printer];
                        if (alWtD != null)
                        {
                            idx = 0;
                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Win32_Printer({0})", alWtD.Count);
                            }
                            List<Dictionary<string, string>> alPrinters;
                            alPrinters = new List<Dictionary<string, string>>();
                            foreach (Dictionary<string, string> ht in alWtD)
                            {
                                idx++;
                                try
                                {
                                    Dictionary<string, string> htPrinter;
                                    htPrinter = new Dictionary<string, string>();
                                    // The stored Name comes from DriverName and the stored Path
                                    // from the printer's Name, so the two field names do not match
                                    // their source properties.
                                    CimHelper.AddDataValue(htPrinter, "Name", ht["DriverName"]);
                                    CimHelper.AddDataValue(htPrinter, "Path", ht["Name"]);
                                    CimHelper.AddDataValue(htPrinter, "Port", ht["PortName"]);
                                    CimHelper.AddDataValue(htPrinter, "SystemDefault", ht["Default"]);
                                    alPrinters.Add(htPrinter);

                                }
                                catch (Exception exp)
                                {
                                    if (logger.IsErrorEnabled)
                                    {
                                        logger.ErrorFormat("PrepareData: WMI_QUERIES.WQL_Win32_Printer record ({0}) Exception {1}", idx, exp.ToString());
                                    }
                                }
                            }
                            CimHelper.AddCimDataTable(tCims, "Printer", PrinterKeys.FIELDS, PrinterKeys.KEYS, alPrinters.ToArray());


                        }
                    }

                    // The user name, domain and still-logged-in flag start empty and false. With
                    // no current or remembered user, no lastloggedinuser table is sent.
                    string strUserName;
                    string strUserDomain;
                    strUserName = "";
                    strUserDomain = "";
                    bool stillLoggedIn;
                    stillLoggedIn = false;

                    try
                    {
                        logger.DebugFormat("Running last-login patch");
                        GetLastLoggedInUser getLastLoggedInUser = new GetLastLoggedInUser(logger);

                        // The current user is looked up on LOCALHOST. The result is either empty
                        // or a name that may carry a domain prefix separated by a backslash.
                        string userdomain = getLastLoggedInUser.GetLoggedInUser(LOCALHOST);
                        getLastLoggedInUser = null;
                        // With no current user, the last user remembered in DiscoveryConfig is
                        // reported only if it is still marked as logged in.
                        if (string.IsNullOrEmpty(userdomain))
                        {
                            if (!string.IsNullOrEmpty(DiscoveryConfig.Instance.LoggedInUserName) && DiscoveryConfig.Instance.UserLoggedIn)
                            {
                                strUserName = DiscoveryConfig.Instance.LoggedInUserName;
                                strUserDomain = DiscoveryConfig.Instance.LoggedInUserDomain;
                                // The remembered user is reported once with stillloggedin false,
                                // and the flag is cleared and saved. The next scan with nobody
                                // logged in therefore sends no lastloggedinuser table.
                                DiscoveryConfig.Instance.UserLoggedIn = stillLoggedIn = false;
                                DiscoveryConfig.Instance.Save();
                            }
                        }
                        else
                        {
                            int domainDivider = userdomain.LastIndexOf('\\');
                            if (domainDivider != -1)
                            {
                                strUserDomain = userdomain.Substring(0, domainDivider);
                                strUserName = userdomain.Substring(domainDivider + 1);
                            }
                            else
                            {
                                strUserName = userdomain;
                                // A name without a backslash is treated as a local account, and
                                // the machine name is used as its domain.
                                strUserDomain = Environment.MachineName;
                            }

                            // The detected user is saved to DiscoveryConfig with UserLoggedIn
                            // true. A later scan that finds nobody logged in can then report this
                            // user as no longer logged in.
                            DiscoveryConfig.Instance.LoggedInUserName = strUserName;
                            DiscoveryConfig.Instance.LoggedInUserDomain = strUserDomain;
                            DiscoveryConfig.Instance.UserLoggedIn = stillLoggedIn = true;
                            DiscoveryConfig.Instance.Save();
                        }
                    }
                    catch (Exception exp)
                    {
                        if (logger.IsDebugEnabled)
                        {
                            logger.DebugFormat("PrepareData, GetLoggedInUser, Exception: {0}", exp.ToString());
                        }
                    }

                    if (!String.IsNullOrEmpty(strUserName)) // Cannot send empty array during data submission.
                    {

                        Dictionary<string, string> htData1;
                        htData1 = new Dictionary<string, string>();

                        if (!string.IsNullOrEmpty(strUserName))
                        {
                            CimHelper.AddDataValue(htData1, "username", strUserName);
                            CimHelper.AddDataValue(htData1, "userdomain", strUserDomain);
                            // Unlike the agent attributes, the flag is sent with the default bool
                            // text, "True" or "False", not in lower case.
                            CimHelper.AddDataValue(htData1, "stillloggedin", stillLoggedIn.ToString());
                        }

                        // This passes a single dictionary rather than an array, producing a
                        // one-row lastloggedinuser table.
                        CimHelper.AddCimDataTable(tCims, "lastloggedinuser", LastLoginUserKeys.FIELDS, LastLoginUserKeys.KEYS, htData1);

                    }



                    // Battery rows from both battery queries gather in this one list.
                    // Portable-battery data is merged into matching rows, and the Battery table is
                    // emitted once after both sections.
                    List<Dictionary<string, string>> alBattery;
                    alBattery = new List<Dictionary<string, string>>();

                    if (wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.WQL_Win32_Battery))
                    {
                        ArrayList alWtD;
                        alWtD = (ArrayList)wmiResults[NALADWmiProbe.WMI_QUERIES.WQL_Win32_Battery];
                        if (alWtD != null)
                        {
                            idx = 0;
                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Win32_Battery({0})", alWtD.Count);
                            }                       

                            foreach (Dictionary<string, string> ht in alWtD)
                            {
                                idx++;
                                try
                                {
                                    // Batteries need a device id and a name. The device id is what
                                    // the portable-battery section uses to find the matching row.
                                    if (!string.IsNullOrEmpty(ht["DeviceID"]) && !string.IsNullOrEmpty(ht["Name"]))
                                    {
                                        Dictionary<string, string> htData2;
                                        htData2 = new Dictionary<string, string>();

                                        CimHelper.AddDataValue(htData2, "BatteryDeviceID", ht["DeviceID"]);
                                        // The battery name goes through FilterAscii before it is
                                        // stored, here and when a portable battery creates a new
                                        // row.
                                        CimHelper.AddDataValue(htData2, "BatteryName", FilterAscii(ht["Name"]));
                                        CimHelper.AddDataValue(htData2, "Description", ht["Description"]);
                                        CimHelper.AddDataValue(htData2, "Chemistry", ht["Chemistry"]);
                                        CimHelper.AddDataValue(htData2, "DesignVoltage", ht["DesignVoltage"]);
                                        CimHelper.AddDataValue(htData2, "DesignCapacity", ht["DesignCapacity"]);
                                        alBattery.Add(htData2);
                                    }
                                }
                                catch (Exception exp)
                                {
                                    if (logger.IsErrorEnabled)
                                    {
                                        logger.ErrorFormat("PrepareData: WMI_QUERIES.WQL_Win32_Battery revord ({0}) Exception {1}", idx, exp.ToString());
                                    }
                                }
                            }
                        }
                    }

                    if (wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.WQL_Win32_PortableBattery))
                    {
                        ArrayList alWtD;
                        // Portable batteries either add fields to an existing battery row or
                        // create a new row when none matches.
                        alWtD = (ArrayList)wmiResults[NALADWmiProbe.WMI_QUERIES.WQL_Win32_PortableBattery];
                        if (alWtD != null)
                        {
                            idx = 0;
                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Win32_PortableBattery({0})", alWtD.Count);
                            }                         

                            foreach (Dictionary<string, string> ht in alWtD)
                            {
                                idx++;
                                try
                                {
                                    // A null here means no matching row has been found yet. The
                                    // search loop below replaces it with the matched dictionary
                                    // itself, so later writes change the row already in alBattery.
                                    Dictionary<string, string> htData2 = null;
                                    if (!string.IsNullOrEmpty(ht["DeviceID"]) && !string.IsNullOrEmpty(ht["Name"]))
                                    {
                                        foreach (Dictionary<string, string> bat in alBattery)
                                        {
                                            string sID;
                                            sID = CimHelper.FindDataValue(bat, "BatteryDeviceID");
                                            // The match uses String.CompareTo, which compares
                                            // using the current culture. The first battery row
                                            // with an equal device id is chosen.
                                            if (sID.CompareTo(ht["DeviceID"]) == 0)
                                            {
                                                htData2 = bat;
                                                break;
                                            }
                                        }

                                        // With no matching battery row, a new row is built from
                                        // the portable data and added to the list, so a
                                        // portable-only battery still appears in the table.
                                        if (htData2 == null)
                                        {
                                            htData2 = new Dictionary<string, string>();
                                            CimHelper.AddDataValue(htData2, "BatteryDeviceID", ht["DeviceID"]);
                                            CimHelper.AddDataValue(htData2, "BatteryName", FilterAscii(ht["Name"]));
                                            CimHelper.AddDataValue(htData2, "Description", ht["Description"]);
                                            CimHelper.AddDataValue(htData2, "Chemistry", ht["Chemistry"]);
                                            CimHelper.AddDataValue(htData2, "DesignVoltage", ht["DesignVoltage"]);
                                            CimHelper.AddDataValue(htData2, "DesignCapacity", ht["DesignCapacity"]);
                                            alBattery.Add(htData2);

                                        }

                                        // Location, manufacturer and manufacture date are added to
                                        // either the matched or the new row. The ManufactureDate
                                        // property is stored under ManufacturerDate.
                                        CimHelper.AddDataValue(htData2, "Location", ht["Location"]);
                                        CimHelper.AddDataValue(htData2, "Manufacturer", ht["Manufacturer"]);
                                        CimHelper.AddDataValue(htData2, "ManufacturerDate", ht["ManufactureDate"]);

                                    }
                                }
                                catch (Exception exp)
                                {
                                    if (logger.IsErrorEnabled)
                                    {
                                        logger.ErrorFormat("PrepareData: WMI_QUERIES.WQL_Win32_PortableBattery revord ({0}) Exception {1}", idx, exp.ToString());
                                    }
                                }
                            }
                        }
                    }

                    // The Battery table is added whether or not either battery section ran, so a
                    // machine without batteries gets an empty table.
                    CimHelper.AddCimDataTable(tCims, "Battery", BatteryKeys.FIELDS, BatteryKeys.KEYS, alBattery.ToArray());




                    //-----------------------------------------------------------------
                    // Initial Discovery - use asset data 

                    if (!IsInitialScan)
                    {
                        // This block runs only when IsInitialScan is false. It collects one
                        // pkey/pvalue row per feature into the osfeatures table.
                        List<Dictionary<string, string>> alOsfeature;
                        alOsfeature = new List<Dictionary<string, string>>();

                        // powershell version
                        bool powershell_ver_found = false;

                        // before detecting PowerShell is installed, make sure registery exists

                        try
                        {
                            // The PowerShell 3 registry entry is checked first. The first row with
                            // a non-empty version wins, and the loop breaks.
                            if (wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.REG_PowerShellVersion3))
                            {

                                ArrayList alresults;
                                alresults = (ArrayList)wmiResults[NALADWmiProbe.WMI_QUERIES.REG_PowerShellVersion3];

                                // A present entry whose list is null throws on enumeration. The
                                // catch below logs it, and the older PowerShell key is then tried
                                // because the found flag is still false.
                                foreach (Dictionary<string, string> hasht in alresults)
                                {
                                    string sVersion = hasht["PowerShellVersion"];

                                    if (logger.IsDebugEnabled)
                                    {
                                        logger.DebugFormat("PrepareData: WMI_QUERIES.REG_PowerShellVersion3 detected is {0}", sVersion);
                                    }

                                    if (!string.IsNullOrEmpty(sVersion))
                                    {
                                        powershell_ver_found = true;
                                        Dictionary<string, string> OsfeatureData;
                                        OsfeatureData = new Dictionary<string, string>();
                                        CimHelper.AddDataValue(OsfeatureData, "pkey", "PowerShellVersion");
                                        CimHelper.AddDataValue(OsfeatureData, "pvalue", sVersion);
                                        alOsfeature.Add(OsfeatureData);
                                        break;
                                    }
                                }
                            }

                        }
                        catch (Exception exp)
                        {
                            if (logger.IsErrorEnabled)
                            {
                                logger.ErrorFormat("PrepareData: Collect PowerShellVersion failed. Exception: {0}", exp);
                            }
                        }
                       
                        // The older PowerShell registry entry is read only when no version came
                        // from the PowerShell 3 entry, so at most one PowerShellVersion row is
                        // added.
                        if (powershell_ver_found == false)
                        {
                            try
                            {
                                if (wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.REG_PowerShellVersion))
                                {

                                    ArrayList alresults;
                                    alresults = (ArrayList)wmiResults[NALADWmiProbe.WMI_QUERIES.REG_PowerShellVersion];

                                    foreach (Dictionary<string, string> hasht in alresults)
                                    {
                                        string sVersion = hasht["PowerShellVersion"];

                                        if (logger.IsDebugEnabled)
                                        {
                                            logger.DebugFormat("PrepareData: WMI_QUERIES.REG_PowerShellVersion detected is {0}", sVersion);
                                        }

                                        if (!string.IsNullOrEmpty(sVersion))
                                        {
                                            Dictionary<string, string> OsfeatureData;
                                            OsfeatureData = new Dictionary<string, string>();
                                            CimHelper.AddDataValue(OsfeatureData, "pkey", "PowerShellVersion");
                                            CimHelper.AddDataValue(OsfeatureData, "pvalue", sVersion);
                                            alOsfeature.Add(OsfeatureData);
                                            break;
                                        }
                                    }
                                }

                            }
                            catch (Exception exp)
                            {
                                if (logger.IsErrorEnabled)
                                {
                                    logger.ErrorFormat("PrepareData: Collect PowerShellVersion failed. Exception: {0}", exp);
                                }
                            }
                        }

                        // add the powershell snapin


                        try
                        {
                            // Each installed snap-in adds one row keyed by its name. The snap-in
                            // collection has its own try, so its failure does not stop the AMP or
                            // .NET rows that follow.
                            Dictionary<string, string> psSnapins = InstalledPSSnapins();
                            foreach (var snapin in psSnapins)
                            {
                                if (logger.IsDebugEnabled)
                                {
                                    logger.DebugFormat("PrepareData: {0} detected is {1}", snapin.Key, snapin.Value);
                                }
                                Dictionary<string, string> OsfeatureData;
                                OsfeatureData = new Dictionary<string, string>();
                                CimHelper.AddDataValue(OsfeatureData, "pkey", snapin.Key);
                                CimHelper.AddDataValue(OsfeatureData, "pvalue", snapin.Value);
                                alOsfeature.Add(OsfeatureData);
                            }
                        }
                        catch (Exception exp)
                        {
                            if (logger.IsErrorEnabled)
                            {
                                logger.ErrorFormat("PrepareData: CollectedPSSnapinAndModules failed. Exception: {0}", exp);
                            }
                        }

                        // added the supported AMP CAPABILITIES


                        try
                        {
                           
                            // The supported AMP capabilities are added as pkey/pvalue rows in the
                            // same way, under their own try.
                            Dictionary<string, string> ampAbilities = SupportedAMPCapabilities();
                            foreach (var ampAbility in ampAbilities)
                            {
                                if (logger.IsDebugEnabled)
                                {
                                    logger.DebugFormat("PrepareData: {0} detected is {1}", ampAbility.Key, ampAbility.Value);
                                }
                                Dictionary<string, string> OsfeatureData;
                                OsfeatureData = new Dictionary<string, string>();
                                CimHelper.AddDataValue(OsfeatureData, "pkey", ampAbility.Key);
                                CimHelper.AddDataValue(OsfeatureData, "pvalue", ampAbility.Value);
                                alOsfeature.Add(OsfeatureData);
                            }
                        }
                        catch (Exception exp)
                        {
                            if (logger.IsErrorEnabled)
                            {
                                logger.ErrorFormat("PrepareData: SupportedAMPCapabilities failed. Exception: {0}", exp);
                            }
                        }

                        //added the .Net framwork versions.
                        try
                        {
                            InstalledDotNetVersions();
                            // Each .NET version pair becomes one feature row. A failure here
                            // leaves out only the .NET rows, and the other features collected
                            // above are still emitted.
                            Dictionary<string, string> dotNetVersions = InstalledDotNetVersions();
                            foreach (var dotNetversions in dotNetVersions)
                            {
                                if (logger.IsDebugEnabled)
                                {
                                    logger.DebugFormat("PrepareData: {0} detected is {1}", dotNetversions.Key, dotNetversions.Value);
                                }
                                Dictionary<string, string> OsfeatureData;
                                OsfeatureData = new Dictionary<string, string>();
                                CimHelper.AddDataValue(OsfeatureData, "pkey", dotNetversions.Key);
                                CimHelper.AddDataValue(OsfeatureData, "pvalue", dotNetversions.Value);
                                alOsfeature.Add(OsfeatureData);
                            }

                        }
                        catch (Exception exp)
                        {
                            if (logger.IsErrorEnabled)
                            {
                                logger.ErrorFormat("PrepareData: CollectedDotNetVersions failed. Exception: {0}", exp);
                            }
                        }

				        // added the osfeatures table
				        CimHelper.AddCimDataTable(tCims, "osfeatures", OsfeaturesmKeys.FIELDS, OsfeaturesmKeys.KEYS, alOsfeature.ToArray());

                    }
                    //----------------------------------------------------------
                    // Shadow protect discovery and update preference if possible

                    if (ApplianceConfig.Instance.DeployType == ApplianceConfig.AgentDeployType.EMBEDDED_ACCESS_ME)
                    {
                        // ShadowProtect detection runs only for the EMBEDDED_ACCESS_ME deploy
                        // type. Its integer result chooses between logging an error state and
                        // turning the script flag on.
                        int ret = runShadowProtectDiscovery();

                        // Either of the two error exit codes means ShadowProtect cannot be run.
                        // The code only logs, and the runShadowProtectScript setting is left
                        // unchanged.
                        if ((ShadowProtectComObjectDoesNotExistExitCode == ret) || (ShadowProtectUnexpectedErrorExitCode == ret))
                        {
                            // An error result while the flag is already true is logged as an
                            // error. With the flag false, the same result is only informational.
                            if (DiscoveryConfig.Instance.runShadowProtectScript)
                            {
                                if (logger.IsErrorEnabled)
                                {
                                    logger.ErrorFormat("FormatWMIData: runShadowProtectScript==true but cannot run: error:{0}", ret);
                                }
                            }
                            else
                            {
                                if (logger.IsInfoEnabled)
                                {
                                    logger.InfoFormat("FormatWMIData: runShadowProtectScript==false: status:{0}", ret);
                                }
                            }
                        }
                        else
                        {
                            // Any other result counts as ShadowProtect being present. The flag is
                            // turned on only when it is off and not marked read-only, and this
                            // code never turns it off.
                            if (!DiscoveryConfig.Instance.runShadowProtectScript)
                            {
                                if (!DiscoveryConfig.Instance.runShadowProtectScriptReadOnly)
                                {
                                    // The flag change is saved straight away, so it persists for
                                    // later runs and is not limited to this scan.
                                    DiscoveryConfig.Instance.runShadowProtectScript = true;
                                    DiscoveryConfig.Instance.Save();
                                    if (logger.IsWarnEnabled)
                                    {
                                        logger.Warn("FormatWMIData: ShadowProtect discovered: setting runShadowProtectScript==true");
                                    }
                                }
                                else
                                {
                                    if (logger.IsWarnEnabled)
                                    {
                                        logger.Warn("FormatWMIData: ShadowProtect discovered: not setting runShadowProtectScript==true because runShadowProtectScriptReadOnly==true");
                                    }
                                }
                            }
                            else
                            {
                                if (logger.IsInfoEnabled)
                                {
                                    logger.Info("FormatWMIData: ShadowProtect was discovered and is runnable");
                                }
                            }
                        }
                    }
                    //----------------------------------------------------------
                    //-----------------------------------------------------------------
                    // teamviewer
                    if (wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.REG_UninstallTeamViewer))
                    {
                        ArrayList alWtD;

                        // TeamViewer rows fill alData_TeamViewer, which is emitted at the end only
                        // when a REG_Uninstall entry is also present.
                        alWtD = (ArrayList)wmiResults[NALADWmiProbe.WMI_QUERIES.REG_UninstallTeamViewer];
                        if (alWtD != null)
                        {
                            idx = 0;
                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("PrepareData: WMI_QUERIES.REG_UninstallTeamViewer({0})", alWtD.Count);
                            }

                            foreach (Dictionary<string, string> ht in alWtD)
                            {
                                idx++;
                                try
                                {

                                    // Only rows with a TeamViewer id are kept. The version is
                                    // copied alongside the id, possibly empty.
                                    if (!String.IsNullOrEmpty(ht["id"]))
                                    {
                                        Dictionary<string, string> htTeamViewer;
                                        htTeamViewer = new Dictionary<string, string>();
                                        CimHelper.AddDataValue(htTeamViewer, "version", ht["version"]);
                                        CimHelper.AddDataValue(htTeamViewer, "id", ht["id"]);
                                        alData_TeamViewer.Add(htTeamViewer);
                                    }
                                }
                                catch (Exception exp)
                                {
                                    if (logger.IsErrorEnabled)
                                    {
                                        logger.ErrorFormat("PrepareData: WMI_QUERIES.REG_UninstallTeamViewer, Exception: ({0}) Exception {1}", exp.ToString(), idx);
                                    }
                                }
                            }
                        }
                    }

                    // sql command for data dump
                    if (wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.REG_SQLInstanceAndWMIClasses))
                    {
                        ArrayList alWtD;
                        // Every SQL instance row is copied into a new dictionary, one AddDataValue
                        // per key, so whatever properties the probe returned pass through
                        // unchanged.
                        alWtD = (ArrayList)wmiResults[NALADWmiProbe.WMI_QUERIES.REG_SQLInstanceAndWMIClasses];
                        if (alWtD != null)
                        {
                            idx = 0;
                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("PrepareData: WMI_QUERIES.REG_SQLInstanceAndWMIClasses({0})", alWtD.Count);
                            }

                            foreach (Dictionary<string, string> ht in alWtD)
                            {
                                idx++;
                                try
                                {
                                    Dictionary<string, string> htSQLWMI;
                                    htSQLWMI = new Dictionary<string, string>();
                                    // No fields are filtered or renamed here. The keys of the
                                    // sql_wmi_commands table depend entirely on what the probe put
                                    // in each row.
                                    foreach (KeyValuePair<string, string> kvp in ht)
                                    {
                                        CimHelper.AddDataValue(htSQLWMI, kvp.Key, kvp.Value);
                                    }
                                    alData_SQLInstance.Add(htSQLWMI);
                                }
                                catch (Exception exp)
                                {
                                    if (logger.IsErrorEnabled)
                                    {
                                        logger.ErrorFormat("PrepareData: WMI_QUERIES.REG_SQLInstanceAndWMIClasses, Exception: ({0}) Exception {1}", exp.ToString(), idx);
                                    }
                                }
                            }
                        }
                    }


                    // hyper V guest
                    if (wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.WQL_MSVM_Computersystem))
                    {
                        ArrayList alResult;
                        // Hyper-V virtual machine rows become hyperv_guest rows. The host's own
                        // entry is recognised by its caption and skipped.
                        alResult = (ArrayList)wmiResults[NALADWmiProbe.WMI_QUERIES.WQL_MSVM_Computersystem];
                        if (alResult != null)
                        {
                            idx = 0;

                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("PrepareData: WQL_MSVM_Computersystem ({0})", alResult.Count);

                            }

                            foreach (Dictionary<string, string> ht in alResult)
                            {
                                idx++;
                                try
                                {
                                    Dictionary<string, string> htHyperVGuest;
                                    htHyperVGuest = new Dictionary<string, string>();

                                    // There are children and self entities in the MSVM_COMPUTERSYSTEM WMI class.
                                    // The self entity has a Caption attribute property of “Hosting Computer System”. The children has Caption IS NOT EQUAL TO “Hosting Computer System”.

                                    if (string.Compare(ht["Caption"], "Hosting Computer System", StringComparison.OrdinalIgnoreCase) != 0)
                                    {
                                        // ElementName is stored as the guest name. ProcessID is
                                        // added only when it is non-empty.
                                        CimHelper.AddDataValue(htHyperVGuest, "guestname", ht["ElementName"]);
                                        if (!string.IsNullOrEmpty(ht["ProcessID"]))
                                        {
                                            CimHelper.AddDataValue(htHyperVGuest, "processID", ht["ProcessID"]);
                                        }

                                        // install date
                                        string sInstallDate;
                                        sInstallDate = ht["InstallDate"];
                                        if (!string.IsNullOrEmpty(sInstallDate))
                                        {
                                            // Only the first 14 characters, the year-to-second
                                            // digits of the DMTF value, are kept. A shorter value
                                            // makes Substring throw, which drops the whole guest
                                            // row through the catch.
                                            sInstallDate = sInstallDate.Substring(0, 14); // strip the +++
                                            DateTime valuistation;
                                            // Those 14 digits are parsed exactly as yyyyMMddHHmmss
                                            // and rewritten as yyyy-MM-dd HH:mm:ss. Any offset
                                            // after the digits is ignored.
                                            valuistation = System.DateTime.ParseExact(sInstallDate, "yyyyMMddHHmmss", CultureInfo.CurrentCulture);
                                            sInstallDate = valuistation.ToString("yyyy-MM-dd HH:mm:ss");
                                            CimHelper.AddDataValue(htHyperVGuest, "installdate", sInstallDate);
                                        }

                                        if (!string.IsNullOrEmpty(ht["EnabledState"]))
                                        {
                                            // The numeric EnabledState code is turned into a
                                            // description by HyperVHelper before it is stored.
                                            CimHelper.AddDataValue(htHyperVGuest, "EnabledState", HyperVHelper.ConvertEnabledStateCodeToDescription(ht["EnabledState"]));
                                        }

                                        if (!string.IsNullOrEmpty(ht["StatusDescriptions"]))
                                        {
                                            char[] charsToTrim = { '\"', '{', '}' };
                                            // Quotes and braces are trimmed only from the two
                                            // ends, so {"OK"} becomes OK while any inner quotes
                                            // stay.
                                            string sStatusDescriptions = ht["StatusDescriptions"].Trim(charsToTrim);
                                            CimHelper.AddDataValue(htHyperVGuest, "StatusDescriptions", sStatusDescriptions);
                                        }

                                        // Every guest row records the Hyper-V namespace from
                                        // HyperVHelper. No namespace is taken from the row itself.
                                        CimHelper.AddDataValue(htHyperVGuest, "namespace", HyperVHelper.HyperVNameSpace);

                                        alData_HyperVGuest.Add(htHyperVGuest);
                                    }
                                }
                                catch (Exception exp)
                                {
                                    if (logger.IsErrorEnabled)
                                    {
                                        logger.ErrorFormat("PrepareData: WQL_MSVM_Computersystem, Exception: ({0}) Index: {1}", exp.ToString(), idx);
                                    }
                                }
                            }
                        }
                    }

                    // Application Pool Data
                    if (wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.WQL_Win32_ApplicationPool))
                    {
                        ArrayList alAppPool;
                        // Each application pool becomes a row with its name and current state,
                        // emitted as the application_pool table.
                        alAppPool = (ArrayList)wmiResults[NALADWmiProbe.WMI_QUERIES.WQL_Win32_ApplicationPool];
                        if (alAppPool != null)
                        {
                            idx = 0;
                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Win32_ApplicationPool({0})", alAppPool.Count);
                            }
                            List<Dictionary<string, string>> alDataApppoolData;
                            alDataApppoolData = new List<Dictionary<string, string>>();

                            foreach (Dictionary<string, string> ht in alAppPool)
                            {
                                idx++;
                                try
                                {
                                    Dictionary<string, string> htData_AppPool;
                                    htData_AppPool = new Dictionary<string, string>();
                                    string sAppPoolName;
                                    string sAppPoolState;

                                    sAppPoolName = ht["Name"];
                                    sAppPoolState = ht["CurrentApplicationPoolState"];

                                    // The name and state are stored even when empty. Pools are not
                                    // filtered, unlike the web service and FTP sections.
                                    CimHelper.AddDataValue(htData_AppPool, "name", sAppPoolName);
                                    CimHelper.AddDataValue(htData_AppPool, "poolstate", sAppPoolState);
                                    alDataApppoolData.Add(htData_AppPool);
                                    if (logger.IsDebugEnabled)
                                    {
                                        logger.DebugFormat("alAppPool Name [{0}] CurrentApplicationPoolState [{1}]", sAppPoolName, sAppPoolState);
                                    }
                                }
                                catch (Exception exp)
                                {
                                    if (logger.IsErrorEnabled)
                                    {
                                        logger.ErrorFormat("PrepareData: WMI_QUERIES.WQL_Win32_ApplicationPool record ({0}) Exception {1}", idx, exp.ToString());
                                    }
                                }
                            }
                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("ApplicationPool AddCimDataTable size [{0}]", alDataApppoolData.Count);
                            }
                            CimHelper.AddCimDataTable(tCims, "application_pool", ApplicationPool.FIELDS, ApplicationPool.KEYS, alDataApppoolData.ToArray());
                        }
                    }

                    // Web Service Data
                    if (wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.WQL_Win32_WebService))
                    {
                        ArrayList alData;
                        // Each web service becomes a webservice row. It is kept even without a
                        // name.
                        alData = (ArrayList)wmiResults[NALADWmiProbe.WMI_QUERIES.WQL_Win32_WebService];
                        if (alData != null)
                        {
                            idx = 0;
                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("PrepareData: WQL_Win32_WebService({0})", alData.Count);
                            }
                            List<Dictionary<string, string>> alDataWebServiceData;
                            alDataWebServiceData = new List<Dictionary<string, string>>();

                            foreach (Dictionary<string, string> ht in alData)
                            {
                                idx++;
                                try
                                {
                                    Dictionary<string, string> htDataWebService;
                                    htDataWebService = new Dictionary<string, string>();
                                    string sName;
                                    string sDesc;

                                    sName = ht["Name"];
                                    sDesc = ht["Description"];
                                    // A missing description is replaced by the literal
                                    // "description", so the field is never blank.
                                    if (string.IsNullOrEmpty(sDesc))
                                    {
                                        sDesc = "description";
                                    }
                                    if (logger.IsDebugEnabled)
                                    {
                                        logger.DebugFormat("WebService Name[{0}] Description[{1}]", sName, sDesc);
                                    }
                                    CimHelper.AddDataValue(htDataWebService, "name", sName);
                                    CimHelper.AddDataValue(htDataWebService, "description", sDesc);
                                    alDataWebServiceData.Add(htDataWebService);
                                }
                                catch (Exception exp)
                                {
                                    if (logger.IsErrorEnabled)
                                    {
                                        logger.ErrorFormat("PrepareData: WMI_QUERIES.WQL_Win32_WebService record ({0}) Exception {1}", idx, exp.ToString());
                                    }
                                }
                            }
                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("WebService AddCimDataTable size [{0}]", alDataWebServiceData.Count);
                            }
                            CimHelper.AddCimDataTable(tCims, "webservice", WebService.FIELDS, WebService.KEYS, alDataWebServiceData.ToArray());
                        }
                    }
                    // add CWEL provider section
                    List<Dictionary<string, string>> alData_CWELProviderSection=discoverCWELProviders();

                    // CWEL providers are discovered directly, not from the WMI results. The table
                    // is added only when discovery returned at least one row.
                    if (alData_CWELProviderSection !=null && alData_CWELProviderSection.Count>0)
                    {
                        CimHelper.AddCimDataTable(tCims, "cwelprovider", CWELProviderKeys.FIELDS, CWELProviderKeys.KEYS, alData_CWELProviderSection.ToArray());
                    }

                    // SMART status
                    if (wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.WQL_Win32_Smart))
                    {
                        ArrayList alData;
                        // SMART rows copy InstanceName as drivename and Active as status, and are
                        // emitted as smart_status.
                        alData = (ArrayList)wmiResults[NALADWmiProbe.WMI_QUERIES.WQL_Win32_Smart];
                        if (alData != null)
                        {
                            idx = 0;
                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("PrepareData: WQL_Win32_Smart({0})", alData.Count);
                            }
                            List<Dictionary<string, string>> alDataSmartStatus;
                            alDataSmartStatus = new List<Dictionary<string, string>>();

                            foreach (Dictionary<string, string> ht in alData)
                            {
                                idx++;
                                try
                                {
                                    Dictionary<string, string> htDataSmart;
                                    htDataSmart = new Dictionary<string, string>();
                                    string sInstanseName;
                                    string sStatus;

                                    sInstanseName = ht["InstanceName"];
                                    sStatus = ht["Active"];
                                    if (logger.IsDebugEnabled)
                                    {
                                        logger.DebugFormat("Smart InstanceName[{0}] Active[{1}]", sInstanseName, sStatus);
                                    }
                                    CimHelper.AddDataValue(htDataSmart, "drivename", sInstanseName);
                                    CimHelper.AddDataValue(htDataSmart, "status", sStatus);
                                    alDataSmartStatus.Add(htDataSmart);
                                }
                                catch (Exception exp)
                                {
                                    if (logger.IsErrorEnabled)
                                    {
                                        logger.ErrorFormat("PrepareData: WMI_QUERIES.WQL_Win32_Smart record ({0}) Exception {1}", idx, exp.ToString());
                                    }
                                }
                            }
                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("SMART AddCimDataTable size [{0}]", alDataSmartStatus.Count);
                            }
                            CimHelper.AddCimDataTable(tCims, "smart_status", SMART.FIELDS, SMART.KEYS, alDataSmartStatus.ToArray());
                        }
                    }

					// Windows_Backup
					// we call runVeeamPowershellDiscoveryScript first
					Boolean PowerShellscriptSuccess = false;
					if (logger.IsDebugEnabled)
					{
						logger.DebugFormat("Staring runVeeamPowershellDiscoveryScript  veeamExists: [{0}]", PowerShellscriptSuccess);
					}
					// The Veeam discovery script has to run first, because its success flag is
					// passed into populateVeeamtable.
					runVeeamPowershellDiscoveryScript(out PowerShellscriptSuccess);

					if (logger.IsDebugEnabled)
					{
						logger.DebugFormat("Ending runVeeamPowershellDiscoveryScript  veeamExists: [{0}]", PowerShellscriptSuccess);
					}
					Boolean VeeamFound = false;
					if (logger.IsDebugEnabled)
					{
						logger.DebugFormat("Staring populateVeeamtable  VeeamFound: [{0}]", VeeamFound);
					}
					List<Dictionary<string, string>> alDataVeeamJobs = null;
					// populateVeeamtable reports through VeeamFound whether jobs exist, and
					// returns the job rows through alDataVeeamJobs.
					populateVeeamtable(PowerShellscriptSuccess, out VeeamFound, out alDataVeeamJobs);
					if (logger.IsDebugEnabled)
					{
						logger.DebugFormat("Ending populateVeeamtable  VeeamFound: [{0}]", VeeamFound);
					}

					// The veeamjobs table is added only when Veeam was found. The list is passed
					// as it is, without ToArray.
					if (VeeamFound)
					{
						CimHelper.AddCimDataTable(tCims, "veeamjobs", VeeamJobs.FIELDS, VeeamJobs.KEYS, alDataVeeamJobs);
					}

					Boolean WindowsbackupsSuccess = false;
					if (logger.IsDebugEnabled)
					{
						logger.DebugFormat("Staring runWidnowsbackupDiscoveryScript  backupExists: [{0}]", WindowsbackupsSuccess);
					}
					// The Windows backup script runs before its table is populated, for the same
					// reason as Veeam: its success flag feeds populateWindowsBackuptable.
					runWidnowsbackupDiscoveryScript(out WindowsbackupsSuccess);

					if (logger.IsDebugEnabled)
					{
						logger.DebugFormat("Ending runWidnowsbackupDiscoveryScript  backupExists: [{0}]", WindowsbackupsSuccess);
					}
					Boolean BackupFound = false;
					if (logger.IsDebugEnabled)
					{
						logger.DebugFormat("Staring populateWindowsBackuptable  BackupFound: [{0}]", BackupFound);
					}
					List<Dictionary<string, string>> alDataWindowsbackup = null;
					populateWindowsBackuptable(WindowsbackupsSuccess, out BackupFound, out alDataWindowsbackup);
					if (logger.IsDebugEnabled)
					{
						logger.DebugFormat("Ending populateWindowsBackuptable  BackupFound: [{0}]", BackupFound);
					}

					// The Windowsbackup table is added only when backups were found.
					if (BackupFound)
					{
						CimHelper.AddCimDataTable(tCims, "Windowsbackup", WindowsBackup.FIELDS, WindowsBackup.KEYS, alDataWindowsbackup);
					}

                    // Windows_FTP Data
                    if (wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.WQL_Win32_Ftp))
                    {
                        ArrayList alData;
                        // FTP rows are kept only when they have both a name and a description.
                        alData = (ArrayList)wmiResults[NALADWmiProbe.WMI_QUERIES.WQL_Win32_Ftp];
                        if (alData != null)
                        {
                            idx = 0;
                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Win32_Ftp({0})", alData.Count);
                            }
                            List<Dictionary<string, string>> alDataFTPData;
                            alDataFTPData = new List<Dictionary<string, string>>();

                            foreach (Dictionary<string, string> ht in alData)
                            {
                                idx++;
                                try
                                {
                                    string sName;
                                    string sDesc;

                                    sName = ht["Name"];
                                    sDesc = ht["Description"];
                                    // An entry missing either value is skipped quietly.
                                    if (!string.IsNullOrEmpty(sName) && !string.IsNullOrEmpty(sDesc))
                                    {
                                        Dictionary<string, string> htDataFTP;
                                        htDataFTP = new Dictionary<string, string>();
                                        CimHelper.AddDataValue(htDataFTP, "name", sName);
                                        CimHelper.AddDataValue(htDataFTP, "description", sDesc);
                                        alDataFTPData.Add(htDataFTP);
                                    }
                                }
                                catch (Exception exp)
                                {
                                    if (logger.IsErrorEnabled)
                                    {
                                        logger.ErrorFormat("PrepareData: WMI_QUERIES.WQL_Win32_Ftp record ({0}) Exception {1}", idx, exp.ToString());
                                    }
                                }
                            }
                            CimHelper.AddCimDataTable(tCims, "windows_ftp", WindowsFTP.FIELDS, WindowsFTP.KEYS, alDataFTPData.ToArray());
                        }
                    }

                    // Windows_MicrosoftFTP Data
                    if (wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.WQL_Win32_MicrosoftFtp))
                    {
                        ArrayList alData;
                        // Microsoft FTP rows need only a name. The description is copied even when
                        // it is empty.
                        alData = (ArrayList)wmiResults[NALADWmiProbe.WMI_QUERIES.WQL_Win32_MicrosoftFtp];
                        if (alData != null)
                        {
                            idx = 0;
                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Win32_MicrosoftFtp({0})", alData.Count);
                            }
                            List<Dictionary<string, string>> alDataMSFTPData;
                            alDataMSFTPData = new List<Dictionary<string, string>>();

                            foreach (Dictionary<string, string> ht in alData)
                            {
                                idx++;
                                try
                                {
                                    string sName;
                                    string sDesc;

                                    sName = ht["Name"];
                                    sDesc = ht["Description"];
                                    if (!string.IsNullOrEmpty(sName))
                                    {
                                        Dictionary<string, string> htDataMSFTP;
                                        htDataMSFTP = new Dictionary<string, string>();
                                        CimHelper.AddDataValue(htDataMSFTP, "name", sName);
                                        CimHelper.AddDataValue(htDataMSFTP, "description", sDesc);
                                        alDataMSFTPData.Add(htDataMSFTP);
                                    }
                                }
                                catch (Exception exp)
                                {
                                    if (logger.IsErrorEnabled)
                                    {
                                        logger.ErrorFormat("PrepareData: WMI_QUERIES.WQL_Win32_MicrosoftFtp record ({0}) Exception {1}", idx, exp.ToString());
                                    }
                                }
                            }
                            CimHelper.AddCimDataTable(tCims, "windows_microsoftftp", WindowsMicrosoftFTP.FIELDS, WindowsMicrosoftFTP.KEYS, alDataMSFTPData.ToArray());
                        }
                    }

                    // Windows_DNS Data
                    if (wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.WQL_Win32_DNS))
                    {
                        ArrayList alData;
                        // DNS rows carry only the name, and rows without one are dropped.
                        alData = (ArrayList)wmiResults[NALADWmiProbe.WMI_QUERIES.WQL_Win32_DNS];
                        if (alData != null)
                        {
                            idx = 0;
                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Win32_DNS({0})", alData.Count);
                            }
                            List<Dictionary<string, string>> alDataDNSData;
                            alDataDNSData = new List<Dictionary<string, string>>();

                            foreach (Dictionary<string, string> ht in alData)
                            {
                                idx++;
                                try
                                {
                                    string sName;
                                    
                                    sName = ht["Name"];
                                    if (!string.IsNullOrEmpty(sName))
                                    {
                                        Dictionary<string, string> htDataMSDNS;
                                        htDataMSDNS = new Dictionary<string, string>();
                                        CimHelper.AddDataValue(htDataMSDNS, "name", sName);
                                        alDataDNSData.Add(htDataMSDNS);
                                    }
                                }
                                catch (Exception exp)
                                {
                                    if (logger.IsErrorEnabled)
                                    {
                                        logger.ErrorFormat("PrepareData: WMI_QUERIES.WQL_Win32_DNS record ({0}) Exception {1}", idx, exp.ToString());
                                    }
                                }
                            }
                            CimHelper.AddCimDataTable(tCims, "windows_dns", WindowsDNS.FIELDS, WindowsDNS.KEYS, alDataDNSData.ToArray());
                        }
                    }

                    // Windows_DHCP Data
                    if (wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.WQL_Win32_DHCP))
                    {
                        ArrayList alData;
                        // DHCP rows need both a name and a description, like the FTP section.
                        alData = (ArrayList)wmiResults[NALADWmiProbe.WMI_QUERIES.WQL_Win32_DHCP];
                        if (alData != null)
                        {
                            idx = 0;
                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Win32_DHCP({0})", alData.Count);
                            }
                            List<Dictionary<string, string>> alDataDHCPData;
                            alDataDHCPData = new List<Dictionary<string, string>>();

                            foreach (Dictionary<string, string> ht in alData)
                            {
                                idx++;
                                try
                                {
                                    string sName;
                                    string sDesc;

                                    sName = ht["Name"];
                                    sDesc = ht["Description"];
                                    if (!string.IsNullOrEmpty(sName) && !string.IsNullOrEmpty(sDesc))
                                    {
                                        Dictionary<string, string> htDataDHCP;
                                        htDataDHCP = new Dictionary<string, string>();
                                        CimHelper.AddDataValue(htDataDHCP, "name", sName);
                                        CimHelper.AddDataValue(htDataDHCP, "description", sDesc);
                                        alDataDHCPData.Add(htDataDHCP);
                                    }
                                }
                                catch (Exception exp)
                                {
                                    if (logger.IsErrorEnabled)
                                    {
                                        logger.ErrorFormat("PrepareData: WMI_QUERIES.WQL_Win32_DHCP record ({0}) Exception {1}", idx, exp.ToString());
                                    }
                                }
                            }
                            CimHelper.AddCimDataTable(tCims, "windows_dhcp", WindowsDHCP.FIELDS, WindowsDHCP.KEYS, alDataDHCPData.ToArray());
                        }
                    }

                    // Windows_ClusterGroup Data
                    if (wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.WQL_Win32_ClusterGroup))
                    {
                        ArrayList alData;
                        // Cluster groups, networks, nodes and clock-drift entries each produce a
                        // one-field name table. Rows without a name are dropped.
                        alData = (ArrayList)wmiResults[NALADWmiProbe.WMI_QUERIES.WQL_Win32_ClusterGroup];
                        if (alData != null)
                        {
                            idx = 0;
                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Win32_ClusterGroup({0})", alData.Count);
                            }
                            List<Dictionary<string, string>> alDataClusterGroupData;
                            alDataClusterGroupData = new List<Dictionary<string, string>>();

                            foreach (Dictionary<string, string> ht in alData)
                            {
                                idx++;
                                try
                                {
                                    string sName;
                                    sName = ht["Name"];
                                    if (!string.IsNullOrEmpty(sName))
                                    {
                                        Dictionary<string, string> htDataClusterGroup;
                                        htDataClusterGroup = new Dictionary<string, string>();
                                        CimHelper.AddDataValue(htDataClusterGroup, "name", sName);
                                        alDataClusterGroupData.Add(htDataClusterGroup);
                                    }
                                }
                                catch (Exception exp)
                                {
                                    if (logger.IsErrorEnabled)
                                    {
                                        logger.ErrorFormat("PrepareData: WMI_QUERIES.WQL_Win32_ClusterGroup record ({0}) Exception {1}", idx, exp.ToString());
                                    }
                                }
                            }
                            CimHelper.AddCimDataTable(tCims, "windows_clustergroup", WindowsClusterGroup.FIELDS, WindowsClusterGroup.KEYS, alDataClusterGroupData.ToArray());
                        }
                    }

                    // Windows_ClusterNetworkInterface Data
                    if (wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.WQL_Win32_ClusterNetworkInterface))
                    {
                        ArrayList alData;
                        alData = (ArrayList)wmiResults[NALADWmiProbe.WMI_QUERIES.WQL_Win32_ClusterNetworkInterface];
                        if (alData != null)
                        {
                            idx = 0;
                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Win32_ClusterNetworkInterface({0})", alData.Count);
                            }
                            List<Dictionary<string, string>> alDataClusterNetworkInterfaceData;
                            alDataClusterNetworkInterfaceData = new List<Dictionary<string, string>>();

                            foreach (Dictionary<string, string> ht in alData)
                            {
                                idx++;
                                try
                                {
                                    string sName;
                                    // For cluster network interfaces, the SystemName property is
                                    // stored as name, not the interface Name.
                                    sName = ht["SystemName"];
                                    if (!string.IsNullOrEmpty(sName))
                                    {
                                        Dictionary<string, string> htDataClusterNetworkInterface;
                                        htDataClusterNetworkInterface = new Dictionary<string, string>();
                                        CimHelper.AddDataValue(htDataClusterNetworkInterface, "name", sName);
                                        alDataClusterNetworkInterfaceData.Add(htDataClusterNetworkInterface);
                                    }
                                }
                                catch (Exception exp)
                                {
                                    if (logger.IsErrorEnabled)
                                    {
                                        logger.ErrorFormat("PrepareData: WMI_QUERIES.WQL_Win32_ClusterNetworkInterface record ({0}) Exception {1}", idx, exp.ToString());
                                    }
                                }
                            }
                            CimHelper.AddCimDataTable(tCims, "windows_clusternetworkinterface", WindowsClusterNetworkInterface.FIELDS, WindowsClusterNetworkInterface.KEYS, alDataClusterNetworkInterfaceData.ToArray());
                        }
                    }

                    // Windows_ClusterNetwork Data
                    if (wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.WQL_Win32_ClusterNetwork))
                    {
                        ArrayList alData;
                        // Cluster networks are emitted as windows_clusternetwork. The debug and
                        // error text here is shared with the cluster-group section.
                        alData = (ArrayList)wmiResults[NALADWmiProbe.WMI_QUERIES.WQL_Win32_ClusterNetwork];
                        if (alData != null)
                        {
                            idx = 0;
                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Win32_ClusterGroup({0})", alData.Count);
                            }
                            List<Dictionary<string, string>> alDataClusterNetworkData;
                            alDataClusterNetworkData = new List<Dictionary<string, string>>();

                            foreach (Dictionary<string, string> ht in alData)
                            {
                                idx++;
                                try
                                {
                                    string sName;
                                    sName = ht["Name"];
                                    if (!string.IsNullOrEmpty(sName))
                                    {
                                        Dictionary<string, string> htDataClusterNetwork;
                                        htDataClusterNetwork = new Dictionary<string, string>();
                                        CimHelper.AddDataValue(htDataClusterNetwork, "name", sName);
                                        alDataClusterNetworkData.Add(htDataClusterNetwork);
                                    }
                                }
                                catch (Exception exp)
                                {
                                    if (logger.IsErrorEnabled)
                                    {
                                        logger.ErrorFormat("PrepareData: WMI_QUERIES.WQL_Win32_ClusterGroup record ({0}) Exception {1}", idx, exp.ToString());
                                    }
                                }
                            }
                            CimHelper.AddCimDataTable(tCims, "windows_clusternetwork", WindowsClusterNetwork.FIELDS, WindowsClusterNetwork.KEYS, alDataClusterNetworkData.ToArray());
                        }
                    }

                    // Windows_ClusterNode Data
                    if (wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.WQL_Win32_ClusterNodes))
                    {
                        ArrayList alData;
                        // Each cluster node with a name becomes one windows_clusternode row.
                        alData = (ArrayList)wmiResults[NALADWmiProbe.WMI_QUERIES.WQL_Win32_ClusterNodes];
                        if (alData != null)
                        {
                            idx = 0;
                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Win32_ClusterNodes({0})", alData.Count);
                            }
                            List<Dictionary<string, string>> alDataClusterNodeData;
                            alDataClusterNodeData = new List<Dictionary<string, string>>();

                            foreach (Dictionary<string, string> ht in alData)
                            {
                                idx++;
                                try
                                {
                                    string sName;
                                    sName = ht["Name"];
                                    if (!string.IsNullOrEmpty(sName))
                                    {
                                        Dictionary<string, string> htDataClusterNode;
                                        htDataClusterNode = new Dictionary<string, string>();
                                        CimHelper.AddDataValue(htDataClusterNode, "name", sName);
                                        alDataClusterNodeData.Add(htDataClusterNode);
                                    }
                                }
                                catch (Exception exp)
                                {
                                    if (logger.IsErrorEnabled)
                                    {
                                        logger.ErrorFormat("PrepareData: WMI_QUERIES.WQL_Win32_ClusterNodes record ({0}) Exception {1}", idx, exp.ToString());
                                    }
                                }
                            }
                            CimHelper.AddCimDataTable(tCims, "windows_clusternode", WindowsClusterNode.FIELDS, WindowsClusterNode.KEYS, alDataClusterNodeData.ToArray());
                        }
                    }

                    // Exchange 2013 & 2010
                    if (wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.WQL_Win32_ExchangeDatabaseName))
                    {
                        ArrayList alExchangeDatabaseNameData;
                        // Exchange database names become windows_exchange rows with fixed name and
                        // description strings.
                        alExchangeDatabaseNameData = (ArrayList)wmiResults[NALADWmiProbe.WMI_QUERIES.WQL_Win32_ExchangeDatabaseName];
                        if (alExchangeDatabaseNameData != null)
                        {
                            idx = 0;

                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Win32_ExchangeDatabaseName count [{0}]", alExchangeDatabaseNameData.Count);
                            }

                            List<Dictionary<string, string>> alData_Exchange;
                            alData_Exchange = new List<Dictionary<string, string>>();

                            foreach (Dictionary<string, string> ht in alExchangeDatabaseNameData)
                            {
                                idx++;
                                try
                                {
                                    string sExch2013Name;
                                    // The constant name "exch2013" and the constant description
                                    // "databasenamedesc" are written for every database, whatever
                                    // the source data says.
                                    sExch2013Name = "exch2013";
                                    string sDatabaseName;
                                    sDatabaseName = ht["Name"];
                                    string sDesc;
                                    sDesc = "databasenamedesc";
                                    if (!string.IsNullOrEmpty(sDatabaseName))
                                    {
                                        Dictionary<string, string> htData_Exchange;
                                        htData_Exchange = new Dictionary<string, string>();

                                        CimHelper.AddDataValue(htData_Exchange, "name", sExch2013Name);
                                        CimHelper.AddDataValue(htData_Exchange, "databasename", sDatabaseName);
                                        // The instance is left as an empty string on name rows.
                                        // Instance rows below leave databasename empty the other
                                        // way round.
                                        CimHelper.AddDataValue(htData_Exchange, "databaseinstance", "");
                                        CimHelper.AddDataValue(htData_Exchange, "description", sDesc);
                                        alData_Exchange.Add(htData_Exchange);
                                        if (logger.IsDebugEnabled)
                                        {
                                            logger.DebugFormat("Exchange 2013  databaseName [{0}]", sDatabaseName);
                                        }
                                    }
                                }
                                catch (Exception exp)
                                {
                                    if (logger.IsErrorEnabled)
                                    {
                                        logger.ErrorFormat("PrepareData: WMI_QUERIES.WQL_Win32_ExchangeDatabaseName record ({0}) Exception {1}", idx, exp.ToString());
                                    }
                                }
                            }
                            // When both Exchange entries are present, a second windows_exchange
                            // table is added after this one, by the instance section.
                            CimHelper.AddCimDataTable(tCims, "windows_exchange", Windows_Exchange.FIELDS, Windows_Exchange.KEYS, alData_Exchange.ToArray());
                        }
                    }

                    // Exchange 2013
                    if (wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.WQL_Win32_ExchangeDatabaseInstance))
                    {
                        ArrayList alExchangeDatabaseInstanceData;
                        // Database instance rows have no name field and use the constant
                        // description "databaseinstancedesc".
                        alExchangeDatabaseInstanceData = (ArrayList)wmiResults[NALADWmiProbe.WMI_QUERIES.WQL_Win32_ExchangeDatabaseInstance];
                        if (alExchangeDatabaseInstanceData != null)
                        {
                            idx = 0;
                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Win32_ExchangeDatabaseInstance({0})", alExchangeDatabaseInstanceData.Count);
                            }
                            List<Dictionary<string, string>> alData_Exchange;
                            alData_Exchange = new List<Dictionary<string, string>>();

                            foreach (Dictionary<string, string> ht in alExchangeDatabaseInstanceData)
                            {
                                idx++;
                                try
                                {
                                    string sDatabaseInstance;
                                    sDatabaseInstance = ht["Name"];
                                    string sDesc;
                                    sDesc = "databaseinstancedesc";
                                    if (!string.IsNullOrEmpty(sDatabaseInstance))
                                    {
                                        Dictionary<string, string> htData_Exchange;
                                        htData_Exchange = new Dictionary<string, string>();

                                        CimHelper.AddDataValue(htData_Exchange, "databasename", "");
                                        CimHelper.AddDataValue(htData_Exchange, "databaseinstance", sDatabaseInstance);
                                        CimHelper.AddDataValue(htData_Exchange, "description", sDesc);
                                        alData_Exchange.Add(htData_Exchange);
                                        if (logger.IsDebugEnabled)
                                        {
                                            logger.DebugFormat("Exchange 2013  databaseInstance [{0}]", sDatabaseInstance);
                                        }
                                    }
                                }
                                catch (Exception exp)
                                {
                                    if (logger.IsErrorEnabled)
                                    {
                                        logger.ErrorFormat("PrepareData: WMI_QUERIES.WQL_Win32_ExchangeDatabaseInstance record ({0}) Exception {1}", idx, exp.ToString());
                                    }
                                }
                            }
                            // This adds another windows_exchange table, separate from the
                            // database-name one.
                            CimHelper.AddCimDataTable(tCims, "windows_exchange", Windows_Exchange.FIELDS, Windows_Exchange.KEYS, alData_Exchange.ToArray());
                        }
                    }
                    // Windows_ClockDrift Data
                    if (wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.WQL_Win32_ClockDrift))
                    {
                        ArrayList alData;
                        // Clock drift rows keep only the name. The error text here reuses the
                        // cluster-node label.
                        alData = (ArrayList)wmiResults[NALADWmiProbe.WMI_QUERIES.WQL_Win32_ClockDrift];
                        if (alData != null)
                        {
                            idx = 0;
                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Win32_ClockDrift({0})", alData.Count);
                            }
                            List<Dictionary<string, string>> alClusterClockDriftData;
                            alClusterClockDriftData = new List<Dictionary<string, string>>();

                            foreach (Dictionary<string, string> ht in alData)
                            {
                                idx++;
                                try
                                {
                                    string sName;
                                    sName = ht["Name"];
                                    if (!string.IsNullOrEmpty(sName))
                                    {
                                        Dictionary<string, string> htDataClockDrift;
                                        htDataClockDrift = new Dictionary<string, string>();
                                        CimHelper.AddDataValue(htDataClockDrift, "name", sName);
                                        alClusterClockDriftData.Add(htDataClockDrift);
                                    }
                                }
                                catch (Exception exp)
                                {
                                    if (logger.IsErrorEnabled)
                                    {
                                        logger.ErrorFormat("PrepareData: WMI_QUERIES.WQL_Win32_ClusterNodes record ({0}) Exception {1}", idx, exp.ToString());
                                    }
                                }
                            }
                            CimHelper.AddCimDataTable(tCims, "windows_clockdrift", WindowsClockDrift.FIELDS, WindowsClockDrift.KEYS, alClusterClockDriftData.ToArray());
                        }
                    }

                    // Windows_Lync Data using standard Power shell only asset scanner context type installed state

                    Boolean psscriptSuccess = false;
                    // The Lync result starts as not installed, with empty version and license text
                    // and all roles false.
                    String lyncVersion="";
                    String lyncLicense="";
                    Boolean isFrontbackRole = false;
                    Boolean isEdgeRole = false;
                    Boolean isMediationRole = false;

                    // Call This script even if no installed products is found.

                    if (logger.IsDebugEnabled)
                    {
                        logger.DebugFormat("Staring runLyncPowershellDiscoveryScript.  ");
                    }

                    // Lync detection runs only when m_ps reports PowerShell as ready. Otherwise
                    // the only trace is a debug line.
                    if (m_ps.psReady == true)
                    {
                        // discoverLyncInstallation returns whether Lync is installed, and reports
                        // the license text and the three roles through its out parameters.
                        psscriptSuccess = m_ps.discoverLyncInstallation(out lyncLicense, out isFrontbackRole, out isEdgeRole, out isMediationRole);

                        if (psscriptSuccess == false)
                        {
                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("Lync is not installed. PowerShell returns [{0}]", lyncLicense);
                            }
                        }
                        else // installed.
                        {
                            List<Dictionary<string, string>> alData_Lync;
                            alData_Lync = new List<Dictionary<string, string>>();

                            // With success but a null license string, no Lync row or table is
                            // produced at all.
                            if (lyncLicense != null)
                            {
                                if (logger.IsDebugEnabled)
                                {
                                    logger.DebugFormat("Lync is installed. PowerShell returns [{0}]", lyncLicense);
                                }

                                Dictionary<string, string> htData_Lync;
                                htData_Lync = new Dictionary<string, string>();

                                // Any license text that contains "2013" marks the version as
                                // "2013". Any other text is reported as "unknownVersion".
                                if (lyncLicense.IndexOf("2013") != -1)
                                {
                                    // detected 2013

                                    if (logger.IsDebugEnabled)
                                    {
                                        logger.DebugFormat("Lync version 2013 is detected");
                                    }
                                    lyncVersion = "2013";
                                }
                                else
                                {
                                    if (logger.IsDebugEnabled)
                                    {
                                        logger.DebugFormat("Unknown Lync version.");
                                    }
                                    lyncVersion = "unknownVersion";

                                }

                                CimHelper.AddDataValue(htData_Lync, "name", "Lync");
                                CimHelper.AddDataValue(htData_Lync, "lyncversion", lyncVersion);
                                CimHelper.AddDataValue(htData_Lync, "lynclicense", lyncLicense);




                                if (logger.IsDebugEnabled)
                                {
                                    logger.DebugFormat("Lync is installed. Roles are  isFrontback [{0}]  isEdge [{1}]  isMediation [{2}]", isFrontbackRole, isEdgeRole, isMediationRole);
                                }

                                if (isFrontbackRole)
                                {
                                    //“FrontEnd”  in LYNC SERVER 2010“Standard Edition” in LYNC SERVER  2013
                                    //“Edge” in Lync Server 2010 & 2013.
                                    // both role must be true to go to XMPP.

                                    CimHelper.AddDataValue(htData_Lync, "frontrole", "true");
                                    CimHelper.AddDataValue(htData_Lync, "endrole", "true");

                                }
                                else
                                {
                                    // Without the front-end role, both frontrole and endrole are
                                    // "false", matching the paired "true" values above.
                                    CimHelper.AddDataValue(htData_Lync, "frontrole", "false");
                                    CimHelper.AddDataValue(htData_Lync, "endrole", "false");

                                }

                                // Each role flag is written as the literal "true" or "false",
                                // never as the default bool text.
                                if (isEdgeRole)
                                {
                                    CimHelper.AddDataValue(htData_Lync, "edgerole", "true");
                                }
                                else
                                {
                                    CimHelper.AddDataValue(htData_Lync, "edgerole", "false");
                                }

                                if (isMediationRole)
                                {

                                    CimHelper.AddDataValue(htData_Lync, "mediationrole", "true");
                                }
                                else
                                {
                                    CimHelper.AddDataValue(htData_Lync, "mediationrole", "false");
                                }

                                
                                    try
                                    {
                                        if (logger.IsDebugEnabled)
                                        {
                                            logger.DebugFormat("Adding lync discovery for submission");
                                        }
                                        // The single Lync row goes into a one-element list,
                                        // emitted as the windows_lync table.
                                        alData_Lync.Add(htData_Lync);
                                    }
                                    catch (Exception ex)
                                    {
                                        if (logger.IsDebugEnabled)
                                        {
                                            logger.DebugFormat("Adding lync discovery for submission Exception {0}", ex);
                                        }
                                    }
                                CimHelper.AddCimDataTable(tCims, "windows_lync", WindowsLync.FIELDS, WindowsLync.KEYS, alData_Lync.ToArray());
                            }
                        }
                    }
                    else
                    {
                        if (logger.IsDebugEnabled)
                        {
                            logger.DebugFormat("Powershell is not installed on device. No attempt has been made to test the installation of Lync.");
                        }
                    }
                   
                    // sharepoint
                    if (wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.WQL_MS_SharePoint))
                    {
                        ArrayList alData;
                        // SharePoint rows keep only the name, and unnamed rows are dropped.
                        alData = (ArrayList)wmiResults[NALADWmiProbe.WMI_QUERIES.WQL_MS_SharePoint];
                        if (alData != null)
                        {
                            idx = 0;

                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_MS_SharePoint({0})", alData.Count);
                            }

                            List<Dictionary<string, string>> alDataSharePointData;
                            alDataSharePointData = new List<Dictionary<string, string>>();

                            foreach (Dictionary<string, string> ht in alData)
                            {
                                idx++;
                                try
                                {
                                    string sName;

                                    sName = ht["Name"];
                                    if (!string.IsNullOrEmpty(sName))
                                    {
                                        Dictionary<string, string> htData_MSSP;
                                        htData_MSSP = new Dictionary<string, string>();
                                        CimHelper.AddDataValue(htData_MSSP, "name", sName);
                                        alDataSharePointData.Add(htData_MSSP);
                                    }
                                }
                                catch (Exception exp)
                                {
                                    if (logger.IsErrorEnabled)
                                    {
                                        logger.ErrorFormat("PrepareData: WMI_QUERIES.WQL_MS_SharePoint record ({0}) Exception {1}", idx, exp.ToString());
                                    }
                                }
                            }
                            CimHelper.AddCimDataTable(tCims, "windows_sharepoint", WindowsSharePoint.FIELDS, WindowsSharePoint.KEYS, alDataSharePointData.ToArray());



                        }
                    }

                    // F-Secure Anti-Virus Definition Discovery
                    // root\fsecure namespace , Antivirus class for now we can get the data
                    if (wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.WQL_FSecure))
                    {
                        ArrayList alrResult;
                         
                        // The presence of the F-Secure entry only triggers the discovery. The
                        // definitions themselves are read by a new live query below, not from the
                        // cached rows.
                        alrResult = (ArrayList)wmiResults[NALADWmiProbe.WMI_QUERIES.WQL_FSecure];
                        if (alrResult != null)
                        {
                            idx = 0;
                            // NA release 3.2

                            if (logger.IsDebugEnabled)
                            {
                                logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_FSecure.Count ({0}) API version [{1}]", alrResult.Count, alrResult.ToString());
                            }
                          

                            try
                            {
                                // This queries the root\FSECURE namespace directly for AntiVirus
                                // objects at format time.
                                ManagementObjectSearcher searcher = new ManagementObjectSearcher("root\\FSECURE", "SELECT * FROM AntiVirus");
                                ManagementObjectCollection moc = searcher.Get();
                                    if (logger.IsDebugEnabled)
                                    {
                                        logger.DebugFormat("AVDefinition with size [{0}]", moc.Count);
                                    }
                                    // A separate fsecure_avdef table is added for each AntiVirus
                                    // object returned.
                                    foreach (ManagementObject mo in moc)
                                    {
                                        if (logger.IsDebugEnabled)
                                        {
                                            logger.DebugFormat("AvDefinitionsUpdateTime --> [{0}]",mo["AvDefinitionsUpdateTime"]);
                                        }

                                    ManagementBaseObject[] wmiavdef = null;

                                        // AvDefinitions holds embedded objects. Each one with an
                                        // engineid becomes one definition row.
                                        wmiavdef = (ManagementBaseObject[])mo["AvDefinitions"];

                                        int numOfdef = wmiavdef.Length;

                                        if (logger.IsInfoEnabled)
                                        {
                                            logger.InfoFormat("Discovered F-Secure with number of AVDefinitions is [{0}]", wmiavdef.Length);
                                        }
                                        int j = 0;
                                        List<Dictionary<string, string>> alData_AVDef__NS;
                                        alData_AVDef__NS = new List<Dictionary<string, string>>();

                                        foreach (ManagementBaseObject mbo in wmiavdef)
                                        {
                                            // Definitions without an engineid are skipped but
                                            // still advance the counter j, which is used only in
                                            // the debug message.
                                            if (mbo["engineid"] != null)
                                            {
                                                string engineid = mbo["engineid"].ToString();
                                                string enginename = "";
                                                string engineversion = "";
                                                string updateserialnumber = "";
                                                string updatetime = "";

                                                if (logger.IsInfoEnabled)
                                                {
                                                    logger.InfoFormat("Discovered F-Secure with engineid [{0}]", engineid);
                                                }
                                                Dictionary<string, string> htData_AVDef;
                                                htData_AVDef = new Dictionary<string, string>();
                                                // Missing engine name, version, serial number or
                                                // update time default to empty strings, so every row
                                                // has all five fields.
                                                if (mbo["enginename"] != null)
                                                {
                                                    enginename = mbo["enginename"].ToString();
                                                }
                                                if (logger.IsInfoEnabled)
                                                {
                                                    logger.InfoFormat("Discovered F-Secure with enginename [{0}]", enginename);
                                                }
                                                if (mbo["engineversion"] != null)
                                                {
                                                    engineversion = mbo["engineversion"].ToString();
                                                }
                                                if (logger.IsInfoEnabled)
                                                {
                                                    logger.InfoFormat("Discovered F-Secure with engineversion [{0}]", engineversion);
                                                }
                                                if (mbo["updateserialnumber"] != null)
                                                {
                                                    updateserialnumber = mbo["updateserialnumber"].ToString();
                                                }
                                                if (logger.IsInfoEnabled)
                                                {
                                                    logger.InfoFormat("Discovered F-Secure with updateserialnumber [{0}]", updateserialnumber);
                                                }
                                                if (mbo["updatetime"] != null)
                                                {
                                                    updatetime = mbo["updatetime"].ToString();
                                                }
                                                if (logger.IsInfoEnabled)
                                                {
                                                    logger.InfoFormat("Discovered F-Secure with updatetime [{0}]", updatetime);
                                                }
                                               
                                                

                                                CimHelper.AddDataValue(htData_AVDef, "engineid", engineid);
                                                CimHelper.AddDataValue(htData_AVDef, "enginename", enginename);
                                                CimHelper.AddDataValue(htData_AVDef, "engineversion", engineversion);
                                                CimHelper.AddDataValue(htData_AVDef, "updateserialnumber", updateserialnumber);
                                                CimHelper.AddDataValue(htData_AVDef, "updatetime", updatetime);



                                                alData_AVDef__NS.Add(htData_AVDef);

                                                if (logger.IsDebugEnabled)
                                                {
                                                    logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_FSecure index [{0}] engineid [{1}] enginename [{2}] engineversion [{3}]updateserialnumber [{4}] updatetime [{5}]  ", j, engineid, enginename, engineversion, updateserialnumber, updatetime);
                                                }
                                            }
                                            j++; // incremnet ctr index

                                        }
                                    CimHelper.AddCimDataTable(tCims, "fsecure_avdef", fsecure_avdef.FIELDS, fsecure_avdef.KEYS, alData_AVDef__NS.ToArray());
                                }

                            }
                            catch (ManagementException e)
                            {
                                // Only ManagementException is caught here. Any other exception
                                // leaves this block and reaches the method's outer catch.
                                if (logger.IsDebugEnabled)
                                {
                                    logger.DebugFormat("F-Secure AVDefinition discovery submission Exception {0}", e);
                                }
                            }
                        }
                    }

                   // FormatMSPAData receives the same results and tCims after every other WMI
                   // section has run.
                   FormatMSPAData(wmiResults, tCims);

                    // MSP Product Code
                    T_KeyValuePair result = NcentralAssetTagAgent();
                    // The asset-tag pair is the only thing ever added to tKeyValuePairs here. When
                    // NcentralAssetTagAgent returns null, the list stays empty.
                    if (result != null)
                    {
                        tKeyValuePairs.Add(result);
                    }

                }// end WMI data


                // The QST flag is written as "1" or "0".
                CimHelper.AddDataValue(htData, "qstenabled", bIsQstEnabled ? "1" : "0");
                // The time zone is the agent's local display name, taken from TimeZoneInfo rather
                // than from WMI.
                CimHelper.AddDataValue(htData, "Timezone", TimeZoneInfo.Local.DisplayName);
                // The ComputerSystem table is emitted only here, after every section has had a
                // chance to add fields to htData.
                CimHelper.AddCimDataTable(tCims, "ComputerSystem", ComputerSystemKeys.FIELDS, ComputerSystemKeys.KEYS, htData);


                // if empty the get replaced with ApplianceConfig values

                if (!htOfData.ContainsKey("ReportedOS") || string.IsNullOrEmpty(htOfData["ReportedOS"].Trim()))
                {
                    // A missing or whitespace-only ReportedOS is replaced by the OS name recorded
                    // in ApplianceConfig.
                    CimHelper.AddDataValue(htOfData, "ReportedOS", ApplianceConfig.Instance.AgentOS);
                }


                if (!htOfData.ContainsKey("Version") || string.IsNullOrEmpty(htOfData["Version"].Trim()))
                {
                    // A missing or blank Version is replaced by the runtime's
                    // Environment.OSVersion version string.
                    CimHelper.AddDataValue(htOfData, "Version", Environment.OSVersion.Version.ToString());
                }
                // The OperatingSystem table is emitted after the fallbacks, so it holds the
                // backfilled values.
                CimHelper.AddCimDataTable(tCims, "OperatingSystem", OperatingSystemKeys.FIELDS, OperatingSystemKeys.KEYS, htOfData);





                // added to AlassetManager
                CimHelper.AddCimDataTable(tCims, "NetworkAdapter", NetworkAdapterKeys.FIELDS, NetworkAdapterKeys.KEYS, alData_NetworkAdapter.ToArray());
                // added to AlassetManager
                CimHelper.AddCimDataTable(tCims, "NetworkAdapterConfiguration", NetworkAdapterConfigurationKeys.FIELDS, NetworkAdapterConfigurationKeys.KEYS, alData_NetworkAdapterConfiguration.ToArray());

                //  agent health has been moved to agent_attribute.

                if (wmiResults.ContainsKey(NALADWmiProbe.WMI_QUERIES.REG_Uninstall))
                {
                    // The TeamViewer rows are submitted only when the REG_Uninstall entry exists.
                    // Without it, rows collected from REG_UninstallTeamViewer are not sent.
                    CimHelper.AddCimDataTable(tCims, "teamviewer", TeamViewerKeys.FIELDS, TeamViewerKeys.KEYS, alData_TeamViewer.ToArray());
                }

                // The SQL table is emitted unconditionally, empty when no SQL section data was
                // present.
                CimHelper.AddCimDataTable(tCims, "sql_wmi_commands", SQLInstanceKeys.FIELDS, SQLInstanceKeys.KEYS, alData_SQLInstance.ToArray());
                // The Hyper-V guest table is likewise always emitted, possibly with no rows.
                CimHelper.AddCimDataTable(tCims, "hyperv_guest", HyperVKeys.FIELDS, HyperVKeys.KEYS, alData_HyperVGuest.ToArray());

                // Code-drop results are collected independently of the WMI data. The
                // codedropresults table is added only when there is at least one result.
                List<Dictionary<string, string>> alData_codedropstatus = CodeDrop.CollectCodeDropResults(logger);
                if (alData_codedropstatus != null && alData_codedropstatus.Count > 0)
                {
                    CimHelper.AddCimDataTable(tCims, "codedropresults", CodeDropStatusKeys.FIELDS, CodeDropStatusKeys.KEYS, alData_codedropstatus.ToArray());
                }
            }
            catch (Exception exp)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.Error("PrepareData: T_AssetData marshalling failed", exp);
                }
                // Any exception that reaches this catch makes the whole call report failure, even
                // though tCims may already hold most of the tables.
                return (false);
            }

            // True means formatting reached the end. Individual rows or sections may still have
            // been logged and left out along the way.
            return (true);
        }
    }
    }
