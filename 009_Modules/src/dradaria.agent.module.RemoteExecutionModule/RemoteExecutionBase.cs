/*
 * Gives remote execution tasks a common base: it turns a task's Hashtable of parameters into
 * fields, fetches files into a cache folder beside the agent's base directory or into its bin
 * folder, picks working credentials for each target, copies cached files onto targets, and builds
 * the activity results that are reported back. A derived Execute is expected to call
 * ParseParameter(Hashtable) first, which fills m_Target2List, m_fileToTransfer and the network
 * share fields. DoBeforeLaunch, the copy methods and the result builders all read those fields.
 * Cache and bin downloads, cache removals and stub copies each take a named mutex keyed by the
 * file name. Results collect in activityResultList until GenerateTaskResult packs them into one
 * T_RemoteExecutionTaskResult.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.IO;
using System.Security;
using System.Management;
using System.Text.RegularExpressions;
using System.Web;

using log4net;

using dradaria.agent.framework;
using dradaria.agent.framework.exception;
using dradaria.agent.framework.util;
using dradaria.agent.framework.serverproxy;
using dradaria.agent.framework.rpc;
using dradaria.agent.module.tunnel_common;


namespace dradaria.agent.module.RemoteExecutionModule
{
    /// <summary>
    /// Each instance carries the state of one task: parsed parameters, the target list and the
    /// results gathered so far. Instances are not shared between tasks, apart from the static lock
    /// object below.
    /// </summary>
    public class RemoteExecutionBase
    {
        protected const string KEY_EXECTYPE = "RemoteExecutionType";
        protected const string REMOTE_EXECUTION_ITEM_NAME = "RemoteExecutionItemName";

        protected const string KEY_APPLIANCETYPE = "ApplianceType";
        protected const string KEY_FILECOUNT = "FileCount";
        protected const string KEY_SERVERIP = "Server";
        protected const string KEY_SERVERPATH = "RemoteExecutionDownloadServerPath";
        protected const string KEY_PROTOCOL = "Protocol";
        protected const string KEY_TARGETIPS = "TargetIPs";
        protected const string KEY_TIMEOUT = "RemoteExecutionTimeout";
        protected const string KEY_UNIQUEID = "UniqueID";
        protected const string KEY_WORKINGDIR = "RemoteExecutionWorkingDirectory";
        protected const string STUB_FILENAME = "RemoteExecStub.EXE";
        protected const string KEY_PORT = "Port";
        protected const string KEY_DEBUGLOG = "RemoteDebugLog";
        protected const string KEY_OVERWRITE = "FileOverwrite"; //bool
        protected const string KEY_CLEANUP = "RemoteCleanUp"; //bool(string), will be automatically deleted
        protected const string KEY_COMMANDLINE = "CommandLine";
        protected const string KEY_SCHEDULETYPE = "ScheduleType";
        /// <summary>
        /// Single bit with value 16, meant to be tested against a flags word with a bitwise AND. It
        /// is public, so code outside the class can test it too.
        /// </summary>
        public const int GVEXEC_USE64BIT_BITFLAG = 0x0010;

        /// <summary>
        /// Upper bound enforced by buildUNCPathsForNetworkShareCopy: a network share task needs
        /// between 1 and 50 files, and any other count throws InvalidParameterException.
        /// </summary>
        protected const int MAX_FILECOUNT = 50;
        protected const int MAX_TIMEOUT = 86400; //seconds in a day
        protected const int MAX_TIMEOUT_THREE_DAYS = 259200; //seconds in a 3 day, max 72 hours
        protected const string SYS64DIR = "SysWOW64";
        protected const string RESULTS_OUTPUT_LIMIT_SIZE = "ScheduledTasks: Results Output Limit Size";
        protected const string RESULTS_OUTPUT_FILE_UNCOMPRESSEDLIMIT_SIZE = "ScheduledTasks: Results Output File Uncompressed Limit Size";
        protected const string AGENT_ON_EXECUTE_DOWN_TIME = "downtimeDuringExecution";

        protected const char IP_SEPARATOR = ';';

        /// <summary>
        /// Filled by ParseParameter(Hashtable) with one entry per target IP, in the order the IPs
        /// were given. DoBeforeLaunch validates credentials on these entries.
        /// </summary>
        protected System.Collections.Generic.List<RemoteExecutionTarget> m_Target2List = new System.Collections.Generic.List<RemoteExecutionTarget>();

        /// <summary>
        /// Static, so one instance is shared by every task object in the process. In this class it
        /// serves only as the monitor for lock blocks, which serializes file copies across tasks.
        /// </summary>
        protected static Hashtable downloadedFileCounter = new Hashtable();
        protected AgentLog Logger = null;
        protected string m_userName;
        protected string m_password;
        protected string m_domain;
        protected string m_domain_and_user;
        /// <summary>
        /// Collects one result object per target or activity. The CreateActivityResultData
        /// overloads append to it, and GenerateTaskResult converts it into the DeviceResults array.
        /// </summary>
        protected ArrayList activityResultList = null;

        protected T_RemoteExecutionTaskResult remoteExecutionTaskResult = null;
        /// <summary>
        /// Managed id of the thread that built the object, not of the thread currently running. It
        /// is used only as a prefix in log lines.
        /// </summary>
        protected int m_threadId;
        protected bool m_usePsexec = false;
        /// <summary>
        /// Defaults to true. When false, CreateActivityResultData(RemoteExecutionTaskInfo) leaves
        /// out the limited output and the zipped capture file.
        /// </summary>
        private bool m_submitLimitedAndZipedOutput = true;

        public string remoteExecutionType = null;
        protected ArrayList m_fileToTransfer = null;
        protected string m_networkShareURL = null;
        /// <summary>
        /// Set by ParseParameter(Hashtable) only when the packageType parameter is exactly
        /// "network". Any missing, empty or other value leaves it false.
        /// </summary>
        protected bool m_useNetworkShare;
        protected bool m_useCustomShare;
        /// <summary>
        /// These three share settings are copied from the first target that reports network share
        /// data. Every later target is assumed to use the same share.
        /// </summary>
        protected string m_taskNetworkShareURL = null;
        protected string m_taskNetworkShareDomainAndUser = null;
        protected string m_taskNetworkSharePassword = null;

        protected string m_targetPath;
        protected string[] m_targetIPs;
        protected int m_taskID;
        protected bool m_isNTRCloud = false;

        protected string m_scheduleType = null;

        #region Constructors
        public RemoteExecutionBase()
        {
            // The logger is named after the runtime type, so subclasses log under their own class
            // name rather than this base class.
            this.Logger = new AgentLog(LogManager.GetLogger(this.GetType()), null, null);
            this.activityResultList = new ArrayList();
            this.remoteExecutionTaskResult = new T_RemoteExecutionTaskResult();
            // Captured once at construction, so log prefixes keep this id even when later methods
            // run on another thread.
            this.m_threadId = Thread.CurrentThread.ManagedThreadId;
        }
        #endregion   

        #region Properties
        public int ThreadID
        {
            get { return this.m_threadId; }
        }

        public int TaskID
        {
            set { this.m_taskID = value; }
            get { return this.m_taskID; }
        }

        public bool IsNTRCloud
        {
            set { m_isNTRCloud = value; }
            get { return m_isNTRCloud; }
        }

        #endregion

        #region protected methods


        /// <summary>
        /// Required string parameter: a missing key or a value that is only whitespace throws, and
        /// the stored value is trimmed.
        /// </summary>
        protected void ParseParameter(Hashtable taskParameter, string key, ref string value)
        {
            ParseParameter(taskParameter, key, ref value, false);
        }


        /// <summary>
        /// A null entry, meaning the key is absent or holds null, throws MissingParameterException.
        /// With allowEmpty false the value is trimmed and an empty result throws
        /// InvalidParameterException. With allowEmpty true no trimming happens, so "  a " is stored
        /// as is and "" is accepted. A non-string value in the table makes the cast throw
        /// InvalidCastException.
        /// </summary>
        protected void ParseParameter(Hashtable taskParameter, string key, ref string value, bool allowEmpty)
        {
            string temp = (string)taskParameter[key];
            if (temp == null)
            {
                throw new MissingParameterException(NLocalMsg.Get_Exception_String("AG_ERR_DEF_002", 2) + ": " + key);
            }
            if (allowEmpty == false) // empty value is not allowed
            {
                temp = temp.Trim();
                if (temp == String.Empty)
                {
                    throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_DEF_001", 2) + ": " + key);
                }
            }
            // assign temp vaule to the value variable (could be empty)
            value = temp;
            return;
        }

        /// <summary>
        /// Optional string parameter that never throws for a missing key. The value is trimmed, and
        /// null, "" or whitespace-only all give defaultValue; for example "   " with default "x"
        /// stores "x".
        /// </summary>
        protected void ParseParameter(Hashtable taskParameter, string key, ref string value, string defaultValue)
        {
            string temp = (string)taskParameter[key];
            if (temp != null)
            {
                temp = temp.Trim();
            }
            value = String.IsNullOrEmpty(temp) ? defaultValue : temp;
            return;
        }

        /// <summary>
        /// Required integer parameter. Missing or blank throws as in the string overloads. Text
        /// that Convert.ToInt32 rejects, such as "12x", or that overflows, such as "99999999999",
        /// throws InvalidParameterException that quotes the trimmed text rather than the key.
        /// </summary>
        protected void ParseParameter(Hashtable taskParameter, string key, ref int value)
        {
            string temp = (string)taskParameter[key];
            if (temp == null)
            {
                throw new MissingParameterException(NLocalMsg.Get_Exception_String("AG_ERR_DEF_002", 2) + ": " + key);
            }
            temp = temp.Trim();
            if (temp == String.Empty)
            {
                throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_DEF_001", 2) + ": " + key);
            }
            try
            {
                int result = (int)Convert.ToInt32(temp);
                value = result;
            }
            catch (Exception)
            {
                // Cannot convert temp to a integer, throws exception
                throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_INV_008", 2) + ": " + temp);
            }
            return;
        }

        /// <summary>
        /// Optional integer parameter that never throws on bad text. Missing, blank, non-numeric or
        /// out-of-range values all store defaultValue; for example " 42 " gives 42 and "4.2" gives
        /// the default.
        /// </summary>
        protected void ParseParameter(Hashtable taskParameter, string key, ref int value, int defaultValue)
        {
            string temp = (string)taskParameter[key];
            if (temp != null)
            {
                temp = temp.Trim();
            }
            if (string.IsNullOrEmpty(temp))
            {
                value = defaultValue;
            }
            else
            {
                string temp2 = temp;
                try
                {
                    value = (int)Convert.ToInt32(temp2);
                }
                catch (Exception)
                {
                    // Cannot convert temp to a integer, return default value
                    value = defaultValue;
                }
            }
            return;
        }

        public bool SubmitLimitedAndZipedOutput
        {
            set { this.m_submitLimitedAndZipedOutput = value; }
            get { return this.m_submitLimitedAndZipedOutput; }
        }

        /// <summary>
        /// Tries the verified cache download twice. Any exception from the first attempt is logged
        /// as a warning and the call is repeated once. An exception from the second attempt
        /// propagates to the caller.
        /// </summary>
        protected void DownloadFile(string url, string fileName, string checksum)
        {
            try
            {
                DownloadFileToCache(url, fileName, checksum);
            }
            catch (Exception)
            {
                if (Logger.IsWarnEnabled)
                {
                    Logger.WarnFormat("File {0} download failed - retrying", fileName);
                }
                DownloadFileToCache(url, fileName, checksum);
            }
        }

        /// <summary>
        /// Downloads fileName from url into the agent cache folder and checks it against checksum,
        /// without a size check. The cache folder lies beside the base directory under
        /// Keys.AgentCacheDirectory and is created if needed. Under a mutex named after the file,
        /// an already matching cached copy is kept without downloading. Otherwise the file is
        /// fetched with up to two retries, one for a missing file and one for a zero-length file,
        /// and is then checked again. A file that still fails the check is deleted and an exception
        /// is thrown.
        /// </summary>
        protected void DownloadFileToCache(string url, string fileName, string checksum)
        {
            string downloadURL = FixTheFileName(url, fileName);

            DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            DirectoryInfo parent = dir.Parent;
            // Built from the parent of the base directory, so a base directory of C:\Agent\bin
            // puts the cache at C:\Agent\ followed by Keys.AgentCacheDirectory.
            string cachedFileName = parent.FullName + "\\" + Keys.AgentCacheDirectory;

            if (Logger.IsDebugEnabled)
            {
                Logger.Debug("[" + m_threadId + "] DownloadFile: Will enter lock");
            }

            if (!Directory.Exists(cachedFileName))
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("[" + m_threadId + "] DownloadFile: Need to create directory {0}", cachedFileName);
                }
                Directory.CreateDirectory(cachedFileName);
            }
            // Rejects names that would leave the cache folder, such as "..\x.exe", before any
            // mutex is taken or any file is touched.
            cachedFileName = PathInFolder(cachedFileName, fileName);

            // Local scoping to ensure the opening and closing of mutexes
            {
                bool createdNew = false;
                // The mutex is named after the bare file name, so cache downloads, bin downloads
                // and cache removals of the same name all wait on each other. Ownership requested
                // here is granted only if this call created the mutex. When the mutex already
                // existed, WaitOne below blocks until the current holder releases it.
                Mutex mutex = new Mutex(true, fileName, out createdNew);

                if (!createdNew)
                {
                    mutex.WaitOne();
                }
                try
                {
                    // Compare file size to see if need to download
                    if (!CompareFile(cachedFileName, checksum, 0))
                    {
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("[" + m_threadId + "] DownloadFile: Need to download {0} to {1}", downloadURL, cachedFileName);
                        }
                        FileDownloader.DownloadFromServer(downloadURL, cachedFileName);

                        // First retry: the downloader may return without having created the file,
                        // so one more attempt is made before the length is read. FileInfo would
                        // report Length as missing for a file that does not exist.
                        if (!File.Exists(cachedFileName))
                        {
                            if (Logger.IsWarnEnabled)
                            {
                                Logger.WarnFormat("File {0} download failed - retrying", cachedFileName);
                            }
                            FileDownloader.DownloadFromServer(downloadURL, cachedFileName);
                        }
                        FileInfo localFileInfo = new FileInfo(cachedFileName);
                        // Second retry for a zero-length file. Refresh is needed because FileInfo
                        // caches its Length from the first read.
                        if (localFileInfo.Length == 0)
                        {
                            if (Logger.IsWarnEnabled)
                            {
                                Logger.WarnFormat("File {0} size is {1} - retrying download", cachedFileName, localFileInfo.Length);
                            }
                            FileDownloader.DownloadFromServer(downloadURL, cachedFileName);
                            localFileInfo.Refresh();
                            if (localFileInfo.Length > 0)
                            {
                                if (Logger.IsDebugEnabled)
                                {
                                    Logger.DebugFormat("File {0} successfully downloaded.", cachedFileName);
                                }
                            }
                            else
                            {
                                if (Logger.IsWarnEnabled)
                                {
                                    Logger.WarnFormat("Downloaded file {0} size is:{1}", cachedFileName, localFileInfo.Length);
                                }
                            }
                        }

                        // Final verification after any retries. On mismatch the file is deleted
                        // and GenerateTaskResult-independent GenericException is thrown, which the
                        // catch below logs and rethrows after deleting again.
                        if (!(CompareFile(cachedFileName, checksum, 0)))
                        {
                            if (Logger.IsDebugEnabled)
                            {
                                Logger.DebugFormat("[" + m_threadId + "] DownloadFile: Unable to read checksum or checksum does not match for: {0}.", cachedFileName);
                            }
                            DeleteBadDownload(cachedFileName);
                            throw new GenericException(NLocalMsg.Get_Exception_String("AG_ERR_REME_012", 3) + " " + cachedFileName);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any failure, including the checksum exception above, removes the cached file
                    // so a later call starts from a fresh download. The original exception is then
                    // rethrown.
                    DeleteBadDownload(cachedFileName);
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.Error("[" + m_threadId + "] DownloadFile", e);
                    }
                    throw;
                }
                finally
                {
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("DownloadFile: Release the mutex");
                    }
                    // Released in finally so the named mutex is not left held by this thread when
                    // the download throws. A held mutex would block every later caller that uses
                    // the same file name.
                    mutex.ReleaseMutex();
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("DownloadFile: Mutex released.");
                    }
                }
            }
        }

        /// <summary>
        /// Best-effort delete: failures are only logged, so the caller's own exception, not the
        /// delete error, is the one that propagates.
        /// </summary>
        private void DeleteBadDownload(String cachedFileName)
        {
            try
            {
                if (File.Exists(cachedFileName))
                {
                    File.Delete(cachedFileName);
                }
            }
            catch (Exception ex)
            {
                if (Logger.IsWarnEnabled)
                {
                    Logger.WarnFormat("Failed to delete bad download:{0}", ex.Message);
                }
            }
        }

        /// <summary>
        /// Returns folder + "\" + fileName, but only if the normalized full path stays inside the
        /// folder; the comparison ignores case. For example, folder C:\cache with "a.exe" passes,
        /// while "..\a.exe" resolves to C:\a.exe and throws. Because the prefix ends with a
        /// separator, C:\cache2\a.exe cannot pass as inside C:\cache.
        /// </summary>
        private static string PathInFolder(string folder, string fileName)
        {
            string path = folder + "\\" + fileName;
            string folderFull = Path.GetFullPath(folder.TrimEnd('\\') + "\\"); // ends with the separator GetFullPath writes (Mono maps \ to /)
            if (!Path.GetFullPath(path).StartsWith(folderFull, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_DEF_001", 2) + ": " + fileName);
            }
            return path;
        }

        /// <summary>
        /// Appends the file name to the base URL. Names without a space are URL-encoded first, so
        /// "a+b.exe" becomes "a%2bb.exe". Names containing a space are appended unencoded.
        /// </summary>
        private string FixTheFileName(String url, String fileName)
        {
            string downloadURL = url + fileName;
            if (!fileName.Contains(char.ToString(' ')))
            {
                string encodedFileName = HttpUtility.UrlEncode(fileName);
                downloadURL = url + encodedFileName;
            }
            return downloadURL;
        }

        /// <summary>
        /// Unverified cache download: it always fetches the file and overwrites any cached copy,
        /// with no checksum or size check and no retry. It uses the same cache folder, path check
        /// and per-name mutex as the checked variant.
        /// </summary>
        protected void DownloadFile(string url, string fileName)
        {
            string downloadURL = FixTheFileName(url, fileName);

            DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            DirectoryInfo parent = dir.Parent;
            string cachedFileName = parent.FullName + "\\" + Keys.AgentCacheDirectory;

            if (Logger.IsDebugEnabled)
            {
                Logger.Debug("[" + m_threadId + "] DownloadFile: Will enter lock");
            }

            if (!Directory.Exists(cachedFileName))
            {
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("[" + m_threadId + "] DownloadFile: Need to create directory {0}", cachedFileName);
                }
                Directory.CreateDirectory(cachedFileName);
            }
            cachedFileName = PathInFolder(cachedFileName, fileName);

            // Local scoping to ensure the opening and closing of mutexes
            {
                bool createdNew = false;
                Mutex mutex = new Mutex(true, fileName, out createdNew);

                if (!createdNew)
                {
                    mutex.WaitOne();
                }
                try
                {
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("[" + m_threadId + "] DownloadFile: Need to download {0} to {1}", downloadURL, cachedFileName);
                    }

                    FileDownloader.DownloadFromServer(downloadURL, cachedFileName);

                }
                catch (Exception e)
                {
                    DeleteBadDownload(cachedFileName);
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.Error("[" + m_threadId + "] DownloadFile", e);
                    }
                    throw;
                }
                finally
                {
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("DownloadFile: Release the mutex");
                    }
                    mutex.ReleaseMutex();
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("DownloadFile: Mutex released.");
                    }
                }
            }
        }

        /// <summary>
        /// Downloads into the agent's bin folder and checks both checksum and, when fileSize is
        /// above zero, the exact length. The URL is given a leading "/" and is not encoded, unlike
        /// the cache downloads. A matching existing file is kept. A mismatch after download deletes
        /// the file and throws.
        /// </summary>
        protected void DownloadFileToBin(string url, string fileName, string checksum, long fileSize)
        {
            string downloadURL = "/" + url;

            if (Logger.IsDebugEnabled)
            {
                Logger.Debug("[" + m_threadId + "] DownloadFileToBin: Will enter lock");
            }

            // The bin path gets the same containment check as cache paths, so a file name cannot
            // place the download outside the bin folder.
            string fileBinName = PathInFolder(Utility.GetBinFolder(), fileName);

            // Local scoping to ensure the opening and closing of mutexes
            {
                bool createdNew = false;
                // Named with the bare file name like the cache methods, so a bin download also
                // waits for a cache download of the same name.
                Mutex mutex = new Mutex(true, fileName, out createdNew);

                if (!createdNew)
                {
                    mutex.WaitOne();
                }
                try
                {
                    // Compare file size to see if need to download
                    if (!CompareFile(fileBinName, checksum, fileSize))
                    {
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("[" + m_threadId + "] DownloadFileToBin: Need to download {0} to {1}", downloadURL, fileBinName);
                        }

                        FileDownloader.DownloadFromServer(downloadURL, fileBinName);

                        if (!(CompareFile(fileBinName, checksum, fileSize)))
                        {
                            DeleteBadDownload(fileBinName);
                            // file is partially downloaded by obtainfile, thus delete it
                            if (Logger.IsDebugEnabled)
                            {
                                Logger.DebugFormat("[" + m_threadId + "] DownloadFileToBin: Unable to read checksum or checksum does not match for: {0}.", fileBinName);
                            }
                            throw new GenericException(NLocalMsg.Get_Exception_String("AG_ERR_REME_012", 3) + " " + fileBinName);
                        }
                    }
                }
                catch (Exception e)
                {
                    DeleteBadDownload(fileBinName);
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.Error("[" + m_threadId + "] DownloadFileToBin", e);
                    }
                    throw;
                }
                finally
                {
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("DownloadFileToBin: Release the mutex");
                    }
                    mutex.ReleaseMutex();
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("DownloadFileToBin: Mutex released.");
                    }
                }
            }
        }

        /// <summary>
        /// Returns true only if the file exists and one of these holds: the hash is null, empty or
        /// whitespace; the SHA-1 encoder returns null; or the hashes match and fileSize is zero or
        /// equal to the file length. A missing file or any exception gives false. With an empty
        /// hash the size is not checked even when fileSize is non-zero.
        /// </summary>
        private bool CompareFile(string filePath, string hash, long fileSize)
        {
            if (Logger.IsDebugEnabled)
            {
                if (fileSize > 0)
                {
                    Logger.DebugFormat("CompareFile: Server checksum for {0} is \"{1}\", Server file size is \"{2}\"", filePath, hash, fileSize);
                }
                else
                {
                    Logger.DebugFormat("CompareFile: Server checksum for {0} is \"{1}\"", filePath, hash);
                }
            }

            bool compareResult = false;
            string fileHash = null;
            try
            {
                if (File.Exists(filePath))
                {
                    //If the hash is empty, we do not need to check it, just return true
                    if (string.IsNullOrEmpty(hash))
                    {
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.Debug("CompareFile: File does not require checksum matching.");
                        }
                        compareResult = true;
                    }
                    else if (string.IsNullOrEmpty(hash.Trim()))
                    {
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.Debug("CompareFile: File does not require checksum matching.");
                        }
                        compareResult = true;
                    }
                    else
                    {
                        // The logger argument passed to the encoder is null, so it logs nothing
                        // here; a null return is handled in the else branch below.
                        string localFileHash = SHA1Helper.encodeFile(filePath, (AgentLog)null);
                        if (localFileHash != null)
                        {
                            // Dashes are stripped from both sides and the comparison ignores case,
                            // so a server hash "AB-CD-EF" matches a local "abcdef".
                            fileHash = localFileHash.Replace("-", "");
                            hash = hash.Replace("-", "");
                            if (Logger.IsDebugEnabled)
                            {
                                Logger.Debug("CompareFile: Local  file checksum is: " + fileHash);
                            }
                            if (Logger.IsDebugEnabled)
                            {
                                Logger.Debug("CompareFile: Server file checksum is: " + hash);
                            }

                            if (String.Compare(hash, fileHash, true) == 0) // Ignore case!!
                            {
                                if (Logger.IsDebugEnabled)
                                {
                                    Logger.Debug("CompareFile: Checksum matches.");
                                }
                                // Zero means the caller wants no size check; the cache downloads
                                // always pass zero.
                                if (fileSize == 0)
                                {
                                    compareResult = true;
                                }
                                else
                                {
                                    FileInfo fileInfo = new FileInfo(filePath);
                                    long localFileSize = fileInfo.Length;
                                    if (Logger.IsDebugEnabled)
                                    {
                                        Logger.Debug("CompareFile: File size is " + localFileSize);
                                    }
                                    if (localFileSize == fileSize)
                                    {
                                        if (Logger.IsDebugEnabled)
                                        {
                                            Logger.Debug("CompareFile: File size matches.");
                                        }
                                        compareResult = true;
                                    }
                                }
                            }
                        }
                        else
                        {
                            //Something is wrong - encodeFile returned null, check local logs
                            if (Logger.IsDebugEnabled)
                                Logger.Debug("SHA1Helper.encodeFile() returned null, suppose this means file is in use");
                            //Assume this will re-run and file will no longer be in use, so will not download truncated file
                            compareResult = true;
                        }
                    }
                }
                else
                {
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.ErrorFormat("CompareFile: File not found {0}.", filePath);
                    }
                }
            }
            catch (Exception e)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("CompareFile: Failed to get checksum for file {0}. Error Message = {1}", filePath, e.Message);
                }
            }
            return compareResult;
        }

        /// <summary>
        /// Deletes a cached file under the same per-name mutex used by the downloads, so it cannot
        /// remove a file while a download of that name is running. A missing file is not an error.
        /// A delete failure is logged and rethrown after the mutex is released.
        /// </summary>
        protected void RemoveFile(string fileName)
        {
            DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            DirectoryInfo parent = dir.Parent;
            string cachedFileName = PathInFolder(parent.FullName + "\\" + Keys.AgentCacheDirectory, fileName);

            // Local scoping to ensure the opening and closing of mutexes
            {
                bool createdNew = false;
                Mutex mutex = new Mutex(true, fileName, out createdNew);

                if (!createdNew)
                {
                    mutex.WaitOne();
                }
                try
                {
                    if (File.Exists(cachedFileName))
                    {
                        File.Delete(cachedFileName);
                    }
                }
                catch (Exception e)
                {
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.Error("[" + m_threadId + "] RemoveFile", e);
                    }
                    throw;
                }
                finally
                {
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("RemoveFile: Release the mutex");
                    }
                    mutex.ReleaseMutex();
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("RemoveFile: Mutex released.");
                    }
                }
            }
        }

        /// <summary>
        /// Reads the whole file as text and treats branovikTag as a regular expression that ignores
        /// case, so characters such as "." or "(" in the tag act as pattern syntax. A missing file,
        /// a read error or an invalid pattern all return false, because every exception is
        /// swallowed.
        /// </summary>
        public static bool CheckForBranovikTag(string filename, string branovikTag)
        {
            bool branovikTagFound = false;

            try
            {
                if (File.Exists(filename))
                {
                    using (System.IO.StreamReader sr = new System.IO.StreamReader(filename))
                    {
                        string fileContents = sr.ReadToEnd();

                        if (System.Text.RegularExpressions.Regex.IsMatch(fileContents, branovikTag, RegexOptions.IgnoreCase))
                        {
                            branovikTagFound = true;
                        }
                    }
                }

            }
            catch (Exception) { }

            return branovikTagFound;
        }

        /// <summary>
        /// Chooses which schtasks.exe to run. A 32-bit process on a 64-bit OS, when asked, goes
        /// through the sysnative alias to reach the 64-bit tool. For example, a system directory of
        /// C:\Windows\SysWOW64 becomes C:\Windows\sysnative\schtasks.exe. If no candidate file
        /// exists, the bare name "schtasks.exe" is returned, leaving the lookup to the PATH search
        /// of whatever starts it.
        /// </summary>
        public static string GetWindowsSchedulerPath(bool use64BitExeWhenPossible)
        {
            string schtaskDir = Environment.SystemDirectory;
            if (!Environment.Is64BitProcess && Environment.Is64BitOperatingSystem && use64BitExeWhenPossible)
            {
                // The trailing backslash is removed first because Directory.GetParent of
                // "C:\Windows\System32\" would return System32 itself rather than its parent.
                if (schtaskDir.EndsWith(@"\"))
                {
                    schtaskDir = schtaskDir.Remove(schtaskDir.Length - 1, 1);
                }
                schtaskDir = Directory.GetParent(schtaskDir).FullName;
                schtaskDir = Path.Combine(schtaskDir, "sysnative");
                schtaskDir = Path.Combine(schtaskDir, "schtasks.exe");
                // The alias does not exist in every environment, so the method falls back to the
                // tool in the process's own system directory.
                if (!File.Exists(schtaskDir))
                {
                    schtaskDir = Path.Combine(Environment.SystemDirectory, "schtasks.exe");
                }
            }
            else 
            {
                schtaskDir = Path.Combine(schtaskDir, "schtasks.exe");
            }
            if (!File.Exists(schtaskDir)) 
            {
                schtaskDir = "schtasks.exe";
            }
            return schtaskDir;
        }

        /// <summary>
        /// Masks the first value after pwMarker, assuming exactly one separator character follows
        /// the marker. For "-u admin -p secret -x 1" with marker "-p": IndexOf gives 9, start
        /// becomes 9+2+1=12, the prefix is "-u admin -p ", and the next space is at 18. The result
        /// is "-u admin -p *** -x 1". A value running to the end of the string leaves nothing after
        /// the asterisks.
        /// </summary>
        public static string HidePassword(string str, string pwMarker)
        {
            int passwordStart = str.IndexOf(pwMarker);
            if (passwordStart == -1) // Could not find password
            {
                return str;
            }

            string stringAfter = String.Empty;
            passwordStart = passwordStart + pwMarker.Length + 1;
            string returnString = str.Substring(0, passwordStart);
            int passwordEnd = str.IndexOf(' ', passwordStart);

            if (passwordEnd > -1)
            {
                stringAfter = str.Substring(passwordEnd);
            }

            return (returnString + "***" + stringAfter);
        }

        /// <summary>
        /// Quotes a path for a command line and escapes inner quotes with a backslash, so He said
        /// "x" becomes "He said \"x\"". A value that already starts with a quote is returned
        /// unchanged, even if it does not end with one. Null and empty are returned as given.
        /// </summary>
        public static string WrapInQuotes(string path)
        {
            if (!String.IsNullOrEmpty(path))
            {
                // if the path is already wrapped in quotes, just return path unmodified
                if (path.StartsWith("\""))
                {
                    return path;
                }

                if (path.IndexOf("\"") != -1)
                {
                    path = path.Replace("\"", "\\\"");
                }
                return "\"" + path + "\"";
            }

            return path;    // Path could be null or empty
        }

        /// <summary>
        /// Returns at most the first 10 lines of a UTF-8 file, or all lines if the file is shorter.
        /// ReadLine runs before the counter test, so an 11th line is read but not kept. A missing
        /// file throws from the StreamReader constructor.
        /// </summary>
        public static string[] Head(string path)
        {
            int maxLines = 10;
            List<String> result = new List<String>();

            using (StreamReader sr = new StreamReader(path, Encoding.UTF8))
            {

                string line;
                while ((line = sr.ReadLine()) != null && maxLines-- > 0)
                {
                    result.Add(line);
                }

            }
            return result.ToArray();

        }

        /// <summary>
        /// Picks a temp folder for a user. It starts from the current process's temp path, replaces
        /// it with the impersonated user's app path when the logon succeeds, and falls back to
        /// %windir%\Temp when the result does not exist or has no drive colon. A UNC path such as
        /// \\srv\tmp therefore falls back. Impersonation and lookup errors are swallowed, so the
        /// method always returns some path.
        /// </summary>
        public static string GetUserTempPath(string userName, string domain, string password)
        {
            string userTempPath = Path.GetTempPath();// Default to <windir>\temp
            // replace with c:\windows\temp if window directory path is missing
            string windir = @"c:\windows\temp";
            try
            {
                windir = Path.Combine(Environment.ExpandEnvironmentVariables("%windir%"), "Temp");
            }
            catch (Exception)
            { }

            try
            {
                using (Impersonator imp = new Impersonator())
                {
                    if (imp.ImpersonateValidUser(userName, domain, password))
                    {
                        userTempPath = imp.GetUserAppPath();
                    }
                }
            }
            catch (Exception)
            {
                //Do nothing
            }
            
            try
            {
                if (!Directory.Exists(userTempPath))
                {
                    userTempPath = windir; // last resort
                }
                else
                {
                    if (!userTempPath.Contains(":"))
                        userTempPath = windir; // last resort 
                }
            }
            catch (Exception)
            {
                // last resort 
                userTempPath = windir;
            }
            return userTempPath;
        }


        #endregion

        #region methods for all execution types
        /// <summary>
        /// Entry point for task parsing; derived classes call it before launching.
        /// RemoteExecutionType and TaskID are required and throw when missing. The agent
        /// credentials come from CredentialsConfig rather than from the task. The file list comes
        /// either from the network share parameters or from the Files entry. Finally each target IP
        /// is turned into a RemoteExecutionTarget in m_Target2List, with errors in the target
        /// section logged rather than thrown.
        /// </summary>
        protected virtual void ParseParameter(Hashtable taskParameter)
        {

            // parse the value common to all task
            this.ParseParameter(taskParameter,
                KEY_EXECTYPE,
               ref remoteExecutionType);

            LogAllTaskParameters(taskParameter);

            m_userName = CredentialsConfig.Instance.AgentUserName;
            m_password = CredentialsConfig.Instance.AgentPassword;
            m_domain = string.Empty;

            // m_domain_and_user is filled from the agent user name only when it is still empty, so
            // a value set earlier on the instance is kept.
            if (string.IsNullOrEmpty(m_domain_and_user) && (!string.IsNullOrEmpty(CredentialsConfig.Instance.AgentUserName)))
            {
                m_domain_and_user = m_userName;
            }

            this.ParseParameter(taskParameter, "TaskID", ref m_taskID);


                try
                {

                    // A missing or blank packageType throws inside ParseParameter and is caught
                    // below, which selects the normal file list instead of a share.
                    string packageType = "";
                    this.ParseParameter(taskParameter, Keys.packageType, ref packageType);
                    m_useNetworkShare = packageType.Equals("network");
                }
                catch
                {
                    m_useNetworkShare = false;
                }

                if (m_useNetworkShare)
                {
                    String networkShareFileS = string.Empty;
                    // The share file name is required. If it is missing, the exception leaves this
                    // method, because it is outside any local try.
                    this.ParseParameter(taskParameter, Keys.networkShareFile, ref networkShareFileS);
                    this.m_fileToTransfer = new ArrayList();
                    ExeFile netFile = new ExeFile(networkShareFileS, "network file", 0, string.Empty);
                    m_fileToTransfer.Add(netFile);

                    try
                    {

                        string networkShareParamFileS = string.Empty;
                        // This call uses the required-value overload, so an absent params file
                        // throws and is logged as an error in the catch below; the transfer list
                        // then holds only the share file.
                        this.ParseParameter(taskParameter, Keys.networkShareParamsFile, ref networkShareParamFileS);
                        if (!string.IsNullOrEmpty(networkShareParamFileS))
                        {
                            ExeFile netParamFile = new ExeFile(networkShareParamFileS, "Network Share Params File", 0, string.Empty);
                            m_fileToTransfer.Add(netParamFile);
                            if (Logger.IsDebugEnabled)
                                Logger.DebugFormat("ParseParameter:  Got Network Share Params File. Name: {0}", netParamFile.Name);
                        }
                        else
                        {
                            if (Logger.IsDebugEnabled)
                                Logger.Debug("ParseParameter:  Did not get Network Share Params File from the network share.");
                        }
                    }
                    catch (Exception e)
                    {
                        if (Logger.IsErrorEnabled)
                            Logger.ErrorFormat("ParseParameter:  *** ERROR: *** Failed to get Network Share Params File. {0}", e.Message);
                    }

                    string customShareBool = string.Empty;
                    this.ParseParameter(taskParameter, "useCustomNetworkShare", ref customShareBool);
                    // Boolean.Parse accepts only "true" or "false" in any case, with surrounding
                    // whitespace allowed. Other text throws FormatException, which propagates to
                    // the caller.
                    m_useCustomShare = Boolean.Parse(customShareBool);
                }
                else
                {
                    // Taken as given from the task. The list may be null if the key is absent, and
                    // later copy loops index into it.
                    this.m_fileToTransfer = (ArrayList)taskParameter[Keys.Files];
                    this.m_useCustomShare = false;
                }

            try
            {
                string strTargetIPs = null;
                this.ParseParameter(taskParameter,
                    KEY_TARGETIPS,
                    ref strTargetIPs);
                // An all-separator string such as ";;" splits to nothing and throws below. That
                // exception is swallowed by the outer catch, which clears m_targetIPs.
                this.m_targetIPs = strTargetIPs.Split(new char[] { IP_SEPARATOR }, StringSplitOptions.RemoveEmptyEntries);
                if (null == this.m_targetIPs || this.m_targetIPs.Length == 0)
                {
                    throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_ERR_INV_019", 2) + ": " + strTargetIPs);
                }

                try
                {
                    // The target path is read only for file transfer tasks. For other types
                    // m_targetPath keeps whatever it held before, null by default.
                    if (remoteExecutionType.Equals("FileTransfer"))
                    {
                        this.ParseParameter(taskParameter, Keys.TargetPath, ref m_targetPath);
                    }

                    // Per-target configuration is looked up by the exact IP string. A missing IP
                    // key throws KeyNotFoundException, which is logged by the inner catch and
                    // stops the loop. Targets added before that point stay in m_Target2List.
                    Dictionary<String, Dictionary<String, String>> taskConfigurations = (Dictionary<String, Dictionary<String, String>>)taskParameter[Keys.TargetConfigs];
                    RemoteExecutionTarget reMeTarget;

                    foreach (string ip in this.m_targetIPs)
                    {
                    reMeTarget = new RemoteExecutionTarget(ip, taskConfigurations[ip]);
                        reMeTarget.TargetPath = m_targetPath;
                    reMeTarget.setDriveAndDir();
                    reMeTarget.UseNetworkShare = m_useNetworkShare;
                    reMeTarget.SetTargetUNCPath();
                    reMeTarget.SetFullTargetDirectory();
                    // Only the first target supplies the task-wide share URL and account. Later
                    // targets' share settings are not compared against it.
                    if (m_useNetworkShare && m_taskNetworkShareURL == null)
                    {
                        m_taskNetworkShareURL = reMeTarget.networkShareURL;
                        m_taskNetworkShareDomainAndUser = reMeTarget.NetworkShareDomainAndUserName;
                        m_taskNetworkSharePassword = reMeTarget.NetworkShareAccount.Password;
                    }
                    m_Target2List.Add(reMeTarget);
                    }
                }
                catch (Exception e)
                {
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.ErrorFormat("ParseParameter: Error: {0}", e.ToString());
                    }
                }
            }
            catch (Exception)
            {
                // Any failure in the target section outside the inner try, including missing or
                // empty TargetIPs, leaves m_targetIPs null instead of throwing.
                this.m_targetIPs = null;
            }

        }

        /// <summary>
        /// Writes every task parameter to the log at Info level. The value under the key
        /// SSHPassword is replaced by asterisks of the same length. String arrays, file ArrayLists
        /// and nested per-target dictionaries are expanded through the helpers below, and null
        /// values are skipped. Any exception stops the logging silently, so logging never
        /// interrupts parsing.
        /// </summary>
        private void LogAllTaskParameters(Hashtable taskParameter)
        {
            try
            {
                if (Logger.IsInfoEnabled)
                {
                    Logger.InfoFormat("Remote Execution task received with the following parameters:");
                    foreach (Object key in taskParameter.Keys)
                    {
                        string keyS = key as string;
                        object valueObj = taskParameter[key];
                        // Mask the SSH tunnel password from log entries
                        if (valueObj != null)
                        {

                            if (keyS != null && keyS.Equals("SSHPassword"))
                            {
                                string valueString = valueObj as string;
                                if (!String.IsNullOrEmpty(valueString))
                                {
                                    int pwdLen = valueString.Length;
                                    String maskedPwd = new String('*', pwdLen);
                                    Logger.InfoFormat("tunnelInfo.SSHPassword = {0}", maskedPwd);
                                }
                                // A null or empty SSH password is skipped entirely, so its key
                                // does not appear in the log.
                                continue;
                            }

                            string[] valArray = valueObj as string[];
                            ArrayList valArrayList = valueObj as ArrayList;
                            Dictionary<string, Dictionary<string, string>> valDict = valueObj as Dictionary<string, Dictionary<string, string>>;

                            if (valArray != null)
                            {
                                Logger.InfoFormat("{0} = {1}", key.ToString(), RemoteExecutionBase.StringArrayToString(valArray));
                            }
                            else if (valArrayList != null)
                            {
                                StringBuilder valArrayListString = new StringBuilder();
                                valArrayListString.Append(key);
                                valArrayListString.AppendLine(":");
                                valArrayListString.AppendLine(RemoteExecutionBase.FilesArrayListToString(valArrayList));
                                Logger.Info(valArrayListString.ToString());
                            }
                            else if (valDict != null)
                            {
                                LogDictionary(
                                    valDict
                                  );
                            }

                            else
                            {
                                Logger.InfoFormat("{0} = {1}", key.ToString(), taskParameter[key].ToString());
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                //Do nothing
            }
        }

        /// <summary>
        /// Logs each target key, then its configuration pairs indented by a tab. Values under the
        /// network share password or task password keys are shown only as "(password received)".
        /// Null inner dictionaries and null values are skipped, and any exception ends the logging
        /// quietly.
        /// </summary>
        private void LogDictionary(Dictionary<String, Dictionary<String, String>> items)
        {
            try
            {
                foreach (String targetKey in items.Keys)
                {
                    Logger.InfoFormat("{0}:", targetKey);
                    Dictionary<String, String> values = items[targetKey];
                    if (values != null)
                    {
                        foreach (String configkey in values.Keys)
                        {
                            if (values[configkey] != null)
                            {
                                if (configkey.Equals(Keys.networkSharePassword) || configkey.Equals(Keys.taskPassword))
                                {
                                    Logger.InfoFormat("\t{0}=(password received)", configkey);
                                }
                                else
                                {
                                    Logger.InfoFormat("\t{0}={1}", configkey, values[configkey].ToString());
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                //Do nothing
            }
        }

        /// <summary>
        /// Quotes each item and follows it with a comma and a space, trailing one included, so
        /// {"a","b"} gives "\"a\", \"b\", ".
        /// </summary>
        private static string StringArrayToString(string[] Items)
        {
            StringBuilder theStringBuilder = new StringBuilder();
            foreach (string Item in Items)
            {
                theStringBuilder.AppendFormat("\"{0}\", ", Item);
            }
            return theStringBuilder.ToString();
        }

        /// <summary>
        /// Formats each ExeFile as a name line plus indented size, checksum and type lines.
        /// Checksum and type appear only when non-empty. Entries that are not ExeFile objects are
        /// skipped without output.
        /// </summary>
        private static string FilesArrayListToString(ArrayList List)
        {
            string fileDetails = "";
            using (StringWriter writer = new StringWriter())
            {
                foreach (object o in List)
                {
                    ExeFile exeFile = o as ExeFile;
                    if (exeFile != null)
                    {
                        writer.WriteLine("Filename: {0}", exeFile.Name.ToString());
                        writer.WriteLine("  - Size: \"{0}\"", exeFile.Length);
                        if (!string.IsNullOrEmpty(exeFile.Digest))
                        {
                            writer.WriteLine("  - Checksum: \"{0}\"", exeFile.Digest);
                        }

                        if (!string.IsNullOrEmpty(exeFile.Type))
                        {
                            writer.WriteLine("  - FileType: \"{0}\"", exeFile.Type);
                        }
                    }
                }
                fileDetails = writer.ToString();
            }
            return fileDetails;
        }

        /// <summary>
        /// Sets target.TaskAccount to the first account in TaskAccounts that passes
        /// checkSingleCredential, trying them in order. If none passes, providedCredsFailed is set.
        /// Outside the embedded deploy type, the probe credentials are then tried when present, and
        /// TaskAccount may stay null if they also fail. Otherwise the method falls back to a
        /// credential with a null user name, which the log calls LocalSystem. A TaskAccount already
        /// set before the call is never cleared here.
        /// </summary>
        protected void ValidateCredentials(RemoteExecutionTarget target)
        {
            if (Logger.IsDebugEnabled)
            {
                Logger.Debug("ValidateCredentials start");
            }

            if (target.TaskAccounts.Count == 0)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("ValidateCredentials: No Credentials provided for {0}.", target.URI);
                }
            }
            else
            {
                //** This will try all of the provided accounts.  If one fails, it will move onto the subsequent one
                foreach (System.Net.NetworkCredential thisCred in target.TaskAccounts)
                {
                    if (this.checkSingleCredential(target, thisCred))
                    {
                        target.TaskAccount = thisCred;
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("ValidateCredentials: Setting {0} as preferred credentials on {1}", thisCred.UserName, target.URI);
                        }
                        break;
                    }
                }
            }

            if (target.TaskAccount == null)
            {
                target.providedCredsFailed = true;
                if (ApplianceConfig.Instance.DeployType != ApplianceConfig.AgentDeployType.EMBEDDED_ACCESS_ME && target.ProbeConfiguredCredentials != null)
                {

                    if (Logger.IsErrorEnabled)
                    {
                        Logger.ErrorFormat("Testing probe credentials for {0}.", target.URI);
                    }

                    if (this.checkSingleCredential(target, target.ProbeConfiguredCredentials))
                    {
                        target.TaskAccount = target.ProbeConfiguredCredentials;
                        if (Logger.IsDebugEnabled)
                        {
                            Logger.DebugFormat("ValidateCredentials: Setting {0} as preferred credentials on {1}", target.ProbeConfiguredCredentials.UserName, target.URI);
                        }
                    }
                }
                else
                {
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.ErrorFormat("Defaulting to LocalSystem account for {0}.", target.URI);
                    }
                    // A credential with null user name and password; the logs and the result
                    // builders treat this as the LocalSystem account.
                    target.TaskAccount = new System.Net.NetworkCredential(null, (string)null);
                }
            }

            if (Logger.IsDebugEnabled)
            {
                Logger.Debug("ValidateCredentials end");
            }
        }

        /// <summary>
        /// Tests one credential against a target. A null credential returns false. For a local
        /// target, the test is a logon through Impersonator. For a remote target, it is a
        /// connection to FullTargetDir that is opened and closed at once. Any exception means no
        /// access and is logged as a warning, and the connection is closed in finally if it is
        /// still open. A domain is prefixed when present, giving for example "CORP\admin".
        /// </summary>
        private bool checkSingleCredential(RemoteExecutionTarget target, System.Net.NetworkCredential credentials)
        {
            WNetConnection net = null;
            bool hasAccess = false;
            if (credentials == null)
            {
                return hasAccess;
            }

            try
            {
                string userNameWithDomain = credentials.UserName;
                if (!string.IsNullOrEmpty(credentials.Domain))
                {
                    userNameWithDomain = credentials.Domain + "\\" + userNameWithDomain;
                }

                if (target.isLocal)
                {
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("ValidateCredentials: Testing if user {0} has access.", userNameWithDomain);
                    }

                    using (Impersonator imp = new Impersonator(credentials.Domain, credentials.UserName, credentials.Password))
                    {
                        if (imp.IsValidUser())
                        {
                            hasAccess = true;
                        }
                    }
                }
                else
                {
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("ValidateCredentials: Testing if user {0} has access to {1}.", userNameWithDomain, target.FullTargetDir);
                    }

                    net = new WNetConnection(userNameWithDomain, credentials.Password, target.FullTargetDir);
                    net.Connect();
                    net.Disconnect();
                    hasAccess = true;
                }
            }
            catch (Exception e)
            {
                if (Logger.IsWarnEnabled)
                {
                    Logger.WarnFormat("ValidateCredentials: Username {0} unable to connect to {1}. Error: {2}",
                        credentials.UserName, target.FullTargetDir, e.ToString());
                }
            }
            finally
            {
                if (net != null)
                {
                    if (net.Connected)
                    {
                        net.Disconnect();
                        net = null;
                    }
                }
            }

            return hasAccess;
        }

        /// <summary>
        /// Runs before Launch. When the appliance is configured for psexec, the tool is first
        /// downloaded to the bin folder, checked by checksum and size. Credentials are then
        /// validated for every target. A failed download throws before any credentials are checked.
        /// </summary>
        protected virtual void DoBeforeLaunch()
        {

            // Check if psexec is used by the agent
            m_usePsexec = ApplianceConfig.Instance.IsUsingPsexec;


            if (m_usePsexec)
            {
                DownloadFileToBin(ApplianceConfig.Instance.PsexecDownloadURL, ApplianceConfig.Instance.PsexecFileName, ApplianceConfig.Instance.PsexecFileDigest, ApplianceConfig.Instance.PsexecFileSize);
            }

            foreach (RemoteExecutionTarget target in m_Target2List)
            {
                this.ValidateCredentials(target);
            }


            return;
        }

        /// <summary>
        /// Hook for derived classes; the base does nothing.
        /// </summary>
        protected virtual void Launch()
        {
            return;

        }

        /// <summary>
        /// Hook run after Launch in derived classes; the base does nothing.
        /// </summary>
        protected virtual void DoAfterLaunch()
        {
            return;
        }

        /// <summary>
        /// Each execution type must override this. Calling the base version always throws.
        /// </summary>
        public virtual T_RemoteExecutionTaskResult Execute(Hashtable taskParameter)
        {
            throw new Exception("Derived Classes must override");
        }

        /// <summary>
        /// Convenience overload: a null user name is recorded as LocalSystem by the shared builder.
        /// </summary>
        protected void CreateActivityResultData(string targetIP, uint statusCode, string description)
        {
            CreateActivityResultData(targetIP, null, statusCode, description);
        }
        protected void CreateActivityResultData(string targetIP, string username, uint statusCode, string description)
        {
            T_ActivityResult3 activityResult = PrepopulateTActivityResult3Object(targetIP, username, statusCode, description);
            this.activityResultList.Add(activityResult);
        }

        /// <summary>
        /// Builds a basic result object. Success or failure is decided only for the debug log,
        /// where 0 counts as success. Status stores the numeric code as text, so 5 becomes "5". A
        /// null or empty user name is replaced with LOCAL_SYSTEM.
        /// </summary>
        private T_ActivityResult3 PrepopulateTActivityResult3Object(string targetIP, string username, uint statusCode, string description)
        {
            string status;

            if (statusCode == 0)
            {
                status = RemoteExecutionTaskKeys.T_ACTIVITY_SUCCESS;
            }
            else
            {
                status = RemoteExecutionTaskKeys.T_ACTIVITY_FAILED;
            }
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("CreateActivityResultData(\"{0}\", \"{1}\", \"{2}\")", targetIP,
                    String.Format("{0}/{1}", statusCode, status), description);
            }


            T_ActivityResult3 activityResult = new T_ActivityResult3();
            activityResult.DeviceURI = targetIP;
            if (string.IsNullOrEmpty(username))
            {
                username = RemoteExecutionTaskKeys.LOCAL_SYSTEM;
            }
            activityResult.Username = username;
            activityResult.Status = Convert.ToString(statusCode);
            activityResult.Message = description;
            return activityResult;

        }

        /// <summary>
        /// Same as the basic overload but also stamps start and finish times. They are stored
        /// exactly as passed, with no conversion to UTC, unlike the RemoteExecutionTaskInfo
        /// overload.
        /// </summary>
        protected void CreateActivityResultData(string targetIP, string username, uint statusCode, string description, DateTime IN_taskStartTime, DateTime IN_taskFinishTime)
        {
            T_ActivityResult3 activityResult = PrepopulateTActivityResult3Object(targetIP, username, statusCode, description);
            activityResult.start_time = IN_taskStartTime;

            activityResult.finish_time = IN_taskFinishTime;
            this.activityResultList.Add(activityResult);
        }


        /// <summary>
        /// Sends an immediate in-progress report for one target, separate from the final result. It
        /// builds its own task result holding a single device entry, with the start time in UTC, no
        /// finish time and a success return code. The report is queued on DataSender under the task
        /// id. activityResultList and remoteExecutionTaskResult are not touched, and any failure is
        /// only logged.
        /// </summary>
        protected void SubmitInProgresssRemoteExecutionTaskResult(RemoteExecutionTaskInfo remoteExecutionTaskInfoLocal)
        {
            try
            {
                T_RemoteExecutionTaskResult remoteExecutionTaskResultLocal = new T_RemoteExecutionTaskResult();
                remoteExecutionTaskResultLocal.RemoteExecutionTaskID = remoteExecutionTaskInfoLocal.getTaskId();
                remoteExecutionTaskResultLocal.Status = RemoteExecutionTaskKeys.REMOTE_EXECUTION_TASK_IN_PROGRESS;
                remoteExecutionTaskResultLocal.StatusMessage = RemoteExecutionTaskKeys.EMPTY_MESSAGE;
                ArrayList activityResultListLocal = new ArrayList();
                T_ActivityResult3 activityResult = new T_ActivityResult3();
                activityResult.DeviceURI = remoteExecutionTaskInfoLocal.getTargetIP();
                activityResult.Username = remoteExecutionTaskInfoLocal.getUserName();
                activityResult.Status = remoteExecutionTaskInfoLocal.getStatusString();
                activityResult.Message = remoteExecutionTaskInfoLocal.getDescription();
                activityResult.return_code = RemoteExecutionTaskKeys.T_ACTIVITY_SUCCESS_CODE;
                DateTime TaskStartTime = remoteExecutionTaskInfoLocal.getStartTime();
                activityResult.start_time = remoteExecutionTaskInfoLocal.getStartTime().ToUniversalTime();

                // in progress there's no finish_time

                activityResultListLocal.Add(activityResult);

                if (activityResultListLocal.Count > 0)
                {
                    remoteExecutionTaskResultLocal.DeviceResults = (T_ActivityResult[])activityResultListLocal.ToArray(typeof(T_ActivityResult));
                }


                if (Logger.IsDebugEnabled)
                {

                    Logger.DebugFormat("SubmitInProgresssActivityResultData( \"{0}\", \"{1}\", \"{2}\", \"{3}\", \"{4}\"  ) ",
                        remoteExecutionTaskInfoLocal.getTargetIP(), remoteExecutionTaskInfoLocal.getUserName(),
                        remoteExecutionTaskInfoLocal.getStatusString(), remoteExecutionTaskInfoLocal.getDescription(),
                        remoteExecutionTaskInfoLocal.getTaskId());
                }


                ArrayList tmpTaskList = new ArrayList();
                tmpTaskList.Add(remoteExecutionTaskResultLocal);

                DTOResponse dtoResponse = new DTOResponse((T_RemoteExecutionTaskResult[])tmpTaskList.ToArray(typeof(T_RemoteExecutionTaskResult)), remoteExecutionTaskInfoLocal.getTaskId());

                DataSender.getInstance().EnqueueForSubmit(dtoResponse, remoteExecutionTaskInfoLocal.getTaskId());
            }
            catch (Exception e)
            {
                if (Logger.IsErrorEnabled)
                {

                    Logger.ErrorFormat("SubmitInProgresssActivityResultData: Failed to create activity result data: {0} ",
                     e.Message);

                }
            }
        }

        /// <summary>
        /// Builds the final result for one target from a RemoteExecutionTaskInfo and appends it to
        /// activityResultList. An empty user name is written back into the info object as
        /// LOCAL_SYSTEM, so the caller sees that change as well. If reading output, times or output
        /// parameters throws, the error is logged and the partly filled result is still appended.
        /// </summary>
        protected void CreateActivityResultData(RemoteExecutionTaskInfo remoteExecutionTaskInfo)
        {
            string status;
            if (remoteExecutionTaskInfo.getStatusCode() == 0)
            {
                status = RemoteExecutionTaskKeys.T_ACTIVITY_SUCCESS;
            }
            else
            {
                status = RemoteExecutionTaskKeys.T_ACTIVITY_FAILED;
            }
            if (Logger.IsDebugEnabled)
            {
                Logger.DebugFormat("CreateActivityResultData(\"{0}\", \"{1}\", \"{2}\")", remoteExecutionTaskInfo.getTargetIP(),
                    String.Format("{0}/{1}", remoteExecutionTaskInfo.getStatusCode(), status), remoteExecutionTaskInfo.getDescription());
            }


            T_ActivityResult4 activityResult = new T_ActivityResult4();
            activityResult.DeviceURI = remoteExecutionTaskInfo.getTargetIP();
            if (string.IsNullOrEmpty(remoteExecutionTaskInfo.getUserName()))
            {
                remoteExecutionTaskInfo.setUserName(RemoteExecutionTaskKeys.LOCAL_SYSTEM);
            }
            activityResult.Username = remoteExecutionTaskInfo.getUserName();
            activityResult.Status = Convert.ToString(remoteExecutionTaskInfo.getStatusCode());
            activityResult.Message = remoteExecutionTaskInfo.getDescription();

            try
            {
                if (m_submitLimitedAndZipedOutput)
                {
                    activityResult.limited_output = remoteExecutionTaskInfo.getLimitedOutput();
                    // The zipped capture file is attached only when limited output is enabled and
                    // the info object says a zip should be sent.
                    if (remoteExecutionTaskInfo.ShouldWeSubmitZipFile())
                    {
                        activityResult.output_capture_file = remoteExecutionTaskInfo.getOutputCaptureFile();
                    }
                }

                // Int32.MinValue acts as a "no return code" marker and is reported as 1, so a
                // missing code reads as failure rather than success.
                if (remoteExecutionTaskInfo.getReturnCode() != System.Int32.MinValue)
                {
                    activityResult.return_code = remoteExecutionTaskInfo.getReturnCode();
                }
                else
                {
                    activityResult.return_code = 1;
                }
                activityResult.start_time = remoteExecutionTaskInfo.getStartTime().ToUniversalTime();

                activityResult.finish_time = remoteExecutionTaskInfo.getFinishTime().ToUniversalTime();

                
                RemoteExecutionTaskUtil.SetAutomationManagerOutputParameters(remoteExecutionTaskInfo, activityResult, Logger);
            }
            catch (Exception e)
            {
                if (Logger.IsErrorEnabled)
                {
                    Logger.ErrorFormat("CreateActivityResultData: Failed to get data for remote execution task: {0} ",
                     e.Message);
                }
            }
            this.activityResultList.Add(activityResult);
        }

        //used when creating Script or Job activity result
        public virtual T_RemoteExecutionTaskResult GenerateTaskResult()
        {
            try
            {
                if( remoteExecutionType.Equals("RemoteControl") && !IsNTRCloud && TunnelManager.Instance.isAlternativeTunnelActive(m_taskID) )
                {
                    foreach (T_ActivityResult2 activity in this.activityResultList)
                    {
                        if (!activity.Status.Equals(Convert.ToString(999))) //leave the ping failed one as is
                        {
                            if (!(activity.Status.Equals("0") || activity.Message.Equals("Failed RSM connectivity test.  This could be because RSM has been removed or misconfigured.") ||
                                    activity.Message.Equals("Failed Remote Desktop connectivity test.  This could be because Remote Desktop has been disabled or misconfigured.")
                                    || activity.Message.Equals("Failed VNC connectivity test.  This could be because VNC has been removed or misconfigured.")
                                    || activity.Message.Equals("Remote application did not respond."))
                               ) //leave any already modified/successful ones right as they are
                            {
                                Logger.Debug("Modifying status message: " + activity.Message + " status: " + activity.Status);
                                activity.Status = "0";
                                activity.Message = "The SSH tunnel is not available will use alternative tunnel.";
                                Logger.Debug("Modified to status message: " + activity.Message + " status: " + activity.Status);
                            }
                        }
                        else
                        {
                            Logger.Debug("Not modifying status message: " + activity.Message + " status: " + activity.Status);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error(" *** ERROR: Failed to modify activity result list:" + e.Message);
            }

            // Status is always COMPLETED here, whatever the per-device outcomes; each device's own
            // status lives in its result entry.
            this.remoteExecutionTaskResult.RemoteExecutionTaskID = this.m_taskID;
            this.remoteExecutionTaskResult.Status = RemoteExecutionTaskKeys.REMOTE_EXECUTION_TASK_COMPLETED;
            this.remoteExecutionTaskResult.StatusMessage = RemoteExecutionTaskKeys.EMPTY_MESSAGE;
            this.remoteExecutionTaskResult.DeviceResults = null;
            if (this.activityResultList.Count != 0)
            {
                this.activityResultList.ToArray(typeof(T_ActivityResult2));

                // ArrayList.ToArray(Type) throws InvalidCastException if any entry is not a
                // T_ActivityResult2. With no entries, DeviceResults stays null.
                this.remoteExecutionTaskResult.DeviceResults = (T_ActivityResult[])(T_ActivityResult2[])this.activityResultList.ToArray(typeof(T_ActivityResult2));
            }
            try
            {
                // Debug dump of the result. Any exception is swallowed so logging cannot change
                // what is returned; this includes an empty result, where iterating the null
                // DeviceResults throws.
                if (Logger.IsDebugEnabled)
                {
                    StringBuilder sb = new StringBuilder();
                    sb.AppendLine("RemoteExecutionBase.GenerateTaskResult():");

                    sb.AppendLine(" - T_RemoteExecutionTaskResult.RemoteExecutionTaskID: " + remoteExecutionTaskResult.RemoteExecutionTaskID);
                    sb.AppendLine(" - T_RemoteExecutionTaskResult.Status: " + remoteExecutionTaskResult.Status);
                    sb.AppendLine(" - T_RemoteExecutionTaskResult.StatusMessage: " + remoteExecutionTaskResult.StatusMessage);
                    sb.AppendLine(" - T_RemoteExecutionTaskResult.RemoteExecutionTaskID: " + remoteExecutionTaskResult.RemoteExecutionTaskID);
                    sb.AppendLine(" - T_RemoteExecutionTaskResult.DeviceResults:");
                    foreach (T_ActivityResult activityResult in remoteExecutionTaskResult.DeviceResults)
                    {
                        T_ActivityResult2 a2 = (T_ActivityResult2)activityResult;
                        sb.AppendFormat("   - DeviceURI={0}, Status={1}, Message={2}."
                            , a2.DeviceURI, a2.Status, a2.Message);
                    }
                    Logger.Debug(sb.ToString());
                }
            }
            catch { }
            return this.remoteExecutionTaskResult;
        }


        /// <summary>
        /// Hook for derived classes to remove task files; the base does nothing.
        /// </summary>
        public virtual void CleanUp(Hashtable taskParameter)
        {
            // do nothing
        }

        /// <summary>
        /// Copies the stub, when asked, and every file in m_fileToTransfer from the agent cache to
        /// the target. Local targets, meaning a null connection, are written through a drive path
        /// such as C:\work\a.exe. Remote targets go through the UNC path \\IP\Drive\workDir using
        /// the given connection; the drive string is used exactly as stored. All file copies run
        /// under the static lock, so only one task in the process copies at a time.
        /// </summary>
        protected void CopyFilesFromCacheToTarget(RemoteExecutionTarget target, WNetConnection wnetConnection, bool copyRemoteExecStub)
        {
            // note: wnetConnection could be null if target is localhost
            // hence this extra "isLocal" flag
            bool isLocal = (wnetConnection == null);

            if (Logger.IsDebugEnabled)
            {
                if (isLocal)
                    Logger.Debug("About to copy files to: " + target.FullTargetDir);
                else
                    Logger.DebugFormat("About to copy files to: {0} on {1}", target.FullTargetDir, target.IP);
            }

            // File paths used for copying or deleting files
            // Network UNC path
            string networkDrive = target.Drive; //  "c";
            string networkDir = "";
            if (String.IsNullOrEmpty(target.workDir))
            {
                networkDir = @"\\" + target.IP + @"\" + networkDrive;
            }
            else
            {
                networkDir = @"\\" + target.IP + @"\" + networkDrive + @"\" + target.workDir;
            }

            // Local path
            DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            DirectoryInfo parent = dir.Parent;
            string cachedFileDir = parent.FullName;

            #region Copy Remote Exec Stub from local. Except if psexec, copy from UNC

            if (copyRemoteExecStub)
            {


                // The stub is copied for local targets and for remote targets when psexec is not
                // in use. Remote psexec runs receive no stub from this method.
                if (!m_usePsexec || isLocal)
                {
                    bool createdNew = false;
                    // Named after the stub file, so the stub copy waits for a running cache
                    // download or removal of that same name.
                    Mutex mutex = new Mutex(true, STUB_FILENAME, out createdNew);

                    if (!createdNew)
                    {
                        mutex.WaitOne();
                    }
                    try
                    {
                        // Copy from local cache                    
                        string sorceFileName = cachedFileDir + "\\" + Keys.AgentCacheDirectory + "\\RemoteExecStub.EXE";
                        if (isLocal)
                        {
                            // Unlike the file copies below, the stub target path is built without
                            // the containment check.
                            string targetFileName = target.Drive + @":\" + target.workDir + @"\RemoteExecStub.EXE";
                            if (Logger.IsDebugEnabled)
                            {
                                Logger.DebugFormat("[" + m_threadId + "] CopyFiles(): Copy file. Source = {0}. Target = {1}.",
                                    sorceFileName, targetFileName);
                            }
                            File.Copy(sorceFileName, targetFileName, true);
                        }
                        else
                        {
                            string targetFileName = networkDir + @"\RemoteExecStub.EXE";
                            if (Logger.IsDebugEnabled)
                            {
                                Logger.DebugFormat("[" + m_threadId + "] CopyFiles(): Copy file. Source = {0}. Target = {1}.",
                                    sorceFileName, targetFileName);
                            }
                            FileIOHelper.Copy(wnetConnection, sorceFileName, targetFileName);
                        }
                    }
                    finally
                    {
                        mutex.ReleaseMutex();
                    }
                }
            }
            #endregion

            int j;

            // Copy files
            lock ( downloadedFileCounter ) 
            {
            for (j = 0; j < m_fileToTransfer.Count; j++)
            {
                ExeFile exeFile = (ExeFile)(m_fileToTransfer[j]);
                // Each source name is checked against the cache folder, and each target name
                // against the target folder, so a transfer entry cannot read or write outside
                // them.
                string sourceFileName = PathInFolder(cachedFileDir + "\\" + Keys.AgentCacheDirectory, exeFile.Name);
                
                if(isLocal)// note: we know this will exist since consumption copy from cache needed in the first place
                {
                    string targetFileName = PathInFolder(target.Drive + @":\" + target.workDir, exeFile.Name);
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("[" + m_threadId + "] CopyFiles(): Copy file. Source = {0}. Target = {1}.",
                            sourceFileName, targetFileName);
                    }

                    try
                    {
                        // The read-only flag is cleared first because File.Copy with overwrite
                        // throws on a read-only destination. Errors here are ignored, and the copy
                        // itself reports any real problem.
                        if (File.Exists(targetFileName))
                        {
                            FileInfo fileInfo = new FileInfo(targetFileName);
                            if (fileInfo.Exists)
                            {
                                fileInfo.IsReadOnly = false;
                            }
                        }
                    }
                    catch (Exception)
                    {
                        //DO nothing
                    }

                    File.Copy(sourceFileName, targetFileName, true);
                }
                else
                {
                    string targetFileName = PathInFolder(networkDir, exeFile.Name);

                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("[" + m_threadId + "] CopyFiles(): Copy file. Source = {0}. Target = {1}.",
                            sourceFileName, targetFileName);
                    }

                    FileIOHelper.Copy(wnetConnection, sourceFileName, targetFileName);
                }
            }
        }
        }

        /// <summary>
        /// Fills the agent cache from the task's network share. Under the shared
        /// NetworkShareFileCopyManager lock, every file's reference count is raised for this task.
        /// Only files that had no references are copied, over one connection. Because the copy
        /// happens while that lock is held, a second task needing the same file waits, then sees a
        /// count of 1 and skips the copy. For example, two tasks using a.exe copy it once.
        /// </summary>
        protected void CopyFilesFromNetworkShareToCache()
        {
            
            Dictionary<string, string> fileCopyList = this.buildUNCPathsForNetworkShareCopy();
            Dictionary<string, string> fileCopyListWithoutCacheReferences = new Dictionary<string, string>();

            lock (NetworkShareFileCopyManager.nsfcmLock)
            {
                foreach (string uncPath in fileCopyList.Keys)
                {
                    if (NetworkShareFileCopyManager.getFileReferenceCount(uncPath) == 0)
                    {
                        fileCopyListWithoutCacheReferences.Add(uncPath, fileCopyList[uncPath]);
                    }

                    NetworkShareFileCopyManager.incrementFileReference(uncPath, this.TaskID);
                }

                if (fileCopyListWithoutCacheReferences.Count > 0)
                {

                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("About to connect to network share: {0}", this.m_taskNetworkShareURL);
                    }

                    WNetConnection net = new WNetConnection(this.m_taskNetworkShareDomainAndUser, this.m_taskNetworkSharePassword, this.m_taskNetworkShareURL);
                    net.Connect();

                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("About to copy {0} file(s) from network share: {1}", fileCopyListWithoutCacheReferences.Count, this.m_taskNetworkShareURL);
                    }

                    lock (downloadedFileCounter)
                    {
                        foreach (string sourceFileName in fileCopyListWithoutCacheReferences.Keys)
                        {
                            string targetFileName = fileCopyListWithoutCacheReferences[sourceFileName];

                            if (Logger.IsDebugEnabled)
                            {
                                Logger.DebugFormat("[" + m_threadId + "] CopyFiles(): Copy file. Source = {0}. Target = {1}.",
                                    sourceFileName, targetFileName);
                            }

                            FileIOHelper.CopyFromShare(net, sourceFileName, targetFileName);
                        }
                    }
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("Disconnecting from network share: {0}", this.m_taskNetworkShareURL);
                    }

                    net.Disconnect();
                }
            }
        }

        /// <summary>
        /// Maps each share path to its cache path. The file count must be 1 to 50 or
        /// InvalidParameterException is thrown. All trailing backslashes are removed from the share
        /// URL, so "\\srv\share\\" becomes "\\srv\share", and "\\srv\share\a.exe" maps to the cache
        /// folder. A repeated file name makes Dictionary.Add throw ArgumentException.
        /// </summary>
        protected Dictionary<string, string> buildUNCPathsForNetworkShareCopy()
        {
            Dictionary<string, string> filesToCopyList = new Dictionary<string, string>();
            if (this.m_fileToTransfer.Count == 0 || this.m_fileToTransfer.Count > MAX_FILECOUNT)
            {
                throw new InvalidParameterException(NLocalMsg.Get_Exception_String("AG_CPP_REMO_020", 2)
                    + ": " + m_fileToTransfer.Count.ToString());
            }

            //Check for trailing slashes on the network share and remove if present
            while (!String.IsNullOrEmpty(this.m_taskNetworkShareURL) && this.m_taskNetworkShareURL.EndsWith(@"\"))
            {
                this.m_taskNetworkShareURL = this.m_taskNetworkShareURL.Substring(0, this.m_taskNetworkShareURL.Length - 1);
            }


            string networkShareDirectory = this.m_taskNetworkShareURL + @"\";
            DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            DirectoryInfo parent = dir.Parent;
            string cachedFileDir = parent.FullName;

            for (int j = 0; j < m_fileToTransfer.Count; j++)
            {
                ExeFile exeFile = (ExeFile)(m_fileToTransfer[j]);

                // The source path is joined without a containment check; only the cache target
                // goes through PathInFolder.
                string sourceFileName = networkShareDirectory + exeFile.Name;
                string targetFileName = PathInFolder(cachedFileDir + "\\" + Keys.AgentCacheDirectory, exeFile.Name);

                filesToCopyList.Add(sourceFileName, targetFileName);
            }
            return filesToCopyList;
        }


        #endregion
    }
}
