/*
 * Gathers asset data for one scanned host from results already collected, probes a TCP service,
 * and provides MAC, DNS, OS-name and text helpers, plus two SSH helper classes. The Populate
 * methods read the rows stored in the shared wmiResults map for one query each and turn every
 * usable row into a dictionary. They append each dictionary as a record to tCims through
 * CimHelper.AddCimDataTable, with a per-row try so a bad row is logged and skipped.
 * ValidateService leads to TestFTPService and then ConnectToService, which connects to m_ipaddr,
 * checks the first bytes received for an expected substring, and sends a quit command. PlinkSSH
 * starts plink.exe with redirected streams and gathers its output on two reader threads into one
 * list guarded by a lock, while the calling thread answers a host-key prompt and writes the
 * commands.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

using dradaria.agent.framework;
using dradaria.agent.framework.util;
using dradaria.agent.framework.wmi.common;
using dradaria.agent.probe;
using dradaria.agent.framework.AssetDiscovery;

using log4net;
using log4net.Layout;

using Tamir.SharpSsh;
using Tamir.SharpSsh.jsch;

namespace dradaria.agent.module.asset
{
    public partial class NAAssetScanner
    {
        /// <summary>
        /// Settings for one probe run by ConnectToService: target address and port, an optional
        /// validatingString that must appear in the first data read, and a quitCommand sent only
        /// after the check passes.
        /// </summary>
        internal class TcpDto
        {
            /// <summary>
            /// Starts empty, and ConnectToService sends nothing while it stays empty; if it were
            /// null, the Length check would throw and the probe would report not connected.
            /// </summary>
            public string quitCommand = string.Empty;

            public TcpDto(IPAddress uri, int portNum)
            {
                this.targetUri = uri;
                this.port = portNum;
            }

            public IPAddress targetUri;
            public int port;
            public string sendMsg;
            public string validatingString;
            public bool available = false;
        }

        #region fields

        /// <summary>
        /// Static, so every scanner instance writes through this one logger; the same instance is
        /// passed to ThrowIfNotPresent_GetRealMacNEW.
        /// </summary>
        private static readonly AgentLog logger = new AgentLog(LogManager.GetLogger(typeof(NAAssetScanner)), (ILayout) null, (ILayout) null);
        /// <summary>
        /// Static table, shared by every NAAssetScanner instance in the process.
        /// </summary>
        private static Hashtable m_ADSIResults = new Hashtable();
        /// <summary>
        /// Set once when the type is initialised, not per scan.
        /// </summary>
        private static DateTime lastUpdated = DateTime.Now;

        /// <summary>
        /// Values run 0 to 4 in declared order (NAME=0 through DOMAIN=4), so they can serve as
        /// positional indexes.
        /// </summary>
        public enum ADSI_ATTRIBUTES { NAME = 0, OS, OS_VERSION, OS_SP, DOMAIN }

        #endregion fields

        #region methods

        /// <summary>
        /// Only rows whose Caption equals "Virtual Machine", ignoring case, become hyperv_guest
        /// records, so other rows from the same query are skipped. Optional columns are added only
        /// when non-empty. A row missing any key read here throws KeyNotFoundException and is
        /// logged with its 1-based index by the inner catch.
        /// </summary>
        private void PopulateHyperVGuests()
        {
            try
            {
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("PopulateHyperVGuests() started, scanned IP {0}", m_ScanIP);
                }

                // When the query produced no entry, the method adds nothing and returns quietly.
                if (wmiResults.ContainsKey(NAWmiProbe.WMI_QUERIES.WQL_Msvm_ComputerSystem))
                {
                    ArrayList alHyperVGuests = wmiResults[NAWmiProbe.WMI_QUERIES.WQL_Msvm_ComputerSystem];

                    int i = 0;
                    if (alHyperVGuests != null)
                    {
                        i = 0;
                        foreach (Dictionary<string, string> egHyperVGuests in alHyperVGuests)
                        {
                            i++;
                            try
                            {
                                Dictionary<string, string> data = new Dictionary<string, string>();

                                // String.Compare returns nonzero for a null Caption, so such a row
                                // is skipped without an exception.
                                if (String.Compare(egHyperVGuests["Caption"], "Virtual Machine", StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    CimHelper.AddDataValue(data, "guestname", egHyperVGuests["ElementName"]);

                                    if (!string.IsNullOrEmpty(egHyperVGuests["ProcessID"]))
                                    {
                                        CimHelper.AddDataValue(data, "processID", egHyperVGuests["ProcessID"]);
                                    }

                                    string strInstallDate = egHyperVGuests["InstallDate"];
                                    if (!string.IsNullOrEmpty(strInstallDate))
                                    {
                                        strInstallDate = Utility.FormatTimeString(strInstallDate);
                                        CimHelper.AddDataValue(data, "installdate", strInstallDate);
                                    }

                                    if (!string.IsNullOrEmpty(egHyperVGuests["EnabledState"]))
                                    {
                                        // The raw EnabledState code is stored as the text
                                        // HyperVHelper returns for it, not as the number.
                                        CimHelper.AddDataValue(data, "EnabledState", HyperVHelper.ConvertEnabledStateCodeToDescription(egHyperVGuests["EnabledState"]));
                                    }

                                    if (!string.IsNullOrEmpty(egHyperVGuests["StatusDescriptions"]))
                                    {
                                        // Trim removes these characters only at the two ends, so
                                        // {"OK"} becomes OK, while quotes between several entries
                                        // stay in place.
                                        char[] trimChars = new char[] { '"', '{', '}' };
                                        string strFormat = egHyperVGuests["StatusDescriptions"].Trim(trimChars);
                                        CimHelper.AddDataValue(data, "StatusDescriptions", strFormat);
                                    }

                                    // Every guest record carries the same namespace value from
                                    // HyperVHelper.
                                    CimHelper.AddDataValue(data, "namespace", HyperVHelper.HyperVNameSpace);

                                    // Called once per accepted row, so each virtual machine adds
                                    // its own record to tCims.
                                    CimHelper.AddCimDataTable(tCims, "hyperv_guest", HyperVKeys.FIELDS, HyperVKeys.KEYS,data);
                                }
                            }
                            catch (Exception ex)
                            {
                                if (logger.IsErrorEnabled)
                                    logger.ErrorFormat("PrepareData: WQL_MSVM_Computersystem, Exception: {0} Index: {1}", ex.ToString(), i);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures outside the row loop are logged only at debug level and then swallowed,
                // so the rest of the scan continues.
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("PopulateSQLInstances exception; {0}, scanned IP {1}", ex.ToString(), m_ScanIP);
                }
            }
        }

        /// <summary>
        /// Turns each WQL_Win32_ApplicationPool row with a non-empty Name into an application_pool
        /// record holding the name and the pool state. The state is stored as read, even when it is
        /// null or empty.
        /// </summary>
        private void PopulateApplicationPool()
        {
            try
            {
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("PopulateApplicationPool() started, scanned IP {0}", m_ScanIP);
                }

                if (wmiResults.ContainsKey(NAWmiProbe.WMI_QUERIES.WQL_Win32_ApplicationPool))
                {
                    if (logger.IsDebugEnabled)
                    {
                        // This count is the number of query result sets in wmiResults, not the
                        // number of pools; the row count is logged further down.
                        logger.DebugFormat("PrepareData: WQL_Win32_ApplicationPool ({0})", wmiResults.Count);
                    }

                    ArrayList alApplicationPools = wmiResults[NAWmiProbe.WMI_QUERIES.WQL_Win32_ApplicationPool];

                    if (alApplicationPools != null)
                    {
                        int i = 0;
                        if (logger.IsDebugEnabled)
                        {
                            logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Win32_ApplicationPool({0})", alApplicationPools.Count);
                        }
                        foreach (Dictionary<string, string> egWin32_ApplicationPool in alApplicationPools)
                        {
                            i++;
                            try
                            {
                                Dictionary<string, string> data = new Dictionary<string, string>();
                                string name = egWin32_ApplicationPool["Name"];
                                string poolState = egWin32_ApplicationPool["CurrentApplicationPoolState"];

                                // Rows with an empty or null Name are dropped without a log entry.
                                if (!string.IsNullOrEmpty(name))
                                {
                                    if (logger.IsDebugEnabled)
                                    {
                                        logger.DebugFormat("ApplicationPool Name({0})", name.ToString());
                                    }

                                    CimHelper.AddDataValue(data, "name", name);
                                    CimHelper.AddDataValue(data, "poolstate", poolState);

                                    CimHelper.AddCimDataTable(tCims, "application_pool", ApplicationPool.FIELDS, ApplicationPool.KEYS, data);
                                }
                            }
                            catch (Exception ex)
                            {
                                if (logger.IsErrorEnabled)
                                    logger.ErrorFormat("PrepareData: WMI_QUERIES.WQL_Win32_ApplicationPool record ({0}) Exception {1}", i, ex.ToString());
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("PopulateApplicationPool exception; {0}, scanned IP {1}", ex.ToString(), m_ScanIP);
                }
            }
        }

        /// <summary>
        /// Turns each WQL_Win32_WebService row with a non-empty Name into a webservice record
        /// holding the name and the description. The description is stored as read, even when it is
        /// empty.
        /// </summary>
        private void PopulateWebService()
        {
            try
            {
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("PopulateWebService() started, scanned IP {0}", m_ScanIP);
                }

                if (wmiResults.ContainsKey(NAWmiProbe.WMI_QUERIES.WQL_Win32_WebService))
                {
                    if (logger.IsDebugEnabled)
                    {
                        // Logs the number of result sets in wmiResults, not the number of web
                        // service rows.
                        logger.DebugFormat("PrepareData: WQL_Win32_WebService ({0})", wmiResults.Count);
                    }

                    ArrayList alWebService = wmiResults[NAWmiProbe.WMI_QUERIES.WQL_Win32_WebService];

                    if (alWebService != null)
                    {
                        int i = 0;
                        if (logger.IsDebugEnabled)
                        {
                            logger.DebugFormat("PrepareData: WMI_QUERIES.WQL_Win32_WebService({0})", alWebService.Count);
                        }
                        foreach (Dictionary<string, string> egWin32_WebService in alWebService)
                        {
                            i++;
                            try
                            {
                                Dictionary<string, string> data = new Dictionary<string, string>();
                                string name = egWin32_WebService["Name"];
                                string description = egWin32_WebService["Description"];

                                // Rows with an empty or null Name are dropped without a log entry.
                                if (!string.IsNullOrEmpty(name))
                                {
                                    if (logger.IsDebugEnabled)
                                    {
                                        logger.DebugFormat("WebService Name({0})", name.ToString());
                                    }

                                    CimHelper.AddDataValue(data, "name", name);
                                    CimHelper.AddDataValue(data, "description", description);

                                    CimHelper.AddCimDataTable(tCims, "webservice", WebService.FIELDS, WebService.KEYS, data);
                                }
                            }
                            catch (Exception ex)
                            {
                                if (logger.IsErrorEnabled)
                                    logger.ErrorFormat("PrepareData: WMI_QUERIES.WQL_Win32_WebService record ({0}) Exception {1}", i, ex.ToString());
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("PopulateWebService exception; {0}, scanned IP {1}", ex.ToString(), m_ScanIP);
                }
            }
        }

        /// <summary>
        /// Only port 21 is actively probed. Every other port returns true without any network
        /// traffic, so callers treat it as a valid service.
        /// </summary>
        private bool ValidateService(int port)
        {
            bool ret = true;
            switch (port)
            {
                case 21:
                    {
                        ret = TestFTPService();

                        break;
                    }
            }

            return ret;
        }

        /// <summary>
        /// Expects the server's first reply to contain "220", the FTP service-ready reply code. It
        /// then sends "quit" with CRLF so the server ends the session it opened.
        /// </summary>
        private bool TestFTPService()
        {
            bool ret = true;

            TcpDto dto = new TcpDto(m_ipaddr, 21);
            dto.quitCommand = "quit" + "\r\n";
            dto.validatingString = "220";

            // Connects to m_ipaddr on port 21 regardless of which scanner field the caller checked
            // the port against.
            ret = ConnectToService(dto);

            return ret;
        }

        /// <summary>
        /// Connects, optionally reads once and checks for validatingString, then sends quitCommand
        /// if the check passed. Every exception, including a refused connect or a timeout, is
        /// logged at debug level and turned into false. Stream and client are closed in finally on
        /// every path.
        /// </summary>
        private bool ConnectToService(TcpDto dto)
        {
            bool connected = false;
            NetworkStream stream = null;
            TcpClient tcpClient = null;

            int iMaxRet = 4096;
            try
            {
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Preparing to scan FTP service on: " + dto.targetUri);
                }

                tcpClient = new TcpClient();
                // Reads and writes that stall for 30 seconds throw, which the catch reports as not
                // connected.
                tcpClient.ReceiveTimeout = 30000;
                tcpClient.SendTimeout = 30000;
                tcpClient.Connect(dto.targetUri, dto.port);
                stream = tcpClient.GetStream();

                //Check to see if we need to validate returned string.
                string validatingString = dto.validatingString;
                string receivedValidatingString = string.Empty;
                // The banner is read only when there is something to check it against; otherwise
                // nothing is read from the server.
                if (string.IsNullOrEmpty(validatingString) == false)
                {
                    Byte[] readBuffer = new Byte[iMaxRet];
                    // A single Read of at most 4096 bytes: only what arrives in that one call is
                    // checked. A remote close yields zero bytes, an empty string, and a failed
                    // match.
                    int iByteRead = stream.Read(readBuffer, 0, readBuffer.Length);
                    receivedValidatingString = System.Text.Encoding.ASCII.GetString(readBuffer, 0, iByteRead);
                }

                // With no validating string, a successful TCP connect alone counts as the service
                // being present.
                connected = true;
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Received: " + receivedValidatingString);
                }

                if (string.IsNullOrEmpty(validatingString) == false)
                {
                    connected = false;
                    if (receivedValidatingString != null)
                    {
                        // A plain substring test, so "220" anywhere in the received text passes.
                        connected = receivedValidatingString.Contains(validatingString);
                    }
                }

                // The quit command goes out only after a passing check, so a server that fails
                // validation gets no further data.
                if (connected)
                {
                    string command = dto.quitCommand;
                    if (command.Length > 0)
                    {
                        // UTF8 conversion is not needed as we're sending an ASCII code
                        Byte[] sendBytes = System.Text.Encoding.ASCII.GetBytes(command);
                        stream.Write(sendBytes, 0, sendBytes.Length);
                    }
                }
            }
            catch (Exception e)
            {
                if (logger.IsDebugEnabled)
                {
                    logger.Debug("Exception: " + e.Message);
                }

                connected = false;
            }
            finally
            {
                // Runs after both success and exception, so the socket is released even when
                // Connect or Read throws.
                if (stream != null)
                {
                    stream.Close();
                }

                if (tcpClient != null)
                {
                    tcpClient.Close();
                }
            }

            return connected;
        }

        /// <summary>
        /// Accepts exactly 12 hex digits after trimming, in either case and with no separators, and
        /// returns them uppercased in colon-separated pairs. For example, "00a0c91e2b3f" becomes
        /// "00:A0:C9:1E:2B:3F". Null input throws inside the try and returns false.
        /// </summary>
        public static bool TryParseMAC(string mac, out string parsedMac)
        {
            parsedMac = string.Empty;
            string tempStr = string.Empty;

            try
            {
                mac = mac.Trim();
                // Input that already has separators, such as 17-character colon form, is rejected
                // here.
                if (mac.Length != 12)
                    return false;

                mac = mac.ToUpper(); //to upper, A-F

                for (int i = 0; i < mac.Length; i++)
                {
                    char c = mac[i];

                    if (Char.IsDigit(c)) //0-9
                        tempStr += c;
                    else
                    {
                        switch (c)
                        {
                            case 'A':
                            case 'B':
                            case 'C':
                            case 'D':
                            case 'E':
                            case 'F':
                                tempStr += c;
                                break;
                            // Any character outside 0-9 and A-F stops the parse, and parsedMac
                            // stays empty.
                            default:                    //not hex format
                                return false;
                        }
                    }

                    // After each pair the built string is 2, 5, 8, 11 or 14 long, so a colon
                    // follows each of the first five pairs. After the sixth pair the length is 17,
                    // so no trailing colon is added.
                    switch (tempStr.Length)
                    {
                        case 2:
                        case 5:
                        case 8:
                        case 11:
                        case 14:
                            tempStr += ":";
                            break;
                        default:
                            break;
                    }
                }

                parsedMac = tempStr;

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Does a reverse DNS lookup of the address and keeps the host name only if a forward
        /// lookup of that name returns the same address. Otherwise it tries each alias in order. If
        /// nothing passes, or DNS throws, it returns the address text instead. isIP tells the
        /// caller which kind of string came back.
        /// </summary>
        string ResolveIP(IPAddress ipaddr, ref bool isIP)
        {
            string ipstring = null;
            isIP = false;
            try
            {
                IPHostEntry hostEntry = Dns.GetHostEntry(ipaddr);
                // The first candidate that passes wins; aliases are checked only when the primary
                // host name fails.
                if (CheckValidHost(ipaddr, hostEntry.HostName))
                    ipstring = hostEntry.HostName;
                else
                {
                    foreach (string alias in hostEntry.Aliases)
                    {
                        if (CheckValidHost(ipaddr, alias))
                        {
                            ipstring = alias;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                ipstring = null;
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("DNS IP exception in ResolveIP, exception is {0}", ex.ToString());
                }
            }

            //If not resolved to HostName or alias, just return IP
            if (string.IsNullOrEmpty(ipstring))
                ipstring = ipaddr.ToString();

            IPAddress tempIPAddr;
            // True after the fallback to address text, and also when the resolved name itself
            // parses as an address.
            isIP = IPAddress.TryParse(ipstring, out tempIPAddr);
            return (ipstring.Trim());
        }

        /// <summary>
        /// Names without a dot are rejected with no lookup. Otherwise the name is resolved forward,
        /// and true is returned only if one of its addresses equals ipAddr. Lookup failures are
        /// logged and return false.
        /// </summary>
        private bool CheckValidHost(IPAddress ipAddr, string strHost)
        {
            try
            {
                if (strHost.Contains("."))
                {
                    IPHostEntry hostEntry1 = Dns.GetHostEntry(strHost);
                    foreach (IPAddress ip in hostEntry1.AddressList)
                    {
                        if (ipAddr.Equals(ip))
                            return true;
                    }
                }
            }
            catch (Exception ex)
            {
                if (logger.IsDebugEnabled)
                {
                    logger.DebugFormat("DNS IP exception in CheckValidHost, exception is {0}", ex.ToString());
                }
            }
            return false;
        }

        /// <summary>
        /// True when every character is at most 0x7F; an empty string is all-ASCII and returns
        /// true.
        /// </summary>
        private bool IsAsciiOnly(string strInput)
        {
            foreach (char ch in strInput)
            {
                if (ch > 0x7f)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Maps a raw OS banner to a display name through ordered substring tests, and the first
        /// hit returns. Longer version strings are tested before the shorter ones they contain, so
        /// "5.70.05" is caught before the bare "5.70" case. Text that matches nothing is returned
        /// unchanged.
        /// </summary>
        private string MappingOS(string strRaw)
        {
            if (strRaw.Contains("Novell NetWare 5.70.05"))
                return "Novell Netware 6.5 sp5";

            if (strRaw.Contains("Novell NetWare 5.70.04"))
                return "Novell Netware 6.5 sp4";

            if (strRaw.Contains("Novell NetWare 5.70.03"))
                return "Novell Netware 6.5 sp3";

            if (strRaw.Contains("Novell NetWare 5.70.02"))
                return "Novell Netware 6.5 sp2";

            if (strRaw.Contains("Novell NetWare 5.70"))
                return "Novell Netware 6.5 sp1";

            if (strRaw.Contains("Novell NetWare 5.60.02"))
                return "Novell Netware 6.0 sp2";

            if (strRaw.Contains("Novell NetWare 5.60.03"))
                return "Novell Netware 6.0 sp3";

            if (strRaw.Contains("Novell NetWare 5.60.05"))
                return "Novell Netware 6.0 sp5";

            // The same version string maps to two names, so the build date text in the banner
            // decides between them.
            if (strRaw.Contains("Novell NetWare 5.00.10") && strRaw.Contains("July 10, 2002"))
                return "Novell Netware 5.1 sp5";

            if (strRaw.Contains("Novell NetWare 5.00.10") && strRaw.Contains("December 9, 2003"))
                return "Novell Netware 5.1 sp7";

            if (strRaw.Contains("Novell NetWare 5.00.11"))
                return "Novell Netware 5.1 sp8";

            // A banner in this branch that mentions neither 10.4 nor 10.5 falls through to the
            // kernel-version checks below.
            if (strRaw.Contains("Mac OS X"))
            {
                if (strRaw.Contains("10.4"))
                    return "Apple Mac OS X v10.4 Universal binary";
                else if (strRaw.Contains("10.5"))
                {
                    if (strRaw.Contains("Server"))
                        return "Apple Mac OS X v10.5 Server";
                    else
                        return "Apple Mac OS X v10.5";
                }
            }

            //For Mac OSX 10.5, 10.6, also, filter out the "Darwin Kernel Version" part.
            if (strRaw.Contains("Darwin Kernel Version"))
            {
                // Each test is a plain substring on the whole banner, so the order of these checks
                // decides which name a banner that holds several version-like numbers gets.
                if (strRaw.Contains("9.0"))
                    return "Mac OS X v10.5";
                else if (strRaw.Contains("10.0"))
                    return "Mac OS X v10.6";
                else if (strRaw.Contains("10.8"))
                    return "Mac OS X v10.6.8";
                //Mac OS X v10.7
                else if (strRaw.Contains("11.0.0"))
                    return "Mac OS X v10.7";
                else if (strRaw.Contains("11.4.0"))
                    return "Mac OS X v10.7.4";
                else if (strRaw.Contains("11.4.2"))
                    return "Mac OS X v10.7.5";
                //OSX 10.8
                else if (strRaw.Contains("12.0.0"))
                    return "OS X v10.8";
                else if (strRaw.Contains("12.3.0"))
                    return "OS X v10.8.2";
                else if (strRaw.Contains("12.4.0"))
                    return "OS X v10.8.4";
                else if (strRaw.Contains("12.5.0"))
                    return "OS X v10.8.5";
                //OSX 10.9
                else if (strRaw.Contains("13.0.0"))
                    return "OS X v10.9";
            }

            return strRaw;
        }

        /// <summary>
        /// Keeps only printable ASCII, codes 32 to 126, and drops control characters and anything
        /// non-ASCII; for example, a tab or a non-ASCII letter is removed and the neighbouring text
        /// is joined.
        /// </summary>
        private string FilterAscii(string strInput)
        {
            string strOutput = "";
            foreach (char ch in strInput)
            {
                if (ch > 31 && ch < 127)
                    strOutput += ch;
            }

            return strOutput;
        }

        /// <summary>
        /// Drops every trade mark sign (U+2122) and registered sign (U+00AE) wherever it appears,
        /// and keeps all other characters in order.
        /// </summary>
        private string RemoveRegisteredAndTMSymbols(string strInput)
        {
            string strOutput = "";
            foreach (char ch in strInput)
            {
                if (ch != 0x2122 && ch != 0xae)
                    strOutput += ch;
            }

            return strOutput;
        }

        /// <summary>
        /// Returns false, meaning a hotfix, only when the publisher matches "Microsoft" and the
        /// name matches one of four word pairs, both words of a pair together. Any other publisher
        /// always yields true.
        /// </summary>
        private bool IsNotHotFix(string publisher, string strInput)
        {
            if (RegexCommand.Search(publisher, "Microsoft", true))
            {
                if (RegexCommand.Search(strInput, "Windows", true) && RegexCommand.Search(strInput, "HotFix", true))
                    return false;
                else if (RegexCommand.Search(strInput, "Windows", true) && RegexCommand.Search(strInput, "Update", true))
                    return false;
                else if (RegexCommand.Search(strInput, "Security", true) && RegexCommand.Search(strInput, "Update", true))
                    return false;
                else if (RegexCommand.Search(strInput, "Microsoft", true) && RegexCommand.Search(strInput, "HotFix", true))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Retrieve the quoted exe name from a service's full path. The full path comes in one of these formats:
        /// 
        /// 1. "c:\path\file.exe" -runargs "arg string"
        /// 2. "c:\path\file.exe" arg string      
        /// 3. c:\path\file.exe -runargs "arg string" 
        /// 4. c:\path\file.exe arg string            
        /// </summary>
        /// <param name="strFullPath">The full path of the service</param>
        /// <returns>The exe string</returns>
        private string GetExeName(string strFullPath)
        {
            // Starts empty; the branches below replace it in every case.
            string strFileExe = "";

            // Formate 1 and 2
            if (0 == strFullPath.IndexOf('\"'))
            {
                // Position of the closing quote. When there is none, the end of the string is used
                // instead.
                int iPosQuoteEnd = strFullPath.IndexOf('\"', 1);
                if (-1 == iPosQuoteEnd)
                    iPosQuoteEnd = strFullPath.Length;

                // The last backslash before the closing quote marks where the file name begins.
                int iPosPathEnd = strFullPath.LastIndexOf('\\', iPosQuoteEnd);

                // With no backslash, the name starts right after the opening quote at index 0. For
                // example, "svc.exe" in quotes followed by args gives a quote end of 8 and a
                // length of 7, so the result is svc.exe re-quoted.
                iPosPathEnd = -1 == iPosPathEnd ? 0 : iPosPathEnd;
                int iExeLen = iPosQuoteEnd - iPosPathEnd - 1;
                // A name of zero or one character falls back to returning everything up to and
                // including the closing quote.
                if (1 < iExeLen)
                {
                    strFileExe = strFullPath.Substring(iPosPathEnd + 1, iExeLen);
                    strFileExe = '\"' + strFileExe + '\"';
                }
                else
                {
                    strFileExe = strFullPath.Substring(0, iPosQuoteEnd + 1);
                }
            }
            else
            {
                //Formate 3 and 4

                int iPosExe = strFullPath.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                // The backslash search looks back from ".exe", so a backslash inside the arguments
                // is not mistaken for the path end. With no ".exe", the last backslash in the
                // whole string is used.
                int iPosPathEnd = -1 == iPosExe ? strFullPath.LastIndexOf('\\') : strFullPath.LastIndexOf('\\', iPosExe);

                iPosPathEnd = -1 == iPosPathEnd ? 0 : iPosPathEnd;
                // The space search starts at the last path separator, so spaces in earlier
                // directory names do not cut the name short. For c:\p\f.exe a, the separator is at
                // 4, the space at 10, and the length is 5, giving f.exe.
                int iPosSpaceEnd = strFullPath.IndexOf(' ', iPosPathEnd);

                iPosSpaceEnd = -1 == iPosSpaceEnd ? strFullPath.Length : iPosSpaceEnd;
                int iExeLen = iPosSpaceEnd - iPosPathEnd - 1;

                if (1 < iExeLen)
                {
                    strFileExe = strFullPath.Substring(iPosPathEnd + 1, iExeLen);
                }
                else
                {
                    strFileExe = strFullPath;
                }

                // Unlike the quoted branch, the fallback path here is also wrapped in quotes, so
                // this branch always returns a quoted string.
                strFileExe = '\"' + strFileExe + '\"';
            }

            return strFileExe;
        }

        /// <summary>
        /// abstraction of NASafeInvoke.GetRealMacNEW so calling as if it's defined as part the NAProtocol namespace
        /// </summary>
        private bool ThrowIfNotPresent_GetRealMacNEW(IPAddress ipaddr, ref string strMac, IAgentLog logger)
        {
            // Converts the address to text, calls NASafeInvoke.GetRealMacNEW, and logs the
            // returned code in hex. It catches nothing, so any exception reaches GetRealMAC, which
            // falls back to another method.
            bool rtn = false;

            var ip = ipaddr.ToString();
            if (logger.IsDebugEnabled) logger.DebugFormat("ThrowIfNotPresent_GetRealMacNEW(NASafeInvoke): in IP:{0}", ip);
            uint exceptioncode = 0;
            rtn = NASafeInvoke.GetRealMacNEW(ip, ref strMac, ref exceptioncode, logger);
            if (logger.IsDebugEnabled) logger.DebugFormat("ThrowIfNotPresent_GetRealMacNEW(NASafeInvoke): out IP:{0} mac:{1} except:{2:x} ret:{3}", ip, strMac, exceptioncode, rtn);

            return rtn;
        }

        /// <summary>
        /// Tries the NASafeInvoke route first. If that throws, it logs an error and tries
        /// NAWinHelper.GetRealMAC. If both fail it returns false, with strMac holding whatever the
        /// calls left in it.
        /// </summary>
        private bool GetRealMAC(IPAddress ipAddress, ref string strMac)
        {
            bool ret = false;

            try
            {
                ret = ThrowIfNotPresent_GetRealMacNEW(ipAddress, ref strMac, logger);
            }
            catch (Exception excp)
            {
                //should throw only if the safe invoke class is missing. if this is the case then log a debug event that we're falling back
                //to GetRealMAC
                if (logger.IsErrorEnabled) logger.ErrorFormat("GetRealMAC: GetRealMacNEW unavailable: {0}", excp.Message);
                try
                {
                    ret = NAWinHelper.GetRealMAC(ipAddress, ref strMac);
                }
                catch (Exception exp)
                {
                    if (logger.IsErrorEnabled) logger.ErrorFormat("GetRealMAC: GetRealMAC exception: {0}", exp.Message);
                }
            }

            if (logger.IsDebugEnabled) logger.DebugFormat("GetRealMAC: mac:{0} ret:{1}", strMac, ret);

            return ret;
        }

        /// <summary>
        /// Only strips the trade mark and registered signs; no other normalisation is done.
        /// </summary>
        private string FormateOSName(string caption)
        {
            string standardOS = RemoveRegisteredAndTMSymbols(caption);

            return standardOS;
        }

        /// <summary>
        /// Walks a comma-separated address list and returns the first entry that resolves to a host
        /// name rather than address text. It returns null when every entry resolves only to an
        /// address or the list is empty. IPAddress.Parse throws FormatException on a malformed
        /// entry, and that is not caught here.
        /// </summary>
        private string ResolveIPs(string ipString)
        {
            string ipResolved = null;
            foreach (var ip in ipString.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                bool isIP = false;
                ipResolved = ResolveIP(IPAddress.Parse(ip.Trim()), ref isIP);
                if (!isIP)
                {
                    return ipResolved;
                }
            }
            return null;
        }

        /// <summary>
        /// Reads a fixed yyyyMMddHHmmss layout from the first 14 characters and ignores anything
        /// after them. A shorter string throws ArgumentOutOfRangeException, and digits outside
        /// valid ranges make the DateTime constructor throw. The result has an unspecified Kind.
        /// </summary>
        private DateTime ConvertTime(string strTime)
        {
            int iYear, iMonth, iDay, iHour, iMinute, iSecond;

            iYear = Convert.ToInt32(strTime.Substring(0, 4));
            iMonth = Convert.ToInt32(strTime.Substring(4, 2));
            iDay = Convert.ToInt32(strTime.Substring(6, 2));
            iHour = Convert.ToInt32(strTime.Substring(8, 2));
            iMinute = Convert.ToInt32(strTime.Substring(10, 2));
            iSecond = Convert.ToInt32(strTime.Substring(12, 2));

            return new DateTime(iYear, iMonth, iDay, iHour, iMinute, iSecond);
        }

        /// <summary>
        /// Keeps entries without a colon, treating them as IPv4, and rejoins them with commas;
        /// empty entries survive, so "x,,y" stays "x,,y". When nothing is kept, an empty string is
        /// returned.
        /// </summary>
        private string FilterIPv6(string ips)
        {
            string strRet = "";
            foreach (string ip in ips.Split(new char[] { ',' }))
            {
                if (-1 == ip.IndexOf(':'))
                    strRet += ip + ",";
            }

            if (strRet.Length == 0)
                return strRet;

            // Removes the comma added after the last kept entry.
            return strRet.Substring(0, strRet.Length - 1);
        }

        /// <summary>
        /// Rounds an integer string to the nearest multiple of unit. decimal.Round uses
        /// round-half-to-even, so "1500" with unit 1000 gives 2000, and "2500" also gives 2000. A
        /// unit of zero throws DivideByZeroException, and non-integer input throws from int.Parse.
        /// </summary>
        private string RoundNumber(string input, int unit)
        {
            int ret = int.Parse(input);

            return (((int)decimal.Round((decimal)ret / (decimal)unit, 0)) * unit).ToString();
        }

        /// <summary>
        /// Turns a numeric memory-type code string into a name. An empty string, null, or any code
        /// not listed returns "Unknown".
        /// </summary>
        private string GetMemoryType(string input)
        {
            string ret = "Unknown";
            if (string.IsNullOrEmpty(input)) return ret;

            switch (input)
            {
                case "1": ret = "Other"; break;
                case "2": ret = "DRAM"; break;
                case "3": ret = "Synchronous DRAM"; break;
                case "4": ret = "Cache DRAM"; break;
                case "5": ret = "EDO"; break;
                case "6": ret = "EDRAM"; break;
                case "7": ret = "VRAM"; break;
                case "8": ret = "SRAM"; break;
                case "9": ret = "RAM"; break;
                case "10": ret = "ROM"; break;
                case "11": ret = "Flash"; break;
                case "12": ret = "EEPROM"; break;
                case "13": ret = "FEPROM"; break;
                case "14": ret = "EPROM"; break;
                case "15": ret = "CDRAM"; break;
                case "16": ret = "3DRAM"; break;
                case "17": ret = "SDRAM"; break;
                case "18": ret = "SGRAM"; break;
                case "19": ret = "RDRAM"; break;
                case "20": ret = "DDR"; break;
                case "21": ret = "DDR-2"; break;
            }

            return ret;
        }

        /// <summary>
        /// Turns a numeric chassis code string into a name. Code "2", empty input and unlisted
        /// codes all give "Unknown".
        /// </summary>
        private string GetChassisName(string input)
        {
            string ret = "Unknown";
            if (string.IsNullOrEmpty(input)) return ret;

            switch (input)
            {
                case "1": ret = "Other"; break;
                case "2": ret = "Unknown"; break;
                case "3": ret = "Desktop"; break;
                case "4": ret = "Low Profile Desktop"; break;
                case "5": ret = "Pizza Box"; break;
                case "6": ret = "Mini Tower"; break;
                case "7": ret = "Tower"; break;
                case "8": ret = "Portable"; break;
                case "9": ret = "Laptop"; break;
                case "10": ret = "Notebook"; break;
                case "11": ret = "Handheld"; break;
                case "12": ret = "Docking Station"; break;
                case "13": ret = "All-in-One"; break;
                case "14": ret = "Sub-Notebook"; break;
                case "15": ret = "Space Saving"; break;
                case "16": ret = "Lunch Box"; break;
                case "17": ret = "Main System Chassis"; break;
                case "18": ret = "Expansion Chassis"; break;
                case "19": ret = "Sub-Chassis"; break;
                case "20": ret = "Bus Expansion Chassis"; break;
                case "21": ret = "Peripheral Chassis"; break;
                case "22": ret = "Storage Chassis"; break;
                case "23": ret = "Rack Mount Chassis"; break;
                case "24": ret = "Sealed-case PC"; break;
                default: ret = "Unknown"; break;
            }

            return ret;
        }

        /// <summary>
        /// Three-state outcome: Untried before any attempt, then Succeeded or Failed.
        /// </summary>
        private enum NAScanEngineStatus
        {
            Untried,
            Succeeded,
            Failed
        }

        #endregion methods

        #region events

        /// <summary>
        /// Signature of the completion callback, which receives the finished scanner and its event
        /// arguments.
        /// </summary>
        public delegate void NAAssetScannerCompleteHandler(NAAssetScanner ase, NAAssetScannerCompleteEventArgs args);


        #endregion events
    }

    /// <summary>
    /// Extends SharpSsh's SshExec so a handler can be attached to the session's disconnect event.
    /// </summary>
    public class SshExecDerived : SshExec
    {
        /// <summary>
        /// Hides the base member with new, so the hidden one runs when called through an SshExec
        /// reference. m_session must already exist, or the subscription throws
        /// NullReferenceException. Each call adds one more subscription.
        /// </summary>
        new public void CreateEvent()
        {
            m_session.SessionDisconnected += new Session.SessionDisconnectedEventHandler(SessionDisconnected);
        }

        public SshExecDerived(string host, string user, string password)
            : base(host, user, password)
        {

        }

        /// <summary>
        /// Empty handler: a disconnect is absorbed with no action or logging.
        /// </summary>
        public void SessionDisconnected()
        {

        }
    }

    public class PlinkSSH
    {
        /// <summary>
        /// Used by the reader threads. RequestInfo's own logger parameter shadows this field inside
        /// that method only.
        /// </summary>
        private AgentLog logger;
        /// <summary>
        /// Guards output between the reader threads and the polling methods; RequestInfo replaces
        /// it with a new object before starting readers.
        /// </summary>
        private object objLock = new object();

        /// <summary>
        /// Collects stdout and stderr lines interleaved in arrival order. It is not cleared between
        /// calls, and RequestInfo returns this same list object.
        /// </summary>
        private List<string> output = new List<string>();
        /// <summary>
        /// Reader threads loop only while this is true and their stream has not ended.
        /// </summary>
        private bool keepReading;

        public PlinkSSH(AgentLog logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Starts plink.exe from the cache folder with all three streams redirected and the
        /// password passed through a temporary file. It waits up to five minutes for the first
        /// output line and answers the host-key prompt if it appears. It then writes each command
        /// and "exit", waits for the process to end, and deletes the password file.
        /// </summary>
        internal List<String> RequestInfo(string remoteHost, string userName, string password, string[] cmds, AgentLog logger)
        {
            string plinkName = "plink.exe";
            string cacheFolder = Utility.GetCacheFolder();
            // Expects plink.exe to be present in the cache folder already; a missing file makes
            // Process.Start throw below.
            string plinkPath = Path.Combine(Utility.GetCacheFolder(), plinkName);
            logger.DebugFormat("plink path:{0}", plinkPath);
            ProcessStartInfo startInfo = new ProcessStartInfo();

            startInfo.WorkingDirectory = Utility.GetCacheFolder();
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            startInfo.FileName = plinkPath;
            startInfo.RedirectStandardError = true;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardInput = true;

            // the password goes to plink in a file of the cache folder, not on its command line
            string passwordFile = Path.Combine(cacheFolder, Guid.NewGuid().ToString("N"));
            // The file is removed on each path shown: start failure, a null process, and after the
            // process exits.
            File.WriteAllText(passwordFile, password);
            // Both the user@host target and the file path go through QuoteArgument, so spaces or
            // quotes in them stay inside one argument.
            startInfo.Arguments = string.Format("-ssh {0} -pwfile {1}", QuoteArgument(userName + "@" + remoteHost), QuoteArgument(passwordFile));

            /*
             * connecting
              the server's host key is not cached in the registry. you
              have no guarantee that the server is the computer you
            think it is.
            the server's rsa2 key fingerprint is:
            ssh-rsa 2048 bf:f0:b5:ad:e3:95:29:c2:d4:a8:48:5b:60:53:b8:37
            if you trust this host, enter "y" to add the key to
            plink's cache and carry on connecting.
            if you want to carry on connecting just once, without
            adding the key to the cache, enter "n".
            if you do not trust this host, press return to abandon the
            connection.
             * y/n?
             * y
             * 
             * */

            Process process;
            try
            {
                process = System.Diagnostics.Process.Start(startInfo);
            }
            catch
            {
                // Removes the password file before rethrowing, so a failed start does not leave it
                // on disk.
                File.Delete(passwordFile);
                throw;
            }

            if (process == null)
            {
                File.Delete(passwordFile);
                logger.ErrorFormat("Plink failed to start");
                return new List<string>();
            }

            // Readers started by this call use this new lock object, so OutputCount and IsExists
            // lock the same object they do.
            objLock = new object();
            keepReading = true;

            AsyncReadFeedback(process.StandardOutput);
            AsyncReadFeedback(process.StandardError);
            var inWriter = process.StandardInput;

            DateTime start = DateTime.UtcNow;

            // Polls every 10 ms for the first line from either stream, for at most five minutes,
            // then continues even if nothing arrived.
            while (OutputCount() == 0 && (DateTime.UtcNow - start) < TimeSpan.FromMinutes(5))
                Thread.Sleep(10);

            if (OutputCount() == 0)
                if (logger.IsWarnEnabled) logger.Warn("No output received after 5 minutes.");

            // Only lines received so far are searched. When the uncached host-key prompt shown in
            // the block comment is present, "y" adds the key and lets the connection continue.
            if (IsExists("The server's host key is not cached in the registry"))
                inWriter.WriteLine("y");

            // Commands go one per line in array order, with no wait for each one's output.
            foreach (string cmd in cmds)
            {
                inWriter.WriteLine(cmd);
            }

            // Ending the remote shell lets plink exit, which the wait below depends on.
            inWriter.WriteLine("exit");

            // Wait for process to end
            process.WaitForExit();
            File.Delete(passwordFile);

            // Returns the shared list itself, not a copy.
            return output;
        }

        /// <summary>
        /// Quotes a value for a Windows command line: backslashes are doubled only when a quote
        /// follows, and each embedded quote is escaped. For example, a"b becomes "a\"b", and
        /// c:\dir\ becomes "c:\dir\\". Null becomes a pair of empty quotes.
        /// </summary>
        private static string QuoteArgument(string value)
        {
            if (value == null)
                return "\"\"";

            StringBuilder sb = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in value)
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }

                if (c == '"')
                {
                    // Backslashes before a quote are doubled, plus one more to escape the quote
                    // itself.
                    sb.Append('\\', backslashes * 2 + 1);
                }
                else
                {
                    sb.Append('\\', backslashes);
                }

                sb.Append(c);
                backslashes = 0;
            }

            // Trailing backslashes are doubled so the closing quote is not read as escaped.
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        /// <summary>
        /// Reads the count under the lock while reader threads may be adding lines.
        /// </summary>
        private int OutputCount()
        {
            lock (objLock)
            {
                return output.Count;
            }
        }

        /// <summary>
        /// True when any collected line contains m as a substring; it is checked under the lock.
        /// </summary>
        public bool IsExists(string m)
        {
            lock (objLock)
            {
                foreach (var s in output)
                {
                    if (s.Contains(m))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the first collected line containing m, or an empty string when none does.
        /// </summary>
        public string GetMatch(string m)
        {
            lock (objLock)
            {
                foreach (var s in output)
                {
                    if (s.Contains(m))
                        return s;
                }
            }

            return String.Empty;
        }

        /// <summary>
        /// Starts one new thread per stream. new Thread creates foreground threads by default, so
        /// they can keep the process alive until their stream ends.
        /// </summary>
        private void AsyncReadFeedback(System.IO.StreamReader strr)
        {
            Thread thdRetrieve = new Thread(new ParameterizedThreadStart(this.ReadOutput));
            thdRetrieve.Start(strr);
        }

        /// <summary>
        /// Adds each line to output under the lock and logs it through the logger field. The loop
        /// stops at end of stream or once keepReading is false.
        /// </summary>
        private void ReadOutput(object objStreamReader)
        {
            System.IO.StreamReader sr = (System.IO.StreamReader)objStreamReader;

            while (!sr.EndOfStream && keepReading)
            {
                // ReadLine blocks until a full line or end of stream arrives, so the keepReading
                // check takes effect only between lines.
                string line = sr.ReadLine();

                // Lock output
                lock (objLock)
                {
                    output.Add(line);

                    logger.DebugFormat("PLINK:{0}", line);
                }

            }
        }
    }
}
