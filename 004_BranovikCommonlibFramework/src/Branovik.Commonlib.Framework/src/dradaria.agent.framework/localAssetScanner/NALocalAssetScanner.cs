/*
 * Collects asset data about the local machine and turns it into CIM tables for the agent.
 * InitialCheck runs a minimal WMI scan. If WMI fails, it builds the operating system and network
 * tables through RemoteExecutionWrapper instead. DoFullScan runs the full WMI scan and an optional
 * QST probe, then appends the tables from the SNMP, port, backup and domain collectors registered
 * with the shared AssetDiscoFactory. Calls to DoFullScan are serialized by the fullScanInProgress
 * flag, which each caller polls every three seconds; DoFullScan also stores the request, which
 * this scanner exposes through RequestDTO.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Management;
using System.Management.Automation;
using System.Threading;
using SolarWinds.SNMP.ASNTypes;
using SolarWinds.SNMP.Messages;
using SolarWinds.SNMP.SNMPTypes;
using SolarWinds.SNMP.ValueRange;
using System.Diagnostics;
using dradaria.coreapi.agentsetting;
using dradaria.coreapi.install;
using log4net;
using dradaria.agent.framework.NCentralAssetTag;
using dradaria.agent.framework.rpc.jsonRpcService.methodParamTypes;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.logging;
using dradaria.agent.framework.AssetDiscovery;
using dradaria.agent.framework.NDcDataFile;
using dradaria.kernel.service.ntask.methodParamTypes;
using PatchManager;
using Microsoft.Win32;
using System.Management.Automation.Runspaces;
using System.Security.Principal;
using dradaria.agent.framework.rpc;
using dradaria.agent.framework.util;
using dradaria.agent.framework.util.NADomainScanner;
using dradaria.agent.framework.NALocalPowerShellDiscovery;

namespace dradaria.agent.framework.localAssetScanner
{
    public partial class NALocalAssetScanner : IDTORequestProvider
    {
        #region internal variables

        private const int ShadowProtectComObjectDoesNotExistExitCode = 424;
        private const int ShadowProtectUnexpectedErrorExitCode = -999;
        /// <summary>
        /// Provides both scans: MinimumScan for InitialCheck and the full Scan for DoFullScan.
        /// </summary>
        private NALADWmiProbe m_wmiProbe;
        /// <summary>
        /// Null until the first DoFullScan. After that it keeps the request of the most recent full
        /// scan, even once that scan has ended.
        /// </summary>
        private DTORequest _dtoRequest;
        /// <summary>
        /// Set once in the constructor to the four collector types registered there, so DoFullScan
        /// asks the factory for exactly those collectors.
        /// </summary>
        private dradaria.agent.framework.AssetDiscovery.AssetDiscoFactory.AssetCollectorType[] _discoTypes;
        private dradaria.agent.framework.NALocalPowerShellDiscovery.PowerShellDiscovery m_ps;
        private SnmpProperties snmpCfgProp = new SnmpProperties();
        private const string WindowsLicenseClass = "SoftwareLicensingProduct";
        private const string WindowsAppId = "55c92734-d682-4d71-983e-d6ec3f16059f";

        #endregion internal variables

        /// <summary>
        /// Private, so callers reach the scanner only through Instance. The SNMP, port and backup
        /// builders receive this scanner; the domain builder is built without it.
        /// </summary>
        private NALocalAssetScanner()
        {
            if (logger.IsDebugEnabled)
            {
                logger.DebugFormat("NALocalAssetScanner ctor");
            }

            m_wmiProbe = new NALADWmiProbe();
            m_ps = new dradaria.agent.framework.NALocalPowerShellDiscovery.PowerShellDiscovery();
            AssetDiscoFactory.Instance.RegisterAssetCollectorBuilder(new NALADSnmpProbe.SnmpProbeBuilder(this));
            AssetDiscoFactory.Instance.RegisterAssetCollectorBuilder(new NAPortProbe.NAPortProbeBuilder(this));

            // NA-2258
            AssetDiscoFactory.Instance.RegisterAssetCollectorBuilder(new NABackup.NABackupBuilder(this));
            AssetDiscoFactory.Instance.RegisterAssetCollectorBuilder(new NADomainScanner.NADomainBuilder());
            // Any collector type registered later must also be added to this array, or DoFullScan
            // will not request it.
            this._discoTypes = new[]
                                   {
                                       AssetDiscoFactory.AssetCollectorType.Snmp, AssetDiscoFactory.AssetCollectorType.Port,
                                       AssetDiscoFactory.AssetCollectorType.Backup, AssetDiscoFactory.AssetCollectorType.Domain
                                   };
        }


        //Singleton
        public static NALocalAssetScanner Instance
        {
            get { return _Instance; }
        }

        //IDTORequestProvider
        public DTORequest RequestDTO
        {
            get { return this._dtoRequest; }
        }

        /// <summary>
        /// Either scan path ends in CimHelper.CreateLocalAssetData with no asset tags. The fallback
        /// path below runs whenever the WMI path does not complete.
        /// </summary>
        public T_AssetData InitialCheck()
        {
            logger.DebugFormat("NALocalAssetScanner InitialCheck started");

            T_AssetData localData = null;

            bool wmiIsEnabled = true;
            List<T_CimData> cimDataList;

            try
            {
                List<T_KeyValuePair> tKeyValuePairs;

                Dictionary<NALADWmiProbe.WMI_QUERIES, ArrayList> wmiData = null;

                // A false result from MinimumScan takes the same fallback path as an exception,
                // without logging an error.
                if (m_wmiProbe.MinimumScan(out wmiData))
                {

                    // The key/value pairs returned here are discarded; only DoFullScan passes them
                    // on as asset tags.
                    FormatWMIData(wmiData, false, out cimDataList, out tKeyValuePairs, true);

                    localData = CimHelper.CreateLocalAssetData(cimDataList.ToArray(), null);
                    if (logger.IsDebugEnabled)
                    {
                        logger.DebugFormat("");
                        logger.DebugFormat("*** Local Asset Discovery report ***");
                        string[] results = CimHelper.OutputAssetData(localData);
                        foreach (string outlineString in results)
                        {
                            logger.Debug(outlineString);
                        }
                    }
                }
                else
                {
                    wmiIsEnabled = false;
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one thrown while formatting or printing the report,
                // sends control to the fallback. The fallback replaces cimDataList with a new
                // list, so partial WMI results are dropped.
                wmiIsEnabled = false;
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat("LocalAssetDiscovery DoSelfRegistrationScan exception {0}", ex.ToString());
                }
            }

            //OS type is needed in any case, which is critical for provisioning and munging.
            //We don't use WMI Win32_OperatingSystem for WMI disabled Windows.
            if (!wmiIsEnabled)
            {
                logger.Error("NALocalAssetScanner InitialCheck: WMI is disabled, start alternative OS and Network discovery");
                Dictionary<string, string> oSDiscoveryResult = new Dictionary<string, string>();
                // Fills oSDiscoveryResult, which becomes the single row of the OperatingSystem
                // table.
                RemoteExecutionWrapper.ExecuteOSDiscoveryLocal(oSDiscoveryResult, logger);

                cimDataList = new List<T_CimData>();
                CimHelper.AddCimDataTable(cimDataList,
                    "OperatingSystem",
                    OperatingSystemKeys.FIELDS,
                    OperatingSystemKeys.KEYS,
                    oSDiscoveryResult);

                List<Dictionary<string, string>> networkAdapterConfiguration =
                    new List<Dictionary<string, string>>();
                List<Dictionary<string, string>> networkAdapter =
                    new List<Dictionary<string, string>>();

                // The network tables are added only when this discovery returns true. Otherwise
                // the asset data holds just the OperatingSystem table.
                if (RemoteExecutionWrapper.ExecuteNetworkDiscoveryLocal(networkAdapterConfiguration,
                                                                        networkAdapter,
                                                                        logger))
                {
                    CimHelper.AddCimDataTable(cimDataList,
                        "NetworkAdapterConfiguration",
                        NetworkAdapterConfigurationKeys.FIELDS,
                        NetworkAdapterConfigurationKeys.KEYS,
                        networkAdapterConfiguration.ToArray());

                    CimHelper.AddCimDataTable(cimDataList,
                        "NetworkAdapter",
                        NetworkAdapterKeys.FIELDS,
                        NetworkAdapterKeys.KEYS,
                        networkAdapter.ToArray());
                }
                localData = CimHelper.CreateLocalAssetData(cimDataList.ToArray(), null);
            }

            logger.DebugFormat("NALocalAssetScanner InitialCheck ended");
            return localData;
        }

        //Get Local Asset Data.
        public T_AssetData DoFullScan(DTORequest taskParameters, out string ErrorMessage)
        {
            ErrorMessage = null;

            //AssetScan doesn't queue up in AgentCore and users may
            //trigger Scan while initial asset scan of agent registration
            int interval = 3000; // in milliseconds

            // The loop ends only when the running scan clears the flag or the agent status becomes
            // ShutdownRequested. In the second case the scan is skipped and the reason is returned
            // in ErrorMessage.
            while (fullScanInProgress)
            {
                if (StatusMachine.Instance.Status == AgentStatus.ShutdownRequested)
                {
                    if (logger.IsDebugEnabled)
                    {
                        logger.DebugFormat("NALocalAssetScanner: Agent Shutdown requested, DoFullScan will be skipped");
                    }
                    ErrorMessage = "NALocalAssetScanner: Agent Shutdown requested, DoFullScan skipped";
                    return null;
                }

                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("NALocalAssetScanner: DoFullScan already in progress, waiting ...");
                }
                System.Threading.Thread.Sleep(TimeSpan.FromSeconds(interval/1000));
            }

            fullScanInProgress = true;
            T_AssetData localData = null;

            try
            {
                if (logger.IsInfoEnabled)
                {
                    logger.Info("DoFullScan: started");
                }

                // Stored before any collector runs, so the collectors built with this scanner can
                // read the current request through RequestDTO.
                this._dtoRequest = taskParameters;

                // The patch scan runs on its own thread that is never joined, so DoFullScan does
                // not wait for it. A failure to start the thread is logged and the asset scan
                // continues.
                if (!PatchManager.PatchManager.Instance.IsPatchManagementEnabled)
                {
                    logger.Debug("DoFullScan: Patch Management is disabled, launching thread to run Patch Scan...");
                    try
                    {
                        ThreadStart ts = new ThreadStart(PatchScan);
                        Thread thread = new Thread(ts);
                        thread.Start();
                        logger.Debug("DoFullScan: Patch scan thread launched.");
                    }
                    catch (Exception ex)
                    {
                        logger.Error("DoFullScan: Failed to launch Patch Scan thread", ex);
                    }
                }

                ErrorMessage = null;

                try
                {
                    Dictionary<NALADWmiProbe.WMI_QUERIES, ArrayList> wmiData = null;

                    if (m_wmiProbe.Scan(out wmiData))
                    {
                        // CheckQstEnabled never throws, so a failed QST probe only sets
                        // coverageEnabled to false for FormatWMIData.
                        bool coverageEnabled = CheckQstEnabled();


                        FormatWMIData(wmiData, coverageEnabled, out List<T_CimData> cimDataList,
                            out List<T_KeyValuePair> tKeyValuePairs, false);

                        foreach (var collector in AssetDiscoFactory.Instance.GetAssetCollectors(this._discoTypes))
                        {
                            // Collectors of Wmi or PowerShell type are skipped, so the WMI tables
                            // come only from the m_wmiProbe scan above.
                            if (collector.CollectorType != AssetDiscoFactory.AssetCollectorType.Wmi &&
                                collector.CollectorType != AssetDiscoFactory.AssetCollectorType.PowerShell)
                            {
                                T_CimHolder assetData = collector.GetAssetDiscoData();
                                logger.InfoFormat("Data processing started for CIM Collector: '{0}'", collector.CollectorType.ToString());
                                // A null or empty CimDataArray adds nothing. The logged total
                                // counts only the records of the first table, not all tables.
                                if (assetData.CimDataArray != null && assetData.CimDataArray.Length > 0)
                                {
                                    cimDataList.AddRange(assetData.CimDataArray);

                                    if (assetData.CimDataArray[0].cimRecords != null)
                                    {
                                        logger.InfoFormat("Total Count '{0}'",
                                            assetData.CimDataArray[0].cimRecords.Length);
                                    }
                                    
                                }

                                // Messages from the collectors are joined with no separator. The
                                // first append onto null yields the message itself, so null + "A"
                                // + "B" gives "AB".
                                if (!String.IsNullOrEmpty(assetData.ErrorMessage))
                                {
                                    ErrorMessage += assetData.ErrorMessage;
                                }

                                logger.InfoFormat("Data processing Completed for CIM Collector: '{0}'", collector.CollectorType.ToString());
                            }
                        }

                        //Get all the collector's ASSET data and convert into CIM data which contain all the information (WMI, Powershell, SNMP, Port)

                        logger.InfoFormat("checking tKeyValuePairs.Count for NcentralAssetTag '{0}'", tKeyValuePairs.Count);
                        // Asset tags are passed only when at least one pair was found; an empty
                        // list becomes null, the same as in InitialCheck.
                        if (tKeyValuePairs.Count > 0)
                        {
                            localData = CimHelper.CreateLocalAssetData(cimDataList.ToArray(), tKeyValuePairs.ToArray());
                        }
                        else
                        {
                            localData = CimHelper.CreateLocalAssetData(cimDataList.ToArray(), null);
                        }
                       

                        if (logger.IsDebugEnabled)
                        {
                            logger.DebugFormat("");
                            logger.DebugFormat("*** Local Asset Discovery report ***");
                            string[] results = CimHelper.OutputAssetData(localData);
                            foreach (string outlineString in results)
                            {
                                logger.Debug(outlineString);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (logger.IsInfoEnabled)
                    {
                        logger.ErrorFormat("DoFullScan: Exception caught: {0}", ex.Message);
                    }
                    // Rethrowing keeps the original stack trace, and the finally block still
                    // clears fullScanInProgress so that waiting callers can proceed.
                    throw;
                }


            }
            finally
            {
                if (logger.IsInfoEnabled)
                {
                    logger.InfoFormat("DoFullScan: ended. Errormessage: {0}", ErrorMessage);
                }
                // Cleared on every exit after the flag was set, whether by return or by exception;
                // the shutdown return inside the wait loop never set it.
                fullScanInProgress = false;
            }
            return localData;
        }

        /// <summary>
        /// Creates a new NAQSTProbe on every call and returns the result of its AssetScan. Any
        /// exception is logged and gives false.
        /// </summary>
        private Boolean CheckQstEnabled()
        {
            Boolean coverageEnabled = false;

            try
            {

                NAQSTProbe naQstProbe = new NAQSTProbe();
                coverageEnabled = naQstProbe.AssetScan();
            }
            catch (Exception ex)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat("LocalAssetDiscovery CheckQstEnabled exception {0}", ex.ToString());
                }
            }

            if (logger.IsDebugEnabled)
            {
                logger.DebugFormat("QST scan {0}", coverageEnabled ? "succeeded" : "failed");
            }

            return coverageEnabled;
        }
    }
}
