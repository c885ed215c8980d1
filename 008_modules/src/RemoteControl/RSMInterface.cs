/*
 * Installs, removes, configures, starts, stops and probes the RSM remote-control component on the
 * local Windows machine. Each instance holds two paths, the MSI package and the config tool. The
 * configuration methods run that tool with command-line switches, and install and removal run
 * msiexec.exe with the MSI. Each run has a five-minute limit and counts as a success only on exit
 * code 0. Install, uninstall and TurnOffTheLights branch on the version's major number: from 10
 * upward the work goes to the static NRMInterface, and below 10 it goes to msiexec. Version,
 * uninstall command, port and licence come from the registry. Many methods log exceptions and
 * return false or null instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using log4net;
using System.Diagnostics;
using System.Threading;
using System.Net;
using System.IO;
using dradaria.agent.framework;
using dradaria.agent.framework.util;
using Microsoft.Win32;


namespace RemoteControl
{
    public class RSMInterface
    {
        /// <summary>
        /// Windows service names used with ServiceUtil: the main service, the maintenance service
        /// and a web server service.
        /// </summary>
        private const string SERVICE_NAME_MAIN = "RemoteSupportManager";
        private const string SERVICE_NAME_MAINTENANCE = "DAMaint";
        private const string SERVICE_NAME_NRM = "RSMWebServer";

        /// <summary>
        /// Write-side registry location and value name for the listen port. The port is read from
        /// the separate location declared below.
        /// </summary>
        private const string RSM_REG_WRITE_PORT_HIVE = @"HKEY_LOCAL_MACHINE\SOFTWARE\DesktopAuthority\V5\Net";
        private const string RSM_REG_WRITE_PORT_KEYNAME = "ListenPort";

        /// <summary>
        /// Read-side registry location for the port that GetPort returns. The value name starts
        /// with '@' and is passed to RegistryUtil exactly as written.
        /// </summary>
        private const string RSM_REG_READ_PORT_HIVE = @"HKEY_LOCAL_MACHINE\SOFTWARE\DesktopAuthority\V5";
        private const string RSM_REG_READ_PORT_KEYNAME = "@CurrentPort";

        /// <summary>
        /// Licence marker: IsLicensed only tests whether this value exists under this key, never
        /// what it holds.
        /// </summary>
        private const string RSM_REG_LICENSE_HIVE = @"HKEY_LOCAL_MACHINE\SOFTWARE\ScriptLogic";
        private const string RSM_REG_LICENSE_KEYNAME = "RemoteDesktop";

        /// <summary>
        /// Ready-made argument string for SetSpecialConfiguration. It goes to the config tool
        /// verbatim, with no per-option formatting.
        /// </summary>
        public const string RSM_SPECIAL_CONFIG = "/hash /acceptunsecured 1 /ALLOWLOOPBACK 1 /DISABLEHOSTMONITOR 0";

        /// <summary>
        /// Selects which services a call acts on. All means both the main and the maintenance
        /// service.
        /// </summary>
        public enum RSMService { Main, Maintenance, All };

        private static readonly AgentLog logger = new AgentLog(LogManager.GetLogger(typeof(RSMInterface)));

        /// <summary>
        /// Both cache paths are built once, at type initialisation: the agent temp folder plus
        /// \GenericFiles\All, then the file name. The file names are const, so they are already
        /// available here even though they are declared further down.
        /// </summary>
        public static readonly string RSM_INSTALLER_PATH_IN_CACHE_DIRECTORY = System.IO.Path.Combine(dradaria.agent.framework.util.Utility.GetTempFolder() + @"\GenericFiles\All", INSTALLER_FILENAME);
        public static readonly string RSM_CONFIG_TOOL_PATH_IN_CACHE_DIRECTORY = System.IO.Path.Combine(dradaria.agent.framework.util.Utility.GetTempFolder() + @"\GenericFiles\All", CONFIG_TOOL_FILENAME);

        /// <summary>
        /// Static initialisers run in textual order. This line must stay below the two path fields,
        /// or the shared instance would be built with null paths.
        /// </summary>
        private static readonly RSMInterface instanceUsingCacheDirectory = new RSMInterface(RSM_INSTALLER_PATH_IN_CACHE_DIRECTORY, RSM_CONFIG_TOOL_PATH_IN_CACHE_DIRECTORY);
        public static RSMInterface InstanceUsingCacheDirectory
        {
            get { return instanceUsingCacheDirectory; }
        }

        public const string INSTALLER_FILENAME = "RSM.msi";
        public const string CONFIG_TOOL_FILENAME = "DARMConfig.exe";

        /// <summary>
        /// Read at call time by InstallRSM, UnInstallRSM and the NRM branches. Changing the
        /// property redirects later calls on this instance, including the shared one.
        /// </summary>
        private string rsmInstallerPath;
        public string RSMInstallerPath
        {
            get { return rsmInstallerPath; }
            set { rsmInstallerPath = value; }
        }

        /// <summary>
        /// Executable that SetPort, SetSpecialConfiguration and both SetConfiguration overloads
        /// launch. None of them checks that the file exists first.
        /// </summary>
        private string rsmConfigToolPath;
        public string RSMConfigToolPath
        {
            get { return rsmConfigToolPath; }
            set { rsmConfigToolPath = value; }
        }

        /// <summary>
        /// Only stores the two paths. Nothing is validated or touched on disk until a method uses
        /// them.
        /// </summary>
        public RSMInterface(string installerPath, string darmConfigPath)
        {
            rsmInstallerPath = installerPath;
            rsmConfigToolPath = darmConfigPath;
        }
        /// <summary>
        /// Lets callers check for the config tool before calling the Set* methods. A missing tool
        /// otherwise shows up only as an exception that those methods log and turn into false.
        /// </summary>
        public bool IsDarmConfigAvailable()
        {
            return File.Exists(rsmConfigToolPath);
        }
        /// <summary>
        /// method to read out registry  SOFTWARE\ScriptLogic\RemoteDesktop
        /// </summary>
        /// <returns></returns>
        public bool IsLicensed()
        {
            Object regKeyValue = null;
            string keyName = RSM_REG_LICENSE_HIVE;

            // keyName is passed by ref, so the lookups below use whatever GetRootKey leaves in it,
            // not necessarily the full path in the constant.
            RegistryKey rootKey = RegistryUtil.GetRootKey(ref keyName); 

            // On non-32-bit systems the value is first checked through RegistryUtil with an
            // explicit hive. A miss or an exception here is not final: control falls through to
            // the plain read below.
            if (!RegistryUtil.Is32Bit)
            {
                try
                {
                    if (RegistryUtil.RegistryValueExists(RegistryUtil.GetHive(rootKey), keyName, RSM_REG_LICENSE_KEYNAME))
                    {
                        return true;
                    }
                }
                catch (Exception ex1)
                {
                    logger.ErrorFormat("IsLicensed x64: Failed: {0}", ex1);
                }
            }

            // Is 32-bit or could not read x64
            RegistryKey RSMKey;
            try
            {
                // A missing key makes OpenSubKey return null, so the next line throws. The catch
                // then logs it, and the method returns false.
                RSMKey = rootKey.OpenSubKey(keyName);
                regKeyValue = RSMKey.GetValue(RSM_REG_LICENSE_KEYNAME, null);
                return (regKeyValue != null);
            }
            catch (Exception e)
            {
                logger.ErrorFormat("IsLicensed: Failed: {0}", e);
            }
            return false;
        }
        public Version GetVersion()
        {
            try
            {

                if (logger.IsInfoEnabled)
                {
                    logger.Info("GetVersion - begin");
                }

                // Stays null unless a matching uninstall entry or a component version is found.
                // Null is what the caller sees as "not installed".
                Version ret = null;
                string softwareName = "Remote Support Manager";

                string baseKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
                string wow64BaseKey = @"Software\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";

                // See weather the OS is Windows 32-bit or Windows 64-bit
                try
                {
                    bool is64bit = Utility.Is64BitWindows();
                    RegistryKey uninstallerSubKey;
                    // On 64-bit Windows only the Wow6432Node uninstall list is searched; on 32-bit
                    // only the native list is searched. An entry registered in the other view is
                    // not found.
                    if (is64bit)
                    {
                        uninstallerSubKey = Registry.LocalMachine.OpenSubKey(wow64BaseKey);
                    }
                    else
                    {
                        uninstallerSubKey = Registry.LocalMachine.OpenSubKey(baseKey);
                    }

                    if (uninstallerSubKey != null)
                    {
                        // Every subkey is visited with no break, so if several entries carry the
                        // same display name, the last one's DisplayVersion wins.
                        foreach (string subKeys in uninstallerSubKey.GetSubKeyNames())
                        {
                            RegistryKey nextUninstallerSubKey = uninstallerSubKey.OpenSubKey(subKeys);

                            if (nextUninstallerSubKey.GetValue("DisplayName") != null)
                            {
                                if (nextUninstallerSubKey.GetValue("DisplayName").ToString() == softwareName)
                                {
                                    var version = nextUninstallerSubKey.GetValue("DisplayVersion").ToString();

                                    if (logger.IsInfoEnabled)
                                    {
                                        logger.InfoFormat("RSM Version {0} detected", version);
                                    }

                                    ret = new Version(version);

                                    try
                                    {
                                        // These three diagnostic lines log the matched key's text,
                                        // name and value names. Their own failures are swallowed
                                        // so they cannot change ret.
                                        if (logger.IsErrorEnabled)
                                        {
                                            logger.ErrorFormat("RSM  {0} nextUninstallerSubKey ", (object)nextUninstallerSubKey.ToString());
                                        }
                                        if (logger.IsErrorEnabled)
                                        {
                                            logger.ErrorFormat("RSM  {0} nextUninstallerSubKey ", (object)nextUninstallerSubKey.Name);
                                        }
                                        if (logger.IsErrorEnabled)
                                        {
                                            logger.ErrorFormat("RSM  {0} nextUninstallerSubKey ", (object[])nextUninstallerSubKey.GetValueNames());
                                        }
                                    }
                                    catch (Exception)
                                    {


                                    }
                                }
                            }
                        }

                    }

                    Version NRMVersion = null;
                    NRMVersion = RCUtil.GetNRMVersion();
                    if (NRMVersion != null)
                    {
                        ret = NRMVersion;
                        try
                        {
                            if (logger.IsInfoEnabled)
                            {
                                logger.InfoFormat("NRM Version  {0} detected", ret.ToString());
                            }
                        }
                        catch (Exception)
                        {


                        }

                    }
                }

                catch (Exception ex)
                {
                    if (logger.IsErrorEnabled)
                    {
                        logger.ErrorFormat("Exception caught in GetVersion:", ex); ;
                    }
                }


                // Returned from inside the try, so the finally still logs the end marker on every
                // path.
                return ret;

            }
            finally
            {
                if (logger.IsInfoEnabled)
                {
                    logger.Info("GetVersion - end");
                }
            }
        }
        /// <summary>
        /// Searches the same uninstall list as GetVersion, chosen the same way by bitness. It stops
        /// at the first entry whose DisplayName matches, then returns its UninstallString with the
        /// launcher prefix removed, or null if nothing matched or an error occurred.
        /// </summary>
        public string GetRSMUninstallCommand()
        {
            try
            {
                if (logger.IsInfoEnabled)
                {
                    logger.Info("GetRSMUninstallCommand - begin");
                }

                string uninstallString = null;
                string softwareName = "Remote Support Manager";

                string baseKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";
                string wow64BaseKey = @"Software\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
                string UninstallStr = "UninstallString";


                // See weather the OS is Windows 32-bit or Windows 64-bit
                try
                {
                    bool is64bit = Utility.Is64BitWindows();
                    RegistryKey uninstallerSubKey;
                    if (is64bit)
                    {
                        uninstallerSubKey = Registry.LocalMachine.OpenSubKey(wow64BaseKey);
                    }
                    else
                    {
                        uninstallerSubKey = Registry.LocalMachine.OpenSubKey(baseKey);
                    }

                    if (uninstallerSubKey != null)
                    {
                        foreach (string subKeys in uninstallerSubKey.GetSubKeyNames())
                        {
                            RegistryKey nextUninstallerSubKey = uninstallerSubKey.OpenSubKey(subKeys);

                            if (nextUninstallerSubKey.GetValue("DisplayName") != null)
                            {
                                if (nextUninstallerSubKey.GetValue("DisplayName").ToString() == softwareName)
                                {
                                    // An entry without an UninstallString throws on ToString here.
                                    // That is caught below, and null is returned.
                                    uninstallString = nextUninstallerSubKey.GetValue(UninstallStr).ToString();
                                    if (logger.IsInfoEnabled)
                                    {
                                        logger.InfoFormat("RSM  UnInstallString {0} detected", uninstallString);
                                    }
                                    // Strips the leading launcher so only msiexec's own switches
                                    // remain for UnInstallRSM to pass to msiexec.exe. For example
                                    // "MsiExec.exe /X..." becomes "/X...". Replace is
                                    // case-sensitive, so a differently cased prefix is left in
                                    // place.
                                    uninstallString = uninstallString.Replace("MsiExec.exe ", "");


                                    break;

                                }
                            }
                        }

                    }

                }

                catch (Exception ex)
                {
                    if (logger.IsErrorEnabled)
                    {
                        logger.ErrorFormat("Exception caught in GetRSMUninstallCommand:", ex); ;
                    }
                }

                return uninstallString;
            }
            finally
            {
                if (logger.IsInfoEnabled)
                {
                    logger.Info("GetRSMUninstallCommand - end");
                }
            }
        }

        public bool IsServiceRunning(RSMService rsmService)
        {
            try
            {
                // Each branch asks ServiceUtil for the named service. Any exception, such as a
                // service that is not installed, is caught below and reported as false.
                if (rsmService == RSMService.Main)
                {
                    return ServiceUtil.IsRunning(SERVICE_NAME_MAIN);
                }
                else if (rsmService == RSMService.Maintenance)
                {
                    return ServiceUtil.IsRunning(SERVICE_NAME_MAINTENANCE);
                }
                else if (rsmService == RSMService.All)
                {
                    // All is true only when both services run. The && stops early, so the
                    // maintenance service is not queried when the main one is down.
                    return ServiceUtil.IsRunning(SERVICE_NAME_MAIN) && 
                        ServiceUtil.IsRunning(SERVICE_NAME_MAINTENANCE);
                }
                else
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled)
                {
                    logger.ErrorFormat("IsServiceRunning - Exception caught:", e);
                }
                return false;
            }
        }

        /// <summary>
        /// method to read the current port number
        /// </summary>
        /// <returns></returns>
        public int GetPort()
        {
            // Reads from the read-side location, not the one SetPort's tool is pointed at. No
            // exception handling here, so failures from ReadIntRegKey reach the caller.
            int port = RegistryUtil.ReadIntRegKey(RSM_REG_READ_PORT_HIVE, RSM_REG_READ_PORT_KEYNAME);

            return port;
        }

        /// <summary>
        /// Changes the port by running the config tool with "/port N". For example, port 2000 gives
        /// the arguments "/port 2000". It does not write the registry itself.
        /// </summary>
        public bool SetPort(int port)
        {
            bool ret = false;

            try
            {
                string args = string.Format("/port {0}", port);
                // Blocks for up to five minutes (300000 ms) while the tool runs.
                ProcessReturnInfo pri = ProcessUtil.ExecuteProcess(RSMConfigToolPath, args, (int)TimeSpan.FromMinutes(5).TotalMilliseconds);
                if (logger.IsInfoEnabled)
                {
                    logger.InfoFormat("pri.CompletedInTime: " + pri.CompletedInTime.ToString());
                }
                if (logger.IsInfoEnabled)
                {
                    logger.InfoFormat("pri.ExitCode: " + pri.ExitCode.ToString());
                }
                if (logger.IsInfoEnabled)
                {
                    logger.InfoFormat("pri.StandartOutput: " + pri.StandartOutput);
                }
                // Exit code 0 is the only success. Any other code, or an exception from the
                // launch, leaves ret false.
                if (pri.ExitCode == 0)
                {
                    ret = true;
                }
            }
            catch (Exception ex)
            {
                if (logger.IsWarnEnabled)
                {
                    logger.Warn("Exception caught:", ex);
                }
            }

            return ret;
        }



        /// <summary>
        /// The default option set for SetConfiguration. Order is kept in the list and becomes the
        /// order of switches on the command line. An empty value, as for hash, marks a switch that
        /// takes no argument.
        /// </summary>
        public IEnumerable<KeyValuePair<RSMConfigOptions, string>> MakeConfigSet()
        {
            var ls = new List<KeyValuePair<RSMConfigOptions, string>>();

            ls.Add(new KeyValuePair<RSMConfigOptions, string>(RSMConfigOptions.hash, ""));
            ls.Add(new KeyValuePair<RSMConfigOptions, string>(RSMConfigOptions.EnableSysTray, "1"));
            ls.Add(new KeyValuePair<RSMConfigOptions, string>(RSMConfigOptions.DisableWallpaper, "1"));
            ls.Add(new KeyValuePair<RSMConfigOptions, string>(RSMConfigOptions.AskForPermission, "0"));
            ls.Add(new KeyValuePair<RSMConfigOptions, string>(RSMConfigOptions.PermissionTimeout, "10"));
            ls.Add(new KeyValuePair<RSMConfigOptions, string>(RSMConfigOptions.AskForPermissionDefault, "0"));
            ls.Add(new KeyValuePair<RSMConfigOptions, string>(RSMConfigOptions.EnableUserNotification, "1"));
            ls.Add(new KeyValuePair<RSMConfigOptions, string>(RSMConfigOptions.FullCtrlBypassUsrPerm, "1"));
            ls.Add(new KeyValuePair<RSMConfigOptions, string>(RSMConfigOptions.Port, "2000"));

            return ls;
        }


        /// <summary>
        /// args is passed to the config tool unchanged, as with RSM_SPECIAL_CONFIG. The caller is
        /// responsible for its format.
        /// </summary>
        public bool SetSpecialConfiguration(string args)
        {
            bool ret = false;
            try
            {
                ProcessReturnInfo pri = ProcessUtil.ExecuteProcess(RSMConfigToolPath, args, (int)TimeSpan.FromMinutes(5).TotalMilliseconds);
                if (logger.IsInfoEnabled)
                {
                    logger.InfoFormat("pri.CompletedInTime: " + pri.CompletedInTime.ToString());
                }
                if (logger.IsInfoEnabled)
                {
                    logger.InfoFormat("pri.ExitCode: " + pri.ExitCode.ToString());
                }
                if (logger.IsInfoEnabled)
                {
                    logger.InfoFormat("pri.StandartOutput: " + pri.StandartOutput);
                }
                if (pri.ExitCode == 0)
                {
                    ret = true;
                }
            }
            catch (Exception ex)
            {
                if (logger.IsWarnEnabled)
                {
                    logger.Warn("Exception caught:", ex);
                }
            }

            return ret;
        }

        /// <summary>
        /// Joins all options into one command line and runs the config tool once, so the set
        /// succeeds or fails as a whole on the tool's exit code.
        /// </summary>
        public bool SetConfiguration(IEnumerable<KeyValuePair<RSMConfigOptions, string>> configOptions)
        {

            if (logger.IsInfoEnabled)
            {
                logger.Info("SetConfiguration(IEnumerable<KeyValuePair<RSMConfigOptions, string>> configOptions) - begin");
            }

            bool ret = false;
            try
            {
                try
                {
                    StringBuilder callBuilder = new StringBuilder();
                    // Enum names are written as they are spelled in RSMConfigOptions.
                    // MakeConfigSet, for instance, yields "/hash /EnableSysTray 1
                    // /DisableWallpaper 1 ... /Port 2000". Null or empty values produce a bare
                    // "/Name" switch.
                    foreach (var configSet in configOptions)
                    {
                        if (string.IsNullOrEmpty(configSet.Value))
                        {
                            callBuilder.AppendFormat("/{0} ", configSet.Key);
                        }
                        else
                        {
                            callBuilder.AppendFormat("/{0} {1} ", configSet.Key, configSet.Value);
                        }
                    }

                    // Trim drops the space left after the last switch. An empty sequence yields
                    // "", and the tool is then run with no arguments.
                    string args = callBuilder.ToString().Trim();

                    if (logger.IsInfoEnabled)
                    {
                        logger.InfoFormat("About to set the RSM Confiugration using DARMConfig.exe {0}", args);
                    }

                    ProcessReturnInfo pri = ProcessUtil.ExecuteProcess(RSMConfigToolPath, args, (int)TimeSpan.FromMinutes(5).TotalMilliseconds);
                    if (logger.IsInfoEnabled)
                    {
                        logger.InfoFormat("pri.CompletedInTime: " + pri.CompletedInTime.ToString());
                    }
                    if (logger.IsInfoEnabled)
                    {
                        logger.InfoFormat("pri.ExitCode: " + pri.ExitCode.ToString());
                    }
                    if (logger.IsInfoEnabled)
                    {
                        logger.InfoFormat("pri.StandartOutput: " + pri.StandartOutput);
                    }
                    if (pri.ExitCode == 0)
                    {
                        ret = true;
                    }
                }
                catch (Exception ex)
                {
                    if (logger.IsWarnEnabled)
                    {
                        logger.Warn("Exception caught:", ex);
                    }
                }

                return ret;
            }
            finally
            {
                if (logger.IsInfoEnabled)
                {
                    logger.Info("SetConfiguration(IEnumerable<KeyValuePair<RSMConfigOptions, string>> configOptions) - end");
                }
            }

        }

        /// <summary>
        /// Sends a single "/Option value" pair. Unlike the list overload, an empty value still
        /// leaves a trailing space after the name, not a bare switch.
        /// </summary>
        public bool SetConfiguration(RSMConfigOptions option, string value)
        {
            bool ret = false;
            try
            {
                string args = string.Format("/{0} {1}", option, value);
                ProcessReturnInfo pri = ProcessUtil.ExecuteProcess(RSMConfigToolPath, args, (int)TimeSpan.FromMinutes(5).TotalMilliseconds);
                if (logger.IsInfoEnabled)
                {
                    logger.InfoFormat("pri.CompletedInTime: " + pri.CompletedInTime.ToString());
                }
                if (logger.IsInfoEnabled)
                {
                    logger.InfoFormat("pri.ExitCode: " + pri.ExitCode.ToString());
                }
                if (logger.IsInfoEnabled)
                {
                    logger.InfoFormat("pri.StandartOutput: " + pri.StandartOutput);
                }
                if (pri.ExitCode == 0)
                {
                    ret = true;
                }
            }
            catch (Exception ex)
            {
                if (logger.IsWarnEnabled)
                {
                    logger.Warn("Exception caught:", ex);
                }
            }

            return ret;

        }


        /// <summary>
        /// Quiet (/qn) install of the MSI at RSMInstallerPath. The path is quoted so spaces in the
        /// temp folder do not split the argument.
        /// </summary>
        public bool InstallRSM()
        {
            bool ret = false;

            try
            {
                string args = string.Format("/qn /i \"{0}\"", RSMInstallerPath);
                ProcessReturnInfo pri = ProcessUtil.ExecuteProcess("msiexec.exe", args, (int)TimeSpan.FromMinutes(5).TotalMilliseconds);
                if (logger.IsInfoEnabled)
                {
                    logger.InfoFormat("pri.CompletedInTime: " + pri.CompletedInTime.ToString());
                }
                if (logger.IsInfoEnabled)
                {
                    logger.InfoFormat("pri.ExitCode: " + pri.ExitCode.ToString());
                }
                if (logger.IsInfoEnabled)
                {
                    logger.InfoFormat("pri.StandartOutput: " + pri.StandartOutput);
                }
                if (pri.ExitCode == 0)
                {
                    ret = true;
                }
            }
            catch (Exception ex)
            {
                if (logger.IsWarnEnabled)
                {
                    logger.Warn("Exception caught:", ex);
                }
            }

            return ret;
        }

        /// <summary>
        /// Message is set on every path. It stays null on the msiexec branch and is filled by
        /// NRMInterface on the other. version must not be null, because Major is read without a
        /// check.
        /// </summary>
        public bool Install(Version version, out string Message)
        {
            bool ret = false;

            Message = null;

            if (version.Major >= 10)
            {
                //If the NRM revision is lower than 122, make NRM WinRDP based
                bool IsWinRDPBased = false;

                // Version components that were never given are -1. So "10.0" has Revision -1,
                // which counts as below 122 and selects the WinRDP-based mode.
                if (version.Revision < 122)
                {
                    IsWinRDPBased = true;
                }
                // The mode is a static setting on NRMInterface. It must be applied before the
                // instance is created and the install is called.
                NRMInterface.SetWinRDPBased(IsWinRDPBased);
                NRMInterface NRM = new NRMInterface(RSMInstallerPath);
                ret = NRM.InstallNRM(out Message);
            }
            else
            {
                ret = InstallRSM();
            }

            return ret;
        }

        /// <summary>
        /// Method to uninstall RSM
        /// </summary>
        /// <returns></returns>
        public bool UnInstall(Version version, out string ReturnMessage)
        {
            bool ret = false;

            ReturnMessage = null;

            if (version.Major >= 10)
            {
                //If the NRM revision is lower than 122, make NRM WinRDP based
                bool IsWinRDPBased = false;

                if (version.Revision < 122)
                {
                    IsWinRDPBased = true;
                }
                NRMInterface.SetWinRDPBased(IsWinRDPBased);

                NRMInterface NRM = new NRMInterface(RSMInstallerPath);
                ret = NRM.UnInstallNRM(out ReturnMessage);
            }
            else
            {
                // RSM to Local 32 bit Uninstall 
                ret = UnInstallRSM();
                // When both uninstall attempts fail, the two services are set to disabled start so
                // they do not come back on reboot. Maintenance is handled first, in the same order
                // StopService uses.
                if (!ret)
                {
                    // if uninstall failed, disable the start type of the rsm services.
                    ServiceUtil.SetStartDisabled(SERVICE_NAME_MAINTENANCE);
                    ServiceUtil.SetStartDisabled(SERVICE_NAME_MAIN);
                    if (logger.IsWarnEnabled)
                    {
                        logger.Warn("Unable to Uninstal RSM. RSM Services are stoped and Disabled");
                    }

                }
            }
            return ret;
        }

        /// <summary>
        /// Makes two attempts and returns on the first exit code 0. The first uses the registry
        /// UninstallString, and the second runs msiexec /x on the cached MSI. It returns false only
        /// when both fail.
        /// </summary>
        public bool UnInstallRSM()
        {
            bool ret = false;
            ProcessReturnInfo pri = null;
            try
            {
                // If GetRSMUninstallCommand returned null, the format produces just "/qn ". The
                // tool still runs, and success depends on its exit code.
                string args = string.Format("/qn {0}", GetRSMUninstallCommand());
                logger.Debug("RSMInstaller Registry value: " + args);
                // Call uninstall msi
                pri = ProcessUtil.ExecuteProcess("msiexec.exe", args, (int)TimeSpan.FromMinutes(5).TotalMilliseconds);
                if (logger.IsInfoEnabled)
                {
                    logger.InfoFormat("pri.CompletedInTime: " + pri.CompletedInTime.ToString());
                }
                if (logger.IsInfoEnabled)
                {
                    logger.InfoFormat("pri.ExitCode: " + pri.ExitCode.ToString());
                }
                if (logger.IsInfoEnabled)
                {
                    logger.InfoFormat("pri.StandartOutput: " + pri.StandartOutput);
                }
                if (pri.ExitCode == 0)
                {
                    //RSM uninstalled successfully, 
                    return true;
                }

            }
            catch (Exception ex)
            {
                if (logger.IsWarnEnabled)
                {
                    logger.Warn("Exception caught during uninstall using Registry value:", ex);
                }
            }

            // Runs whether the first attempt failed or threw. It needs the MSI file still to be
            // present at RSMInstallerPath.
            try
            {
                logger.Debug("RSMInstallerPath: " + RSMInstallerPath);
                string args = string.Format("/qn /x \"{0}\"", RSMInstallerPath);
                pri = ProcessUtil.ExecuteProcess("msiexec.exe", args, (int)TimeSpan.FromMinutes(5).TotalMilliseconds);
                if (logger.IsInfoEnabled)
                {
                    logger.InfoFormat("pri.CompletedInTime: " + pri.CompletedInTime.ToString());
                }
                if (logger.IsInfoEnabled)
                {
                    logger.InfoFormat("pri.ExitCode: " + pri.ExitCode.ToString());
                }
                if (logger.IsInfoEnabled)
                {
                    logger.InfoFormat("pri.StandartOutput: " + pri.StandartOutput);
                }
                if (pri.ExitCode == 0)
                {
                    //RSM uninstalled successfully, 
                    return true;
                }
            }
            catch (Exception ex)
            {
                if (logger.IsWarnEnabled)
                {
                    logger.Warn("Exception caught during uninstall using Installer path:", ex);
                }
            }

            return ret;
        }


        public void StopService(RSMService rsmService)
        {
            // One minute per service is passed to ServiceUtil.
            TimeSpan SERVICE_STOP_TIMEOUT = new TimeSpan(0, 1, 0);

            // The Maintenance service needs to be stopped before the Main service
            // One common reason the Main service can not be stopped(or long to stop) is that the Maintenance service is not stopped
            if (rsmService == RSMService.Maintenance || rsmService == RSMService.All)
            {
                ServiceUtil.StopService(SERVICE_NAME_MAINTENANCE, true, SERVICE_STOP_TIMEOUT);
            }
            if (rsmService == RSMService.Main || rsmService == RSMService.All)
            {
                ServiceUtil.StopService(SERVICE_NAME_MAIN, true, SERVICE_STOP_TIMEOUT);
            }
        }
        /// <summary>
        /// Starts in the reverse order of StopService: main first, then maintenance, each with a
        /// one-minute limit.
        /// </summary>
        public void StartService(RSMService rsmService)
        {
            TimeSpan SERVICE_START_TIMEOUT = new TimeSpan(0, 1, 0);
            if (rsmService == RSMService.Main || rsmService == RSMService.All)
            {
                ServiceUtil.StartService(SERVICE_NAME_MAIN, true, SERVICE_START_TIMEOUT);
            }
            if (rsmService == RSMService.Maintenance || rsmService == RSMService.All)
            {
                ServiceUtil.StartService(SERVICE_NAME_MAINTENANCE, true, SERVICE_START_TIMEOUT);
            }
        }
        /// <summary>
        /// Acts on the same selection for both steps, so All stops maintenance then main, and
        /// starts main then maintenance.
        /// </summary>
        public void ReStartService(RSMService rsmService)
        {
            StopService(rsmService);
            StartService(rsmService);
        }

        /// <summary>
        /// Probes the local HTTP endpoint on the given port. A failed probe gets exactly one retry
        /// after a 5-second pause, so a negative answer takes at least five seconds.
        /// </summary>
        public bool  CheckConnectivity(int port)
        {
           bool ret = HttpTest(port);

           // one more try after sleeping for 5s.
           if (!ret)
           {
               try
               {
                   Thread.Sleep(5000);
                   ret = HttpTest(port);

               }
               catch (Exception ex)
               {
                   if (logger.IsWarnEnabled)
                   {
                       logger.Warn("CheckConnectivity retry caught exception:", ex);
                   }
               }
           }

           return ret;
        }
        private static bool HttpTest(int port)
        {
            try
            {
                if (logger.IsInfoEnabled)
                {
                    logger.Info("CheckConnectivity - begin");
                }

                try
                {

                    string URL = String.Format("http://127.0.0.1:{0}", port);
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(URL);
                    if (logger.IsInfoEnabled)
                    {
                        logger.InfoFormat("CheckConnectivity - connectivity testing with URL:{0}", URL);
                    }
                    HttpWebResponse resp = (HttpWebResponse)req.GetResponse();

                    HttpStatusCode respCode = resp.StatusCode;
                    if (logger.IsDebugEnabled)
                    {
                        logger.DebugFormat("Response Code = {0} / {1}", (int)respCode, respCode);
                    }
                    if (respCode == HttpStatusCode.OK)
                    {
                        // connectivity confirmed
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    if (logger.IsWarnEnabled)
                    {
                        logger.Warn("CheckConnectivity - Exception caught:", ex);
                    }
                }

                return false;
            }
            finally
            {
                 if (logger.IsInfoEnabled)
                {
                    logger.Info("CheckConnectivity - end");
                }
            }
        }

        /// <summary>
        /// Acts only for major version 10 and above, using the same Revision below 122 rule as
        /// Install. Older versions return without doing anything.
        /// </summary>
        public void TurnOffTheLights(Version version)
        {
            if (version.Major >= 10)
            {
                logger.Info("Trigger TurnOffTheLights for NRM.");

                //If the NRM revision is lower than 122, make NRM WinRDP based
                bool IsWinRDPBased = false;

                if (version.Revision < 122)
                {
                    IsWinRDPBased = true;
                }
                NRMInterface.SetWinRDPBased(IsWinRDPBased);

                NRMInterface.TurnOffTheLights();

            }
        }

        #region test
        /// <summary>
        /// Console driver for the methods above, always using the shared cache-directory instance.
        /// With no arguments it loops over typed commands until "exit". With arguments it runs
        /// args[0] once and ends.
        /// </summary>
        class Test
        {
            // Test RSM Interface

            const string COMMAND_STOP_MAIN_SERVICE = "/StopMain";
            const string COMMAND_START_MAIN_SERVICE = "/StartMain";
            const string COMMAND_STOP_MAINTENANCE_SERVICE = "/StopMaintenance";
            const string COMMAND_START_MAINTENANCE_SERVICE = "/StartMaintenance";
            const string COMMAND_STOP_ALL_SERVICES = "/StopAll";
            const string COMMAND_START_ALL_SERVICES = "/StartAll";
            const string COMMAND_RESTART_MAIN_SERVICES = "/RestartMain";
            const string COMMAND_RESTART_MAINTENANCE_SERVICES = "/RestartMaintenace";
            const string COMMAND_RESTART_ALL_SERVICES = "/RestartAll";
            const string COMMAND_IS_RUNNING_MAIN = "/IsRunningMain";
            const string COMMAND_IS_RUNNING_MAINTENANCE = "/IsRunningMaintenance";
            const string COMMAND_IS_RUNNING_ALL = "/IsRunningAll";

            const string COMMAND_INSTALL = "/Install";
            const string COMMAND_UNINSTALL = "/Uninstall";

            const string COMMAND_GET_PORT = "/GetPort";
            const string COMMAND_SET_PORT = "/SetPort";
            const string COMMAND_GET_VERSION = "/GetVersion";
            const string COMMAND_SET_Configuration = "/SetConfiguration";
            const string COMMAND_SET_ALL_CONFIG = "/SetAllConfig";
            const string COMMAND_SET_SPECIAL_CONFIG = "/SetSpecialConfig";
            const string COMMAND_CHECK_CONNECTIVITY = "/CheckConnectivity";
            const string COMMAND_IS_LICENSED = "/IsLicensed";



            const string COMMAND_EXIT = "exit";

            static void Main(string[] args)
            {
                string command;
                string message = null;

                do
                {
                    // Only args[0] is read. A command with a parameter, such as "/SetPort 2000",
                    // must therefore arrive as one quoted argument so the Split below can find the
                    // number.
                    if (args.Length == 0)
                    {
                        Console.Write("Enter command: ");
                        command = Console.ReadLine();
                    }
                    else
                    {
                        command = args[0];
                    }

                    // Plain commands match whole strings, ignoring case. Commands that take
                    // parameters are matched with StartsWith and then split on single spaces.
                    if (command.Equals(COMMAND_STOP_MAIN_SERVICE, StringComparison.OrdinalIgnoreCase))
                    {
                        RSMInterface.InstanceUsingCacheDirectory.StopService(RSMService.Main);
                    }
                    else if (command.Equals(COMMAND_START_MAIN_SERVICE, StringComparison.OrdinalIgnoreCase))
                    {
                        RSMInterface.InstanceUsingCacheDirectory.StartService(RSMService.Main);
                    }
                    else if (command.Equals(COMMAND_STOP_MAINTENANCE_SERVICE, StringComparison.OrdinalIgnoreCase))
                    {
                        RSMInterface.InstanceUsingCacheDirectory.StopService(RSMService.Maintenance);
                    }
                    else if (command.Equals(COMMAND_START_MAINTENANCE_SERVICE, StringComparison.OrdinalIgnoreCase))
                    {
                        RSMInterface.InstanceUsingCacheDirectory.StartService(RSMService.Maintenance);
                    }
                    else if (command.Equals(COMMAND_STOP_ALL_SERVICES, StringComparison.OrdinalIgnoreCase))
                    {
                        RSMInterface.InstanceUsingCacheDirectory.StopService(RSMService.All);
                    }
                    else if (command.Equals(COMMAND_START_ALL_SERVICES, StringComparison.OrdinalIgnoreCase))
                    {
                        RSMInterface.InstanceUsingCacheDirectory.StartService(RSMService.All);
                    }
                    else if (command.Equals(COMMAND_RESTART_MAIN_SERVICES, StringComparison.OrdinalIgnoreCase))
                    {
                        RSMInterface.InstanceUsingCacheDirectory.ReStartService(RSMService.Main);
                    }
                    else if (command.Equals(COMMAND_RESTART_MAINTENANCE_SERVICES, StringComparison.OrdinalIgnoreCase))
                    {
                        RSMInterface.InstanceUsingCacheDirectory.ReStartService(RSMService.Maintenance);
                    }
                    else if (command.Equals(COMMAND_RESTART_ALL_SERVICES, StringComparison.OrdinalIgnoreCase))
                    {
                        RSMInterface.InstanceUsingCacheDirectory.ReStartService(RSMService.All);
                    }
                    else if (command.Equals(COMMAND_IS_RUNNING_MAIN, StringComparison.OrdinalIgnoreCase))
                    {
                        var running = RSMInterface.InstanceUsingCacheDirectory.IsServiceRunning(RSMService.Main);
                        Console.WriteLine("Running = {0}", running);
                    }
                    else if (command.Equals(COMMAND_IS_RUNNING_MAINTENANCE, StringComparison.OrdinalIgnoreCase))
                    {
                        var running = RSMInterface.InstanceUsingCacheDirectory.IsServiceRunning(RSMService.Maintenance);
                        Console.WriteLine("Running = {0}", running);
                    }
                    else if (command.Equals(COMMAND_IS_RUNNING_ALL, StringComparison.OrdinalIgnoreCase))
                    {
                        var running = RSMInterface.InstanceUsingCacheDirectory.IsServiceRunning(RSMService.All);
                        Console.WriteLine("Running = {0}", running);
                    }
                    else if (command.Equals(COMMAND_IS_LICENSED, StringComparison.OrdinalIgnoreCase))
                    {
                        var running = RSMInterface.InstanceUsingCacheDirectory.IsLicensed();
                        Console.WriteLine("Running = {0}", running);
                    }

                    else if (command.Equals(COMMAND_EXIT, StringComparison.OrdinalIgnoreCase))
                    {
                        // exit
                    }
                    else if (command.Equals(COMMAND_INSTALL, StringComparison.OrdinalIgnoreCase))
                    {
                        // Version 0.0 has Major 0, so Install and UnInstall here always take the
                        // msiexec path, never the NRM one.
                        var success = RSMInterface.InstanceUsingCacheDirectory.Install(new Version("0.0"),out message);
                        Console.WriteLine("Success = {0}", success);
                    }
                    else if (command.Equals(COMMAND_UNINSTALL, StringComparison.OrdinalIgnoreCase))
                    {
                        var success = RSMInterface.InstanceUsingCacheDirectory.UnInstall(new Version("0.0"),out message);
                        Console.WriteLine("Success = {0}", success);
                    }
                    else if (command.Equals(COMMAND_GET_PORT, StringComparison.OrdinalIgnoreCase))
                    {
                        var port = RSMInterface.InstanceUsingCacheDirectory.GetPort();
                        Console.WriteLine("Port = {0}", port);
                    }
                    else if (command.StartsWith(COMMAND_SET_PORT, StringComparison.OrdinalIgnoreCase))
                    {
                        var parts = command.Split(' ');
                        // Needs exactly two space-separated parts. "/SetPort 2000" passes 2000 to
                        // SetPort, while extra spaces change the count and are rejected.
                        if (parts.Length == 2)
                        {
                            int newPort;
                            var isValidInteger = Int32.TryParse(parts[1], out newPort);
                            if (isValidInteger)
                            {
                                var success = RSMInterface.InstanceUsingCacheDirectory.SetPort(newPort);
                                Console.WriteLine("Success = {0}", success);
                            }
                            else
                            {
                                Console.WriteLine("Invalid port");
                            }
                        }
                        else
                        {
                            Console.WriteLine("You need to enter a port");
                        }
                    }
                    else if (command.Equals(COMMAND_GET_VERSION, StringComparison.OrdinalIgnoreCase))
                    {
                        var version = RSMInterface.InstanceUsingCacheDirectory.GetVersion();
                        if (version == null)
                        {
                            Console.WriteLine("No Version Detected");
                        }
                        else
                        {
                            Console.WriteLine("Version = {0}", version.ToString());
                        }

                    }
                    else if (command.StartsWith(COMMAND_SET_Configuration, StringComparison.OrdinalIgnoreCase))
                    {
                        //parse the command to have two paramete
                        //first should be the correct configuration enmerate type
                        //second should be the corresponding value
                        var parts = command.Split(' ');

                        // Expects "/SetConfiguration Option value". The option name is parsed into
                        // RSMConfigOptions ignoring case, and an unknown name ends in the catch.
                        if (parts.Length == 3)
                        {
                            string option = parts[1];
                            string value = parts[2];
                            try
                            {
                                RSMConfigOptions option_i = (RSMConfigOptions)Enum.Parse(typeof(RSMConfigOptions), option, true);
                                var success = RSMInterface.InstanceUsingCacheDirectory.SetConfiguration(option_i, value);
                                Console.WriteLine("Success = {0}", success);
                            }
                            catch (Exception)
                            {
                                Console.WriteLine("Invalid option.");
                            }

                        }
                        else
                        {
                            Console.WriteLine("You need to enter a port");
                        }

                    }
                    else if (command.Equals(COMMAND_SET_ALL_CONFIG, StringComparison.OrdinalIgnoreCase))
                    {
                        var configItems = RSMInterface.InstanceUsingCacheDirectory.MakeConfigSet();
                        var success = RSMInterface.InstanceUsingCacheDirectory.SetConfiguration(configItems);
                        Console.WriteLine("Success = {0}", success);
                    }
                    else if (command.Equals(COMMAND_SET_SPECIAL_CONFIG, StringComparison.OrdinalIgnoreCase))
                    {
                        // Its result is not printed, unlike the other Set commands.
                        RSMInterface.InstanceUsingCacheDirectory.SetSpecialConfiguration(RSM_SPECIAL_CONFIG);
                    }
                    else if (command.StartsWith(COMMAND_CHECK_CONNECTIVITY, StringComparison.OrdinalIgnoreCase))
                    {
                        var parts = command.Split(' ');
                        if (parts.Length == 2)
                        {
                            int newPort;
                            var isValidInteger = Int32.TryParse(parts[1], out newPort);
                            if (isValidInteger)
                            {
                                var success = RSMInterface.InstanceUsingCacheDirectory.CheckConnectivity(newPort);
                                Console.WriteLine("Success = {0}", success);
                            }
                            else
                            {
                                Console.WriteLine("Invalid port");
                            }
                        }
                        else
                        {
                            Console.WriteLine("You need to enter a port");
                        }
                    }


                    else
                    {
                        Console.WriteLine("Unknown command");
                    }
                } while (args.Length == 0 && !command.Equals(COMMAND_EXIT, StringComparison.OrdinalIgnoreCase));

                Console.WriteLine("Bye");
            }
        }
        #endregion
    }
}
