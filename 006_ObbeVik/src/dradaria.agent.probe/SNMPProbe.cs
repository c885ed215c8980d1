/*
 * Collects inventory from one networked device over SNMP. The constructor chooses either version
 * 1/2 community settings or version 3 user settings and builds a single SnmpClientV3Support that
 * every scan shares. Callers run InitialTest to confirm the device answers, then ScanAsset for a
 * full inventory or ScanIMR for interfaces, configured MIBs and RAID controllers. Each Scan method
 * asks the client for a table's row indexes with getIndex, reads more columns at the same index
 * with snmpGet, and returns an ArrayList of string dictionaries. The two aggregators file each
 * successful list in the caller's dictionary under a SNMPQueries key and OR the results together.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;

using dradaria.agent.framework;
using dradaria.agent.module.snmp.v3support;

namespace dradaria.agent.probe
{
    /// <summary>
    /// Keeps no state between scans besides the client, target address and MIB list set by the
    /// constructor, so scans can run in any order after construction. Each scan creates a fresh
    /// output list on every call.
    /// </summary>
    public class NASnmpProbe
    {
        /// <summary>
        /// Shared by all instances. Many messages are built only after checking IsDebugEnabled or
        /// IsErrorEnabled, so their formatting is skipped when those levels are off.
        /// </summary>
        private static readonly AgentLog Logger = new AgentLog(log4net.LogManager.GetLogger(typeof(NASnmpProbe)));

        /// <summary>
        /// Interface table column OIDs. None carries an instance suffix, so each use appends a dot
        /// and the row index; for example strIfDescr with index 3 gives 1.3.6.1.2.1.2.2.1.2.3.
        /// </summary>
        private static string strIfIndex = "1.3.6.1.2.1.2.2.1.1";
        private static string strIfDescr = "1.3.6.1.2.1.2.2.1.2";
        private static string strIfType = "1.3.6.1.2.1.2.2.1.3";
        private static string strIfSpeed = "1.3.6.1.2.1.2.2.1.5";
        private static string strIfPhyAddr = "1.3.6.1.2.1.2.2.1.6";
        private static string strIfAdminStatus = "1.3.6.1.2.1.2.2.1.7";
        private static string strIfOutOctets = "1.3.6.1.2.1.2.2.1.16";
        private static string strIfAlias = "1.3.6.1.2.1.31.1.1.1.18";
        /// <summary>
        /// Column of the IP address table whose row index is the address itself. Walking it yields
        /// dotted IPv4 strings, and getting a cell yields the interface index of that address.
        /// </summary>
        private static string strIpAdEntIfIndex = "1.3.6.1.2.1.4.20.1.2";
        /// <summary>
        /// A scalar that already ends in the .0 instance, so ScanOSInfo reads it without appending
        /// an index.
        /// </summary>
        private static string strSysDescr = "1.3.6.1.2.1.1.1.0";
        /// <summary>
        /// Column of the address translation table whose row index is the interface index, a dot,
        /// then the IP address. ScanMACAddress splits that index when the IP address table returns
        /// no rows.
        /// </summary>
        private static string strIpNetToMediaPhysAddress = "1.3.6.1.2.1.4.22.1.2";

        /// <summary>
        /// Processor table column of which only the row indexes are used. Those indexes are applied
        /// to the two device table columns below, so each processor row must share its index with a
        /// device row.
        /// </summary>
        private static string strHrProcessorFrwID = "1.3.6.1.2.1.25.3.3.1.1";
        private static string strHrDeviceDescr = "1.3.6.1.2.1.25.3.2.1.3";
        private static string strHrDeviceID = "1.3.6.1.2.1.25.3.2.1.4";

        /// <summary>
        /// Disk storage columns walked by ScanMADInfo; each is read at the same row index that is
        /// also used with strHrDeviceDescr.
        /// </summary>
        private static string strHrDiskStorageAccess = "1.3.6.1.2.1.25.3.6.1.1";
        private static string strHrDiskStorageCapacity = "1.3.6.1.2.1.25.3.6.1.4";
        private static string strHrDiskStorageMedia = "1.3.6.1.2.1.25.3.6.1.2";
        private static string strHrStorageAllocationUnits = "1.3.6.1.2.1.25.2.3.1.4";
        private static string strHrStorageSize = "1.3.6.1.2.1.25.2.3.1.5";
        private static string strHrDiskStorageRemoveble = "1.3.6.1.2.1.25.3.6.1.3";

        /// <summary>
        /// Storage type column: ScanLDInfo filters rows on its value, and ScanRAMInfo passes it to
        /// lookupTargetValue together with strHrStorageRam.
        /// </summary>
        private static string strHrStorageType = "1.3.6.1.2.1.25.2.3.1.2";

        /// <summary>
        /// Running-software name column read by ScanSWInfo; the installed-software name column
        /// below feeds ScanAppInfo.
        /// </summary>
        private static string strHrSWRunName = "1.3.6.1.2.1.25.4.2.1.2";
        private static string strhrSWInstalledName = "1.3.6.1.2.1.25.6.3.1.2";

        /// <summary>
        /// Storage description column: ScanLDInfo walks it to enumerate storage rows and also
        /// filters rows on its text.
        /// </summary>
        private static string strHrStorageDescr = "1.3.6.1.2.1.25.2.3.1.3";
        private static string strHrPartitionFSIndex = "1.3.6.1.2.1.25.3.7.1.5";
        private static string strHrFSStorageIndex = "1.3.6.1.2.1.25.3.8.1.7";

        /// <summary>
        /// Not a column. This OID is the value passed alongside strHrStorageType when ScanRAMInfo
        /// looks up the row it reports.
        /// </summary>
        private static string strHrStorageRam = "1.3.6.1.2.1.25.2.1.2";

        /// <summary>
        /// Enterprise columns walked by ScanRaidInfo; the row indexes of the name column are reused
        /// for the number column.
        /// </summary>
        private static string strRAIDControlName = "1.3.6.1.4.1.3582.4.1.4.1.3.1.12";
        private static string strRAIDNumber = "1.3.6.1.4.1.3582.4.1.4.1.3.1.13";

        /// <summary>
        /// Physical entity columns. Unlike the other constants these begin with a leading dot,
        /// which is kept when an index is appended.
        /// </summary>
        private static string strPhyEntityModel = ".1.3.6.1.2.1.47.1.1.1.1.13";
        private static string strPhyEntitySerial = ".1.3.6.1.2.1.47.1.1.1.1.11";
        private static string strPhyEntityManufacturer = ".1.3.6.1.2.1.47.1.1.1.1.12";

        /// <summary>
        /// Name and version columns that ScanCUCMInfo reads together at the same row index.
        /// </summary>
        private static string strCUCMccmName = "1.3.6.1.4.1.9.9.156.1.1.2.1.2";
        private static string strCUCMccmVersion = "1.3.6.1.4.1.9.9.156.1.1.2.1.4";
        /* Dell OMSA RAID MIBS */
        private static string strDellBatteryConnectionNumber = "1.3.6.1.4.1.674.10893.1.20.130.16.1.1";
        /// <summary>
        /// ScanDellRaidControllerBatteryInfo takes row indexes from the connection-number column,
        /// reads this controller-number column at the same index and stores that value.
        /// </summary>
        private static string strDellBatteryControllerNumber = "1.3.6.1.4.1.674.10893.1.20.130.16.1.5";

        /// <summary>
        /// Pairs an OID with an optional row index for ScanMIBInfo. An empty or null Index means
        /// every row found by walking MIBOID; a non-empty one reads just that instance. Because
        /// this is a struct held in an ArrayList, the foreach in ScanMIBInfo works on an unboxed
        /// copy, so setting a property there does not change the stored element.
        /// </summary>
        public struct NAMIBSetting
        {
            private string strMIBOID;
            private string strIndex;
            /// <summary>
            /// Both values are stored as given; null is allowed for the index and is then treated
            /// like an empty one by ScanMIBInfo.
            /// </summary>
            public NAMIBSetting(string strMIbOid, string strInd)
            {
                strMIBOID = strMIbOid;
                strIndex = strInd;
            }
            // MIBOID property
            public string MIBOID
            {
                get { return strMIBOID; }
                set { strMIBOID = value; }
            }
            // Index property
            public string Index
            {
                get { return strIndex; }
                set { strIndex = value; }
            }
        }

        /// <summary>
        /// NAMIBSetting values from the constructor. ScanIMR skips the MIB scan entirely when this
        /// is null.
        /// </summary>
        private ArrayList m_miboids;
        /// <summary>
        /// The one client used by every query. It also carries the configuration that InitialTest
        /// and ScanSnmpDiscoveryResult read back through its Cfg property.
        /// </summary>
        private SnmpClientV3Support m_SC;
        /// <summary>
        /// Target address, used only to identify the device in log messages.
        /// </summary>
        private System.Net.IPAddress m_ipaddr;
        

        /// <summary>
        /// Keys of the result dictionary filled by ScanAsset and ScanIMR; each scan that reports
        /// success adds its list under its own key. ScanAsset uses every key except INT, MIB and
        /// RAID, and ScanIMR uses just those three.
        /// </summary>
        public enum SNMPQueries
        {
            APP,
            CPU,
            INT,
            LD,
            MAC,
            MAD,
            MIB,
            OS,
            RAM,
            SW,
            RAID,
            DELLRAIDCONTROLLERBATTERY,
            PHYENTITY,
            CUCM,
            SNMPSUCCESS
        }


        /// <summary>
        /// Copies properties into a fresh SnmpConfigV3Support. Version 3 copies user, context,
        /// authentication, encryption, port, retry and timeout settings; versions 1 and 2 copy
        /// port, community, timeout and retries. Invalid properties, or a version string other than
        /// 1, 2 or 3, leave the configuration defaults in place. Any exception is logged and
        /// swallowed, and m_SC, m_ipaddr and m_miboids then stay unassigned.
        /// </summary>
        public NASnmpProbe(IPAddress ipaddr, framework.AssetDiscovery.SnmpProperties properties, ArrayList miboids)
        {
            SnmpConfigV3Support cfg = new SnmpConfigV3Support();
            try
            {
                if (true == properties.validProperties)
                {
                    // The version is compared as a string, so 3 must arrive exactly as the text
                    // "3".
                    if (properties.SNMPVersion == "3")
                    {
                        cfg.V3.SnmpContextName = properties.v3.snmpContextName;
                        cfg.V3.SnmpV3UserName = properties.v3.snmpV3UserName;
                        cfg.V3.SnmpV3AuthPassword = properties.v3.snmpV3AuthPassword;
                        cfg.V3.SnmpV3AuthTypeStr = properties.v3.snmpV3AuthType;
                        cfg.V3.SnmpV3EncryptionPassword = properties.v3.snmpV3EncryptionPassword;
                        cfg.V3.SnmpV3EncryptionTypeStr = properties.v3.snmpV3EncryptionType;
                        cfg.V3.SnmpV3Port = properties.v3.snmpV3Port;
                        cfg.V3.SnmpV3Retry = properties.v3.snmpV3Retry;
                        cfg.V3.SnmpV3Timeout = properties.v3.snmpV3Timeout;
                        cfg.V3.TargetUri = ipaddr.ToString();
                        // Only the outer SnmpVersion is set in this branch. The version 1/2 branch
                        // also copies the version into the V2V1 section.
                        cfg.SnmpVersion = "3";
                    }
                    else if (properties.SNMPVersion == "1" || properties.SNMPVersion == "2")
                    {
                        cfg.V2V1.Port = properties.SNMPPort;
                        cfg.V2V1.ReadCommunityString = properties.SNMPCommunity;
                        cfg.SnmpVersion = properties.SNMPVersion;
                        cfg.V2V1.SnmpVersion = properties.SNMPVersion;
                        // The same community string serves as both the read and the write
                        // community.
                        cfg.V2V1.WriteCommunityString = properties.SNMPCommunity;
                        cfg.V2V1.DefaultTimeout = properties.SNMPTimeout;
                        cfg.V2V1.DefaultTries = properties.SNMPRetry;
                        cfg.V2V1.TargetUri = ipaddr.ToString();
                    }
                }
                else
                {
                    // The address appears in this message only when debug logging is enabled;
                    // otherwise an empty string is passed.
                    Logger.InfoFormat("Invalid set of SNMP properties for device {0}, so going to use the default SNMP properties overrided with Ipaddress to scan the device", Logger.IsDebugEnabled? ipaddr.ToString(): String.Empty);
                }
                // Set on every path, including the version 1/2 and default cases, so the V3
                // section always names the target address.
                cfg.V3.TargetUri = ipaddr.ToString();
                // Created only after every configuration field has been set. If an earlier line
                // throws, this line is skipped and m_SC stays null.
                m_SC = new SnmpClientV3Support(cfg);
                m_ipaddr = ipaddr;
                m_miboids = miboids;
            }
            catch (Exception ex)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("{0} SNMPProbe initialize failed, ex is {1}", ipaddr.ToString(), ex.ToString());
                }
            }           
        }

        /*
        * For the diference of strHrStorageAllocationUnits and strStorageAllocationUnits , 
        * see http://seclists.org/nmap-dev/2009/q1/0033.html. it is better to use the first one.
        */

        public bool InitialTest()
        {
            // A single get of this scalar decides reachability. The method returns true when
            // snmpGet completes without throwing, whatever value comes back, and false on any
            // exception.
            string subOid = "1.3.6.1.2.1.1.2.0";

            try
            {
                // The returned value is discarded; only the absence of an exception matters.
                m_SC.snmpGet(subOid);
            }
            catch (Exception ex)
            {
                if (Logger.IsErrorEnabled)
                {
                    // Reading m_SC.Cfg or m_ipaddr can itself throw, for instance when the
                    // constructor failed, so the logging is wrapped and such a second error is
                    // only logged.
                    try
                    {
                         Logger.ErrorFormat("m_SC.Cfg.SnmpVersion=" + m_SC.Cfg.SnmpVersion);
                        // The configured version decides which credential set the next message
                        // describes.
                        if (m_SC.Cfg.SnmpVersion == "1" || m_SC.Cfg.SnmpVersion == "2")
                        {
                            // For versions 1 and 2 only the port is shown; the community is
                            // written as ****.
                            Logger.ErrorFormat("SNMP Discovery for device {0} is stopped due to: Not able to scan the OID {1}(sysDescr) with port:community as {2}", m_ipaddr.ToString(), subOid, m_SC.Cfg.V2V1.Port.ToString()+":"+"****" );
                        }
                        else
                        {
                            // Port, user name, authentication and encryption types and context
                            // name are logged, while both passwords are written as ****.
                            Logger.ErrorFormat("SNMP Discovery for device {0} is stopped due to: Not able to scan the OID {1}(sysDescr) with port:username:authtype:authpassword:encrpttypr:encryppass:contextname as {2}", m_ipaddr.ToString(), subOid, m_SC.Cfg.V3.SnmpV3Port + ":" + m_SC.Cfg.V3.SnmpV3UserName+":"+m_SC.Cfg.V3.SnmpV3AuthTypeStr+";"+"****"+":"+m_SC.Cfg.V3.SnmpV3EncryptionTypeStr+":"+"****"+":"+m_SC.Cfg.V3.SnmpContextName+":" );
                        }
                        Logger.ErrorFormat("{0} The exception is {1}", m_ipaddr.ToString(), ex.ToString());
                    }
                    catch (Exception ex1) 
                    {
                        Logger.ErrorFormat(ex1.ToString());
                    }
                }
                // Any failure of the probe makes the method return false, whether or not the error
                // was logged.
                return false;
            }
            return true;
        }


        /// <summary>
        /// Private method to scan and get the list of MAC addresses for all physical interfaces which are listed in ipAdEntIfIndex
        /// </summary>
        /// <param name="alMACInfo">Output param: List of MAC addresses with Index, Description and IP</param>
        /// <returns>true: Success false: Failure</returns>
        private bool GenerateMACInfo(string strIP, string strIndex, ref ArrayList alMACInfo)
        {

            // Lookup 1.3.6.1.2.1.2.2.1.2 = ifDescr, Enum the isp entries to get 

            // .2
            string strOID2 = strIfDescr + '.' + strIndex;

            // get entry ifDescr for this instance
            string value2 = m_SC.snmpGet(strOID2, true);

            // The physical address is optional. A null result, or the exception-status marker
            // string compared ignoring case, is logged and replaced by unknown, as is any
            // exception, so the entry is still produced. The ifDescr get above and the ifSpeed get
            // below have no such guard: an exception from either propagates to ScanMACAddress,
            // which then returns false for the whole scan.
            string strOID3 = strIfPhyAddr + '.' + strIndex;
            string value3 = "unknown";
            try
            {
                value3 = m_SC.snmpGet(strOID3);
                if (value3 == null || value3.ToLower().Equals("org.snmp.snmp_pp.snmpexceptionstatus"))
                {
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.ErrorFormat("GenerateMACInfo(): Received MAC address '{0}'. Changing to 'unknown'.", (value3 == null ? "null" : value3));
                    }
                    value3 = "unknown";
                }
            }
            catch (Exception ex)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("GenerateMACInfo(): Exception '{0}' while getting MAC address. Setting MAC address to 'unknown'.",ex.Message);
                }
                value3 = "unknown";
            }
            string strOID4;
            string value4;
            try
            {
                // The alias column lies outside the interface table and may be absent on a device;
                // a failure is logged and the alias is left empty.
                strOID4 = strIfAlias + '.' + strIndex;
                value4 = m_SC.snmpGet(strOID4);
            }
            catch (Exception ex)
            {
                Logger.ErrorFormat("GenerateMACInfo():  because strIfAlias = 1.3.6.1.2.1.31.1.1.1.18 for index {0} doesn't exist Setting strIfAlias to empty ;  Exception '{1}' while getting MAC address.", strIndex,ex.Message);
                value4 = "";
            } 

            string strOID5 = strIfSpeed + '.' + strIndex;
            // Speed is stored as returned, with no parsing.
            string value5 = m_SC.snmpGet(strOID5);
            Dictionary<string, string> stAssetInfo = new Dictionary<string, string>();
            stAssetInfo.Add("Description", value2);
            // Spaces in the address become colons, so 00 1A 2B 3C 4D 5E becomes 00:1A:2B:3C:4D:5E;
            // unknown passes through unchanged.
            stAssetInfo.Add("PhyAddr", value3.Replace(' ', ':'));
            stAssetInfo.Add("IPAddr", strIP);
            stAssetInfo.Add("Index", strIndex);
            stAssetInfo.Add("IfAlias", value4);
            stAssetInfo.Add("IfSpeed", value5);

            // Every call that gets this far appends exactly one entry to the caller's list and
            // returns true.
            alMACInfo.Add(stAssetInfo);

            return true;
        }

        /// <summary>
        /// Private method to scan and get the list of MAC addresses for all physical interfaces which are listed in ipAdEntIfIndex
        /// </summary>
        /// <param name="alMACInfo">Output param: List of MAC addresses with Index, Description and IP</param>
        /// <returns>true: Success false: Failure</returns>
        private bool ScanMACAddress(out ArrayList alMACInfo)
        {
            // The output list is created before any query, so callers get an empty list rather
            // than null even when the scan fails.
            alMACInfo = new ArrayList();
            string strOID;
            string strIndex, strIP, strIter;
            // found is the return value. It turns true once any GenerateMACInfo call has
            // completed.
            bool found = false;
            bool retval = false;
            // condition records whether the IP address table returned any row at all, including
            // the loopback row. Only a completely empty walk triggers the fallback below.
            bool condition = false;

            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ScanMACAddress started for {0}",m_ipaddr.ToString());
            }

            try
            {
                ArrayList listIndex;
                // Walks the IP address table; each index is an IPv4 address such as 10.0.0.5.
                m_SC.getIndex(strIpAdEntIfIndex, out listIndex);

                foreach (string index in listIndex)
                {
                    condition = true;
                    if (!index.Equals(@"127.0.0.1"))
                    {
                        strOID = strIpAdEntIfIndex + "." + index;

                        // get portnum entry = physport index from ipAdrTable
                        strIndex = m_SC.snmpGet(strOID);

                        // get ip addr entry = IP addr

                        strIP = index;

                        // The interface index returned by the device is passed on unchanged as the
                        // row index for the interface table reads.
                        strIter = strIndex;
                        retval = GenerateMACInfo(strIP, strIter, ref alMACInfo);
                        found = true;
                    }
                }

                if (!condition)
                {
                    //see if ipAdEntIfIndex contains anything, if else
                    //then do the ipNetToMediaPhysAddress 1.3.6.1.2.1.4.22.1.2
                    //this is some device-specific knowledge I.E AC controllers
                    ArrayList ipAdEntIfIndex;
                    // The fallback walks the address translation table instead. Each of its rows
                    // is reported the same way, through GenerateMACInfo.
                    m_SC.getIndex(strIpNetToMediaPhysAddress, out ipAdEntIfIndex);
                    int decimalposition = 0;
                    foreach (string index in ipAdEntIfIndex)
                    {
                        // Each index is the interface index, a dot, then the address. For
                        // 3.10.0.0.5 the first dot is at position 1, giving index 3 and address
                        // 10.0.0.5.
                        decimalposition = index.IndexOf('.');
                        strIP = index.Substring(decimalposition + 1);
                        // Loopback entries are skipped here too. An interface index that appears
                        // with several addresses produces one entry per address.
                        if (!strIP.Equals(@"127.0.0.1"))
                        {
                            strIndex = index.Substring(0, decimalposition);
                            retval = GenerateMACInfo(strIP, strIndex, ref alMACInfo);
                            found = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("ScanMACAddress fail for {0}, ex is: {1}",m_ipaddr.ToString(), ex.ToString());
                }
                // Any exception from the walks or from GenerateMACInfo discards the partial list,
                // because ScanAsset adds the list only on true.
                return false;
            }
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ScanMACAddress exit for {0}, ret is: {1}",m_ipaddr.ToString(), found.ToString());
            }
            return found;
        }


        private bool ScanOSInfo(out ArrayList alOSInfo)
        {
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ScanOSInfo starts for {0}", m_ipaddr.ToString());
            }
            // Holds at most one dictionary, keyed Caption.
            alOSInfo = new ArrayList();

            bool retval = false;

            string value;

            try
            {
                // Only sysDescr is read. A null or empty value returns false straight away,
                // without the closing debug message.
                value = m_SC.snmpGet(strSysDescr, true);
                if (String.IsNullOrEmpty(value))
                {
                    return false;
                }

                Dictionary<string, string> stOsInfo = new Dictionary<string, string>();
                // Surrounding double quotes are removed, so "abc" becomes abc. A value made of a
                // single quote character passes both tests and makes Substring throw, which the
                // catch turns into false.
                if (value.StartsWith("\"") && value.EndsWith("\""))
                {
                    value = value.Substring(1, value.Length - 2);
                }
                stOsInfo.Add("Caption", value);
                alOSInfo.Add(stOsInfo);
                retval = true;
            }
            catch (Exception ex)
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("ScanOSInfo for {0} fail, ex is: {1}", m_ipaddr.ToString(), ex.ToString());
                }
                return false;
            }

            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ScanOSInfo ends for {0}, ret is {1}", m_ipaddr.ToString(), retval.ToString());
            }
            return retval;
        }


        private bool ScanCpuInfo(out ArrayList alCPUInfo)
        {
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ScanCpuInfo starts for {0}", m_ipaddr.ToString());
            }
            bool retval = false;
            alCPUInfo = new ArrayList();
            try
            {
                ArrayList lIndex;

                // Row indexes come from the processor table; the description and device id are
                // then read from the device table at each index.
                m_SC.getIndex(strHrProcessorFrwID, out lIndex);

                foreach (string index in lIndex)
                {
                    // Success means the processor table had at least one row. If any get throws,
                    // the whole scan returns false and ScanAsset drops the partial list.
                    retval = true;
                    string strOID1 = strHrDeviceDescr + '.' + index;
                    string value1 = m_SC.snmpGet(strOID1, true);

                    string strOID2 = strHrDeviceID + '.' + index;
                    string value2 = m_SC.snmpGet(strOID2);
                    // One dictionary per processor row, keyed Index, Description and DeviceId.
                    Dictionary<string, string> cpuDict = new Dictionary<string, string>();
                    cpuDict.Add("Index", index);
                    cpuDict.Add("Description", value1);
                    cpuDict.Add("DeviceId", value2);
                    alCPUInfo.Add(cpuDict);

                }//?end of foreach
            }
            catch (Exception ex)
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("ScanCpuInfo for {0} fail, ex is: {1}",m_ipaddr.ToString(), ex.ToString());
                }
                return false;
            }

            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ScanCpuInfo ends for {0}, ret is {1}", m_ipaddr.ToString(), retval.ToString());
            }
            return retval;
        }

        /// <summary>
        /// MemAsDiskInfo: Host that has virtual memories but that are pointed in HrStorageType (1.3.6.1.2.1.25.2.3.1.2) with
        /// type 1 (Other) or 2(Ram).
        /// This method collects all the information required to figure out this virtual memories that operates like a hard disk.
        /// 
        /// The assumption there is that if the node is not windows, it is almost certain that it can either be a printer or 
        /// a network device. As the strHrDiskStorageAccess stuff is mostly new to the more high end network devices, any 
        /// devices that does not answer this OID can be safely regarded as a non disk storage virtual memory. This method
        /// collects that kind of information.
        /// </summary>
        /// <param name="alMADInfo">Output param: Capability,capacity,type,description for suspected storage virtual memories</param>
        /// <returns>true : Success: false: Failed</returns>
        private bool ScanMADInfo(out ArrayList alMADInfo)
        {

            alMADInfo = new ArrayList();
            bool retval = false;
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ScanMADInfo starts for {0}",m_ipaddr.ToString());
            }
            try
            {
                ArrayList lIndex;
                // Rows come from the disk storage table. For each row its access, capacity and
                // media values and the device description at the same index are read.
                m_SC.getIndex(strHrDiskStorageAccess, out lIndex);
                // Counts only the rows described as Fixed Disk, and is used to make their
                // descriptions distinct.
                int index_count = 0;
                foreach (string index in lIndex)
                {
                    // retval turns true as soon as the table has a row, before that row's gets
                    // succeed; an exception still makes the method return false.
                    retval = true;
                    string strOID = strHrDiskStorageAccess + '.' + index;
                    string value = m_SC.snmpGet(strOID);

                    string strOID1 = strHrDiskStorageCapacity + '.' + index;
                    string value1 = m_SC.snmpGet(strOID1);

                    string strOID2 = strHrDiskStorageMedia + '.' + index;
                    string value2 = m_SC.snmpGet(strOID2);

                    string strOID3 = strHrDeviceDescr + '.' + index;
                    string value3 = m_SC.snmpGet(strOID3, true);
                    Dictionary<string, string> mad = new Dictionary<string, string>();
                    // Capability holds the access value, Capacity the capacity and Type the media
                    // value, each stored as returned.
                    mad.Add("Capability", value);
                    mad.Add("Capacity", value1);
                    mad.Add("Type", value2);
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("strDeviceDesc = [{0}]", value3);
                    }
                    // The comparison ignores case. The first match keeps its text and later
                    // matches get the running count appended, so three such rows become Fixed
                    // Disk, Fixed Disk1 and Fixed Disk2. Other descriptions are stored unchanged.
                    if (String.Equals("Fixed Disk", value3, StringComparison.OrdinalIgnoreCase))
                    {
                        value3 = (index_count == 0) ? value3 : value3 + index_count;
                        ++index_count;
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("strDeviceDesc After adding index = [{0}]", value3);
                        }
                        mad.Add("Description", value3);
                       
                    }
                    else
                        mad.Add("Description", value3);

                    alMADInfo.Add(mad);
                }//end of foreach

            }
            catch (Exception ex)
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("ScanMADInfo for {0} fail, ex is: {1}", m_ipaddr.ToString(), ex.ToString());
                }
                return false;
            }

            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ScanMADInfo ends for {0}, ret is {1}", m_ipaddr.ToString(), retval.ToString());
            }
            return retval;
        }

        /// <summary>
        ///  LocalDiskInfo: This method is used to find the local disks on device by checking the value of 
        ///  strHrStorageTable (1.3.6.1.2.1.25.2) nodes. The nodes are different for different platforms on 
        ///  differnt network types devices. Mostly the way to get unit and size is the same, but to get drivetype
        ///  architecture and test the validity of the node is different . If the node is valid on the device then
        ///  Unit, VirtualDiskSize and other information is stored in SNMPResult.
        /// </summary>
        /// <param name="alLDInfo">Output param: VolumeName,unit,VirtualDiskSize,DriveType,index,url</param>
        /// <returns>true: Success/false: Failure</returns>
        private bool ScanLDInfo(out ArrayList alLDInfo)
        {

            alLDInfo = new ArrayList();
            bool retval = false;

            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ScanLDInfo starts for {0}",m_ipaddr.ToString());
            }
            try
            {
                ArrayList lIndex = new ArrayList();

                // Storage rows are enumerated from the description column; type, description,
                // allocation units and size are then read for each row.
                m_SC.getIndex(strHrStorageDescr, out lIndex);
                string value1;
                string value2;
                foreach (string index in lIndex)
                {

                    string strOID = strHrStorageType + '.' + index;
                    string value = m_SC.snmpGet(strOID);

                    // A string suffix test on the returned type: any row whose type value ends in
                    // 3 or 6 is skipped before further gets. A null type value throws here and
                    // ends the scan with false.
                    if (value.EndsWith("3") || value.EndsWith("6"))
                        continue;

                    string strOIDsDescr = strHrStorageDescr + '.' + index;
                    string valuesDescr = m_SC.snmpGet(strOIDsDescr);

                    // Rows named Real Memory, Swap Space or Memory Buffers, compared ignoring case
                    // under the current culture, are also skipped.
                    if (valuesDescr.Equals("Real Memory", StringComparison.CurrentCultureIgnoreCase) ||
                        valuesDescr.Equals("Swap Space", StringComparison.CurrentCultureIgnoreCase) ||
                        valuesDescr.Equals("Memory Buffers", StringComparison.CurrentCultureIgnoreCase))
                        continue;


                    string strOID2 = strHrStorageAllocationUnits + '.' + index;
                    value2 = m_SC.snmpGet(strOID2);
                    string strOID1 = strHrStorageSize + '.' + index;
                    value1 = m_SC.snmpGet(strOID1);

                    Dictionary<string, string> ld = new Dictionary<string, string>();
                    // Consumers must look up the key Volumn as spelled. UnitCount holds the size
                    // in allocation units and UnitSize the unit in bytes, so 1000 units of 4096
                    // mean 4096000 bytes.
                    ld.Add("Volumn", valuesDescr);
                    ld.Add("UnitCount", value1);
                    ld.Add("UnitSize", value2);
                    ld.Add("DriveType", value);
                    ld.Add("Index", index);


                    // retval is set only after a row passes both filters, so a device whose rows
                    // are all skipped returns false.
                    retval = true;
                    alLDInfo.Add(ld);
                }//end of foreach

            }
            catch (Exception ex)
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("ScanLDInfo for {0} fail, ex is: {1}", m_ipaddr.ToString(), ex.ToString());
                }
                return false;
            }

            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ScanLDInfo ends for {0}, ret is {1}", m_ipaddr.ToString(), retval.ToString());
            }
            return retval;
        }

        /// <summary>
        /// SWInfo: Scan for software running on host that can be accessed through snmp. This method scans for software 
        /// that uses the OID strHrSWRunName to get the software running on windows,linux and other  
        /// unix machines. This method returns the name of the software that might or might not have a version
        /// </summary>
        /// <param name="alSWInfo">Output param: Array of software information</param>
        /// <returns>true:Success false:Failure</returns>
        private bool ScanSWInfo(out ArrayList alSWInfo)
        {
            alSWInfo = new ArrayList();
            bool retval = false;

            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ScanLDInfo starts for {0}",m_ipaddr.ToString());
            }
            try
            {
                ArrayList lIndex;

                // Walks the running-software names. Each row becomes a dictionary with Name and
                // Index, and retval turns true with the first row.
                m_SC.getIndex(strHrSWRunName, out lIndex);

                foreach (string index in lIndex)
                {
                    string strOID = strHrSWRunName + '.' + index;
                    string value = m_SC.snmpGet(strOID, true);

                    Dictionary<string, string> sw = new Dictionary<string, string>();
                    // Name is stored as returned, so a null or empty name still makes an entry
                    // here, unlike ScanAppInfo.
                    sw.Add("Name", value);
                    sw.Add("Index", index);

                    retval = true;

                    alSWInfo.Add(sw);
                }   //end of index
            }
            catch (Exception ex)
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("ScanSWInfo for {0} fail, ex is: {1}", m_ipaddr.ToString(), ex.ToString());
                }
                return false;
            }

            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ScanSWInfo ends for {0}, ret is {1}", m_ipaddr.ToString(), retval.ToString());
            }
            return retval;
        }


        /// <summary>
        /// RAMInfo: Get the virtual ram available on the device that snmp hosts
        /// </summary>
        /// <param name="alRAMInfo">Output param: An array of physical memory info</param>
        /// <returns>true:Success false:Failure</returns>
        private bool ScanRAMInfo(out ArrayList alRAMInfo)
        {
            alRAMInfo = new ArrayList();
            bool retval = false;

            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ScanRAMInfo starts for {0}",m_ipaddr.ToString());
            }
            try
            {
                // lookupTargetValue is given the storage type column and the RAM type value, and
                // its result is used as the row index for the size and allocation unit gets, so at
                // most one row is reported.
                string sIndex = m_SC.lookupTargetValue(strHrStorageType, strHrStorageRam);


                string strOID1 = strHrStorageSize + '.' + sIndex;
                string value1 = m_SC.snmpGet(strOID1);

                string strOID2 = strHrStorageAllocationUnits + '.' + sIndex;
                string value2 = m_SC.snmpGet(strOID2);
                // Exactly one dictionary is added when every get succeeds; its values are stored
                // without parsing.
                Dictionary<string, string> ram = new Dictionary<string, string>();
                ram.Add("Unit", value1);
                ram.Add("VirtualDiskSize", value2);
                alRAMInfo.Add(ram);
                // Success needs all three calls to complete without an exception; the values
                // themselves are not checked.
                retval = true;

            }
            catch (Exception ex)
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("ScanRAMInfo for {0} fail, ex is: {1}", m_ipaddr.ToString(), ex.ToString());
                }
                return false;
            }

            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ScanRAMInfo ends for {0}, ret is {1}", m_ipaddr.ToString(), retval.ToString());
            }
            return retval;
        }

        private bool GenerateMIBInfo(string strMib, string strIndex, ref ArrayList alMIBInfo)
        {
            // Reads one instance of strMib. An empty result, or one containing the
            // exception-status marker (matched case-sensitively here, unlike GenerateMACInfo), is
            // dropped without an entry. The method returns true whenever it does not throw, so
            // callers cannot tell a dropped value from a stored one.
            string strOID = strMib + '.' + strIndex;
            string value = m_SC.snmpGet(strOID);
            if (!String.IsNullOrEmpty(value) && !value.Contains("Org.Snmp.Snmp_pp.SnmpExceptionStatus"))
            {
                // Each stored entry has three keys: MIBOID, Index and Value.
                Dictionary<string, string> mib = new Dictionary<string, string>();
                mib.Add("MIBOID", strMib);
                mib.Add("Index", strIndex);
                // Only values of OIDs containing this prefix go through ProcessForHex; every other
                // value is stored as returned.
                if (mib["MIBOID"].Contains(".1.3.6.1.4.1.11.2.3.9.4.2.1.1.3"))
                {
                    value = ProcessForHex(value);
                }
                mib.Add("Value", value);
                alMIBInfo.Add(mib);
            }
            return true;
        }

        /// <summary>
        /// Turns a string of space-separated hex byte pairs into ASCII text; any other input comes
        /// back trimmed and otherwise unchanged.
        /// </summary>
        private string ProcessForHex(string hex)
        {
            //ihr format comes in like this
            /* 80 3B 31 30 30 2F 31 30 30 20 (76 34 2E 32 32 2C 20 48 57 20 76 32 2E 30) h.1.3.6.1.4.1.11.2.3.9.4.2.1.1.3.1 */
            hex = hex.Trim();
            string[] hexValuesSplit;
            byte[] bytes;

            // Regular Expression is to check whether the string - eg. the one that came through snmp -
            // is a "Hex equivalent" or not. Remember it has to be in the format of "<HEXDIGIT><SPACE> <HEXDIGIT><SPACE>" etc finally
            // one hextodit without space at the end (see the examples below)
            if (!System.Text.RegularExpressions.Regex.IsMatch(hex, @"^((0x)?[a-fA-F0-9]{2}[ ])+((0x)?[a-fA-F0-9]{2})$"))
            {
                // Input that does not match, such as the single pair 41 or plain text, is returned
                // unconverted. The pattern needs at least two pairs separated by single spaces,
                // each optionally prefixed with 0x.
                return hex;
            }
            else
            {
                // For example 30 31 32 splits into three tokens, which become the bytes 0x30, 0x31
                // and 0x32 and decode to 012.
                hexValuesSplit = hex.Split(' ');
                try
                {
                    bytes = new byte[hexValuesSplit.Length];
                    for (int i = 0; i < bytes.Length; i++)
                    {
                        // Convert.ToByte with base 16 accepts the optional 0x prefix that the
                        // pattern allows. ASCII decoding turns any byte above 0x7F into a question
                        // mark.
                        bytes[i] = Convert.ToByte(hexValuesSplit[i], 16);
                    }
                    return Encoding.ASCII.GetString(bytes);
                }
                catch (Exception)
                {
                    // If conversion fails, the trimmed input is returned instead of throwing.
                    return hex;
                }
            }
        }

        /// <summary>
        /// MIBInfo: Scan for mibs in the list arMIBSettings. The method scans for one index at a time and scans for 
        /// all the indexes of one mib in the arMIBSetting list.
        /// </summary>
        /// <param name="arMIBSettings">Arraylist of MIBs that has to be scanned.</param>
        /// <param name="alMIBInfo">List of MIBs with there values</param>
        /// <returns>true:Success false:Failure</returns>
        public bool ScanMIBInfo(ArrayList arMIBSettings, out ArrayList alMIBInfo)
        {
            // The list is shared across all settings, so entries from every setting and row
            // accumulate in one ArrayList in the order read.
            alMIBInfo = new ArrayList();
            bool retval = false;
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ScanMIBInfo starts for {0}",m_ipaddr.ToString());
            }

            // Each element is unboxed to NAMIBSetting in the foreach header, outside the try, so
            // an element of any other type throws InvalidCastException out of this method.
            foreach (NAMIBSetting mib in arMIBSettings)
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("ScanMIBInfo for {0}, mib is {1}, index is {2}", m_ipaddr.ToString(), mib.MIBOID.ToString(), String.IsNullOrEmpty(mib.Index) ? "null" : mib.Index);
                }
                try
                {
                    // An empty index means walk the OID and read every row it returns; otherwise
                    // only the given instance is read.
                    if (String.IsNullOrEmpty(mib.Index))
                    {
                        ArrayList listIndex;
                        m_SC.getIndex(mib.MIBOID, out listIndex);
                        foreach (string index in listIndex)
                        {
                            // Each call overwrites retval. Because GenerateMIBInfo returns true
                            // whenever it completes, the method returns true once any read has
                            // finished, even if no value was stored.
                            retval = GenerateMIBInfo(mib.MIBOID, index, ref alMIBInfo);
                        }
                    }
                    else
                    {
                        retval = GenerateMIBInfo(mib.MIBOID, mib.Index, ref alMIBInfo);
                    }
                }
                catch (Exception ex)
                {
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("ScanMIBInfo for {0} fail, ex is: {1}, mib is {2}", m_ipaddr.ToString(), ex.ToString(), mib.MIBOID);
                    }
                    // A failing setting is logged and the loop moves on, keeping entries added by
                    // earlier settings and by earlier rows of this one.
                    continue;
                }
            }
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ScanMIBInfo ends for {0}, ret is {1}", m_ipaddr.ToString(), retval.ToString());
            }
            return retval;
        }



        /// <summary>
        /// ScanInterfaceInfo: This method queries the snmp about the interfaces that it has. Returns one map for each interface back. 
        /// The objective is to get interface ips and description.
        /// </summary>
        /// <param name="alIntInfo">Output param interface information array list</param>
        /// <returns>Returns succes on true or when partial info is obtained. Returns failure if no info is obtained.</returns>
        public bool ScanInterfaceInfo(out ArrayList alIntInfo)
        {
            alIntInfo = new ArrayList();
            bool found = false;
            bool retval = false;
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ScanInterfaceInfo starts for {0}",m_ipaddr.ToString());
            }
            try
            {
                ArrayList listIndex;
                // Rows come from walking ifIndex. A row must answer ifAdminStatus, a non-empty
                // ifOutOctets, ifIndex, ifDescr, ifType and ifSpeed or it is skipped; only ifAlias
                // may fail, and it is then left empty.
                m_SC.getIndex(strIfIndex, out listIndex);
                foreach (string index in listIndex)
                {

                    string strOID = strIfAdminStatus + '.' + index;
                    string strInterfaceIndex;

                    try
                    {
                        // The admin status value is ignored; the get only shows the row answers.
                        m_SC.snmpGet(strOID);
                    }
                    catch (Exception ex)
                    {
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("ScanInterfaceInfo for {0} fail because 1.3.6.1.2.1.2.2.1.7 for index doesn't exist;, ex is: {1}", m_ipaddr.ToString(), ex.ToString());
                            Logger.DebugFormat("Skipping interfaces of index [{0}]", index);
                        }
                        continue;
                    }


                        string strOIDOut = strIfOutOctets + '.' + index;
                        string strIntIfOutOctets;

                        try
                        {
                            strIntIfOutOctets = m_SC.snmpGet(strOIDOut);
                            if (Logger.IsDebugEnabled)
                            {
                                Logger.DebugFormat("Verifying strInterfaceIndex [{0}] value of strIntIfOutOctets[{1}] ", index, strIntIfOutOctets);
                            }
                            // A null or empty out-octets counter drops the row as well.
                            if (string.IsNullOrEmpty(strIntIfOutOctets))
                            {
                                if (Logger.IsDebugEnabled)
                                {
                                    Logger.DebugFormat("ScanInterfaceInfo skipping interfaces of index [{0}] that has null strIntIfOutOctets", index);
                                }
                                continue;
                            }

                        }
                        catch (Exception ex)
                        {
                            if (Logger.IsDebugEnabled)
                            {
                                Logger.DebugFormat("ScanInterfaceInfo for {0} fail because 1.3.6.1.2.1.2.2.1.16 because, ex is: {1}", m_ipaddr.ToString(), ex.ToString());
                                Logger.DebugFormat("Skipping interfaces of index [{0}]", index);
                            }
                            continue;
                        }
                    try
                    {
                        strOID = strIfIndex + '.' + index;
                        // The stored Index is the value read from ifIndex at this row, not the
                        // walked index string.
                        strInterfaceIndex = m_SC.snmpGet(strOID);
                    }
                    catch (Exception ex)
                    {
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("ScanInterfaceInfo for {0} fail because 1.3.6.1.2.1.2.2.1.1 for index doesn't exist;, ex is: {1}", m_ipaddr.ToString(), ex.ToString());
                            Logger.DebugFormat("Skipping interfaces of index [{0}]", index);
                        }
                        continue;
                    }
                    string description;
                    try
                    {
                        string strOIDDescr = strIfDescr + '.' + index;
                        description = m_SC.snmpGet(strOIDDescr, true);

                    }
                    catch (Exception ex)
                    {
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("ScanInterfaceInfo for {0} fail because 1.3.6.1.2.1.2.2.1.2 for index doesn't exist;, ex is: {1}", m_ipaddr.ToString(), ex.ToString());
                            Logger.DebugFormat("Skipping interfaces of index [{0}]", index);
                        }
                        continue;
                    }
                    string type;
                    try
                    {
                        string strOIDType = strIfType + '.' + index;
                        type = m_SC.snmpGet(strOIDType);
                    }
                    catch (Exception ex)
                    {
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("ScanInterfaceInfo for {0} fail because 1.3.6.1.2.1.2.2.1.3 for index doesn't exist;, ex is: {1}", m_ipaddr.ToString(), ex.ToString());
                            Logger.DebugFormat("Skipping interfaces of index [{0}]", index);
                        }
                        continue;
                    }

                    string strInterfaceAlias = "";


                    try
                    {
                        string strOIDAlias = strIfAlias + '.' + index;

                        strInterfaceAlias = m_SC.snmpGet(strOIDAlias);
                    }
                    catch (Exception ex)
                    {
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("ScanInterfaceInfo for {0} because 1.3.6.1.2.1.2.2.1.18  for index doesn't exist;, ex is: {1}", m_ipaddr.ToString(), ex.ToString());
                            Logger.DebugFormat("setting interfaces of index [{0}]", index);
                        }
                        // A missing alias is not fatal; the row continues with an empty alias.
                        strInterfaceAlias = "";
                    }

                    string strInterfaceSpeed;
                    try
                    {
                        string strOIDIfSpeed = strIfSpeed + '.' + index;

                        strInterfaceSpeed = m_SC.snmpGet(strOIDIfSpeed);
                    }
                    catch (Exception ex)
                    {
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("ScanInterfaceInfo for {0} fail because 1.3.6.1.2.1.2.2.1.5 for index doesn't exist;, ex is: {1}", m_ipaddr.ToString(), ex.ToString());
                            Logger.DebugFormat("Skipping interfaces of index [{0}]", index);
                        }
                        continue;
                    }

                    Dictionary<string, string> stIntInfo = new Dictionary<string, string>();
                    // Keys are Index, Descr, Type, ifAlias and ifSpeed; the casing differs from
                    // the MAC entries' IfAlias and IfSpeed.
                    stIntInfo.Add("Index", strInterfaceIndex);
                    stIntInfo.Add("Descr", description);
                    stIntInfo.Add("Type", type);
                    stIntInfo.Add("ifAlias", strInterfaceAlias);
                    stIntInfo.Add("ifSpeed", strInterfaceSpeed);
                    alIntInfo.Add(stIntInfo);
                    // found, and so the return value, is true once any row passes every check. An
                    // exception outside the per-row try blocks, such as from the walk, returns
                    // false.
                    found = true;

                }// end of foreach
            }
            catch (Exception ex)
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("ScanInterfaceInfo for {0} fail, ex is: {1}", m_ipaddr.ToString(), ex.ToString());
                }
                return false;
            }

            retval = found;
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ScanInterfaceInfo ends for {0}, ret is {1}", m_ipaddr.ToString(), retval.ToString());
            }
            return retval;
        }

        /// <summary>
        /// Scans the device for its interfaces, the configured additional mibs and the RAID controllers.
        /// This is used to get result for the intermidiate mib scan 
        /// for a device to check which all mibs are giving results on the device with the given ip addresses.
        /// </summary>
        /// <param name="snmpResults">Output param: Results scanned for the device</param>
        /// <returns>Returns true if any of the interface, mib or RAID scans gives a result.</returns>
        public bool ScanIMR(ref Dictionary<SNMPQueries, ArrayList> snmpResults)
        {

            // Each scan runs whatever earlier scans returned, and the method returns true if any
            // of them succeeded. Dictionary.Add throws if snmpResults already holds INT, MIB or
            // RAID, so the caller must pass a dictionary without those keys.
            bool retStatus = false;
            bool response = false;
            ArrayList lArray;
            response = ScanInterfaceInfo(out lArray);
            if (response)
                snmpResults.Add(SNMPQueries.INT, lArray);
            retStatus |= response;
            // The MIB scan needs the list given to the constructor; without one, no MIB key is
            // added.
            if (m_miboids != null)
            {
                ArrayList marray;
                response = ScanMIBInfo(m_miboids, out marray);
                if (response)
                    snmpResults.Add(SNMPQueries.MIB, marray);
                retStatus |= response;
            }
            ArrayList arrayRaid;
            response = ScanRaidInfo(out arrayRaid);
            if (response)
                snmpResults.Add(SNMPQueries.RAID, arrayRaid);
            retStatus |= response;
            return retStatus;
        }

        public bool ScanRaidInfo(out ArrayList alRaidInfo)
        {
            alRaidInfo = new ArrayList();

            bool retval = false;

            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ScanRaidInfo starts for {0}",m_ipaddr.ToString());
            }

            try
            {
                ArrayList lIndex;
                // Rows come from walking the controller name column. Name and number are read
                // separately, so one can fail without losing the other.
                m_SC.getIndex(strRAIDControlName, out lIndex);
                foreach (string index in lIndex)
                {
                    bool reply = false;
                    string srcontname;
                    try
                    {
                        srcontname = m_SC.snmpGet(strRAIDControlName + '.' + index);
                        reply = true;
                    }
                    catch (Exception ex)
                    {
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("ScanRaidInfo:controller name for {0} fail, index is {1}, exception is {2}", m_ipaddr.ToString(), index, ex.ToString());
                        }
                        // A failed read becomes Unknown, and so does a failed number read below.
                        srcontname = "Unknown";
                    }

                    bool snum = false;
                    string srserialnum;
                    try
                    {
                        srserialnum = m_SC.snmpGet(strRAIDNumber + '.' + index);
                        snum = true;
                    }
                    catch (Exception ex)
                    {
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("ScanRaidInfo:serial number for {0} fail, index is {1}, exception is {2}", m_ipaddr.ToString(), index, ex.ToString());
                        }
                        srserialnum = "Unknown";
                    }

                    // A row is kept if either read succeeded, so an entry with both values Unknown
                    // never appears.
                    if (reply || snum)
                    {
                        Dictionary<string, string> raid = new Dictionary<string, string>();
                        raid.Add("controllername", srcontname);
                        raid.Add("serialnumber", srserialnum);
                        alRaidInfo.Add(raid);
                        retval = true;
                    }
                }
            }
            catch (Exception ex)
            {
                // A failure of the walk or loop does not force false here. Rows added before the
                // exception are kept, and retval reports whether any row was added.
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("ScanRaidInfo:serial number for {0} fail, exception is {1}", m_ipaddr.ToString(), ex.ToString());
                }
            }

            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ScanRaidInfo ends for {0}, ret is {1}", m_ipaddr.ToString(),  retval.ToString());
            }
            return retval;
        }

        public bool ScanAsset(ref Dictionary<SNMPQueries, ArrayList> snmpResults)
        {
            // Runs twelve scans in a fixed order on the same client: MAC, OS, CPU, MAD, LD, SW,
            // RAM, APP, then ccm, physical entity, controller battery, and finally the settings
            // summary. Each list is added only when its scan returns true, and any true makes the
            // overall result true.
            bool retStatus = false;
            ArrayList osArray;

            ArrayList cpuArray;

            ArrayList madArray;
            ArrayList alMADInfo;

            ArrayList ldArray;

            ArrayList swArray;

            ArrayList ramArray;

            ArrayList appArray;

            ArrayList alCUCMInfo;

            ArrayList alPhyEntityInfo;

            ArrayList RaidControllerbattery;

            /* SnmpDiscoveryResult*/
            ArrayList  SnmpSuccessArray;

            // Dictionary.Add throws on an existing key, so snmpResults must not already hold any
            // key this method adds.
            bool response = false;
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("{0} SNMP ScanAsset started", m_ipaddr.ToString());
            }
            // The MAC result is held in alMADInfo but filed under the MAC key; madArray holds the
            // MAD scan.
            response = ScanMACAddress(out alMADInfo);
            if (response)
                snmpResults.Add(SNMPQueries.MAC, alMADInfo);
            retStatus |= response;

            response = ScanOSInfo(out osArray);
            if (response)
                snmpResults.Add(SNMPQueries.OS, osArray);
            retStatus |= response;


            response = ScanCpuInfo(out cpuArray);
            if (response)
                snmpResults.Add(SNMPQueries.CPU, cpuArray);
            retStatus |= response;


            response = ScanMADInfo(out madArray);
            if (response)
                snmpResults.Add(SNMPQueries.MAD, madArray);
            retStatus |= response;


            response = ScanLDInfo(out ldArray);
            if (response)
                snmpResults.Add(SNMPQueries.LD, ldArray);
            retStatus |= response;

            response = ScanSWInfo(out swArray);
            if (response)
                snmpResults.Add(SNMPQueries.SW, swArray);
            retStatus |= response;

            response = ScanRAMInfo(out ramArray);
            if (response)
                snmpResults.Add(SNMPQueries.RAM, ramArray);
            retStatus |= response;

            response = ScanAppInfo(out appArray);
            if (response)
                snmpResults.Add(SNMPQueries.APP, appArray);
            retStatus |= response;


            response = ScanCUCMInfo(out alCUCMInfo);
            if (response)
                snmpResults.Add(SNMPQueries.CUCM, alCUCMInfo);
            retStatus |= response;

            response = ScanPhyEntityInfo(out alPhyEntityInfo);
            if (response)
                snmpResults.Add(SNMPQueries.PHYENTITY, alPhyEntityInfo);
            retStatus |= response;

            response = ScanDellRaidControllerBatteryInfo(out RaidControllerbattery);
             if (response)
                 snmpResults.Add(SNMPQueries.DELLRAIDCONTROLLERBATTERY, RaidControllerbattery);
             retStatus |= response;

             // ScanSnmpDiscoveryResult sets its result to true before doing any work and returns
             // it even from its catch, so this step normally succeeds and makes retStatus true
             // whenever it is reached.
             response = ScanSnmpDiscoveryResult(out SnmpSuccessArray);
             if (response)
                 snmpResults.Add(SNMPQueries.SNMPSUCCESS, SnmpSuccessArray);
             retStatus |= response;

             if (Logger.IsDebugEnabled)
             {
                 Logger.DebugFormat("{0} SNMP ScanAsset ended, status {1}", m_ipaddr.ToString(), retStatus ? "OK" : "NOK");
             }
             return retStatus;
        }

        private bool ScanAppInfo(out ArrayList alAppInfo)
        {
            alAppInfo = new ArrayList();
            bool retval = false;

            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ScanAppInfo starts for {0}", m_ipaddr.ToString());
            }

            try
            {
                ArrayList lIndex;

                // Walks installed-software names. Empty names are skipped, and Publisher is always
                // an empty string because no publisher column is read.
                m_SC.getIndex(strhrSWInstalledName, out lIndex);


                foreach (string index in lIndex)
                {
                    string strOID = strhrSWInstalledName + '.' + index;
                    string value = m_SC.snmpGet(strOID, true);
                    if (!String.IsNullOrEmpty(value))
                    {
                        Dictionary<string, string> app = new Dictionary<string, string>();
                        app.Add("AppName", value);
                        app.Add("Publisher", string.Empty);
                        alAppInfo.Add(app);
                        // retval turns true only with the first non-empty name.
                        retval = true;
                    }
                }//end of foreach

            }
            catch (Exception ex)
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("ScanAppInfo for {0} fail, ex is: {1}", m_ipaddr.ToString(), ex.ToString());
                }

                return false;
            }

            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ScanAppInfo ends for {0}, ret is {1}", m_ipaddr.ToString(), retval.ToString());
            }
            return retval;
        }

         public bool ScanCUCMInfo(out ArrayList alCUCMInfo)
        {
              bool retval = false;
              alCUCMInfo = new ArrayList();

              if (Logger.IsDebugEnabled)
              {
                  Logger.DebugFormat("ScanCUCMInfo starts for {0}", m_ipaddr.ToString());
              }
              try
              {
                  ArrayList lIndex;
                  // Rows come from the ccmName column, and the version is read at the same index.
                  m_SC.getIndex(strCUCMccmName, out lIndex);
                  foreach (string index in lIndex)
                  {
                      retval = true;
                      string strOID = strCUCMccmName + '.' + index;
                      string value = m_SC.snmpGet(strOID,true);

                      strOID = strCUCMccmVersion + '.' + index;
                      string value1 = m_SC.snmpGet(strOID);

                      Dictionary<string, string> dict = new Dictionary<string, string>();
                      dict.Add("Index", index);
                      dict.Add("ccmName", value);
                      dict.Add("ccmVersion", value1);
                      alCUCMInfo.Add(dict);
                  }
                  // Reaching this point means the walk and every get succeeded, so the method
                  // returns true even when the walk found no rows.
                  retval = true;
              }
              catch (Exception ex)
              {
                  if (Logger.IsDebugEnabled)
                  {
                      Logger.DebugFormat("ScanCUCMInfo for : {1}", m_ipaddr.ToString(), ex.ToString());
                  }
                  // On an exception the method returns true if at least one row had started and
                  // false otherwise. Entries gathered so far stay in the list and are added by
                  // ScanAsset when true.
                  return retval;
              }

              if (Logger.IsDebugEnabled)
              {
                  Logger.DebugFormat("ScanCUCMInfo ends for {0}, ret is {1}", m_ipaddr.ToString(), retval.ToString());
              }
              return retval;
          }

        public bool ScanPhyEntityInfo(out ArrayList alPhyEntityInfo)
        {
            bool retval = false;
            alPhyEntityInfo = new ArrayList();

            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ScanPhyEntityInfo starts for {0}", m_ipaddr.ToString());
            }
            try
            {
                ArrayList lIndex;
                // Rows come from walking the model column; serial number and manufacturer are read
                // at the same index.
                m_SC.getIndex(strPhyEntityModel, out lIndex);
                foreach (string index in lIndex)
                {
                    retval = true;
                    string strOID = strPhyEntityModel + '.' + index;
                    string value = m_SC.snmpGet(strOID, true);

                    strOID = strPhyEntitySerial + '.' + index;
                    string value1 = m_SC.snmpGet(strOID);

                    string strOID2 = strPhyEntityManufacturer + '.' + index;
                    string value2 = m_SC.snmpGet(strOID2);

                    Dictionary<string, string> dict = new Dictionary<string, string>();
                    dict.Add("Index", index);
                    dict.Add("Model", value);
                    dict.Add("Serialnumber", value1);
                    dict.Add("Manufacturer", value2);
                    alPhyEntityInfo.Add(dict);
                }
                // As with ScanCUCMInfo, a completed walk returns true even with no rows, and an
                // exception returns true only if some row had started.
                retval = true;
            }
            catch (Exception ex)
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("ScanPhyEntityInfo for : {1}", m_ipaddr.ToString(), ex.ToString());
                }
                return retval;
            }

            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ScanPhyEntityInfo ends for {0}, ret is {1}", m_ipaddr.ToString(), retval.ToString());
            }
            return retval;
        }
        /// <summary>
         /// This Method collect Dellraid Controller Battery info
        /// </summary>
        /// <param name="alDellRaidControllerBatteryInfo"></param>
        /// <returns></returns>
        public bool ScanDellRaidControllerBatteryInfo(out ArrayList alDellRaidControllerBatteryInfo)
        {
            bool retval = false;
            alDellRaidControllerBatteryInfo = new ArrayList();
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ScanDellRaidControllerBatteryInfo starts for {0}", m_ipaddr.ToString());
            }
            try
            {
                ArrayList lIndex;
                // Rows come from walking the battery connection-number column. The Logger.Debug
                // calls in this method run without a level check.
                m_SC.getIndex(strDellBatteryConnectionNumber, out lIndex);
                Logger.Debug("ScanDellRaidControllerBatteryInfo using " + strDellBatteryConnectionNumber);
                foreach (string index in lIndex)
                {
                    Logger.Debug("ScanDellRaidControllerBatteryInfo strDellBatteryConnectionIndex [" + index + " ]");
                    retval = true;
                    string strOID = strDellBatteryConnectionNumber + '.' + index;
                    // The connection-number value is read but not stored; only a successful get
                    // lets the controller number be read next.
                    m_SC.snmpGet(strOID,true);

                    strOID = strDellBatteryControllerNumber + '.' + index;
                    string bIndex = m_SC.snmpGet(strOID,true);

                    Dictionary<string, string> dict = new Dictionary<string, string>();
                    dict.Add("batteryindex", index);
                    // batteryindex holds the walked row index, and controllerindex holds the value
                    // read from the controller-number column.
                    dict.Add("controllerindex", bIndex);
                    alDellRaidControllerBatteryInfo.Add(dict);
                    Logger.Debug("ScanDellRaidControllerBatteryInfo strDellBatteryConnectionIndex [" + index + " ] alDellRaidControllerBatteryInfo.Count [ " + alDellRaidControllerBatteryInfo.Count +"]");
                }
                // A completed walk returns true even with no rows; an exception returns true only
                // if some row had started.
                retval = true;
            }
            catch (Exception ex)
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("ScanDellRaidControllerBatteryInfo for : {1}", m_ipaddr.ToString(), ex.ToString());
                }
                return retval;
            }

            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ScanDellRaidControllerBatteryInfo ends for {0}, ret is {1}", m_ipaddr.ToString(), retval.ToString());
            }
            return retval;
        }
        /* Collects the SNMP settings that were used to scan the device */
        public bool ScanSnmpDiscoveryResult(out ArrayList alSnmpDiscoveryResult)
        {
            bool retval = false;
            alSnmpDiscoveryResult = new ArrayList();
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ScanSnmpDiscoveryResult starts for {0}", m_ipaddr.ToString());
            }
            try
            {
                // retval is set before any work, so the catch below returns true as well, with an
                // empty list because the single Add comes last.
                retval = true;
                // A null version makes Equals throw; the catch then returns true with an empty
                // list.
                string version = m_SC.Cfg.SnmpVersion;
                Dictionary<string, string> successDict = new Dictionary<string, string>();
                // For version 3 the dictionary records the user name, context name, authentication
                // and encryption types and both passwords, plus timeout, retry and port as
                // strings.
                if (version.Equals("3"))
                {
                    string userName = m_SC.Cfg.V3.SnmpV3UserName;
                    successDict.Add("userName", userName);
                    string contextName = m_SC.Cfg.V3.SnmpContextName;
                    successDict.Add("contextName", contextName);
                    string authType = m_SC.Cfg.V3.SnmpV3AuthTypeStr;
                    successDict.Add("authType", authType);
                    string authPassword = m_SC.Cfg.V3.SnmpV3AuthPassword;
                    successDict.Add("authPassword", authPassword);
                    string encryptionType = m_SC.Cfg.V3.SnmpV3EncryptionTypeStr;
                    successDict.Add("encryptionType", encryptionType);
                    string encryptionPassword = m_SC.Cfg.V3.SnmpV3EncryptionPassword;
                    successDict.Add("encryptionPassword", encryptionPassword);
                    string timeout = m_SC.Cfg.V3.SnmpV3Timeout.ToString();
                    successDict.Add("timeout", timeout);
                    string retry = m_SC.Cfg.V3.SnmpV3Retry.ToString();
                    successDict.Add("retry", retry);
                    string port = m_SC.Cfg.V3.SnmpV3Port.ToString();
                    successDict.Add("port", port);

                }
                else if (version.Equals("1") || version.Equals("2"))
                {
                    // For versions 1 and 2 the read community, timeout, retries and port are
                    // recorded.
                    string community = m_SC.Cfg.V2V1.ReadCommunityString;
                    successDict.Add("community", community);
                    string timeout = m_SC.Cfg.V2V1.DefaultTimeout.ToString();
                    successDict.Add("timeout", timeout);
                    string retry = m_SC.Cfg.V2V1.DefaultTries.ToString();
                    successDict.Add("retry", retry);
                    string port = m_SC.Cfg.V2V1.Port.ToString();
                    successDict.Add("port", port);
                }
                // version is added on every path, so an unrecognised version yields a dictionary
                // holding only that key.
                successDict.Add("version", version);
                alSnmpDiscoveryResult.Add(successDict);
                retval = true;
            }
            catch (Exception ex)
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("ScanSnmpDiscoveryResult for : {1}", m_ipaddr.ToString(), ex.ToString());
                }
                return retval;
            }

            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("ScanSnmpDiscoveryResult ends for {0}, ret is {1}", m_ipaddr.ToString(), retval.ToString());
            }
            return retval;
        }
    }
}
