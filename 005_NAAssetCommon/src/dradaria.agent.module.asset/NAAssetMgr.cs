/*
 * Runs one asset discovery job request on the agent, either as a tag probe of the local machine or
 * as a network scan of every address in a range. The scan path copies the request's task
 * parameters into instance fields, parses the range into addresses, builds one NAAssetScanner per
 * address, records it in m_scanJobs and queues its Scan on a shared thread pool. Each scanner's
 * completion event runs ScanCompleted, which submits any device data as a not-complete response
 * and removes the address from m_scanJobs under the same lock Run uses. Run polls that table until
 * it is empty or the agent stops, then submits one complete response carrying any error text and
 * can write all collected results to a text file.
 */
namespace dradaria.agent.module.asset {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Management;
    using System.Threading;
    using log4net;
    using dradaria.agent.framework;
    using dradaria.agent.framework.Threading;
    using dradaria.agent.framework.amt;
    using dradaria.agent.framework.AssetDiscovery;
    using dradaria.agent.framework.rpc;
    using dradaria.agent.framework.serverproxy;
    using dradaria.agent.framework.util;
    using dradaria.agent.ncentralassettag;

    /// <summary>
    /// Fields are filled by Run and then read by the ScanCompleted callbacks, so m_jobId,
    /// bDumpResultToFile and the tables must be set before the first scan is queued, which Run
    /// does.
    /// </summary>
    public class NAAssetMgr {
        /// <summary>
        /// Values for the job-complete flag given to DTOResponse: per-device responses use false,
        /// while the final and error responses use true.
        /// </summary>
        private const bool JOBNOTCOMPLETE = false;
        private const bool JOBCOMPLETE = true;
        private static readonly AgentLog Logger = new AgentLog(LogManager.GetLogger(typeof(NAAssetMgr)), null, null);
        /// <summary>
        /// Process-wide flags shared by every instance; Run reads them after scanning to build the
        /// missing DS-Client or Backup Exec error text, and clears all four whenever either ENABLED
        /// flag is set.
        /// </summary>
        public static bool FOUND_XA = false;
        public static bool FOUND_EXEC = false;
        public static bool XA_ENABLED = false;
        public static bool EXEC_ENABLED = false;
        /// <summary>
        /// Job name that switches Run to the local probe tag path instead of a network scan;
        /// string.Equals compares it ordinally and case-sensitively.
        /// </summary>
        public static readonly string ASSET_DISCO_JOBNAME_PROBE_TAG = "Probe Tag Discovery";

        // this is a holder: ip address <-> NAAssetScanner
        private Hashtable m_scanJobs;
        private string m_taskId;
        private int m_jobId;
        private int m_applianceID;
        private string m_jobName;
        private string m_iprange;
        private string m_netmask;
        /// <summary>
        /// Holds parameter and run errors; each missing parameter overwrites it, so only the last
        /// one is reported, and any non-null value after parsing stops the scan path.
        /// </summary>
        private string m_errMessage;
        private ServerProxy m_proxy;
        private T_DiscoverService[] m_ports;
        private ArrayList m_miboids = new ArrayList();
        private Hashtable m_prop;
        /// <summary>
        /// Zero-length asset array used by every response that carries only status or error text.
        /// </summary>
        private T_AssetData[] m_emptyAssets;
        /// <summary>
        /// Set only from the optional DumpResultToFile request flag; when true, ScanCompleted keeps
        /// each device's data in allResults and Run writes it out at the end.
        /// </summary>
        private bool bDumpResultToFile;
        private string strResultFileName;
        private SortedList allResults;
        /// <summary>
        /// Created in Run; StopScanThread uses it to stop a scan thread whose scanner reported a
        /// timeout.
        /// </summary>
        private NASmartThreadPool smartThreadPool;
        private string ScheduleType;

        public NAAssetMgr() {
            m_emptyAssets = new T_AssetData[0];
            m_scanJobs = new Hashtable();
            // The name is fixed at construction from the current file time, so every Run on this
            // instance targets the same file in a log folder one level above the base directory,
            // and File.CreateText replaces earlier contents.
            strResultFileName = AppDomain.CurrentDomain.BaseDirectory.ToString() + @"..\log\Asset Result " + DateTime.Now.ToFileTime().ToString() + ".txt";
            allResults = new SortedList();
        }

        /// <summary>
        /// Blocks the caller until every queued scan has reported or the agent stops. dtoResponse
        /// stays null when no ServerProxy exists, when the probe tag path succeeds, or when the
        /// agent stops; otherwise it is the last response built, which has already been enqueued
        /// with DataSender.
        /// </summary>
        public void Run(DTORequest dtoRequest, out DTOResponse dtoResponse) {

            Logger.InfoFormat("NAAssetMgr Run: start");

            dtoResponse = null;
            m_proxy = ServerProxy.Instance;
            // Without a proxy nothing is enqueued at all; the method only logs and returns, and
            // m_jobId and m_jobName in the message still hold their defaults or values from a
            // previous Run.
            if (m_proxy == null) {
                m_errMessage = string.Format("NAAssetMgr Run: failed to get a ServerProxy for Task({0}) Name({1})", m_jobId, m_jobName);
                if (Logger.IsErrorEnabled) Logger.Error(m_errMessage);
                return;
            }

            Hashtable tParam = dtoRequest.getTaskParameter();
            // get task id first, then we can send meaningful errors
            if (tParam.Contains(Keys.TASK_ID)) {
                m_taskId = (string)tParam[Keys.TASK_ID];
            }
            else {
                m_errMessage = string.Format("NAAssetMgr Run: failed to find a TaskId in DtoRequest");
                if (Logger.IsErrorEnabled) Logger.Error(m_errMessage);
            }

            if (tParam.Contains(Keys.ASSET_DISCO_JOBID)) {
                // The cast unboxes the stored object and throws InvalidCastException if it is not
                // a boxed int; that exception leaves Run.
                m_jobId = (int)tParam[Keys.ASSET_DISCO_JOBID];
            }
            else {
                // A missing id only records the error here; the scan path stops on it later, after
                // every parameter has been read, so each missing item gets its own log line.
                m_errMessage = string.Format("NAAssetMgr Run: failed to find a JobId in DtoRequest");
                if (Logger.IsErrorEnabled) Logger.Error(m_errMessage);
            }


            if (tParam.Contains(Keys.APPLIANCE_ID)) {
                m_applianceID = (int)tParam[Keys.APPLIANCE_ID];
            }
            else {            
                // The appliance id is optional and defaults to 0, so it never sets m_errMessage.
                m_applianceID = 0;
            }        

            if (tParam.Contains(Keys.ASSET_DISCO_JOBNAME)) {
                m_jobName = (string)tParam[Keys.ASSET_DISCO_JOBNAME];
            }
            else {
                m_errMessage = string.Format("NAAssetMgr Run: failed to find a Job Name in DtoRequest");
                if (Logger.IsErrorEnabled) Logger.Error(m_errMessage);
            }

            // Handle Ncentral Tag Probe Job
            if (string.Equals(m_jobName, ASSET_DISCO_JOBNAME_PROBE_TAG)) {

                // Every failure in the tag path is caught and submitted as a complete response
                // with no assets; this path returns before the scan parameters and the
                // m_errMessage check, so a missing task or job id is only logged here.
                try {

                    Logger.InfoFormat("NAAssetMgr Scan: Running Probe Tag");
                    if (Logger.IsDebugEnabled) Logger.DebugFormat("NASSetMgr Starting the Tag");

                    Dictionary<string, string> dRegistryValues = new Dictionary<string, string>();
                    Dictionary<string, string> dCreateNcentralAssetTag = new Dictionary<string, string>();

                    // The tag helper is disposed once the values are read and the tag created;
                    // only the returned dictionaries are used afterwards.
                    using (NcentralAssetTag ncentralAssetTag = new NcentralAssetTag(Logger, ""))
                    {

                        //Checking the values 
                        dRegistryValues = ncentralAssetTag.CheckValues();

                        //Creating the n-central asset tag
                        dCreateNcentralAssetTag = ncentralAssetTag.CreateNcentralAssetTag(dRegistryValues);
                    }

                    if (Logger.IsDebugEnabled) Logger.DebugFormat("NASSetMgr Ending the Tag");

                    ProbeSelfDiscovery probeSelfDiscovery = new ProbeSelfDiscovery(Logger);

                    // create a key value pair 
                    List<T_KeyValuePair> tKeyValuePairs = new List<T_KeyValuePair>();

                    // check  one by the order of WMI, then registry then file and then use this as an attribute
                    string strTagWmiValue = string.Empty;
                    string strTagRegValue = string.Empty;
                    string strTagFileValue = string.Empty;
                    // TryGetValue leaves the out value null when the key is absent, so each value
                    // is turned into a trimmed string and its Length can be logged.
                    dCreateNcentralAssetTag.TryGetValue("wmi", out strTagWmiValue);// WMI
                    strTagWmiValue = string.IsNullOrEmpty(strTagWmiValue) ? string.Empty : strTagWmiValue.Trim();
                    Logger.DebugFormat(" NAAssetMgr -- wmiValue [{0}] wmiValue.Length {1}", strTagWmiValue, strTagWmiValue.Length);

                    dCreateNcentralAssetTag.TryGetValue("registry", out strTagRegValue); // reg
                    strTagRegValue = string.IsNullOrEmpty(strTagRegValue) ? string.Empty : strTagRegValue.Trim();
                    Logger.DebugFormat(" NAAssetMgr -- regValue [{0}] regValue.Length {1}", strTagRegValue, strTagRegValue.Length);


                    dCreateNcentralAssetTag.TryGetValue("file", out strTagFileValue); // file
                    strTagFileValue = string.IsNullOrEmpty(strTagFileValue) ? string.Empty : strTagFileValue.Trim();
                    Logger.DebugFormat(" NAAssetMgr -- fileValue [{0}] fileValue.Length {1}", strTagFileValue, strTagFileValue.Length);

                    // Only the first non-empty source is sent, always under the NcentralTag key:
                    // with WMI empty, registry " A1 " and file "B2" the list gets one pair with
                    // value "A1". When all three are empty the list stays empty and the self scan
                    // runs without a tag.
                    if (!string.IsNullOrEmpty(strTagWmiValue)) {
                        T_KeyValuePair t_Wmi = new T_KeyValuePair();
                        t_Wmi.Key = "NcentralTag";
                        t_Wmi.Value = strTagWmiValue;
                        tKeyValuePairs.Add(t_Wmi);
                    }
                    else if (!string.IsNullOrEmpty(strTagRegValue)) {
                        T_KeyValuePair t_Reg = new T_KeyValuePair();
                        t_Reg.Key = "NcentralTag";
                        t_Reg.Value = strTagRegValue;
                        tKeyValuePairs.Add(t_Reg);
                    }
                    else if (!string.IsNullOrEmpty(strTagFileValue)) {
                        T_KeyValuePair t_File = new T_KeyValuePair();
                        t_File.Key = "NcentralTag";
                        t_File.Value = strTagFileValue;
                        tKeyValuePairs.Add(t_File);
                    }


                    // The self scan receives the tag pairs; the count check after it only affects
                    // logging.
                    T_AssetData t_AssetData = probeSelfDiscovery.DoSelfDiscoveryScan(tKeyValuePairs);
                    if (tKeyValuePairs != null && tKeyValuePairs.Count > 0) {
                        Logger.DebugFormat(" NAAssetMgr -- tKeyValuePairs.Count [{0}]", tKeyValuePairs.Count);
                    }

                    // The copy result is only logged, and a failed copy does not stop the data
                    // from being sent.
                    if (Utility.CopyAssetTagToWindowsTemp(Logger)) {
                        Logger.DebugFormat(" NAAssetMgr -- Ncentral Asset File exists or copied successfuly ");
                    }
                    else {
                        Logger.DebugFormat(" NAAssetMgr -- Ncentral Asset File Copy to windows temp failed");
                    }

                    // Send the data to the server
                    T_AssetData[] t_AssetDatas = new T_AssetData[1];
                    t_AssetDatas[0] = t_AssetData;
                    // The self-discovery result goes out as the single asset of a complete job,
                    // tagged with the request's scheduler type; dtoResponse itself is not set on
                    // this success path.
                    DTOResponse dTOResponseSelfDiscovery = new DTOResponse(t_AssetDatas, m_jobId, JOBCOMPLETE, string.Empty, true, dtoRequest.GetSchdulerType());

                    DataSender.getInstance().EnqueueForSubmit(dTOResponseSelfDiscovery, m_jobId);
                    Logger.InfoFormat("NAAssetMgr Scan: Running Probe Tag End");

                }
                catch (Exception Ex) {
                    m_errMessage = string.Format("NAAssetMgr Scan Exception Running Probe Tag ({0})", Ex.Message);
                    if (Logger.IsErrorEnabled) Logger.Error(m_errMessage);

                    dtoResponse = new DTOResponse(m_emptyAssets, m_jobId, true, m_errMessage);

                    DataSender.getInstance().EnqueueForSubmit(dtoResponse, m_jobId);
                }
                return;
            }

            //  Handle default discovery
            if (tParam.Contains(Keys.ASSET_DISCO_IPRANGE)) {
                m_iprange = (string)tParam[Keys.ASSET_DISCO_IPRANGE];
            }
            else {
                m_errMessage = string.Format("NAAssetMgr Run: failed to find a ip range in DtoRequest");
                if (Logger.IsErrorEnabled) Logger.Error(m_errMessage);
            }

            // Netmask and ports are optional and never set m_errMessage; when absent the fields
            // keep whatever they held before.
            if (tParam.Contains(Keys.ASSET_DISCO_NETMASK)) m_netmask = (string)tParam[Keys.ASSET_DISCO_NETMASK];
            if (tParam.Contains(Keys.ASSET_DISCO_PORTS)) m_ports = (T_DiscoverService[])tParam[Keys.ASSET_DISCO_PORTS];
            if (tParam.Contains(Keys.ASSET_DISCO_PROPERTY)) {
                m_prop = (Hashtable)tParam[Keys.ASSET_DISCO_PROPERTY];
            }
            else {
                m_errMessage = string.Format("NAAssetMgr Run: failed to find the scan related property in DtoRequest");
                if (Logger.IsErrorEnabled) Logger.Error(m_errMessage);
            }
            // SNMP settings are built only when the property table has SNMPEnabled and it parses
            // as true; Boolean.Parse accepts only true or false text in any case, and other text
            // throws out of Run because this code is outside any try.
            if (m_prop != null && m_prop.ContainsKey("SNMPEnabled") && Boolean.Parse((string)m_prop["SNMPEnabled"])) {
                if (tParam.Contains(Keys.ASSET_DISCO_MIBOID)) {
                    T_MIBOID[] tMIBOIDs = (T_MIBOID[])tParam[Keys.ASSET_DISCO_MIBOID];
                    // populate m_miboids here by transform 
                    foreach (T_MIBOID mv in tMIBOIDs) {
                        // Each MIB OID and index pair from the request becomes one SNMP probe
                        // setting, later handed to every scanner.
                        dradaria.agent.probe.NASnmpProbe.NAMIBSetting msetting = new dradaria.agent.probe.NASnmpProbe.NAMIBSetting(mv.MIBOID, mv.Index);
                        m_miboids.Add(msetting);
                    }
                }
            }
            else {
                if (Logger.IsWarnEnabled) Logger.Warn("NAAssetMgr: Run : SNMP discovery not enabled.");
            }

            //debug options are optional so they are not considered an error.  Some tests do not provide them
            if (tParam.ContainsKey("DumpResultToFile")) bDumpResultToFile = (bool)tParam["DumpResultToFile"];     

            // Any missing required parameter seen above lands here: the job is closed with a
            // complete, empty response carrying the last error, and no scan starts.
            if (m_errMessage != null) {
                m_errMessage = string.Format("NAAssetMgr Run: bad parameters ({0})", m_errMessage);
                if (Logger.IsErrorEnabled) Logger.Error(m_errMessage);
                dtoResponse = new DTOResponse(m_emptyAssets, m_jobId, true, m_errMessage);

                DataSender.getInstance().EnqueueForSubmit(dtoResponse, m_jobId);
                return;
            }

            Logger.InfoFormat("NAAssetMgr Scan: Task({0}) Job({1}) Name({2}) Range({3}) Netmask({4})",
                m_taskId, m_jobId, m_jobName, m_iprange, m_netmask);
            Logger.InfoFormat("NAAssetMgr Scan: {0} ports, {1} miboids and {2} property items",
                m_ports == null ? 0 : m_ports.Length, m_miboids == null ? 0 : m_miboids.Count, m_prop == null ? 0 : m_prop.Count);

            if (bDumpResultToFile && Logger.IsDebugEnabled) {
                Logger.DebugFormat("Dump To File ({0})", strResultFileName);
            }

            NAIPParser parser = new NAIPParser();
            ArrayList ips;
            // Parse expands the range and netmask into IPAddress objects; a false result closes
            // the job as complete with an error and queues no scans.
            if (parser.Parse(m_iprange, m_netmask, out ips) == false) {
                m_errMessage = string.Format("NAAssetMgrRun: failed for iprange({0}) netmask({1})", m_iprange, m_netmask);
                if (Logger.IsErrorEnabled) Logger.Error(m_errMessage);
                dtoResponse = new DTOResponse(m_emptyAssets, m_jobId, JOBCOMPLETE, m_errMessage);
                DataSender.getInstance().EnqueueForSubmit(dtoResponse, m_jobId);
                return;
            }

            try {

                if (NAAssetMgr.Logger.IsDebugEnabled) {
                    NAAssetMgr.Logger.DebugFormat("The idle timeout is {0}, the max thread count is {1}",
                                DiscoveryConfig.Instance.ThreadIdleTimeOut, DiscoveryConfig.Instance.MaxScanThreadCount);
                }

                // The idle timeout and maximum thread count are read from DiscoveryConfig and
                // handed to the pool.
                smartThreadPool = NASmartThreadPool.GetNASThreadPool(true, DiscoveryConfig.Instance.ThreadIdleTimeOut,
                    DiscoveryConfig.Instance.MaxScanThreadCount, NAAssetMgr.Logger);

                // prepare scan jobs in holder
                foreach (System.Net.IPAddress key in ips) {
                    if (NAAssetMgr.Logger.IsDebugEnabled) {
                        NAAssetMgr.Logger.DebugFormat("ScheduleType is {0}", dtoRequest.GetSchdulerType());
                    }
                    // Every scanner is built from the same port, MIB and property objects and
                    // reports back through ScanCompleted.
                    NAAssetScanner scanJob = new NAAssetScanner(key, m_ports, m_miboids, m_prop, dtoRequest.GetSchdulerType());
                    scanJob.OnNAAssetScannerComplete += new NAAssetScanner.NAAssetScannerCompleteHandler(ScanCompleted);
                    NASWorkItemInfo nAWorkItemInfo = new NASWorkItemInfo();
                    // The work item info is attached before queuing so StopScanThread can later
                    // find the thread name through the scanner.
                    scanJob.m_workItemInfo = nAWorkItemInfo;

                    bool lockdata = false;
                    try {
                        // The table is filled under the same lock ScanCompleted takes, because a
                        // scan queued earlier may already be completing and removing its entry;
                        // Add throws on a repeated address, which jumps to the catch below and
                        // skips the waiting loop.
                        Monitor.Enter(m_scanJobs.SyncRoot, ref lockdata);
                        m_scanJobs.Add(key, scanJob);
                    }
                    finally {
                        if (lockdata) {
                            Monitor.Exit(m_scanJobs.SyncRoot);
                        }
                    }
                    // Queued only after the entry exists, so the count cannot reach zero while
                    // this address still has a scan pending.
                    smartThreadPool.QueueWorkItem(nAWorkItemInfo, new WorkItemCallback(scanJob.Scan));
                }

                // loop until all jobs are gone
                while (true) {
                    Thread.Sleep(10000);   // check the scan results every ten seconds
                    // A stop request ends the wait at once, even with scans still pending.
                    if (StatusMachine.Instance.Status == AgentStatus.Stop) break;
                    bool lockCountData = false;
                    try {
                        Monitor.Enter(m_scanJobs.SyncRoot, ref lockCountData);
                        // Zero entries means every scanner has called ScanCompleted; if the last
                        // one completes 1 second after a check, Run notices about 9 seconds later
                        // at the next check.
                        if (m_scanJobs.Count == 0) {
                            if (Logger.IsDebugEnabled) Logger.Debug("Run finished");
                            break;
                        }
                    }
                    finally {
                        if (lockCountData) {
                            Monitor.Exit(m_scanJobs.SyncRoot);
                        }
                    }
                }
            }
            catch (Exception ex) {
                // Exceptions while queuing or waiting are logged, and their message becomes the
                // error text of the final response instead of ending the job early.
                if (Logger.IsErrorEnabled) Logger.Error("Run: ", ex);
                m_errMessage = ex.Message;
            }

            // When the agent is stopping, neither the final response nor the dump file is
            // produced.
            if (StatusMachine.Instance.Status == AgentStatus.Stop) {
                if (Logger.IsInfoEnabled) Logger.Info("***User stopped service***");
                return;
            }

            // If XA and EXEC are enabled but were not found, report an error
            // and reset the flags.
            string error = string.Empty;
            if (XA_ENABLED || EXEC_ENABLED) {
                // Example: with both enabled, FOUND_XA true and FOUND_EXEC false, the first two
                // tests fail and only the Backup Exec message is built; with both found, error
                // stays empty.
                if (XA_ENABLED && EXEC_ENABLED && !FOUND_XA && !FOUND_EXEC) {
                    error = error + "Discovery job completed but a DS-Client and Backup Exec jobs could not be discovered.";
                }
                else if (XA_ENABLED && !FOUND_XA) {
                    error = error + "Discovery job completed but a DS-Client could not be discovered.";
                }
                else if (EXEC_ENABLED && !FOUND_EXEC) {
                    error = error + "Discovery job completed but Backup Exec jobs could not be discovered.";
                }
                // The flags are cleared whenever either was enabled, whether or not anything was
                // missing.
                XA_ENABLED = false;
                EXEC_ENABLED = false;
                FOUND_XA = false;
                FOUND_EXEC = false;

                if (Logger.IsErrorEnabled) Logger.Error(error);
                // A scan error from the catch above is kept, and the discovery text is appended
                // after a ||||| separator.
                if(string.IsNullOrEmpty(m_errMessage)) m_errMessage = error;
                else m_errMessage = m_errMessage + " ||||| " + error;
            }

            // Closes the job with the complete flag and no assets; device data was already sent
            // per address in ScanCompleted.
            dtoResponse = new DTOResponse(m_emptyAssets, m_jobId, JOBCOMPLETE, m_errMessage);
            DataSender.getInstance().EnqueueForSubmit(dtoResponse, m_jobId);

            if (Logger.IsInfoEnabled) Logger.InfoFormat("Run: jobid({0}) name({1}) complete", m_jobId, m_jobName);

            // Written after the final response is enqueued, one block per address in allResults
            // key order, each block followed by a blank line.
            if (bDumpResultToFile && allResults != null) {
                using (System.IO.StreamWriter sw = System.IO.File.CreateText(strResultFileName)) {
                    allResults.TrimToSize();
                    for (int count = 0; count < allResults.Count; count++) {
                        sw.WriteLine("Results for {0}", allResults.GetKey(count));
                        T_AssetData[] tAssetDataArr = (T_AssetData[])allResults.GetByIndex(count);
                        foreach (T_AssetData tAssetData in tAssetDataArr) {
                            string[] outputData = CimHelper.OutputAssetData(tAssetData);
                            foreach (string s in outputData) {
                                sw.WriteLine(s);
                            }
                        }
                        sw.WriteLine("");
                    }
                    sw.Close();
                }
            }
        }

        /// <summary>
        /// Looks up the pool thread by the name stored in the scanner's work item info and asks the
        /// pool to stop it; failures are only logged, so ScanCompleted still removes the address
        /// afterwards.
        /// </summary>
        private void StopScanThread(NAAssetScanner aScanner) {

            String scanThreadName = aScanner.m_workItemInfo.ThreadName;

            try {
                if (Logger.IsDebugEnabled) Logger.DebugFormat("Try to stop thread {0}", scanThreadName);
                smartThreadPool.StopThreadWithName(scanThreadName);
            }
            catch (Exception e) {
                if (Logger.IsErrorEnabled)
                    Logger.ErrorFormat("Stopping thread {0} failed with exception: {1}", scanThreadName, e.ToString());
            }
        }

        /// <summary>
        /// Handler for each scanner's completion event. The whole body holds the m_scanJobs lock,
        /// so completions are handled one at a time and never overlap Run's count check. What it
        /// sends depends on the status and on what the scanner collected, but whatever happens,
        /// including a stop or an exception during processing, the address is removed at the end,
        /// which is what lets Run's waiting loop finish.
        /// </summary>
        private void ScanCompleted(object sender, NAAssetScannerCompleteEventArgs asce) {
            NAAssetScanner nasender = (NAAssetScanner)sender;
                        
            Monitor.Enter(m_scanJobs.SyncRoot);
            try {
                if (StatusMachine.Instance.Status != AgentStatus.Stop) {
                    try {
                        if (Logger.IsDebugEnabled) Logger.DebugFormat("ScanCompleted: for device({0}) status({1}) ScheduleType ({2})", asce.Ipaddress.ToString(), asce.Status,nasender.Scheduletype);
                        // Status is compared as exact, case-sensitive text; a timeout sends no
                        // data and stops the scan thread. An ok status with null TCIM matches no
                        // branch and gets only the removal below.
                        if (asce.Status.Equals("timeout")) {
                            // proceed with timeout
                            if (Logger.IsDebugEnabled) Logger.DebugFormat("ScanCompleted: Asset Discovery timeout when scan ipaddress {0}", asce.Ipaddress.ToString());
                            //The job thread is hanging, kill it.
                            StopScanThread(nasender);
                        }
                        else if (asce.Status.Equals("ok") && nasender.TCIM != null && nasender.TCIM.Length > 0 && nasender.TKeyValuePairs != null && nasender.TKeyValuePairs.Length > 0) {
                            // proceed with TCIM line and key value pairs
                            T_AssetData[] tassetData = new T_AssetData[1];
                            // Full result: the CIM data plus the key value pairs become one asset
                            // record, sent as a not-complete response for this job with the
                            // scanner's schedule type.
                            T_AssetData td = CimHelper.CreateRemoteAssetData(nasender.HostName, nasender.ScanIP ,nasender.FQDN, nasender.TCIM, nasender.TKeyValuePairs);
                            tassetData[0] = td;
                            DTOResponse dtoResp = new DTOResponse(tassetData, m_jobId, JOBNOTCOMPLETE, string.Empty, true, nasender.Scheduletype);
                            DataSender.getInstance().EnqueueForSubmit(dtoResp, m_jobId);
                            if (bDumpResultToFile && tassetData != null) {
                                // SortedList.Add throws if the key is already present; that is
                                // caught below and logged, and the address is still removed.
                                allResults.Add(asce.Ipaddress.ToString(), tassetData);
                            }
                            if (Logger.IsDebugEnabled) {
                                Logger.DebugFormat(string.Empty);
                                Logger.DebugFormat("*** Asset Discovery report for device {0} ***", asce.Ipaddress.ToString());
                                string[] outputData = CimHelper.OutputAssetData(td);
                                foreach (string sLine in outputData) {
                                    #region SNMP V3 Password Exclusion from Log Output
                                    // Lines that mention authPassword or encryptionPassword are
                                    // left out of the debug log, so SNMP v3 credentials are not
                                    // written there.
                                    try {
                                        bool bAuthPassword = sLine.Contains("authPassword");
                                        bool bEncryptionPassword = sLine.Contains("encryptionPassword");
                                        if (!bAuthPassword && !bEncryptionPassword) {
                                            Logger.Debug(sLine);
                                        }
                                    }
                                    catch (ArgumentOutOfRangeException e) {
                                        Logger.DebugFormat("Exception : attempting to exclude SNMP V3 authPassword and encryptionPassword. [{0}]", e);
                                    }
                                    #endregion
                                }
                            }
                        }
                        else if (asce.Status.Equals("ok") && nasender.TCIM != null && nasender.TCIM.Length > 0) {
                            // proceed with TCIM line only  -- even when only TCIM is available, we still send it to the server 
                            T_AssetData[] tassetData = new T_AssetData[1];
                            // Same as the branch above with null key value pairs, used when the
                            // scan found CIM data but no pairs.
                            T_AssetData td = CimHelper.CreateRemoteAssetData(nasender.HostName, nasender.ScanIP ,nasender.FQDN, nasender.TCIM,null);
                            tassetData[0] = td;
                            DTOResponse dtoResp = new DTOResponse(tassetData, m_jobId, JOBNOTCOMPLETE, string.Empty, true, nasender.Scheduletype);
                            DataSender.getInstance().EnqueueForSubmit(dtoResp, m_jobId);
                            if (bDumpResultToFile && tassetData != null) {
                                allResults.Add(asce.Ipaddress.ToString(), tassetData);
                            }
                            if (Logger.IsDebugEnabled) {
                                Logger.DebugFormat(string.Empty);
                                Logger.DebugFormat("*** Asset Discovery report for device {0} ***", asce.Ipaddress.ToString());
                                string[] outputData = CimHelper.OutputAssetData(td);
                                foreach (string sLine in outputData) {
                                    #region SNMP V3 Password Exclusion from Log Output
                                    try {
                                        bool bAuthPassword = sLine.Contains("authPassword");
                                        bool bEncryptionPassword = sLine.Contains("encryptionPassword");
                                        if (!bAuthPassword && !bEncryptionPassword) {
                                            Logger.Debug(sLine);
                                        }
                                    }
                                    catch (ArgumentOutOfRangeException e) {
                                        Logger.DebugFormat("Exception : attempting to exclude SNMP V3 authPassword and encryptionPassword. [{0}]", e);
                                    }
                                    #endregion
                                }                            
                            }
                        }
                        else if (asce.Status.Equals("nok") || (nasender.TCIM != null && nasender.TCIM.Length == 0)) {
                            // proceed with no object found
                            if (Logger.IsDebugEnabled) Logger.DebugFormat("ScanCompleted: Asset Discovery found no device for ipaddress {0}", asce.Ipaddress.ToString());
                        }
                    }
                    catch (Exception ex) {
                        // An error while building or sending one device's data is only logged; the
                        // address is still removed below.
                        if (Logger.IsErrorEnabled) {
                            Logger.ErrorFormat("ScanCompleted for {0}, Exception during processing data: {1}",
                                asce.Ipaddress.ToString(), ex.ToString());
                        }
                    }
                }
                // wrapping it up anyway
                m_scanJobs.Remove(asce.Ipaddress);
                // Removal also runs when the agent is stopping, so the table still drains;
                // Hashtable.Remove does nothing for an address that is not present.
                if (Logger.IsInfoEnabled)
                    Logger.InfoFormat("The current count of IP to be scanned is {0}", m_scanJobs.Count);
            }
            finally {
                // Released in finally so an exception during removal or logging cannot leave the
                // lock held and block Run's check.
                Monitor.Exit(m_scanJobs.SyncRoot);
            }
        }
    }
}
