/*
 * Downloads, checks and launches an external remote control executable for a session code,
 * optionally after asking the logged-in user. The constructor stores the settings and builds the
 * download URL, a cache path that downloads write to, and a launch path that decides whether a
 * download is needed. Run first deletes leftover "rr" files. It downloads when the launch-path
 * file is missing or unreadable, or when Windows 8 and later need a newer build. It then shows the
 * prompt on a separate thread and blocks on an event that Thread_Exited sets, and finally launches
 * through NTRProcessLaunch or returns a cancelled status.
 */
using dradaria.agent.framework;
using dradaria.agent.framework.ntr;
using dradaria.agent.framework.rpc;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.module.RemoteExecutionModule.NTRCloud.Session;
using dradaria.agent.framework.util;

using System;
using System.IO;
using System.Diagnostics;
using System.Text;
using System.Threading;
using System.Net;

namespace dradaria.agent.module.RemoteExecutionModule.NTRCloud
{
    internal class NTRRemoteControl
    {
        internal static string DEFAULT_NTR_URL = "https://www.ntradmin.com/main2/ntradmin.web.services/remotecontrol/downloadclientexe/";

        private string ntrURL = DEFAULT_NTR_URL;
        private string downloadURL;
        private string sessionCode;
        /// <summary>
        /// Static, so all instances share these two paths, and each constructor overwrites them.
        /// </summary>
        private static string ntrExe;
        private static string ntrExeLaunchPath;
        private NTRProcessLaunch ntrApplication;
        private AgentLog logger;
        /// <summary>
        /// Passed to the prompt as its timeout. The constructor stores the parsed number unchanged,
        /// with no unit conversion.
        /// </summary>
        int nTimeOutInSec = 60;
        string sMessageToDisplay = "Do you want to allow DirectConnect?";
        /// <summary>
        /// Only a case-insensitive "False" in the constructor turns the prompt off.
        /// </summary>
        bool userPermission = true;
        /// <summary>
        /// Whether the session still launches after the prompt times out.
        /// </summary>
        bool allowRCTimeout = true;
        /// <summary>
        /// Thread_Exited clears this when the user declines, or when the prompt times out with
        /// allowRCTimeout off; Run reads it after the wait.
        /// </summary>
        bool bLaunchNtrCloudApplication = true;
        bool timeoutReached = false;
        /// <summary>
        /// Starts unset; Run blocks on it until Thread_Exited sets it.
        /// </summary>
        ManualResetEvent wait4ProcessExit = new ManualResetEvent(false);
        private WorkingFolderChanges wf = WorkingFolderChanges.Instance;
        private string userName;

        #region Public Methods

        public NTRRemoteControl(string sessionCode, string url, string userPermissionText
            , string timeOutInMin, string askUserPermission, string allowRCAfterWarningTimeout, string reID, string uName, AgentLog logger)
        {
            this.sessionCode = sessionCode;
            userName = uName;
            // Logs what the WorkingFolderChanges singleton collected while it was built, such as a
            // created folder or a caught exception.
            logger.Info("NTRRemoteControl: WF changes:" + wf.Message);
            // Recreates the log folder if it was removed after the singleton was built; the
            // returned path is not needed here.
            wf.GetNTRLogDirectory();
            if (!string.IsNullOrEmpty(url))
                ntrURL = url;

            if (!string.IsNullOrEmpty(userPermissionText))
                sMessageToDisplay = userPermissionText;

            // Any value other than a case-insensitive "False", including "no" or "0", leaves the
            // prompt enabled; allowRCAfterWarningTimeout follows the same rule.
            if (!string.IsNullOrEmpty(askUserPermission)
                && string.Compare(askUserPermission, "False", true) == 0)
                userPermission = false;
            if (!string.IsNullOrEmpty(allowRCAfterWarningTimeout)
                && string.Compare(allowRCAfterWarningTimeout, "False", true) == 0)
                allowRCTimeout = false;

            if (!string.IsNullOrEmpty(timeOutInMin))
            {
                try
                {
                    // Non-numeric text keeps the default of 60; a number is stored as is, so "5"
                    // gives 5.
                    nTimeOutInSec = int.Parse(timeOutInMin);
                }
                catch (FormatException) { }
            }
            this.logger = logger;

            logger.Info("Creating NTRProcessLaunch object");

            ntrApplication = new NTRProcessLaunch(sessionCode, reID, logger);
            // The session code goes into the query string: code "AB12" appends
            // "?code=AB12&lang=en/ntrcloud_https_en.exe" to the service URL.
            downloadURL   = ntrURL + "?code=" + sessionCode + "&lang=en/ntrcloud_https_en.exe";
            // Downloads land in the Cache subfolder, while IsTimeToDownload and
            // ApplyWindows8AndAboveSpecialBehaviour inspect the file in the parent folder.
            ntrExe = GetNTRCacheDirectory() + @"\" + NTRProcessLaunch.NTR_EXE_NAME;
            ntrExeLaunchPath = GetNTRDirectory() + @"\" + NTRProcessLaunch.NTR_EXE_NAME;
        }

        /// <summary>
        /// Stop NTR CLoud Process
        /// </summary>
        /// <returns></returns>
        public bool Stop()
        {
            return ntrApplication.Stop();
        }

        /// <summary>
        /// Cleanup the ntr file if it exists. This seems to be a bug in NTR executable.
        /// </summary>
        void CleanUp()
        {
            // The d: drive is searched only when nothing was deleted on c:.
            bool deleted = CleanUpNTRFile("c:");
            if (!deleted)
            {
                CleanUpNTRFile("d:");
            }
        }

        private bool CleanUpNTRFile(string drive)
        {
            // The log folder and the current user's application data folder do not depend on the
            // drive, so the d: pass checks them again.
            string phoneHome = wf.NTR_LOG_DIR;
            string localService = drive + @"\Documents and Settings\LocalService\Application Data\ntr";
            string systemProfile = drive + @"\Windows\System32\config\systemprofile\Appdata\LocalLow\ntr";
            string systemProfilex64 = drive + @"\Windows\SysWOW64\config\systemprofile\Appdata\LocalLow\ntr";
            string defaultUserX = drive + @"\Documents and Settings\Default User\Application Data\ntr";
            string localService2X = drive + @"\Documents and Settings\LocalService.NT AUTHORITY\Application Data\ntr";
            string networkService = drive + @"\Documents and Settings\NetworkService\Application Data\ntr";
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\ntr";

            string[] paths = { phoneHome, localService, systemProfile, systemProfilex64, defaultUserX, localService2X, networkService, appData };
            bool isSuccessful = false;

            // A failure on one folder is logged and the loop moves on, so one locked file does not
            // stop the other deletions.
            foreach (string path in paths)
            {
                try
                {
                    if (Directory.Exists(path))
                    {
                        string fileName = path + @"\rr";
                        if (File.Exists(fileName))
                        {
                            File.Delete(fileName);
                            logger.InfoFormat("Successfully deleted:{0}", fileName);
                            isSuccessful = true;
                        }
                        else
                        {
                            logger.InfoFormat("File not found: {0}", fileName);
                        }
                    }
                }
                catch (Exception e)
                {
                    logger.InfoFormat("Unable to delete rr file in dir:{0} reason:{1}", path, e.Message);
                }
            }
            // True when at least one "rr" file was deleted; missing folders or files on their own
            // give false.
            if (isSuccessful)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        private string BuildArguments(Version v)
        {
            // These base arguments are used for a null version or one below 1.4.0.0.
            string args = "c[" + sessionCode + "]ui[0]";
            try
            {
                logger.InfoFormat("BuildArguments: ntrExecutable version: {0}", v);
                if (v != null && v >= new Version("1.4.0.0"))
                {
                    logger.InfoFormat("BuildArguments: version >= 1.4.0.0", new object[] { });
                    if (wf.NTR_WF_HEX_CODE != null)
                    {
                        args = "wf[" + wf.NTR_WF_HEX_CODE + "]c[" + sessionCode + "]ui[0]";
                    }
                    if (v >= new Version("1.4.3.0"))
                    {
                        logger.InfoFormat("BuildArguments: version >= 1.4.0.3", new object[] { });
                        args = "wf[" + wf.NTR_WF_HEX_CODE + "]c[" + sessionCode + "]ui[0]nores[1]";
                    }
                }
            }
            catch (Exception e)
            {
                // Errors while comparing are logged, and the arguments built so far are returned.
                logger.WarnFormat("BuildArguments: exception:{0}", e.StackTrace);
            }
            return args;
        }

        private Version GetVersionString(string ntrFile)
        {
            FileInfo fl = new FileInfo(ntrFile);
            FileVersionInfo itemVersionInfo = FileVersionInfo.GetVersionInfo(fl.FullName);
            logger.InfoFormat("GetVersionString: ntrExecutable Version: {0}", itemVersionInfo.FileVersion);
            // FileVersion may use commas or dots. A null FileVersion throws here, and fewer than
            // four parts throws at the indexing below; both exceptions reach the caller.
            string ntrVersion = itemVersionInfo.FileVersion.Trim();
            string[] versionSplit = new string[] { };
            if (ntrVersion.Contains(","))
            {
                versionSplit = ntrVersion.Split(',');
            }
            else
            {
                versionSplit = ntrVersion.Split('.');
            }
            // int.Parse accepts the spaces that comma splitting leaves, so "1, 4, 3, 0" gives
            // 1.4.3.0.
            Version version = new Version(int.Parse(versionSplit[0]), int.Parse(versionSplit[1]), int.Parse(versionSplit[2]), int.Parse(versionSplit[3]));
            return version;
        }

        protected bool ApplyWindows8AndAboveSpecialBehaviour()
        {
            try
            {
                
                // A file named "nowin8" in the config folder switches this behaviour off on every
                // operating system.
                if (File.Exists(Path.Combine(Utility.GetConfigFolder(), "nowin8")))
                {
                    logger.InfoFormat("ApplyWindows8AndAboveSpecialBehaviour: behaviour skipped - override file found.");
                    return false;
                }
                if (IsWindows8AndAbove())
                {
                    logger.InfoFormat("ApplyWindows8AndAboveSpecialBehaviour:Windows8AndAbove device.");

                    // On Windows 8 and later, a download is forced when the launch-path file is
                    // missing or older than 1.4.0.0.
                    if (File.Exists(ntrExeLaunchPath))
                    {
                        Version version = GetVersionString(ntrExeLaunchPath);
                        logger.InfoFormat("ntrExecutable version after parsing: {0}", version);
                        if (version < new Version("1.4.0.0"))
                        {
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                    else
                    {
                        return true;
                    }
                }
                else
                {
                    logger.InfoFormat("ApplyWindows8AndAboveSpecialBehaviour:Not windows8.");
                    return false;
                }
            }
            catch (Exception e)
            {
                // Any error, including an unparsable version, yields false, so no download is
                // forced.
                logger.ErrorFormat("ApplyWindows8AndAboveSpecialBehaviour:error: {0}", e.Message);
                return false;
            }
        }

        public static bool IsWindows8AndAbove()
        {
            // Compares against 6.2, the version number Windows 8 reports.
            if (Environment.OSVersion.Version >= new Version("6.2.0.0"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Launch the NTR Process.  If the NTR Process does 
        /// successfully exit then the NTR Process Status is
        /// sent in the response message to server otherwise 
        /// a failed response is sent.
        /// </summary>
        public NTRProcessStatus Run()
        {
            //Cleanup/delete the file if it exists in setting structure.
            CleanUp();    
            Version version = null;
            //Download only if it is time. 
            //It is time if the NTR exe doesn't exist or the NTR exe is corrupted.
            bool isTimeToDownload = IsTimeToDownload(out version);
            // A true result can only force a download; a false one leaves IsTimeToDownload's
            // answer unchanged.
            if (ApplyWindows8AndAboveSpecialBehaviour())
            {
                logger.InfoFormat("ApplyWindows8AndAboveSpecialBehaviour call returned true; redownload to get 1.4.x version.");
                isTimeToDownload = true;
            }
            else
            {
                logger.InfoFormat("ApplyWindows8AndAboveSpecialBehaviour call returned false.");
            }
            if (isTimeToDownload)
            {
                //Attempt to download the NTR Executable.
                //To download the NTR executable we will need the URL.
                //
                //If we are successful and is valid then we can go ahead and execute otherwise 
                //create a failed message.
                //
                if (!GetNTRApplication())
                {
                    // A failed download returns before any prompt is shown.
                    return CreateFailedDownloadMessage();
                }
                // Checks the downloaded cache file. IsValid fails only when the version text is
                // empty or the file cannot be read.
                if (!IsValid(ntrExe, out version))
                {
                    return CreateCorruptExeMessage();
                }
            }

            if (userPermission)
            {
                // The prompt runs on its own thread, and its exit event reports the user's answer
                // through Thread_Exited.
                Message4NTRConnect msgboxSSRC = new Message4NTRConnect(sMessageToDisplay, nTimeOutInSec, userName, logger);
                msgboxSSRC.OnExitOpenMessage4NTRConnection += new EventHandler<RetValEventArgs>(Thread_Exited);
                Thread connectThread = new Thread(msgboxSSRC.OpenMessage4NTRConnection);
                connectThread.Start();
                // Waits with no time limit until Thread_Exited sets the event, so a prompt that
                // never exits keeps Run blocked.
                wait4ProcessExit.WaitOne(-1);
                msgboxSSRC.OnExitOpenMessage4NTRConnection -= new EventHandler<RetValEventArgs>(Thread_Exited);
                int gen = GC.GetGeneration(msgboxSSRC);
                GC.Collect(gen);
            }
            else
            {
                logger.InfoFormat("User Warning Message has been bypassed.");
            }
            
            NTRProcessStatus status;
            if (bLaunchNtrCloudApplication)
            {
                // NTRProcessLaunch supplies the executable path, and the version GetVersionString
                // reads from it selects the argument format. A version that cannot be read throws
                // out of Run.
                string ntrExecutable = this.ntrApplication.CheckExecutable();
                string arguments = BuildArguments(GetVersionString(ntrExecutable));
                logger.InfoFormat("NTR Arguments: {0}", arguments);
                status = ntrApplication.Launch(arguments, ntrExecutable);
                // After a timed-out prompt that still allowed the session, TimeoutReached is set
                // to 0.
                if (timeoutReached)
                {
                    status.TimeoutReached = 0;
                }
            }
            else
            {
                // A declined prompt, or a timeout with allowRCTimeout off, gets a cancelled
                // status; after a timeout TimeoutReached is set to 1.
                status = ntrApplication.GetCancelledLaunchStatus(timeoutReached);
                if (timeoutReached)
                {
                    status.TimeoutReached = 1;
                }
            }
            return status;
        }

        /// <summary>
        /// Raised when the prompt thread ends. RetValue 0 cancels the launch, 2 marks a timeout,
        /// and any other value leaves the launch allowed.
        /// </summary>
        protected void Thread_Exited(object sender, RetValEventArgs e)
        {
            logger.InfoFormat("User Warning Message thread exit code: {0}. Logged in user: {1}. Allow connection after time out: {2}", e.RetValue, e.LogginUser, allowRCTimeout);
            if (e.RetValue == 0)
            {
                bLaunchNtrCloudApplication = false;
            }
            if (e.RetValue == 2)
            {
                timeoutReached = true;
                if (!allowRCTimeout)
                {
                    bLaunchNtrCloudApplication = false;
                }
            }

            // The event is set only after the flags, so Run reads the final decision once it
            // wakes.
            wait4ProcessExit.Set();
        }

        #endregion
        #region Download Handling Methods

        private static NTRProcessStatus CreateCorruptExeMessage()
        {
            NTRProcessStatus status = new NTRProcessStatus();
            // Exit code 1 marks the failure for the caller; the text comes from a localized
            // resource, as in CreateFailedDownloadMessage below.
            status.ExitCode = 1;
            status.Output = NLocalMsg.Get_Exception_String("AG_ERR_NTR_EXE_CORRUPT_004");
            return status;
        }

        private static NTRProcessStatus CreateFailedDownloadMessage()
        {
            NTRProcessStatus status = new NTRProcessStatus();
            status.ExitCode = 1;
            status.Output = NLocalMsg.Get_Exception_String("AG_ERR_NTR_DOWNLOAD_002");
            return status;
        }

        /// <summary>
        /// Returns false only when the file cannot be read or its version text is empty or blank. A
        /// version that fails to parse still counts as valid with v left null: "1.4" has two parts,
        /// so indexing the third throws and the inner catch logs it.
        /// </summary>
        private bool IsValid(String exePath, out Version v)
        {
            bool isValid = true;
            v = null;
            try
            {
                FileInfo fl = new FileInfo(exePath);
                // Reading Length throws for a missing file, and the outer catch turns that into
                // false.
                logger.InfoFormat("ntrExecutable Size: {0}", fl.Length);
                FileVersionInfo itemVersionInfo = FileVersionInfo.GetVersionInfo(fl.FullName);
                logger.InfoFormat("ntrExecutable version: {0}, Description:{1}", itemVersionInfo.FileVersion, itemVersionInfo.FileDescription);

                if (string.IsNullOrEmpty(itemVersionInfo.FileVersion))
                {
                    logger.InfoFormat("ntrExecutable version was null/empty");
                    return false;
                }

                string ntrVersion = itemVersionInfo.FileVersion.Trim();
                logger.InfoFormat("ntrExecutable version after trim: {0}", ntrVersion);
                if (string.IsNullOrEmpty(ntrVersion))
                {
                    logger.InfoFormat("ntrExecutable version was null/empty");
                    return false;
                }
                
                string[] versionSplit = null;
                try
                {
                    versionSplit = new string[] { };
                    if (ntrVersion.Contains(","))
                    {
                        versionSplit = ntrVersion.Split(',');
                    }
                    else
                    {
                        versionSplit = ntrVersion.Split('.');
                    }
                    v = new Version(int.Parse(versionSplit[0].Trim()),
                                             int.Parse(versionSplit[1].Trim()),
                                             int.Parse(versionSplit[2].Trim()),
                                             int.Parse(versionSplit[3].Trim()));
                    
                    logger.DebugFormat("Microsoft version object created successfully");
                }
                catch (Exception e)
                {
                    logger.WarnFormat("Couldn't create microsoft version object. Exception:{0}", e.Message);
                }
            }
            catch (Exception e)
            {
                logger.ErrorFormat("NTR Executable invalid.Exception:{0}", e.Message);
                isValid = false;
            }            
            return isValid;
        }

        public static string GetNTRDirectory()
        {
            // Creates the folder on first use, so callers can build paths into it without
            // checking.
            string NTRDir = Utility.ApplianceBaseDirectory + @"\Temp\NTR";
            if (!Directory.Exists(NTRDir))
            {
                Directory.CreateDirectory(NTRDir);
            }
            return NTRDir;
        }
        public static string GetNTRCacheDirectory()
        {
            // The cache folder sits inside the folder from GetNTRDirectory; CreateDirectory
            // creates both levels when needed.
            string NTRDir = Utility.ApplianceBaseDirectory + @"\Temp\NTR\Cache";
            if (!Directory.Exists(NTRDir))
            {
                Directory.CreateDirectory(NTRDir);
            }
            return NTRDir;
        }

        /// <summary>
        /// Returns true, meaning download, when the launch-path file is missing or invalid, or when
        /// checking it throws.
        /// </summary>
        private bool IsTimeToDownload(out Version version)
        {
            version = null;
            try
            {
                if (!File.Exists(ntrExeLaunchPath))
                {
                    logger.InfoFormat("Download NTR exe- NTR exe doesn't exist at:" + ntrExeLaunchPath);
                    return true;
                }
                if (!IsValid(ntrExeLaunchPath, out version))
                {
                    logger.InfoFormat("NTR exe was corrupt.");
                    return true;
                }
                logger.InfoFormat("No need to download NTR exe.");
                return false;
            }
            catch (Exception e)
            {
                logger.ErrorFormat("Exception:{0}, will download", e.Message);
                return true;
            }
        }

        /// <summary>
        /// Tries three ways in order: a plain WebClient, then the agent's configured proxy, then a
        /// WebProxy with no address. It returns true as soon as one download succeeds.
        /// </summary>
        public bool GetNTRApplication()
        {
            try
            {
                using (WebClient webClient = new WebClient())
                {
                    Download(webClient);
                }
                return true;
            }
            catch (Exception e)
            {
                logger.ErrorFormat("Exception:{0}, will try with agent proxy", e.Message);
                return TryDownloadWithProxy(ServerProxy.GetWebProxy());
            }
         }

        private void Download(WebClient webClient)
        {
            // Picks the user-agent by Is64BitWindows; the 64-bit string adds a WOW64 token.
            if (!Utility.Is64BitWindows())
            {
                webClient.Headers.Add("user-agent", "Mozilla/5.0 (Windows NT 5.1; rv:9.0.1) Gecko/20100101 Firefox/9.0.1");
            }
            else
            {
                webClient.Headers.Add("user-agent", "Mozilla/5.0 (Windows NT 5.1;; WOW64; rv:9.0.1) Gecko/20100101 Firefox/9.0.1");
            }
            // Overwrites any file already at the cache path.
            webClient.DownloadFile(downloadURL, ntrExe);
            logger.InfoFormat("Downloaded NTR exe from:" + downloadURL);
        }

        private bool TryDownloadWithDefaultProxy(IWebProxy proxy)
        {
            try
            {
                using (WebClient webClient = new WebClient())
                {
                    webClient.Proxy = proxy;
                    Download(webClient);
                }
                return true;
            }
            catch (Exception e)
            {
                logger.ErrorFormat("Exception:{0}, exhausted all attempts.", e.Message);
                return false;
            }
        }
        private bool TryDownloadWithProxy(IWebProxy proxy)
        {
            try
            {
                using (WebClient webClient = new WebClient())
                {
                    webClient.Proxy = proxy;
                    Download(webClient);
                }
                return true;
            }
            catch (Exception e)
            {
                logger.ErrorFormat("Exception:{0}, will try with system proxy", e.Message);
                // Last attempt; if it fails, the chain ends with false.
                return TryDownloadWithDefaultProxy(new WebProxy());
            }
        }
        #endregion
    }

    /// <summary>
    /// Process-wide singleton, built on first use of the type. It computes the log folder and its
    /// hex encoding once and collects progress and error text in Message.
    /// </summary>
    public class WorkingFolderChanges
    {
        private WorkingFolderChanges()
        {
            // Field initializers run before this body, so Message already exists here. If anything
            // throws, both fields stay null and the error text is kept.
            try
            {
                NTR_LOG_DIR = GetNTRLogDirectory();
                NTR_WF_HEX_CODE = ConvertStringToHex(NTR_LOG_DIR);
            }
            catch (Exception e)
            {
                Message.AppendLine(e.Message);
            }
        }

        public static readonly WorkingFolderChanges Instance = new WorkingFolderChanges();
        internal string NTR_WF_HEX_CODE;
        internal string NTR_LOG_DIR;
        internal StringBuilder Message = new StringBuilder();

        internal string GetNTRLogDirectory()
        {
            // The returned path ends with a backslash, which ConvertStringToHex then encodes too.
            string NTRDir = Utility.ApplianceBaseDirectory + @"\Temp\NTR\Log\";
            if (!Directory.Exists(NTRDir))
            {
                Directory.CreateDirectory(NTRDir);
                Message.AppendLine("created" + NTRDir);
            }
            return NTRDir;
        }

        /// <summary>
        /// Encodes each character's code as lowercase hex with at least two digits: "C:" gives
        /// "433a", and a code above 0xFF gives more than two digits.
        /// </summary>
        internal string ConvertStringToHex(String asciiString)
        {
            string hex = "";
            foreach (char c in asciiString)
            {
                int tmp = c;
                hex += String.Format("{0:x2}", Convert.ToUInt32(tmp.ToString()));
            }
            Message.AppendLine("WF:" + hex);
            return hex;
        }

        /// <summary>
        /// Reverses ConvertStringToHex two digits at a time, so "433a" gives "C:". It round-trips
        /// only when every code fits in two digits, and an odd-length input throws at the last
        /// Substring.
        /// </summary>
        internal string ConvertHexToString(String HexValue)
        {
            string StrValue = "";
            while (HexValue.Length > 0)
            {
                StrValue += System.Convert.ToChar(System.Convert.ToUInt32(HexValue.Substring(0, 2), 16)).ToString();
                HexValue = HexValue.Substring(2, HexValue.Length - 2);
            }
            return StrValue;
        }
    }
}
