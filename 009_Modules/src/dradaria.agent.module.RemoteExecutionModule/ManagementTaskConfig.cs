/*
 * Keeps, as a process-wide singleton, the full paths of powershell.exe, msiexec.exe and
 * cscript.exe plus related settings stored in ManagementTaskConfig.xml. The constructor picks
 * default paths by OS bitness, falling back to a recursive search under %windir%, and then calls
 * Load. The path getters pass the stored value through VerifyPath, which searches again and saves
 * when the file is not found. The setters save on every accepted change. Returned paths end in a
 * space so that arguments can be appended directly.
 */
using System;
using System.Collections.Generic;
using dradaria.agent.framework.Configuration;
using System.IO;

namespace dradaria.agent.module.RemoteExecutionModule
{
	[ConfigurationFile("ManagementTaskConfig.xml", "../config")]
    public class ManagementTaskConfig : ConfigurationFile
    {
        private const string SPACE = " ";
        private const string m_POWERSHELL = "powershell.exe";
        private const string m_MSI = "msiexec.exe";
        private const string m_CSCRIPT = "cscript.exe";

        /// <summary>
        /// This must stay above instance, because static initializers run in textual order and the
        /// constructor needs windir already set. If instance came first, windir would be null and
        /// the default paths would start with "\\system32".
        /// </summary>
        private static string windir = Environment.ExpandEnvironmentVariables("%windir%");
        private static readonly ManagementTaskConfig instance = new ManagementTaskConfig();

        bool is64OS;

        private ManagementTaskConfig() {
            try {
                // The OS counts as 64-bit when the process itself is 64-bit (8-byte pointers), or
                // when PROCESSOR_ARCHITEW6432 is set, which Windows does for a 32-bit process on
                // 64-bit Windows.
                if(8 == IntPtr.Size || !String.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432"))) {
                    is64OS = true;
                    // On 64-bit Windows the SysWOW64 copies are preferred over a search.
                    if(File.Exists(powerShell64DefaultExecutablePath)) {
                        powerShellExecutablePath = powerShell64DefaultExecutablePath;
                    } else {
                        powerShellExecutablePath = GetExecutablePath(m_POWERSHELL);
                    }
                    if(File.Exists(msiexec64DefaultExecutablePath)) {
                        msiexecExecutablePath = msiexec64DefaultExecutablePath;
                    } else {
                        msiexecExecutablePath = GetExecutablePath(m_MSI);
                    }
                    if(File.Exists(cscript64DefaultExecutablePath)) {
                        cscriptExecutablePath = cscript64DefaultExecutablePath;
                    } else {
                        cscriptExecutablePath = GetExecutablePath(m_CSCRIPT);
                    }
                } else {
                    if(File.Exists(powerShellDefaultExecutablePath)) {
                        powerShellExecutablePath = powerShellDefaultExecutablePath;
                    } else {
                        powerShellExecutablePath = GetExecutablePath(m_POWERSHELL);
                    }
                    if(File.Exists(msiexecDefaultExecutablePath)) {
                        msiexecExecutablePath = msiexecDefaultExecutablePath;
                    } else {
                        msiexecExecutablePath = GetExecutablePath(m_MSI);
                    }
                    if(File.Exists(cscriptDefaultExecutablePath)) {
                        cscriptExecutablePath = cscriptDefaultExecutablePath;
                    } else {
                        cscriptExecutablePath = GetExecutablePath(m_CSCRIPT);
                    }
                }

                // Load runs after the defaults are chosen. An empty SuppressCscriptOutputCmdLine
                // is then set to " //B ", which also saves it through the setter.
                Load();
                if(String.IsNullOrEmpty(SuppressCscriptOutputCmdLine)) {
                    SuppressCscriptOutputCmdLine = " //B ";
                }
            } catch(Exception) {
                // Any failure, including one from the directory search or Load, resets to bare
                // executable names. Note that the suppress switch gets "//B " here, without a
                // leading space.
                cscriptExecutablePath = "cscript.exe ";
                msiexecExecutablePath = "msiexec.exe ";
                powerShellExecutablePath = "powershell.exe ";
                suppressCscriptOutputCmdLine = "//B ";
            }
        }

        public static ManagementTaskConfig Instance {
            get {
                return instance;
            }
        }

        /// <summary>
        /// VerifyPath appends this text to the executable name in the message of the exception it
        /// throws.
        /// </summary>
        private String MSG = " couldn't be found - it is not installed or the feature is not enabled.";

        [ConfigurationItemAttribute]
        private string powerShellExecutablePath = "powershell.exe ";

        private string powerShellDefaultExecutablePath = (windir + "\\system32\\WindowsPowerShell\\v1.0\\powershell.exe");

        [ConfigurationItemAttribute]
        private string msiexecExecutablePath = "msiexec.exe ";

        private string msiexecDefaultExecutablePath = (windir + "\\system32\\msiexec.exe");
        private string cscriptDefaultExecutablePath = (windir + "\\system32\\cscript.exe");

        private string powerShell64DefaultExecutablePath = (windir + "\\SysWOW64\\WindowsPowerShell\\v1.0\\powershell.exe");
        private string msiexec64DefaultExecutablePath = (windir + "\\SysWOW64\\msiexec.exe");
        private string cscript64DefaultExecutablePath = (windir + "\\SysWOW64\\cscript.exe");

        [ConfigurationItemAttribute]
        private string cscriptExecutablePath = "cscript.exe ";
        [ConfigurationItemAttribute]
        private string suppressCscriptOutputCmdLine;
        [ConfigurationItemAttribute]
        private string customExecutionListForWindowsScheduledTasks = "CCleaner.vbs";

        /// <summary>
        /// Searches the whole %windir% tree and returns, with a trailing space, the first match
        /// whose path contains SysWOW64 or syswow64 on 64-bit, or system32 or System32 otherwise.
        /// Other spellings such as SYSTEM32 do not match. Returns an empty string when nothing
        /// matches, and the listing order decides which match comes first.
        /// </summary>
        private string GetExecutablePath(string executable) {
            List<string> found = new List<string>();
            FindFiles(windir, executable, found);
            string[] files = found.ToArray();
            foreach(string file in files) {
                if(is64OS) {
                    //for x64 system execuable exists at C:\windows\SysWOW64
                    if(file.Contains("SysWOW64") || file.Contains("syswow64")) {
                        return file + " ";
                    }
                }
                if(!is64OS) {
                    //for x86 system execuable exists at C:\windows\system32
                    if(file.Contains("system32") || file.Contains("System32")) {
                        return file + " ";
                    }
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Walks subdirectories depth-first and skips any directory that denies access; other IO
        /// exceptions propagate to the caller.
        /// </summary>
        private static void FindFiles(string dir, string pattern, List<string> found) {
            try {
                found.AddRange(Directory.GetFiles(dir, pattern));
                foreach(string sub in Directory.GetDirectories(dir)) {
                    FindFiles(sub, pattern, found);
                }
            } catch(UnauthorizedAccessException) {
            }
        }

        /// <summary>
        /// For example, a stored "C:\Windows\system32\cscript.exe" that exists is returned as
        /// "C:\Windows\system32\cscript.exe ". An empty or missing path triggers a search. The
        /// result is stored in the matching field, saved and returned, and if the search finds
        /// nothing the method throws with the name plus MSG.
        /// </summary>
        private string VerifyPath(string execWithPath, string type) {
            if(execWithPath.Length == 0 || !File.Exists(execWithPath)) {
                string result = GetExecutablePath(type);
                if(result.Length == 0) {
                    throw new Exception(type + MSG);
                }
                if(type == m_POWERSHELL) {
                    powerShellExecutablePath = result;
                } else if(type == m_MSI) {
                    msiexecExecutablePath = result;
                } else if(type == m_CSCRIPT) {
                    cscriptExecutablePath = result;
                }
                Save();
                return result;
            }
            return execWithPath + " ";
        }

        /// <summary>
        /// Reading this property can search the disk and write the config file.
        /// </summary>
        public string PowerShellExecutablePath {
            get {
                return VerifyPath(powerShellExecutablePath, m_POWERSHELL);
            }
            set {
                // Null is ignored. Any other value, even an empty string, is stored and saved, and
                // an empty value makes the next read search again.
                if(value != null) {
                    powerShellExecutablePath = value;
                    Save();
                }
            }
        }

        public string MsiexecExecutablePath {
            get {
                return VerifyPath(msiexecExecutablePath, m_MSI);
            }
            set {
                if(value != null) {
                    msiexecExecutablePath = value;
                    Save();
                }
            }
        }

        public string CscriptExecutablePath {
            get {
                return VerifyPath(cscriptExecutablePath, m_CSCRIPT);
            }
            set {
                if(value != null) {
                    cscriptExecutablePath = value;
                    Save();
                }
            }
        }

        public string SuppressCscriptOutputCmdLine {
            get {
                return suppressCscriptOutputCmdLine;
            }
            set {
                if(value != null) {
                    suppressCscriptOutputCmdLine = value;
                    Save();
                }
            }
        }

        /// <summary>
        /// These are bare executable names, and VerifyPath also uses them as the type keys it
        /// switches on.
        /// </summary>
        public string POWERSHELL {
            get {
                return m_POWERSHELL;
            }
        }

        public string CSCRIPT {
            get {
                return m_CSCRIPT;
            }
        }

        public string MSI {
            get {
                return m_MSI;
            }
        }

        public string CustomExecutionListForWindowsScheduledTasks {
            get {
                return customExecutionListForWindowsScheduledTasks;
            }
            set {
                // Saves only when the value actually changes, and unlike the other setters it
                // accepts null.
                if(value != customExecutionListForWindowsScheduledTasks) {
                    customExecutionListForWindowsScheduledTasks = value;
                    Save();
                }
            }
        }
    }
}
