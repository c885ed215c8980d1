/*
 * Gathers extra discovery data for the local asset scanner: an asset tag value, custom event-log
 * providers, the results of external backup-discovery programs, installed PowerShell snap-ins and
 * modules, and the agent's capability mask. Each backup source works in two steps. A run method
 * launches a script or executable from the agent's bin folder through ProcessLauncher and reports
 * through an out flag whether the product is present. The matching populate method is then called
 * with that flag and reads the job rows back from WMI through the shared m_wmiProbe. All methods
 * share the logger field and read settings from the DiscoveryConfig and ApplianceConfig
 * singletons. Most of them catch their own exceptions and return an empty, null or error-code
 * result instead of throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Management;
using System.Management.Automation;
using System.Management.Automation.Host;
using System.Management.Automation.Runspaces;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO.Compression;
using dradaria.agent.framework.AssetDiscovery;
using dradaria.agent.framework.faultevent;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.snmp;
using dradaria.agent.framework.util;
using dradaria.agent.framework.wmi.common;
using dradaria.agent.framework.wmi.toc;

using NCentralAutomation;

using System.DirectoryServices;

using dradaria.agent.ncentralassettag;

namespace dradaria.agent.framework.localAssetScanner
{
    /// <summary>
    /// Class for finding local assets
    /// </summary>
    public partial class NALocalAssetScanner : IDTORequestProvider
    {
        #region Protected Methods

        /// <summary>
        /// Write Agent Tag. 
        /// </summary>
        /// <returns></returns>
        private T_KeyValuePair NcentralAssetTagAgent()
        {
            // Stays null when every source value is empty or when anything throws, so callers get
            // null rather than an empty pair in those cases.
            T_KeyValuePair tag = null;
            try
            {
                // These empty dictionaries are replaced by the helper's return values; they only
                // matter if a call throws first, and then the catch returns null anyway.
                Dictionary<string, string> backup = new Dictionary<string, string>();

                Dictionary<string, string> afterpatching = new Dictionary<string, string>();

                // The helper is disposed at the end of this block, so both the read and the create
                // call must run inside it; afterpatching is read only after disposal.
                using (NcentralAssetTag NcTag = new NcentralAssetTag(logger, string.Empty))
                {

                    if (logger.IsDebugEnabled)
                    {
                        logger.DebugFormat("NALocalAssetScanner Starting the Tagging");
                    }
                    // The current values are read first and handed to the create call, so the
                    // create step receives the prior state as its input.
                    backup = NcTag.CheckValues();

                    afterpatching = NcTag.CreateNcentralAssetTag(backup);
                }
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("NALocalAssetScanner Ending the Tagging");
                }

                // Each source value is read separately so the precedence below can pick the first
                // one that is non-empty.
                string wmi = string.Empty;
                string reg = string.Empty;
                string file = string.Empty;

                // TryGetValue sets the out value to null when the key is missing, which is why
                // IsNullOrEmpty is checked before Trim.
                afterpatching.TryGetValue("wmi", out wmi);
                wmi = string.IsNullOrEmpty(wmi) ? string.Empty : wmi.Trim();

                afterpatching.TryGetValue("registry", out reg);
                reg = string.IsNullOrEmpty(reg) ? string.Empty : reg.Trim();

                afterpatching.TryGetValue("file", out file);
                file = string.IsNullOrEmpty(file) ? string.Empty : file.Trim();

                // Precedence is wmi, then registry, then file; for example, if wmi is only spaces
                // it trims to empty, so a registry value "ABC" becomes the tag value.
                if (!string.IsNullOrEmpty(wmi))
                {
                    // The key is the same constant in every branch; only the source of the value
                    // differs.
                    tag = new T_KeyValuePair();
                    tag.Key = "NcentralTag";
                    tag.Value = wmi;
                }
                else if (!string.IsNullOrEmpty(reg))
                {
                    tag = new T_KeyValuePair();
                    tag.Key = "NcentralTag";
                    tag.Value = reg;
                }
                else if (!string.IsNullOrEmpty(file))
                {
                    tag = new T_KeyValuePair();
                    tag.Key = "NcentralTag";
                    tag.Value = file;
                }
            }
            catch (Exception exc)
            {

                // Any failure in reading, creating or parsing ends here, and the method returns
                // the null tag.
                if (logger.IsErrorEnabled)
                {
                    logger.DebugFormat("Asset Tagging Ends with exception {0}", exc);
                }
            }

            return tag;

        }

        /// <summary>
        /// Returns the event-log provider tree built by CWELPDiscovery, or an empty list if
        /// building it throws.
        /// </summary>
        private List<Dictionary<string, string>> discoverCWELProviders()
        {
            // An EventLogSession is opened for the duration of the build and disposed when the
            // list is returned.
            using (new EventLogSession())
            {
                // Starts empty so that a caught exception still returns a list rather than null.
                List<Dictionary<string, string>> eventlogTree = new List<Dictionary<string, string>>();
                try
                {
                    eventlogTree = CWELPDiscovery.BuildEventLogTree(logger);
                }
                catch (Exception err)
                {
                    // Only the exception message is logged, not the stack trace.
                    logger.ErrorFormat("discoverCWELProviders: Caught Exception while retrieving Custom Windows Event Log data. EX: {0}", err.Message);
                }

                return eventlogTree;
            }
        }

        /// <summary>
        /// Launches the configured discovery file and returns the child's exit code; when the file
        /// is missing or an exception is caught it returns ShadowProtectUnexpectedErrorExitCode
        /// instead.
        /// </summary>
        private int runShadowProtectDiscovery()
        {

            // The config flag selects between a VBScript run under the script host and an
            // executable run directly; both are looked up in the bin folder.
            string shadowProtectDiscoveryScript = DiscoveryConfig.Instance.useShadowProtectVBScript ? "ShadowProtect.vbs" : "ShadowProtectDataReader.exe";

            // Shadow protect discovery file may be in the bin folder.
            string binFolderName = Utility.GetBinFolder();

            // Example: with bin folder C:\Agent\bin and the script flag off, this gives
            // C:\Agent\bin\ShadowProtectDataReader.exe.
            String fullPathToShadowProtectDiscoveryScript = Path.Combine(binFolderName, shadowProtectDiscoveryScript);

            if (logger.IsDebugEnabled)
            {
                logger.DebugFormat("Running ShadowProtect discovery using '{0}'.", shadowProtectDiscoveryScript);
            }

            try
            {
                // The launch happens only if the file exists; otherwise the error branch below
                // logs and optionally writes an event log entry.
                if (File.Exists(fullPathToShadowProtectDiscoveryScript))
                {
                    // This name is used only in the log line below; it is not passed to
                    // LaunchProcess.
                    String shadowProtectDiscoveryName = "Shadow Protect Discovery";

                    // Use Process launch helper to execute process & wait for response.
                    String error = string.Empty;
                    // Wait limit passed to LaunchProcess, in seconds.
                    int timeToWaitInSeconds = 270;

                    string cs_Command = "";
                    string cs_CommandArg = "";
                    string cs_Options = "";

                    // Passed as false in every launch in this file.
                    bool useDoubleQuotesAroundArgument = false;
                    // In script mode cscript.exe is the command, the quoted script path is its
                    // argument and //B runs the script host in batch mode, which suppresses
                    // prompts.
                    if (DiscoveryConfig.Instance.useShadowProtectVBScript)
                    {
                        cs_Command = "cscript.exe";
                        cs_CommandArg = Utility.SQLQuote(fullPathToShadowProtectDiscoveryScript);
                        cs_Options = "//B";
                    }
                    else
                    {
                        // In executable mode the quoted path is itself the command and no argument
                        // or option is passed.
                        cs_Command = Utility.SQLQuote(fullPathToShadowProtectDiscoveryScript);
                        cs_CommandArg = "";
                        cs_Options = "";
                    }

                    // error is always empty here; it is logged only so that the log line shows
                    // every launch setting.
                    if (logger.IsInfoEnabled)
                    {
                        logger.InfoFormat(" - ShadowProtect Discovery - Executing Process Launch Helper with arguments: command: {0}, commandArgs: {1}, options: {2}, nameForLogging: {3}, errorMessage: {4}, useDoubleQuotesAroundArgument: {5}, timeToWait: {6} ",
                                cs_Command,
                                cs_CommandArg,
                                cs_Options,
                                shadowProtectDiscoveryName,
                                error,
                                useDoubleQuotesAroundArgument,
                                timeToWaitInSeconds);
                    }
                    // LaunchProcess takes the options first, then the command, the argument, the
                    // wait, the quote flag and the logger, which is a different order from the log
                    // line above.
                    ProcessLauncher pl = new ProcessLauncher();
                    var execResult = pl.LaunchProcess(cs_Options,
                                cs_Command,
                                cs_CommandArg,
                                timeToWaitInSeconds,
                                useDoubleQuotesAroundArgument,
                                logger);

                    // Launching process failed.

                    if (execResult.ExitCode != 0)
                    {
                        // Any non-zero exit code is treated as a failure and logged along with the
                        // process error output.
                        if (logger.IsErrorEnabled)
                        {
                            logger.ErrorFormat(" - ShadowProtect Discovery -  *** LaunchProcess return code:{0} Error Message: [{1}]", execResult.ExitCode, execResult.ProcessErrorOutput);
                        }

                        // An event log entry is raised only when runShadowProtectScript is enabled
                        // and the exit code differs from the excluded exit-code constant.
                        if ((DiscoveryConfig.Instance.runShadowProtectScript) && (execResult.ExitCode != ShadowProtectComObjectDoesNotExistExitCode))
                        {
                            Utility.WriteEventLog("Branovik ShadowProtect Monitoring Service",
                                                  EventLogEntryType.Error,
                                                  "ShadowProtect data collection script failed. Please see Agent logs for more details.",
                                                  0);
                        }
                    }
                    else
                    {
                        if (logger.IsInfoEnabled)
                        {
                            logger.Info(" - ShadowProtect Discovery -  *** NOTE: Executed Process Launch Helper Successfully. ShadowProtect WMI data populated successfully.");
                        }
                    }

                    // Returned on both success and failure, so callers see 0 or the child's own
                    // code.
                    return execResult.ExitCode;
                }
                else
                {
                    if (logger.IsErrorEnabled)
                    {
                        logger.ErrorFormat("There is no ShadowProtect discovery file in the expected location '{0}'. Unable to populate Shadow Protect Jobs in WMI.", fullPathToShadowProtectDiscoveryScript);
                    }

                    // As in the launch path, the event log entry depends on
                    // runShadowProtectScript; the error log line above does not.
                    if (DiscoveryConfig.Instance.runShadowProtectScript)
                    {
                        Utility.WriteEventLog("Branovik ShadowProtect Monitoring Service",
                                              EventLogEntryType.Error,
                                              "ShadowProtect data collection file was not found in the expected location: " + fullPathToShadowProtectDiscoveryScript,
                                              0);
                    }

                }

            }
            catch (Exception exc)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat(" - ShadowProtect Discovery -  exception caught: {0}", exc.Message);
                }
            }
            // Reached only when the file is missing or an exception was caught.
            return ShadowProtectUnexpectedErrorExitCode;
        }

        /// <summary>
        /// Runs a bin-folder script through an in-process PowerShell instance and logs each output
        /// object; it always returns 0, lyncExists is always false, and exceptions are swallowed.
        /// </summary>
        private int runLyncPowershellDiscoveryScript1(out bool lyncExists)
        {
            int exitCode = 0;
            lyncExists = false;
            // The script is looked up in the bin folder.
            string fullPathToScript = Path.Combine(Utility.GetBinFolder(), "getdate.ps1");

            logger.InfoFormat("runLyncPowershellDiscoveryScript [{0}]", fullPathToScript);
            try
            {
                using (PowerShell ps = PowerShell.Create())
                {
                    // AddScript treats its text as script source, so the path string is run as a
                    // command that invokes the file.
                    ps.AddScript(fullPathToScript);
                    // Invoke runs synchronously and collects the output objects before the loop
                    // below.
                    Collection<PSObject> psOutput = ps.Invoke();
                    Console.WriteLine("count [{0}]", psOutput.Count);
                    logger.InfoFormat("runLyncPowershellDiscoveryScript count [{0}]", psOutput.Count);
                    // Each output object is written both to the console and to the log.
                    foreach (var result in psOutput)
                    {
                        Console.WriteLine(result);

                        logger.InfoFormat("runLyncPowershellDiscoveryScript result [{0}]", result);
                    }


                    IAsyncResult async = ps.BeginInvoke();
                }


            }
            catch (System.Exception)
            {
            }

            return exitCode;

        }

        /// <summary>
        /// Runs Discovery of Lync Server 
        /// </summary>
        /// <param name="lyncExists"></param>
        /// <returns></returns>
        private int runLyncPowershellDiscoveryScript(out bool lyncExists)
        {
            // exitCode is never changed and lyncExists is never set true, so the caller always
            // gets 0 and false; the results are only logged.
            int exitCode = 0;
            lyncExists = false;

            // The script is looked up in the bin folder.
            string fullPathToScript = Path.Combine(Utility.GetBinFolder(), "PsLyncDiscovery.ps1");

            logger.InfoFormat("runLyncPowershellDiscoveryScript  [{0}] ", fullPathToScript);
            try
            {
                // Set the execution policy on this machine so as to not require signed scripts
                using (RunspaceInvoke invoke = new RunspaceInvoke())
                {
                    // This runs in its own short-lived runspace, which is disposed before the main
                    // runspace is created.
                    invoke.Invoke("Set-ExecutionPolicy Unrestricted");
                }
                logger.InfoFormat("runLyncPowershellDiscoveryScript2 BB02 ");

                // The default session state is extended with the module import so that the
                // module's cmdlets are available when the script runs.
                InitialSessionState iss = InitialSessionState.CreateDefault();

                iss.ImportPSModule(new string[] { "Lync" }); // this is the one we need

                logger.InfoFormat("runLyncPowershellDiscoveryScript2 BB03 ");

                // Unlike the short-lived runspace above, this one is opened manually rather than
                // in a using block.
                Runspace runSpace = RunspaceFactory.CreateRunspace(iss);
                // With UseCurrentThread the pipeline runs on the calling thread instead of a
                // separate one.
                runSpace.ThreadOptions = PSThreadOptions.UseCurrentThread;
                runSpace.Open();
                logger.InfoFormat("runLyncPowershellDiscoveryScript2 BB04 ");
                using (Pipeline pipeline = runSpace.CreatePipeline())
                {
                    logger.InfoFormat("runLyncPowershellDiscoveryScript2 BB05 ");
                    // AddScript again takes the path as script text, so the file is invoked by
                    // name.
                    pipeline.Commands.AddScript(fullPathToScript);
                    logger.InfoFormat("runLyncPowershellDiscoveryScript2 BB06 ");
                    // Merging errors into output makes non-terminating error records appear in the
                    // result collection, interleaved with normal output.
                    pipeline.Commands[0].MergeMyResults(PipelineResultTypes.Error, PipelineResultTypes.Output);


                    logger.InfoFormat("runLyncPowershellDiscoveryScript2 BB07 ");


                    // Invoke returns output as the result object, in this case an array/collection of 
                    // PSObjects which depicts the result
                    Collection<PSObject> result = pipeline.Invoke();
                    // Count of the merged output and error objects returned by the synchronous
                    // Invoke.
                    logger.InfoFormat("runLyncPowershellDiscoveryScript2 BB04 count [{0}] ", result.Count);
                    foreach (PSObject psObject in result)
                    {
                        logger.InfoFormat("runLyncPowershellDiscoveryScript result ps [{0}] ", psObject, psObject.ToString());
                        logger.InfoFormat("runLyncPowershellDiscoveryScript result ps.Sting [{0}] ", psObject.ToString());
                    }

                    // Now create an error collection from the pipe error output
                    Collection<object> error = pipeline.Error.ReadToEnd();


                    // The runspace is closed only after the output and the error collection have
                    // been read.
                    runSpace.Close();


                    // Since we merged Output and error in to the Output pipeline above we used "Out" leter to get both
                    logger.InfoFormat(" error.Count [{0}]", error.Count);


                    // display each errro object
                    if (error.Count >= 1)
                    {
                        // The error loop runs only when the error collection has at least one
                        // entry.
                        string t = "";
                        foreach (object o in error)
                        {
                            t += " " + o.ToString();
                            logger.InfoFormat(" Error [{0}]", o.ToString());

                        }
                    }
                }

            }
            catch (System.Exception e)
            {
                // Exceptions are logged at info level, and the method still returns 0.
                logger.InfoFormat(" Exception Lync [{0}]", e);
            }

            return exitCode;

        }

        /// <summary>
        /// Runs Discovery of Veeam Backup jobs
        /// </summary>
        /// <param name="veeamExists"></param>
        /// <returns></returns>
        private int runVeeamPowershellDiscoveryScript(out bool veeamExists)
        {
            // Starts false; it becomes true only if the namespace query below returns at least one
            // row.
            veeamExists = false;

            try
            {
                if (logger.IsInfoEnabled)
                {
                    logger.Info("Checking for VeeamBS namespace on the root before running the script");
                }

                // First phase: checks WMI under root for a child __NameSpace whose name matches
                // the where clause, before any script is run.
                WMIConnection wmiConn = new WMIConnection();
                ArrayList aryReturnedDictionaries;
                string[] aSelectList = { "name" };
                string sWbemClass = "__NameSpace";
                string sWhereClause = "name=\"veeambs\"";
                string nameSpace = "root";

                SelectQuery selectVeeamNameSpaceQuery = new SelectQuery(sWbemClass, sWhereClause, aSelectList);

                // ExecQuery reports success as a bool and fills the list of rows; a successful
                // query with zero rows leaves the flag false.
                if (m_wmiProbe.ExecQuery(wmiConn, nameSpace, selectVeeamNameSpaceQuery, out aryReturnedDictionaries))
                {
                    foreach (Dictionary<String, String> vnamespace in aryReturnedDictionaries)
                    {
                        // A row without a Name key throws here into the catch below, before the
                        // flag is set for that row.
                        string vname = vnamespace["Name"];

                        if (logger.IsDebugEnabled)
                        {
                            logger.DebugFormat("PrepareData: veeamNameSpace was found : [{0}]", vname);
                        }

                        // Any single matching row is enough to mark the product as present.
                        veeamExists = true;
                    }
                }

            }
            catch (Exception exc)
            {

                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat("Exception checking for veeam BS {0}", exc);
                }

            }

            // Second phase: it runs only when the namespace was found, and has its own catch so
            // that a failure in the probe does not skip the fall-through below.
            try
            {
                if (veeamExists)
                {
                    string scriptToExecute = "PsVeeamDiscovery.ps1";
                    string BinFolder = Utility.GetBinFolder();
                    if (logger.IsInfoEnabled)
                    {
                        logger.Info("Veeam Job Discovery - Bin Folder location is:  " + BinFolder);
                    }
                    String fullPathToScript = Path.Combine(BinFolder, scriptToExecute);
                    string cs_Command = "powershell.exe";

                    // On a 64-bit appliance the path goes through Sysnative, the WOW64 alias that
                    // lets a 32-bit process reach the 64-bit System32 instead of being redirected.
                    if (ApplianceConfig.Instance.Is64Bit)
                    {
                        // Running on a 64 bit AMP
                        //%windir%\Sysnative\WindowsPowershell\v1.0

                        string windir = System.Environment.GetEnvironmentVariable("windir");


                        if (logger.IsInfoEnabled)
                        {
                            logger.Info("Windir  " + windir);
                        }

                        // Example: with windir C:\Windows this gives
                        // C:\Windows\Sysnative\WindowsPowershell\v1.0\powershell.exe.
                        cs_Command = windir + "\\Sysnative\\WindowsPowershell\\v1.0\\powershell.exe";



                    }

                    // The quoted script path is the argument that follows the options.
                    string cs_CommandArg = Utility.SQLQuote(fullPathToScript);


                    if (logger.IsInfoEnabled)
                    {
                        logger.Info("Veeam Job Discovery - Full Path  " + cs_CommandArg);
                    }

                    if (File.Exists(fullPathToScript))
                    {

                        String shadowProtectDiscoveryName = "Veeam Jobs Discovery Script";

                        // Use Process launch helper to execute process & wait for response.
                        String error = string.Empty;

                        // The options come before the argument, so the script path ends up right
                        // after -File.
                        string cs_Options = "–ExecutionPolicy Bypass -File";

                        bool useDoubleQuotesAroundArgument = false;
                        // Wait limit passed to LaunchProcess, in seconds.
                        int timeToWaitInSeconds = 30;

                        if (logger.IsInfoEnabled)
                        {
                            logger.InfoFormat(" - Veeam Jobs Discovery - Executing Process Launch Helper with arguments: command: {0}, commandArgs: {1}, options: {2}, nameForLogging: {3}, errorMessage: {4}, useDoubleQuotesAroundArgument: {5}, timeToWait: {6} ",
                                    cs_Command,
                                    cs_CommandArg,
                                    cs_Options,
                                    shadowProtectDiscoveryName,
                                    error,
                                    useDoubleQuotesAroundArgument,
                                    timeToWaitInSeconds);
                        }
                        // Same launcher call shape as the other discovery, with the options passed
                        // first.
                        ProcessLauncher pl = new ProcessLauncher();
                        var execResult = pl.LaunchProcess(cs_Options,
                                    cs_Command,
                                    cs_CommandArg,
                                    timeToWaitInSeconds,
                                    useDoubleQuotesAroundArgument,
                                    logger);

                        // Launching process failed.

                        if (execResult.ExitCode != 0)
                        {
                            if (logger.IsErrorEnabled)
                            {
                                logger.ErrorFormat(" - Veeam Jobs Discovery -  *** ERROR: Failed to execute Process Launch Helper. Error Message: {0}", execResult.ProcessErrorOutput);
                            }
                        }
                        else
                        {
                            if (logger.IsInfoEnabled)
                            {
                                logger.Info(" - Veeam Jobs Discovery -  *** NOTE: Executed Process Launch Helper Successfully. Veeam WMI data populated successfully.");
                            }
                        }
                        // Returns the child's exit code; veeamExists stays true whatever that code
                        // is, so the populate step still runs after a failed script.
                        return execResult.ExitCode;
                    }
                    if (logger.IsErrorEnabled)
                    {
                        logger.ErrorFormat("There is no Veeam Jobs Discovery script in the expected location [{0}]. Unable to populate Veeam Protect Jobs in WMI.", fullPathToScript);
                    }
                    // When the script is missing, the event log entry is written unconditionally,
                    // with no config flag check.
                    Utility.WriteEventLog("Branovik Veeam Monitoring Service",
                                          System.Diagnostics.EventLogEntryType.Error,
                                          "Veeam Discovery script was not found in the expected location:" + fullPathToScript,
                                          0);
                }
            }
            catch (Exception exc)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat("Veeam Powershell Exception Failure {0}", exc);
                }
                // A caught exception clears the flag so that the populate step is skipped.
                veeamExists = false;
            }
            // Reached when the namespace is absent, the script is missing or an exception
            // occurred; in each case the flag is forced false and the error constant is returned.
            if (logger.IsInfoEnabled)
            {
                logger.InfoFormat("NO Veeam detected");
            }
            veeamExists = false;
            return ShadowProtectUnexpectedErrorExitCode;
        }

        /// <summary>
        /// Populates Vemaa Job table. 
        /// </summary>
        /// <param name="veeamExists"></param>
        /// <param name="VeeamFound"></param>
        /// <param name="VeeamBackupJobs"></param>
        private void populateVeeamtable(bool veeamExists, out bool VeeamFound, out List<Dictionary<string, string>> VeeamBackupJobs)
        {

            // Both outputs are set before any check, so the caller always gets a non-null list,
            // even when the flag passed in is false.
            VeeamFound = false;
            VeeamBackupJobs = new List<Dictionary<string, string>>();

            // WMI is queried only when the run step reported the product as present.
            if (veeamExists)
            {
                try
                {
                    // The predefined job query is run through the shared probe.
                    WMIConnection wmiConn = new WMIConnection();
                    ArrayList aryReturnedDictionaries;

                    if (m_wmiProbe.ExecQuery(wmiConn, NALADWmiProbe.WMI_QUERIES.WQL_Ncentral_Veeam, out aryReturnedDictionaries))
                    {
                        if (logger.IsDebugEnabled)
                        {
                            logger.DebugFormat("FormatWMIData: query({0}) results({1}))", NALADWmiProbe.WMI_QUERIES.WQL_Ncentral_Veeam, "OK");
                        }

                        try
                        {
                            // This inner try covers the row loop; an exception stops it, but rows
                            // already added stay in the list and VeeamFound may already be true.
                            foreach (Dictionary<String, String> dictWMIValues in aryReturnedDictionaries)
                            {
                                foreach (KeyValuePair<string, string> kvp in dictWMIValues)
                                {
                                    if (logger.IsDebugEnabled)
                                    {
                                        logger.DebugFormat("Key = {0}, Value = {1}", kvp.Key, kvp.Value);
                                    }

                                }

                                // A row missing any of these three keys throws
                                // KeyNotFoundException into the inner catch.
                                string jobname = dictWMIValues["jobname"];
                                string jobtype = dictWMIValues["jobtype"];
                                string instanceid = dictWMIValues["InstanceUid"];

                                if (logger.IsDebugEnabled)
                                {
                                    logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Ncentral_Veeam found jobname: [{0}]", jobname);
                                }

                                if (logger.IsDebugEnabled)
                                {
                                    logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Ncentral_Veeam found jobtype: [{0}]", jobtype);
                                }

                                if (logger.IsDebugEnabled)
                                {
                                    logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Ncentral_Veeam found job instanceuid: [{0}]", instanceid);
                                }


                                // Rows with a null or empty job name are skipped; the type and id
                                // may still be empty in rows that are kept.
                                if (!string.IsNullOrEmpty(jobname))
                                {

                                    // Set by the first kept row, so it is true exactly when the
                                    // list is non-empty.
                                    VeeamFound = true;

                                    Dictionary<string, string> veeamJob = new Dictionary<string, string>();
                                    // Output keys are all lower-case, so instanceuid here comes
                                    // from the InstanceUid source column.
                                    CimHelper.AddDataValue(veeamJob, "jobname", jobname);
                                    CimHelper.AddDataValue(veeamJob, "jobtype", jobtype);
                                    CimHelper.AddDataValue(veeamJob, "instanceuid", instanceid);
                                    VeeamBackupJobs.Add(veeamJob);
                                }

                            }

                        }
                        catch (Exception e)
                        {
                            if (logger.IsErrorEnabled)
                            {
                                logger.ErrorFormat("PrepareData: Discover Veeam jobs failed On Dictionary import. Exception: {0}", e);
                            }
                        }

                    }

                    else
                    {
                        if (logger.IsDebugEnabled)
                        {
                            logger.DebugFormat("FormatWMIData: query({0}) results({1}))", NALADWmiProbe.WMI_QUERIES.WQL_Ncentral_Veeam, "nOK");
                        }

                    }
                }
                catch (Exception e)
                {
                    if (logger.IsErrorEnabled)
                    {
                        logger.ErrorFormat("PrepareData: Discover Veeam jobs failed. Exception: {0}", e);
                    }
                }

            }
        }

        /// <summary>
        /// Runs Discovery of Windowsbackup jobs
        /// </summary>
        /// <param name="backupExists"></param>
        /// <returns></returns>
        private int runWidnowsbackupDiscoveryScript(out bool backupExists)
        {
            { backupExists = false; }

            // AgentOS is read before the try block, so it is outside the exception handling below.
            string os = ApplianceConfig.Instance.AgentOS;

            bool bOK = false;

            if (logger.IsInfoEnabled)
            {
                logger.ErrorFormat("agent os is ({0})", os);
            }


            // Both substrings are matched case-insensitively anywhere in the string; for example,
            // "Windows Server 2019 Standard" passes, while "Windows 10 Pro" fails.
            if (os.IndexOf("windows", StringComparison.OrdinalIgnoreCase) >= 0 && os.IndexOf("server", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                bOK = true;
            }

            // On non-server systems the method goes straight to the fall-through and returns the
            // error constant with the flag still false.
            if (bOK)
            {

                try
                {

                    string scriptToExecute = "PsWindowsBackup.ps1";
                    string BinFolder = Utility.GetBinFolder();
                    if (logger.IsInfoEnabled)
                    {
                        logger.Info("Veeam Job Discovery - Bin Folder location is:  " + BinFolder);
                    }
                    String fullPathToScript = Path.Combine(BinFolder, scriptToExecute);
                    string cs_Command = "powershell.exe";

                    if (ApplianceConfig.Instance.Is64Bit)
                    {
                        // Running on a 64 bit AMP
                        //%windir%\Sysnative\WindowsPowershell\v1.0

                        string windir = System.Environment.GetEnvironmentVariable("windir");


                        if (logger.IsInfoEnabled)
                        {
                            logger.Info("Windir  " + windir);
                        }


                        // Example: with windir C:\Windows this gives
                        // C:\Windows\Sysnative\WindowsPowershell\v1.0\powershell.exe.
                        cs_Command = windir + "\\Sysnative\\WindowsPowershell\\v1.0\\powershell.exe";



                    }

                    // The quoted script path is the argument that follows the options.
                    string cs_CommandArg = Utility.SQLQuote(fullPathToScript);


                    if (logger.IsInfoEnabled)
                    {
                        logger.Info("Windows Backup Discovery - Full Path  " + cs_CommandArg);
                    }

                    if (File.Exists(fullPathToScript))
                    {

                        String shadowProtectDiscoveryName = "Windows Backup Discovery Script";

                        // Use Process launch helper to execute process & wait for response.
                        String error = string.Empty;

                        // Same options as the other PowerShell launch, so the script path follows
                        // -File.
                        string cs_Options = "–ExecutionPolicy Bypass -File";

                        bool useDoubleQuotesAroundArgument = false;
                        // Wait limit passed to LaunchProcess, in seconds.
                        int timeToWaitInSeconds = 30;

                        if (logger.IsInfoEnabled)
                        {
                            logger.InfoFormat(" - Windows Backup Discovery - Executing Process Launch Helper with arguments: command: {0}, commandArgs: {1}, options: {2}, nameForLogging: {3}, errorMessage: {4}, useDoubleQuotesAroundArgument: {5}, timeToWait: {6} ",
                                    cs_Command,
                                    cs_CommandArg,
                                    cs_Options,
                                    shadowProtectDiscoveryName,
                                    error,
                                    useDoubleQuotesAroundArgument,
                                    timeToWaitInSeconds);
                        }


                        ProcessLauncher pl = new ProcessLauncher();
                        var execResult = pl.LaunchProcess(cs_Options,
                                    cs_Command,
                                    cs_CommandArg,
                                    timeToWaitInSeconds,
                                    useDoubleQuotesAroundArgument,
                                    logger);

                        // Launching process failed.

                        if (execResult.ExitCode != 0)
                        {
                            if (logger.IsErrorEnabled)
                            {
                                logger.ErrorFormat(" - Windows Backup Discovery -  *** ERROR: Failed to execute Process Launch Helper. Error Message: {0}", execResult.ProcessErrorOutput);
                            }
                        }
                        else
                        {
                            if (logger.IsInfoEnabled)
                            {
                                logger.Info(" - Windows Backup Discovery -  *** NOTE: Executed Process Launch Helper Successfully.");
                            }

                            // Presence is decided from the script's standard output; a run that
                            // exits with 0 but prints the marker string leaves backupExists false
                            // and still returns 0.
                            string output = execResult.ProcessOutput;
                            // The match ignores case and position, so the marker anywhere in the
                            // output counts.
                            if (output.IndexOf("NABLENOBACKUPJOB", StringComparison.OrdinalIgnoreCase) < 0)
                            {
                                backupExists = true;
                                if (logger.IsInfoEnabled)
                                {
                                    logger.InfoFormat("No Windows Backup detected");
                                }
                            }
                        }
                        // Returns the child's exit code; a non-zero code leaves backupExists
                        // false.
                        return execResult.ExitCode;
                    }
                    // When the script is missing, only a log line is written (there is no event
                    // log entry), and control falls through to the error return.
                    if (logger.IsErrorEnabled)
                    {
                        logger.ErrorFormat("There is no Windows Backup Discovery script in the expected location [{0}].", fullPathToScript);
                    }
                }
                catch (Exception exc)
                {
                    if (logger.IsErrorEnabled)
                    {
                        logger.ErrorFormat("Windows Backup Discovery Exception Failure {0}", exc);
                    }

                }
            }

            if (logger.IsInfoEnabled)
            {
                logger.InfoFormat("No Windows Backup detected");
            }


            // Reached on a non-server OS, a missing script or a caught exception.
            return ShadowProtectUnexpectedErrorExitCode;

        }

        /// <summary>
        /// Populates Windows Backup table. 
        /// </summary>
        /// <param name="backupExists"></param>
        /// <param name="BackupFound"></param>
        /// <param name="BackupArray"></param>
        private void populateWindowsBackuptable(bool backupExists, out bool BackupFound, out List<Dictionary<string, string>> BackupArray)
        {

            // Both outputs are set before any check, so the caller always gets a non-null list.
            BackupFound = false;
            BackupArray = new List<Dictionary<string, string>>();

            // WMI is queried only when the run step found backup data in the script output.
            if (backupExists)
            {
                try
                {
                    WMIConnection wmiConn = new WMIConnection();
                    ArrayList aryReturnedDictionaries;

                    // The predefined backup query is run through the shared probe.
                    if (m_wmiProbe.ExecQuery(wmiConn, NALADWmiProbe.WMI_QUERIES.WQL_Ncentral_WindowsBackup, out aryReturnedDictionaries))
                    {
                        if (logger.IsDebugEnabled)
                        {
                            logger.DebugFormat("FormatWMIData: query({0}) results({1}))", NALADWmiProbe.WMI_QUERIES.WQL_Ncentral_WindowsBackup, "OK");
                        }

                        try
                        {
                            // An exception in this loop stops it, but rows already added and the
                            // flag stay as they are.
                            foreach (Dictionary<String, String> dictWMIValues in aryReturnedDictionaries)
                            {
                                foreach (KeyValuePair<string, string> kvp in dictWMIValues)
                                {
                                    if (logger.IsDebugEnabled)
                                    {
                                        logger.DebugFormat("Key = {0}, Value = {1}", kvp.Key, kvp.Value);
                                    }

                                }

                                // A row missing any of these three keys throws
                                // KeyNotFoundException into the inner catch.
                                string NextBackupTime = dictWMIValues["NextBackupTime"];
                                string LastBackupTime = dictWMIValues["LastBackupTime"];
                                string ScheduledBackup = dictWMIValues["ScheduledBackup"];


                                if (logger.IsDebugEnabled)
                                {
                                    logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Ncentral_WindowsBackup found NextBackupTime: [{0}]", NextBackupTime);
                                }

                                if (logger.IsDebugEnabled)
                                {
                                    logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Ncentral_WindowsBackup found LastBackupTime: [{0}]", LastBackupTime);
                                }

                                if (logger.IsDebugEnabled)
                                {
                                    logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Ncentral_WindowsBackup found job ScheduledBackup: [{0}]", ScheduledBackup);
                                }


                                // Rows are kept only when ScheduledBackup is non-empty; the next
                                // and last times may still be empty.
                                if (!string.IsNullOrEmpty(ScheduledBackup))
                                {

                                    // Set by the first kept row, so it is true exactly when the
                                    // list is non-empty.
                                    BackupFound = true;

                                    Dictionary<string, string> windowsBackupJob = new Dictionary<string, string>();
                                    // Output keys are lower-cased copies of the WMI column names.
                                    CimHelper.AddDataValue(windowsBackupJob, "nextbackuptime", NextBackupTime);
                                    CimHelper.AddDataValue(windowsBackupJob, "lastbackuptime", LastBackupTime);
                                    CimHelper.AddDataValue(windowsBackupJob, "scheduledbackup", ScheduledBackup);
                                    BackupArray.Add(windowsBackupJob);
                                }
                            }

                        }
                        catch (Exception e)
                        {
                            if (logger.IsErrorEnabled)
                            {
                                logger.ErrorFormat("PrepareData: Discover Veeam jobs failed On Dictionary import. Exception: {0}", e);
                            }
                        }

                    }

                    else
                    {
                        if (logger.IsDebugEnabled)
                        {
                            logger.DebugFormat("FormatWMIData: query({0}) results({1}))", NALADWmiProbe.WMI_QUERIES.WQL_Ncentral_WindowsBackup, "nOK");
                        }

                    }
                }
                catch (Exception e)
                {
                    if (logger.IsErrorEnabled)
                    {
                        logger.ErrorFormat("PrepareData: Discover Windows Backup failed. Exception: {0}", e);
                    }
                }

            }

        }


        /// <summary>
        /// For an application retrieved from the registry (may be up to Vista sp1), cleanup its display name
        /// so that it can be added as a node in the WMI application tree without causing issues.
        /// 
        /// Some display names contain 0x2028 (Line Separator character) and 0x2029 (paragraph separator) 
        /// characters, which were being interpreted as end of title data. 
        /// </summary>
        /// <param name="unclean"></param>
        /// <returns></returns>
        private string CleanupApplicationDisplayName(string unclean)
        {
            // In C# 0x2028 and 0x2029 need to be converted to their unicode equivalents, \u2028 \u2029 to 
            // be used when attempting to find and replace these values. See the following links for details
            // 
            // Appearance of 0x2028 in a string value: http://www.fileformat.info/info/unicode/char/2028/index.htm
            // Appearance of o0x20s9 in a string value: http://www.fileformat.info/info/unicode/char/2029/index.htm
            
            char badChar = '\u2028'; 
            // The two separators are turned into one-character strings so that string Replace can
            // remove them.
            string badString = badChar.ToString();
            badChar = '\u2029';
            string badString2 = badChar.ToString();
            // Commas become spaces rather than being removed, so words stay apart; for example,
            // "Foo, Bar" followed by a line separator becomes "Foo  Bar" with two spaces. A null
            // input throws here.
            string clean = unclean.Replace(',',' ').Replace(badString, string.Empty).Replace(badString2, string.Empty).Trim();

            return clean;
        }


        private bool checkCapability(Capabilities capabilityToCheck, int capabilitiesFound)
        {
            // Tests the flag with a bitwise AND; for example, a member worth 4 against a mask of 6
            // gives 4, which is true. A member whose value is 0 is always false.
            return ((capabilityToCheck & ((Capabilities)capabilitiesFound)) != 0);
        }

        private Dictionary<string, string> SupportedAMPCapabilities()
        {
            // AgentImpl fills the capability mask through the ref argument; it starts at 0 in case
            // nothing is written.
            AgentImpl agentImpl = new AgentImpl();

            int capabilities = 0;
            agentImpl.Capabilities(ref capabilities);

            // The loop only logs which enum members are set; the returned value does not depend on
            // it.
            Array capabilitiesValues = Enum.GetValues(typeof(Capabilities));
            foreach (Capabilities capabilityValue in capabilitiesValues)
            {
                if (checkCapability(capabilityValue, capabilities) == true)
                {
                    if (logger.IsDebugEnabled)
                    {
                        logger.DebugFormat("SupportedAMPCapabilities: {0} supported", capabilityValue);
                    }
                }
                else
                {
                    if (logger.IsDebugEnabled)
                    {
                        logger.DebugFormat("SupportedAMPCapabilities: {0} not supported", capabilityValue);
                    }
                }
            }

            // Returns one entry holding the whole mask as a decimal string, for example "6", not
            // the individual names.
            return new Dictionary<string, string>() { { "SupportedAMPCapabilities", capabilities.ToString() } };
        }

        private Dictionary<string, string> InstalledPSSnapins()
        {
            // Snap-ins and modules share one dictionary, with keys numbered from 0 separately for
            // each kind, such as PowerShell-SnapIn-0 and PowerShell-Module-0.
            Dictionary<string, string> dcitPSList = new Dictionary<string, string>();
            logger.Info("adding PS-SNAPIN.");
            try
            {
                // Snap-ins are added first, then modules; each helper catches its own errors and
                // returns whatever it collected.
                ArrayList arraylist = GetPSSnapIns();
                int i;
                for (i = 0; i < arraylist.Count; i++)
                {
                    // The index keeps each key unique, so Add cannot hit a duplicate here.
                    dcitPSList.Add("PowerShell-SnapIn-" + i.ToString(), arraylist[i].ToString());
                }
                ArrayList arraylistModules = GetPSModules();
                for (int j = 0; j < arraylistModules.Count; j++)
                {
                    dcitPSList.Add("PowerShell-Module-" + j.ToString(), arraylistModules[j].ToString());
                }

                logger.Info("adding PS-SNAPIN done.");
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.Error("InstalledPSSnapins failed", e);
                }
            }
            // On failure the dictionary still holds any entries added before the exception.
            return dcitPSList;
        }

        private ArrayList GetPSSnapIns()
        {
            // A fresh runspace is used for each call and closed in the finally block, even when
            // the pipeline throws.
            Runspace myrunspace = null;
            ArrayList arrlistPSSnapinsAndModule = new ArrayList();

            try
            {
                myrunspace = RunspaceFactory.CreateRunspace();
                myrunspace.Open();

                Pipeline pipeline1 = myrunspace.CreatePipeline();

                Command command1 = new Command("Get-PSSnapin");
                // Without -Registered, Get-PSSnapin lists the snap-ins loaded in this runspace,
                // and the wildcard name matches all of them.
                command1.Parameters.Add("Name", "*");
                pipeline1.Commands.Add(command1);
                Collection<PSObject> psresults1 = pipeline1.Invoke();
                logger.Info("Count of PS Snapin:" + psresults1.Count);
                foreach (PSObject ps in psresults1)
                {
                    // Each result is stored as its string form, which is the text the dictionary
                    // keys are paired with later.
                    arrlistPSSnapinsAndModule.Add(ps.ToString());
                }
            }
            catch (Exception exc)
            {
                // Errors go to the console rather than the logger, and the partial list is still
                // returned.
                Console.WriteLine(exc.Message);
            }
            finally
            {
                // The check covers a failure in CreateRunspace, which would leave the variable
                // null.
                if (myrunspace != null)
                    myrunspace.Close();
            }
            return arrlistPSSnapinsAndModule;
        }

        private ArrayList GetPSModules()
        {
            // Same runspace lifecycle as the snap-in helper: created per call and closed in
            // finally.
            Runspace myrunspace = null;
            ArrayList arrlistPSSnapinsAndModule = new ArrayList();

            try
            {
                myrunspace = RunspaceFactory.CreateRunspace();
                myrunspace.Open();

                Pipeline pipeline1 = myrunspace.CreatePipeline();

                Command command1 = new Command("Get-Module");
                // ListAvailable is added as a switch with no value, so it lists modules installed
                // in the module paths rather than only the imported ones.
                CommandParameter commandParameter1 = new CommandParameter("ListAvailable");
                command1.Parameters.Add(commandParameter1);
                command1.Parameters.Add("Name", "*");
                pipeline1.Commands.Add(command1);
                Collection<PSObject> psresults1 = pipeline1.Invoke();
                logger.Info("Count of PS Modules:" + psresults1.Count);
                foreach (PSObject ps in psresults1)
                {
                    // Each module is stored as its string form.
                    arrlistPSSnapinsAndModule.Add(ps.ToString());
                }
            }
            catch (Exception exc)
            {
                // As in the snap-in helper, a failure is written to the console and the partial
                // list is returned.
                Console.WriteLine(exc.Message);
            }
            finally
            {
                if (myrunspace != null)
                    myrunspace.Close();
            }
            return arrlistPSSnapinsAndModule;
        }
        #endregion
    }
}
