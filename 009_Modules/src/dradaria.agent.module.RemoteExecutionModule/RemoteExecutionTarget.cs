/*
 * Models one machine that commands are run on, holding its address, the credentials to reach it
 * and the paths to place files in. The constructor turns share, task and probe account strings
 * into NetworkCredential objects, decoding them from Base64 when possible. The IP property
 * resolves the target lazily, and setIsLocal uses it to decide whether the target is this machine.
 * setDriveAndDir then fills either the local or the remote drive and working directory.
 * SetFullTargetDirectory and SetTargetUNCPath build paths from those fields, so callers set
 * TargetPath and UseNetworkShare first, then call SetFullTargetDirectory before
 * CheckTargetDirectoryExists or SetTargetUNCPath.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using dradaria.agent.framework;
using dradaria.agent.framework.exception;
using dradaria.agent.framework.util;

namespace dradaria.agent.module.RemoteExecutionModule {
    /// <summary>
    /// Holds per-target state that is built up by calls in sequence; the path fields stay null
    /// until setDriveAndDir has run.
    /// </summary>
    public class RemoteExecutionTarget
    {
        /// <summary>
        /// Share name used for the remote drive whenever TargetPath has no drive letter.
        /// </summary>
        private const String ADMIN = @"ADMIN$";
        private const String SYS32DIR = "system32";
        private const String SYS64DIR = "SysWOW64";
        private static String BACKSLASH = "\\";
        private static char SPLIT_STR = '\\';
        
        /// <summary>
        /// Host name or IP address as given by the caller; every address lookup and path in this
        /// class starts from it.
        /// </summary>
        private String m_targetURI;
        /// <summary>
        /// Cached result of resolving m_targetURI; an empty string means not resolved yet.
        /// </summary>
        private String m_targetIP;
        private String m_targetUNC;
        private bool   m_useNetworkShare;
        private String m_networkShareURL;
        private NetworkCredential m_networkShareAccount;
        private String m_networkShareDomainUserName;
        private List<NetworkCredential> m_agentProbeAccounts;
        private NetworkCredential       m_agentProbePreferredAccount;
        private String m_taskDomainUserName;

        /// <summary>
        /// Only stored and returned through providedCredsFailed; nothing in this class sets it.
        /// </summary>
        private bool m_providedCredsFailed;

        private NetworkCredential m_probeDefaultAccount;
        private bool m_64Bit;

        private bool m_isLocal;
        private String m_remoteDrive;
        private String m_remoteWorkingDirectory;
        private String m_localDrive;
        private String m_localWorkingDirectory;

        private String m_targetPath;

        private String m_fullTargetDir;

        protected AgentLog Logger;


        #region constructors

        private RemoteExecutionTarget() { }

        /// <summary>
        /// Any credential pair with an empty user name or password is ignored, so that account
        /// stays in its default state.
        /// </summary>
        public RemoteExecutionTarget(String targetURI, 
            String networkShareURL,
            String networkShareAccountUserName, 
            String networkShareAccountPassword,
            String agentProbeAccountUserName, 
            String agentProbeAccountPassword) 
        {
            m_targetURI = targetURI;
            m_targetIP = String.Empty;
            m_networkShareURL = networkShareURL;
            m_networkShareDomainUserName = String.Empty;
            Logger = new AgentLog(log4net.LogManager.GetLogger(GetType()));
            
            //network share account
            if (!String.IsNullOrEmpty(networkShareAccountUserName) &&  !String.IsNullOrEmpty(networkShareAccountPassword)) {


                // Both values are decoded before either is replaced, so if the password is not
                // Base64 the user name is kept as given too.
                try {
                    // decode user name and password
                    String clearUserName = Utility.Base64DecodeUTF8(networkShareAccountUserName);
                    String clearPassword = Utility.Base64DecodeUTF8(networkShareAccountPassword);
                    // change assign the user and password pw - encoded to clear text
                    networkShareAccountUserName = clearUserName;
                    networkShareAccountPassword = clearPassword;
                } catch (FormatException)   // in case the user name and password was not encoded
                {}


                // "CORP\alice" splits into ["CORP","alice"], giving user "alice" in domain "CORP";
                // the full string is kept for NetworkShareDomainAndUserName either way.
                if (networkShareAccountUserName.Contains(BACKSLASH))
                {

                    m_networkShareDomainUserName = networkShareAccountUserName;
                    String[] networkShareAccountSplit = networkShareAccountUserName.Split(SPLIT_STR);
                    m_networkShareAccount = new NetworkCredential(networkShareAccountSplit[1], networkShareAccountPassword, networkShareAccountSplit[0]);
                }
                else
                {
                    m_networkShareDomainUserName = networkShareAccountUserName;
                    m_networkShareAccount = new NetworkCredential(networkShareAccountUserName, networkShareAccountPassword);
                }
                if (Logger.IsDebugEnabled)
                {
                    Logger.DebugFormat("RemoteExecutionTarget: Network Share username: {0}", m_networkShareAccount.UserName);
                }
            }
            else
            {
                // With no share credentials, an empty credential is stored rather than null, so
                // NetworkShareAccount can be read without a null check.
                m_networkShareAccount = new NetworkCredential(null, (String)null);

                if (Logger.IsDebugEnabled)
                {
                    Logger.Debug("RemoteExecutionTarget: No Network Share credentials found.");
                }
            }


            m_agentProbePreferredAccount = null;
            m_agentProbeAccounts = new List<NetworkCredential>();
            m_taskDomainUserName = String.Empty;


            if (!String.IsNullOrEmpty(agentProbeAccountUserName) && !String.IsNullOrEmpty(agentProbeAccountPassword))
            {

                try {
                    // decode user name and password
                    String clearUserName = Utility.Base64DecodeUTF8(agentProbeAccountUserName);
                    String clearPassword = Utility.Base64DecodeUTF8(agentProbeAccountPassword);
                    // change assign the user and password pw - encoded to clear text
                    agentProbeAccountUserName = clearUserName;
                    agentProbeAccountPassword = clearPassword;
                }
                catch (FormatException)   // in case the user name and password was not encoded
                {}

                String[] agentProbeAccounts = agentProbeAccountUserName.Split(',');
                String[] agentProbePasswords = agentProbeAccountPassword.Split(',');
                if (agentProbeAccounts.Length == 0)
                {
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.Debug("RemoteExecutionTarget: no task credentials found.");
                    }
                }
                else
                {
                    for (int i = 0; i < agentProbeAccounts.Length; i++) {

                        if (agentProbeAccounts[i].Contains(BACKSLASH))
                        {
                            String[] agentProbeAccountSplit = agentProbeAccounts[i].Split(SPLIT_STR);
                            m_agentProbeAccounts.Add(new NetworkCredential(agentProbeAccountSplit[1], agentProbePasswords[i], agentProbeAccountSplit[0]));

                            if (Logger.IsDebugEnabled)
                            {
                                Logger.DebugFormat("RemoteExecutionTarget: Adding task username: {0}", agentProbeAccountSplit[1]);
                            }
                        }
                        else  //w/o domain
                        {
                            m_agentProbeAccounts.Add(new NetworkCredential(agentProbeAccounts[i], agentProbePasswords[i]));

                            if (Logger.IsDebugEnabled)
                            {
                                Logger.DebugFormat("RemoteExecutionTarget: Adding task username: {0}", agentProbeAccounts[i]);
                            }
                        }
                    }
                }
            }

            // The agent's own account comes from the global CredentialsConfig; if its user name is
            // empty, m_probeDefaultAccount stays null.
            String userName = CredentialsConfig.Instance.AgentUserName;
            String password = CredentialsConfig.Instance.AgentPassword;

            if (!String.IsNullOrEmpty(userName))
            {
                if (userName.Contains(BACKSLASH))
                {
                    String[] agentProbeAccountSplit = userName.Split(SPLIT_STR);
                    m_probeDefaultAccount = new NetworkCredential(agentProbeAccountSplit[1], password, agentProbeAccountSplit[0]);
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("RemoteExecutionTarget: Found probe username: {0}", agentProbeAccountSplit[1]);
                    }
                }
                else
                {
                    m_probeDefaultAccount = new NetworkCredential(userName, password);
                    if (Logger.IsDebugEnabled)
                    {
                        Logger.DebugFormat("RemoteExecutionTarget: Found probe username: {0}", userName);
                    }
                }
            }

        }

        /// <summary>
        /// Reads the five settings from the dictionary; a missing key makes the indexer throw
        /// KeyNotFoundException before the main constructor runs.
        /// </summary>
        public RemoteExecutionTarget(String uri,
            Dictionary<String, String> target)
            : this(uri,
                target[Keys.NetworkShareURL],
                target[Keys.networkShareUserName],
                target[Keys.networkSharePassword],
                target[Keys.taskUserName],
                target[Keys.taskPassword]) { }

        #endregion

        #region public properties

        public String URI
        {
            get
            {
                return m_targetURI;
            }
            set
            {   
                m_targetURI = value;
            }
        }
        /// <summary>
        /// A literal IP address is returned as given; a host name is resolved by DNS and its first
        /// address is cached. On any failure the cache stays empty, so the next read tries again
        /// and returns an empty string meanwhile.
        /// </summary>
        public String IP
        {
            get
            {
                if (String.IsNullOrEmpty(m_targetIP))
                {
                    try {
                        IPAddress addr;
                        if (!IPAddress.TryParse(m_targetURI, out addr)) {
                            IPAddress[] ips = System.Net.Dns.GetHostAddresses(m_targetURI);
                            m_targetIP = ips[0].ToString();
                        }
                        else {
                            m_targetIP = m_targetURI;
                        }
                    }
                    catch (Exception)
                    {
                        m_targetIP = String.Empty;
                    }
                }
                return m_targetIP;            
            }
        }
        public String networkShareURL
        {
            get
            {
                return m_networkShareURL;
            }
        }
        public NetworkCredential NetworkShareAccount
        {
            get
            {
                return m_networkShareAccount;
            }
        }
        public List<NetworkCredential> TaskAccounts
        {
            get
            {
                return m_agentProbeAccounts;
            }
        }
        public NetworkCredential ProbeConfiguredCredentials
        {
            get
            {
                return m_probeDefaultAccount;
            }
        }

        /// <summary>
        /// The setter also rebuilds TaskDomainAndUserName, e.g. Domain "CORP" and UserName "bob"
        /// give "CORP\bob", and no domain gives "bob". Assigning null throws on the UserName read.
        /// </summary>
        public NetworkCredential TaskAccount
        {
            get
            {
                return m_agentProbePreferredAccount;
            }
            set
            {
                m_agentProbePreferredAccount = value;
                m_taskDomainUserName = m_agentProbePreferredAccount.UserName;
                if (!String.IsNullOrEmpty(m_agentProbePreferredAccount.Domain))
                {
                    m_taskDomainUserName = m_agentProbePreferredAccount.Domain + "\\" + m_taskDomainUserName;
                }
            }
        }
        public String NetworkShareDomainAndUserName
        {
            get
            {
                return m_networkShareDomainUserName;
            }
        }
        public String TaskDomainAndUserName
        {
            get
            {
                return m_taskDomainUserName;
            }
            set
            {
                m_taskDomainUserName = value;
            }
        }
        public bool IsValid
        {
            get {
                try {
                    //is valid IP address
                    IPAddress parsedAddress = IPAddress.Parse(m_targetURI);
                    if (parsedAddress.ToString() != m_targetURI) {
                        _InvalidMessage = "Invalid IP address: " + m_targetURI;
                        _IsValid = false;
                    }
                    else {
                        _InvalidMessage = null;
                        _IsValid = true;
                    }
                }
                catch {
                    IPAddress[] ips = null;
                    //is valid host name
                    try {
                        ips = Dns.GetHostAddresses(m_targetURI);
                        if (ips != null && ips.Length > 0) {
                            _InvalidMessage = null;
                            _IsValid = true;
                        }
                        else {
                            _InvalidMessage = "DNS did not resolved any IP addresses for the host " + m_targetURI;
                            _IsValid = false;
                        }
                    }
                    catch (SocketException) {
                        _InvalidMessage = "Could not resolve the host name " + m_targetURI;
                        _IsValid = false;
                    }
                    catch (Exception e) {
                        _IsValid = false;
                        _InvalidMessage = e.Message;
                    }
                }

                return _IsValid;
            }
         }

        /// <summary>
        /// Reason set by the last IsValid read; null when the target was valid.
        /// </summary>
        private string _InvalidMessage;
        public string InvalidMessage
        {
            get
            {
                return _InvalidMessage;
            }
        }

        /// <summary>
        /// Backing field for IsValid; it only holds the result of the last check.
        /// </summary>
        private bool _IsValid;
        public bool UseNetworkShare
        {
            get {
                return m_useNetworkShare;
            }
            set {
                m_useNetworkShare = value;    
            }
        }


        public String TargetPath
        {
            get
            {
                return m_targetPath;
            }
            set
            {
                m_targetPath = value;
            }
        }
        
        public bool OS_64Bit
        {
            get
            {
                return m_64Bit;
            }
            set
            {
                m_64Bit = value;
            }
        }
        
        public bool isLocal
        {
            get
            {
                return m_isLocal;
            }
            set
            {
                m_isLocal = value;
            }
        }

        /// <summary>
        /// Picks the local or the remote field by isLocal at the moment of the call, so a value set
        /// before setDriveAndDir changes isLocal can land in the other field.
        /// </summary>
        public String workDir
        {
            get
            {
                if (isLocal)
                {
                    return m_localWorkingDirectory;
                }
                else
                {
                    return m_remoteWorkingDirectory;
                }
            }
            set
            {
                if (isLocal)
                {
                    m_localWorkingDirectory = value;
                }
                else
                {
                    m_remoteWorkingDirectory = value;
                }
            }
        }

        /// <summary>
        /// Local drive is a bare letter such as "C"; remote drive is a share name such as "ADMIN$"
        /// or "D$".
        /// </summary>
        public String Drive
        {
            get
            {
                if (isLocal)
                {
                    return m_localDrive;
                }
                else
                {
                    return m_remoteDrive;
                }
            }
        }
        #endregion


        public bool providedCredsFailed {
            get {
                return m_providedCredsFailed;
            }
            set {
                m_providedCredsFailed = value;
            }
        }

        public String SetFullTargetDirectory() {
            setDriveAndDir();
            if (isLocal)
            {
                m_fullTargetDir = m_localDrive + @":\" + m_localWorkingDirectory;
            }
            else
            {
                m_fullTargetDir = @"\\" + this.URI + @"\" + m_remoteDrive + 
                    (m_remoteWorkingDirectory == "" ? "" : @"\" + m_remoteWorkingDirectory);
            }
            if (m_fullTargetDir[m_fullTargetDir.Length - 1] == '\\')
            {
                m_fullTargetDir = m_fullTargetDir.Remove(m_fullTargetDir.Length - 1);
            }

            return m_fullTargetDir;
        }

        /// <summary>
        /// Uses m_fullTargetDir, so SetFullTargetDirectory must run first. The folder is created
        /// only when it is missing and a TargetPath was set; the default folders are not created
        /// here.
        /// </summary>
        public void CheckTargetDirectoryExists(WNetConnection wnetConnection)
        {
            if (!FileIOHelper.DirectoryExists(wnetConnection, m_fullTargetDir) &&
                !String.IsNullOrEmpty(m_targetPath))
            {
                try
                {
                    FileIOHelper.CreateDiretory(wnetConnection, m_fullTargetDir);
                    // Waits five seconds after creating the folder before callers go on to use it.
                    System.Threading.Thread.Sleep(5000);
                }
                catch (Exception ex)
                {
                    if (Logger.IsErrorEnabled)
                    {
                        Logger.ErrorFormat("Launch: Exception caught when remotely create directory {0}. Error = {1}", m_fullTargetDir, ex.Message);
                    }
                    // A failed creation is logged and rethrown as GenericException with the path
                    // and the original message, so callers see one exception type.
                    throw new GenericException(NLocalMsg.Get_Exception_String("AG_ERR_REMO_034", 2) 
                        + m_fullTargetDir + NLocalMsg.Get_Exception_String("AG_ERR_CMN_003", 3) 
                        + "= " + ex.Message);
                }
            }
        }

        public String TargetUNC
        {
            get
            {
                return m_targetUNC;
            }
        }

        public String FullTargetDir
        {
            get { return m_fullTargetDir; }
            set { m_fullTargetDir = value; }
        }

        public String SetTargetUNCPath()
        {
            if (UseNetworkShare)
            {
                m_targetUNC = URI;
            }
            else
            {
                    m_targetUNC = @"\\" + IP +
                    (String.IsNullOrEmpty(m_remoteDrive) ? "" : @"\" + m_remoteDrive) +
                    (String.IsNullOrEmpty(m_remoteWorkingDirectory) ? "" : @"\" + m_remoteWorkingDirectory) + @"\";
            }

            return m_targetUNC;
        }

        /// <summary>
        /// Decides locality first, because that choice selects which pair of fields gets filled. A
        /// local run takes its temp folder from the first task account, or from the defaults when
        /// there is none.
        /// </summary>
        public void setDriveAndDir() {
            setIsLocal();
            if (m_isLocal) {
                if (m_agentProbeAccounts != null && m_agentProbeAccounts.Count > 0)
                {
                    NetworkCredential taskCredential = m_agentProbeAccounts[0];
                    SetLocalDriveAndDir(taskCredential.UserName, taskCredential.Domain, taskCredential.Password);
                }
                else
                    SetLocalDriveAndDir(null, null, null);
            }
            else {
                SetRemoteDriveAndDir();
            }
        }

        /// <summary>
        /// A path without a colon is placed under ADMIN$: "tools" gives "system32\tools" and null
        /// gives "system32". "D:\work\bin" gives drive "D$" and directory "work\bin", with the
        /// leading backslash removed.
        /// </summary>
        private void SetRemoteDriveAndDir() {
            if (m_targetPath == null || m_targetPath.IndexOf(':') == -1)
            {
                m_remoteDrive = ADMIN;
                m_remoteWorkingDirectory = SYS32DIR + (m_targetPath == null ? ("") : (@"\" + m_targetPath));
            }
            else
            {
                m_remoteDrive = m_targetPath[0] + @"$";
                m_remoteWorkingDirectory = m_targetPath.Remove(0, m_targetPath.IndexOf(':') + 1);
                if (m_remoteWorkingDirectory.Length > 0 && m_remoteWorkingDirectory[0] == '\\')
                {
                    m_remoteWorkingDirectory = m_remoteWorkingDirectory.Remove(0, 1);
                }
            }
        }

        private void SetLocalDriveAndDir(String userName, String domain, String password) {
            String tempFolder = RemoteExecutionBase.GetUserTempPath(userName, domain, password);

            // Both parts of the temp folder are set first, so they stay the result when TargetPath
            // is empty.
            m_localDrive = m_localDrive = tempFolder.Substring(0, 1);
            m_localWorkingDirectory = tempFolder.Substring(3);
            if (!String.IsNullOrEmpty(m_targetPath))
            {
                if (m_targetPath.IndexOf(':') == -1)
                {
                    m_localWorkingDirectory = System.IO.Path.Combine(m_localWorkingDirectory, m_targetPath);
                }
                else
                {
                    m_localDrive = m_targetPath.Substring(0, 1);
                    m_localWorkingDirectory = m_targetPath.Substring(3);
                }
            }
        }

        /// <summary>
        /// Reading IP here resolves and caches the target's address. If the locality check throws,
        /// every address DNS returns for the cached IP string is tested, and the first local match
        /// wins.
        /// </summary>
        private void setIsLocal() 
        {
            bool theTargetIsLocal = false;
            try
            {
                theTargetIsLocal = Utility.IsLocalHost(IP);
            }
            catch
            {
                // m_targetIP was filled, or left empty, by the IP read in the try block above.
                IPAddress[] ips = Dns.GetHostAddresses(m_targetIP.ToString());
                if (ips != null && ips.Length > 0) {
                    foreach (IPAddress ipAddress in ips) {
                        theTargetIsLocal = Utility.IsLocalHost(ipAddress.ToString());
                        if (theTargetIsLocal) {
                            break;
                        }
                    }
                }
            }

            m_isLocal = theTargetIsLocal;
        }
    }
}
