/*
 * Holds the remote-control agent's settings as one process-wide object whose annotated fields the
 * ConfigurationFile base class loads from and saves to an XML file. Each property setter writes
 * its backing field and calls Save only when the new value differs, so repeated assignments cause
 * no write. Several string secrets are kept in their fields as Base64 text from machine-scope
 * DPAPI and are decrypted on every read. Two checksum methods fold the RSM and VNC field groups
 * into integers. Callers compare each checksum with an in-memory "last applied" value to decide
 * whether to re-apply settings, and must store the new checksum back after applying.
 */
using System;
using System.Collections.Generic;
using dradaria.agent.framework.Configuration;
using System.Security.Cryptography;
using System.Text;

namespace RemoteControl
{
    [ConfigurationFile("RCConfig.xml", "../config")]
    public class RCConfig : ConfigurationFile
    {
        /// <summary>
        /// Created during type initialization, so the constructor, and with it Load, runs once, no
        /// later than the first access to the class. If Load throws, the exception surfaces as a
        /// TypeInitializationException and the type stays unusable for the rest of the process.
        /// </summary>
        private static readonly RCConfig instance = new RCConfig();

        /// <summary>
        /// Singleton instance
        /// </summary>
        public static RCConfig Instance
        {
            get
            {
                return instance;
            }
        }

        /// <summary>
        /// Private, so Instance is the only way to reach the object and every caller shares one set
        /// of values.
        /// </summary>
        private RCConfig()
        {
            // Field initializers have already run when this body executes. The defaults declared
            // below are therefore in place before Load, and they remain for anything Load doesn't
            // assign.
            Load();
        }

//********* MAPS Core Remote Offline Maintenance Related Config ******************//

        [ConfigurationItem()]
        public bool AllowRCMaintenance = true;

        /// <summary>
        /// These two are public fields rather than properties, so assigning them changes memory
        /// only and doesn't call Save. The default of 3600 seconds is one hour.
        /// </summary>
        [ConfigurationItem()]
        public uint MaintenaceTimerIntervalSeconds = 3600;

//******** end of MAPS Core Remote Offline Maintenance Related Config ************//


        /// <summary>
        /// Is Remote Support Manager enabled for use
        /// </summary>
        [ConfigurationItem()]
        private bool rsmEnabled;
        /// <summary>
        /// Defaults to false because the field has no initializer. rsmEnabled is not part of
        /// ComputeCurrentRSMChecksum, so toggling it never makes CheckNewRSMConfigAvailable report
        /// a change.
        /// </summary>
        public bool RSMEnabled
        {
            get
            {
                return rsmEnabled;
            }
            set
            {
                // Comparing first skips Save for a repeated value. Every persisted property below
                // uses this compare-then-save pattern; the two Last...Applied setters are the
                // exception and never save.
                if (value != rsmEnabled)
                {
                    rsmEnabled = value;
                    Save();
                }
            }
        }

        /// <summary>
        /// This will determine whether it will automatically upgrade MSP Anywhere Viewer
        /// </summary>
        [ConfigurationItem()]
        private bool rsmAllowUpgrade;
        /// <summary>
        /// Like RSMEnabled, this flag is outside the RSM checksum, so changing it alone triggers no
        /// re-apply.
        /// </summary>
        public bool RSMAllowUpgrade
        {
            get
            {
                return rsmAllowUpgrade;
            }
            set
            {
                if (value != rsmAllowUpgrade)
                {
                    rsmAllowUpgrade = value;
                    Save();
                }
            }
        }


        /// <summary>
        /// This config is for maintaining compatibility between old rsm config properties
        /// with the new dynamic configurations
        /// </summary>
        [ConfigurationItem()]
        private bool rsmInitialInstall = true;
        /// <summary>
        /// Starts true from its initializer unless Load supplies a stored value. It is saved only
        /// once something sets it to a different value.
        /// </summary>
        public bool RSMInitialInstall
        {
            get
            {
                return rsmInitialInstall;
            }
            set
            {
                if (value != rsmInitialInstall)
                {
                    rsmInitialInstall = value;
                    Save();
                }
            }
        }

        /// <summary>
        /// Serializable Dictionary that helps in storing any new rsm configurations in rcconfig
        /// that are added dynamically in new releases without breaking the upgrade flow
        /// </summary>
        [ConfigurationItem()]
        private DictionarySerializable<RSMConfigOptions, string> RSMOptions = new DictionarySerializable<RSMConfigOptions, string>();
        /// <summary>
        /// Returns true only when the option was missing or held a different string, after writing
        /// it and saving. An identical value returns false with no Save. A null dictionary is first
        /// replaced with an empty one, so the lookups below don't fail on it.
        /// </summary>
        public bool SetRSMConfigOption(RSMConfigOptions option, string value)
        {
            if(RSMOptions == null)
            {
                RSMOptions = new DictionarySerializable<RSMConfigOptions, string>();
            }
            
            // Because && binds tighter than ||, the test reads "key present and value differs, or
            // key absent". Example: with option X stored as "1", setting X to "1" returns false,
            // while setting X to "2" or adding a new option Y returns true.
            if (RSMOptions.ContainsKey(option) && RSMOptions[option] != value || !RSMOptions.ContainsKey(option))
            {
                RSMOptions[option] = value;
                Save();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Copies every pair into a new list, so callers get a snapshot that later
        /// SetRSMConfigOption calls don't alter. These options are not folded into the RSM
        /// checksum.
        /// </summary>
        public IEnumerable<KeyValuePair<RSMConfigOptions, string>> GetRSMConfigOptions()
        {
            List<KeyValuePair<RSMConfigOptions, string>> opts = new List<KeyValuePair<RSMConfigOptions, string>>();
            foreach (RSMConfigOptions config in RSMOptions.Keys)
            {
                KeyValuePair<RSMConfigOptions, string> keyValue = new KeyValuePair<RSMConfigOptions, string>(config, RSMOptions[config]);
                opts.Add(keyValue);
            }
            return opts;
        }


        /// <summary>
        /// This will request for tray icon end-user's machine. It requires AutoDetection = false
        /// </summary>
        [ConfigurationItem()]
        private bool rsm_DisplayTrayIcon = false;
        /// <summary>
        /// Defaults to false. A bool's hash code is 1 for true and 0 for false, so turning this on
        /// adds 1 to the RSM checksum.
        /// </summary>
        public bool RSM_DisplayTrayIcon
        {
            get
            {
                return rsm_DisplayTrayIcon;
            }
            set
            {
                if (value != rsm_DisplayTrayIcon)
                {
                    rsm_DisplayTrayIcon = value;
                    Save();
                }
            }
        }


        /// <summary>
        /// Flag to disable Wallpaper on the computer being remote controlled
        /// </summary>
        [ConfigurationItem()]
        private bool rsm_DisableWallpaper = true;
        /// <summary>
        /// Defaults to true, so it contributes 1 to the RSM checksum until it is turned off.
        /// </summary>
        public bool RSM_DisableWallpaper
        {
            get
            {
                return rsm_DisableWallpaper;
            }
            set
            {
                if (value != rsm_DisableWallpaper)
                {
                    rsm_DisableWallpaper = value;
                    Save();
                }
            }
        }


        /// <summary>
        /// Set to false if end-user's permission is not required before connecting. This requires rsm_DisplayTrayIcon = true
        /// </summary>
        [ConfigurationItem()]
        private bool rsm_AskPermissionFromUser = false;
        /// <summary>
        /// Defaults to false and counts in the RSM checksum as 0 or 1.
        /// </summary>
        public bool RSM_AskPermissionFromUser
        {
            get
            {
                return rsm_AskPermissionFromUser;
            }
            set
            {
                if (value != rsm_AskPermissionFromUser)
                {
                    rsm_AskPermissionFromUser = value;
                    Save();
                }
            }
        }

        /// <summary>
        /// Allow RSM to accept connection after warning timeout
        /// </summary>
        [ConfigurationItem()]
        private bool rsm_AllowRCAfterWarningTimeout = false;
        /// <summary>
        /// Defaults to false. It is the first term of ComputeCurrentRSMChecksum, so it is always
        /// counted even when a later term throws.
        /// </summary>
        public bool RSM_AllowRCAfterWarningTimeout
        {
            get
            {
                return rsm_AllowRCAfterWarningTimeout;
            }
            set
            {
                if (value != rsm_AllowRCAfterWarningTimeout)
                {
                    rsm_AllowRCAfterWarningTimeout = value;
                    Save();
                }
            }
        }

        /// <summary>
        /// Display notification when there is an incoming RSM connection
        /// </summary>
        [ConfigurationItem()]
        private bool rsm_DisplayNotification = true;
        /// <summary>
        /// Defaults to true, which adds 1 to the RSM checksum.
        /// </summary>
        public bool RSM_DisplayNotification
        {
            get
            {
                return rsm_DisplayNotification;
            }
            set
            {
                if (value != rsm_DisplayNotification)
                {
                    rsm_DisplayNotification = value;
                    Save();
                }
            }
        }

        [ConfigurationItem()]
        private bool rsm_DoNotAskPermission = false;
        /// <summary>
        /// Defaults to false. It is stored independently of RSM_AskPermissionFromUser; the setter
        /// does not keep the two in step.
        /// </summary>
        public bool RSM_DoNotAskPermission
        {
            get
            {
                return rsm_DoNotAskPermission;
            }
            set
            {
                if (value != rsm_DoNotAskPermission)
                {
                    rsm_DoNotAskPermission = value;
                    Save();
                }
            }
        }

        /// <summary>
        /// Warning text to display on the computer being remote controlled
        /// </summary>
        [ConfigurationItem()]
        private string rsm_WarningText = "";
        /// <summary>
        /// The setter accepts null. A null value makes ComputeCurrentRSMChecksum throw at this term
        /// and return only the eight terms summed before it.
        /// </summary>
        public string RSM_WarningText
        {
            get
            {
                return rsm_WarningText;
            }
            set
            {
                if (value != rsm_WarningText)
                {
                    rsm_WarningText = value;
                    Save();
                }
            }
        }

        [ConfigurationItem()]
        private int rsm_WarningDuration = 10;
        /// <summary>
        /// An int's hash code is the value itself, so the default 10 adds exactly 10 to the RSM
        /// checksum.
        /// </summary>
        public int RSM_WarningDuration
        {
            get
            {
                return rsm_WarningDuration;
            }
            set
            {
                if(value != rsm_WarningDuration)
                {
                    rsm_WarningDuration = value;
                    Save();
                }
            }
        }

        [ConfigurationItem()]
        private int rsm_TargetPort = 2000;
        /// <summary>
        /// Adds its own value to the RSM checksum (2000 by default). The setter saves any int
        /// without a range check.
        /// </summary>
        public int RSM_TargetPort 
        {
            get
            {
                return rsm_TargetPort;
            }
            set
            {
                if (value != rsm_TargetPort)
                {
                    rsm_TargetPort = value;
                    Save();
                }
            }
        }

        /// <summary>
        /// RSM version
        /// </summary>
        [ConfigurationItem()]
        private string rsmVersion = "0.0.0.0";
        public string RSMVersion
        {
            get
            {
                return rsmVersion;
            }
            set
            {
                if(value != rsmVersion)
                {
                    rsmVersion = value;
                    Save();
                }
            }
        }

        [ConfigurationItem()]
        private bool rsm_AutoLogin = false;
        /// <summary>
        /// Defaults to false. It is the tenth term of the RSM checksum, so a null warning text
        /// above it keeps it from being counted.
        /// </summary>
        public bool RSMAutoLogin
        {
            get
            {
                return rsm_AutoLogin;
            }
            set
            {
                if (value != rsm_AutoLogin)
                {
                    rsm_AutoLogin = value;
                    Save();
                }
            }
        }

        [ConfigurationItem()]
        private string rsm_LoginUsername = String.Empty;
        /// <summary>
        /// Kept as plain text, unlike RSMLoginPassword. As the last checksum term, a null value
        /// here drops only this term from ComputeCurrentRSMChecksum.
        /// </summary>
        public string RSMLoginUsername
        {
            get
            {
                return rsm_LoginUsername;
            }
            set
            {
                if (value != rsm_LoginUsername)
                {
                    rsm_LoginUsername = value;
                    Save();
                }
            }
        }

        [ConfigurationItem()]
        private string rsm_LoginPassword = String.Empty;
        public string RSMLoginPassword
        {
            get
            {
                // Each read decrypts the stored Base64 DPAPI blob. An empty stored value reads
                // back as empty, and a value that cannot be decoded or decrypted throws from the
                // getter.
                return Decrypt(rsm_LoginPassword);
            }
            set
            {
                // Compares with the decrypted current value rather than the stored ciphertext, so
                // assigning the same plaintext again neither re-encrypts nor saves. Because the
                // getter runs first, a stored value that fails to decrypt makes this setter throw
                // before anything is written.
                if (value != RSMLoginPassword)
                {
                    // Null or empty input is stored unchanged, since Encrypt passes such values
                    // straight through.
                    rsm_LoginPassword = Encrypt(value);
                    Save();
                }
            }
        }

        /// <summary>
        /// Decrypt string using a hard-coded string
        /// </summary>
        private static string Decrypt(string data)
        {
            // Null and empty pass through untouched, so secrets still at their String.Empty
            // default read back without any decryption.
            if (!String.IsNullOrEmpty(data))
            {
                // Throws FormatException if the stored text is not valid Base64.
                byte[] cipherBytes = Convert.FromBase64String(data);
                // These entropy bytes must be the same string, in the same encoding, as in
                // Encrypt; otherwise Unprotect fails with a CryptographicException.
                byte[] additionalEntropy = Encoding.Default.GetBytes("{ENTROPY-PLACEHOLDER}");

                // LocalMachine scope binds the blob to this computer rather than to one user
                // account, so a copy of the file won't decrypt on another computer.
                byte[] plainBytes = System.Security.Cryptography.ProtectedData.Unprotect(cipherBytes, additionalEntropy, DataProtectionScope.LocalMachine);
                // Encoding.Default is used on both sides. The round trip holds only while
                // protecting and unprotecting use the same default encoding.
                return Encoding.Default.GetString(plainBytes);
            }
            else
            {
                return data;
            }
        }

        /// <summary>
        /// Encrypt string using a hard-coded string
        /// </summary>
        private static string Encrypt(string decryptedString)
        {
            if (!String.IsNullOrEmpty(decryptedString))
            {
                // Converts the text to bytes with Encoding.Default, mirroring the GetString call
                // in Decrypt.
                byte[] plainBytes = Encoding.Default.GetBytes(decryptedString);
                byte[] additionalEntropy = Encoding.Default.GetBytes("{ENTROPY-PLACEHOLDER}");

                byte[] cipherBytes = System.Security.Cryptography.ProtectedData.Protect(plainBytes, additionalEntropy, DataProtectionScope.LocalMachine);
                // Base64 lets the binary blob be kept as an ordinary string value in the
                // configuration file.
                return Convert.ToBase64String(cipherBytes);
            }
            else
            {
                return decryptedString;
            }
        }

        /// <summary>
        /// Returns the checksum of all rsm configurations
        /// Any change in the config values would be detected and applied accordingly
        /// </summary>
        public int ComputeCurrentRSMChecksum()
        {
            // A bool hashes to 1 or 0 and an int to its own value. With the declared defaults, the
            // non-string terms sum to 2013: DisableWallpaper 1 + DisplayNotification 1 +
            // TargetPort 2000 + WarningDuration 10. The three string hashes are added on top of
            // that.
            int checksum = 0;

            // GetHashCode on a null string throws NullReferenceException. The catch then returns
            // the sum of the terms added before that point instead of failing.
            try
            {
                // String hash codes are not guaranteed equal across processes or runtime versions,
                // so the result is meant only for comparison within one process. Under the default
                // unchecked arithmetic the sum can wrap past int.MaxValue; only equality
                // comparisons use it.
                checksum += rsm_AllowRCAfterWarningTimeout.GetHashCode();
                checksum += rsm_AskPermissionFromUser.GetHashCode();
                checksum += rsm_DisableWallpaper.GetHashCode();
                checksum += rsm_DisplayNotification.GetHashCode();
                checksum += rsm_DisplayTrayIcon.GetHashCode();
                checksum += rsm_DoNotAskPermission.GetHashCode();
                checksum += rsm_TargetPort.GetHashCode();
                checksum += rsm_WarningDuration.GetHashCode();
                checksum += rsm_WarningText.GetHashCode();
                checksum += rsm_AutoLogin.GetHashCode();
                // Hashes the stored Base64 ciphertext, not the plaintext, so any change in the
                // stored text counts as a change here.
                checksum += rsm_LoginPassword.GetHashCode();
                checksum += rsm_LoginUsername.GetHashCode();
            }
            catch (Exception)
            {
                //Let's return partial checksum and take care of rsm_* member updates    
            }

            return checksum;
        }

        /// <summary>
        /// Has no ConfigurationItem attribute and starts at 0, so it lives only in memory. After
        /// startup, the first CheckNewRSMConfigAvailable reports a change unless the current sum
        /// happens to be 0.
        /// </summary>
        private int lastRSMConfigChecksum;
        public int LastRSMConfigApplied
        {
            get
            {
                return lastRSMConfigChecksum;
            }
            set
            {
                // Neither validates nor saves. Callers set this to the checksum they have just
                // applied.
                lastRSMConfigChecksum = value;
            }
        }

        /// <summary>
        /// Check if there is a new rsm configuration to be applied and return the new checksum
        /// </summary>
        public bool CheckNewRSMConfigAvailable(out int rsmConfigChecksum)
        {
            // Does not update lastRSMConfigChecksum itself. The caller must assign the out value
            // to LastRSMConfigApplied after applying the settings, or every later call reports the
            // same change again.
            int currentConfig = lastRSMConfigChecksum;
            int newconfig = ComputeCurrentRSMChecksum();

            // Example: last applied is 2013 + h, where h is the string hashes. Turning
            // DisableWallpaper off gives 2012 + h, so the method returns true with 2012 + h in the
            // out parameter.
            if (newconfig != currentConfig)
            {
                rsmConfigChecksum = newconfig;
                return true;
            }
            else
            {
                //No Change
                rsmConfigChecksum = lastRSMConfigChecksum;
                // The out value here is the stored checksum, which equals the freshly computed one
                // in this branch.
                return false;
            }
        }


        /// <summary>
        /// Display VNC tray icon in MSP Anywhere Viewer notification area. Ignored if VNC_AutoDetect_BuiltInVNC is false and VNC_RunPlugin_WinVNC is false 
        /// </summary>
        [ConfigurationItem()]
        private bool vnc_DisplayTrayIcon = true;
        /// <summary>
        /// Defaults to true and adds 1 to ComputeCurrentVNCChecksum.
        /// </summary>
        public bool VNC_DisplayTrayIcon
        {
            get
            {
                return vnc_DisplayTrayIcon;
            }
            set
            {
                if (value != vnc_DisplayTrayIcon)
                {
                    vnc_DisplayTrayIcon = value;
                    Save();
                }
            }
        }

        /// <summary>
        /// If set to Viewer, this will allow the loopback listening socket (RFB Port Number) to be the priority for incoming connections.
        /// If set to Listener then the Listening port (Poll UDP Port Number) will be primary for incoming connections instead.
        /// '' is Default setting (Viewer).
        /// </summary>
        [ConfigurationItem()]
        private string vnc_ConnectPriority = "";
        /// <summary>
        /// Empty by default. The setter compares strings by content, so reassigning an equal string
        /// doesn't save.
        /// </summary>
        public string VNC_ConnectPriority
        {
            get
            {
                return vnc_ConnectPriority;
            }
            set
            {
                if (value != vnc_ConnectPriority)
                {
                    vnc_ConnectPriority = value;
                    Save();
                }
            }
        }

        /// <summary>
        /// Removes the wallpaper as an optimization when new connections arrive. User settings are restored when
        /// connection closes.
        /// </summary>
        [ConfigurationItem()]
        private bool vnc_RemoveWallpaper = true;
        /// <summary>
        /// Defaults to true and adds 1 to the VNC checksum.
        /// </summary>
        public bool VNC_RemoveWallpaper
        {
            get
            {
                return vnc_RemoveWallpaper;
            }
            set
            {
                if (value != vnc_RemoveWallpaper)
                {
                    vnc_RemoveWallpaper = value;
                    Save();
                }
            }
        }

        /// <summary>
        /// Enables the blank monitor optimization.
        /// </summary>
        [ConfigurationItem()]
        private bool vnc_EnableBlankMonitor = false;
        /// <summary>
        /// Defaults to false and adds 0 to the VNC checksum until enabled.
        /// </summary>
        public bool VNC_EnableBlankMonitor
        {
            get
            {
                return vnc_EnableBlankMonitor;
            }
            set
            {
                if (value != vnc_EnableBlankMonitor)
                {
                    vnc_EnableBlankMonitor = value;
                    Save();
                }
            }
        }

        /// <summary>
        /// Set to what action, if any, that VNC should take when all remote VNC sessions have disconnected <br>
        /// Values: none, showBlank, lockSession, logoff
        /// </summary>
        [ConfigurationItem()]
        private string vnc_LockSetting = "";
        /// <summary>
        /// Empty by default. The setter stores any string without checking it against a list of
        /// values.
        /// </summary>
        public string VNC_LockSetting
        {
            get
            {
                return vnc_LockSetting;
            }
            set
            {
                if (value != vnc_LockSetting)
                {
                    vnc_LockSetting = value;
                    Save();
                }
            }
        }

        /// <summary>
        /// TCP Port # to use for localhost ultravnc server. Default value is 5900
        /// </summary>
        [ConfigurationItem()]
        private int vnc_HostPort = 5900;
        /// <summary>
        /// An int hashes to itself, so the default 5900 adds exactly 5900 to
        /// ComputeCurrentVNCChecksum.
        /// </summary>
        public int VNC_HostPort
        {
            get
            {
                return vnc_HostPort;
            }
            set
            {
                if (value != vnc_HostPort)
                {
                    vnc_HostPort = value;
                    Save();
                }
            }
        }


        /// <summary>
        /// Unlike the properties that call Encrypt and Decrypt, this one passes a flag, an entropy
        /// string and a DataProtectionScope through its attribute.
        /// </summary>
        [ConfigurationItem(true, "{VNC-ENTROPY-PLACEHOLDER}", DataProtectionScope.LocalMachine)]
        private string vncPassword = "Password";
        public string VNCPassword
        {
            get
            {
                // Returns the field value as it is held in memory. No Encrypt or Decrypt call is
                // made here, in contrast to RSMLoginPassword, MSPAPassword, MSPAServerUniqueID and
                // MSPASecretKey.
                return vncPassword;
            }
            set
            {
                if (value != vncPassword)
                {
                    vncPassword = value;
                    Save();
                }
            }
        }

       
        /// <summary>
        /// Returns the checksum of all vnc configurations
        /// Any change in the config values would be detected and applied accordingly
        /// </summary>
        public int ComputeCurrentVNCChecksum()
        {
            // Unlike the RSM version, each string field is null-checked and skipped rather than
            // caught, so a null string adds nothing and the remaining terms still count. With the
            // defaults, the non-string terms sum to 0 + 1 + 5900 + 1 = 5902, plus the string
            // hashes.
            int checksum = 0;

            checksum += vnc_EnableBlankMonitor.GetHashCode();
            if (vnc_ConnectPriority != null)
            {
                checksum += vnc_ConnectPriority.GetHashCode();
            }
            checksum += vnc_DisplayTrayIcon.GetHashCode();
            if(vncPassword != null)
            {
                checksum += vncPassword.GetHashCode();
            }
            checksum += vnc_HostPort.GetHashCode();
            if (vnc_LockSetting != null)
            {
                checksum += vnc_LockSetting.GetHashCode();
            }
            checksum += vnc_RemoveWallpaper.GetHashCode();

            return checksum;
        }

        /// <summary>
        /// Memory-only like lastRSMConfigChecksum. Starting at 0, it makes the first
        /// CheckNewVNCConfigAvailable report a change.
        /// </summary>
        private int lastVNCConfigChecksum;
        public int LastVNCConfigApplied
        {
            get
            {
                return lastVNCConfigChecksum;
            }
            set
            {
                lastVNCConfigChecksum = value;
            }
        }

        /// <summary>
        /// Checks if there is a new vnc configuration avaiable and returns the new checksum
        /// </summary>
        public bool CheckNewVNCConfigAvailable(out int vncConfigChecksum)
        {
            // As with the RSM check, the caller must write the out value back through
            // LastVNCConfigApplied once the settings are applied.
            int currentConfig = lastVNCConfigChecksum;
            int newconfig = ComputeCurrentVNCChecksum();

            if (newconfig != currentConfig)
            {
                vncConfigChecksum = newconfig;
                return true;
            }
            else
            {
                //No Change
                vncConfigChecksum = lastVNCConfigChecksum;
                return false;
            }
        }

        /// <summary>
        /// Is Bultin VNC is enabled for use
        /// </summary>
        [ConfigurationItem()]
        private bool vncEnabled;
        /// <summary>
        /// Defaults to false and is not included in ComputeCurrentVNCChecksum.
        /// </summary>
        public bool VNCEnabled
        {
            get
            {
                return vncEnabled;
            }
            set
            {
                if (value != vncEnabled)
                {
                    vncEnabled = value;
                    Save();
                }
            }
        }

        /// <summary>
        /// CAD key status.
        /// </summary>
        [ConfigurationItem()]
        private bool vnc_cntr_alt_del_keyHasBeenFixed = false;
        /// <summary>
        /// Defaults to false. It is not part of the VNC checksum, so changing it never triggers a
        /// VNC re-apply.
        /// </summary>
        public bool VNC_CAD_Fixed
        {
            get
            {
                return vnc_cntr_alt_del_keyHasBeenFixed;
            }
            set
            {
                if (value != vnc_cntr_alt_del_keyHasBeenFixed)
                {
                    vnc_cntr_alt_del_keyHasBeenFixed = value;
                    Save();
                }
            }
        }


        /// <summary>
        /// Is hotfix modules extraction needed
        /// </summary>
        [ConfigurationItem()]
        private bool ntrModulesExtractionNeeded = true;

        /// <summary>
        /// Is hotfix modules extraction has to be done forcefully eg., crash modules has to be replaced with the latest.
        /// </summary>
        public bool NTR_MODULES_EXTRACTION_NEEDED
        {
            // Starts true from its initializer, so it reads as true until a false value is
            // assigned or loaded.
            get
            {
                return ntrModulesExtractionNeeded;
            }
            set
            {
                if (value != ntrModulesExtractionNeeded)
                {
                    ntrModulesExtractionNeeded = value;
                    Save();
                }
            }
        }

        /// <summary>
        /// last modules extracted time
        /// </summary>
        [ConfigurationItem()]
        private DateTime ntrModulesExtractionTime = DateTime.MinValue;
        /// <summary>
        /// DateTime equality compares ticks only and ignores Kind, so assigning the same instant
        /// with a different Kind doesn't save. The MinValue default remains until a time is
        /// assigned.
        /// </summary>
        public DateTime NTR_MODULES_EXTRACTION_TIME
        {
            get
            {
                return ntrModulesExtractionTime;
            }
            set
            {
                if (value != ntrModulesExtractionTime)
                {
                    ntrModulesExtractionTime = value;
                    Save();
                }
            }
        }

        /// <summary>
        /// Checks interval after which hotfix modules should be extracted
        /// </summary>
        [ConfigurationItem()]
        private int ntrModulesExtractionIntervalHr = 24;
        /// <summary>
        /// Defaults to 24. The setter saves any int, including zero or negative values.
        /// </summary>
        public int NTR_MODULES_EXTRACTION_INTERVAL
        {
            get
            {
                return ntrModulesExtractionIntervalHr;
            }
            set
            {
                if (value != ntrModulesExtractionIntervalHr)
                {
                    ntrModulesExtractionIntervalHr = value;
                    Save();
                }
            }
        }

        [ConfigurationItem()]
        private bool mspa_optimize_display = true;
        /// <summary>
        /// Defaults to true. None of the settings from here to the end belong to either checksum.
        /// </summary>
        public bool MSPAOptimizeDisplay
        {
            get
            {
                return mspa_optimize_display;
            }
            set
            {
                if (value != mspa_optimize_display)
                {
                    mspa_optimize_display = value;
                    Save();
                }
            }
        }

        [ConfigurationItem()]
        private bool mspa_disable_advanced_display_opt = false;
        /// <summary>
        /// Defaults to false and is stored independently of MSPAOptimizeDisplay.
        /// </summary>
        public bool MSPADisableAdvancedDisplayOptions
        {
            get
            {
                return mspa_disable_advanced_display_opt;
            }
            set
            {
                if (value != mspa_disable_advanced_display_opt)
                {
                    mspa_disable_advanced_display_opt = value;
                    Save();
                }
            }
        }

        [ConfigurationItem()]
        private bool mspa_limit_cpu_usage = false;
        public bool MSPALimitCPUUsage
        {
            get
            {
                return mspa_limit_cpu_usage;
            }
            set
            {
                if (value != mspa_limit_cpu_usage)
                {
                    mspa_limit_cpu_usage = value;
                    Save();
                }
            }
        }

        [ConfigurationItem()]
        private bool mspa_lock_computer_on_session_end = true;
        /// <summary>
        /// Defaults to true, unlike most of the neighbouring flags.
        /// </summary>
        public bool MSPALockComputerOnSessionEnd
        {
            get
            {
                return mspa_lock_computer_on_session_end;
            }
            set
            {
                if (value != mspa_lock_computer_on_session_end)
                {
                    mspa_lock_computer_on_session_end = value;
                    Save();
                }
            }
        }

        [ConfigurationItem()]
        private bool mspa_allow_rdp_tunnel = false;
        public bool MSPAAllowRDPTunnel
        {
            get
            {
                return mspa_allow_rdp_tunnel;
            }
            set
            {
                if (value != mspa_allow_rdp_tunnel)
                {
                    mspa_allow_rdp_tunnel = value;
                    Save();
                }
            }
        }

        [ConfigurationItem()]
        private bool mspa_allow_tcp_port_fw = false;
        public bool MSPAAllowTCPPortForwarding
        {
            get
            {
                return mspa_allow_tcp_port_fw;
            }
            set
            {
                if (value != mspa_allow_tcp_port_fw)
                {
                    mspa_allow_tcp_port_fw = value;
                    Save();
                }
            }
        }

        [ConfigurationItem()]
        private int mspa_tcp_server_port = 5948;
        /// <summary>
        /// Defaults to 5948. The setter saves any int without a range check.
        /// </summary>
        public int MSPATCPServerPort
        {
            get
            {
                return mspa_tcp_server_port;
            }
            set
            {
                if (value != mspa_tcp_server_port)
                {
                    mspa_tcp_server_port = value;
                    Save();
                }
            }
        }

        [ConfigurationItem()]
        private string mspa_lang = "en";
        /// <summary>
        /// Defaults to "en". The value is compared as an ordinal string.
        /// </summary>
        public string MSPALang
        {
            get
            {
                return mspa_lang;
            }
            set
            {
                if (value != mspa_lang)
                {
                    mspa_lang = value;
                    Save();
                }
            }
        }

        [ConfigurationItem()]
        private string mspa_authentication_method = "none";
        /// <summary>
        /// Defaults to "none". The setter does not check the value against any known methods.
        /// </summary>
        public string MSPAuthenticationMethod
        {
            get
            {
                return mspa_authentication_method;
            }
            set
            {
                if (value != mspa_authentication_method)
                {
                    mspa_authentication_method = value;
                    Save();
                }
            }
        }

        [ConfigurationItem()]
        private string mspa_mspa_passwd = String.Empty;
        public string MSPAPassword
        {
            get
            {
                // Same decrypt-on-read scheme as RSMLoginPassword, so an empty field reads back as
                // empty.
                return Decrypt(mspa_mspa_passwd);
            }
            set
            {
                // Compares with the decrypted current value, so re-assigning the same password
                // doesn't save. An undecryptable stored value makes the setter throw before the
                // write.
                if(value != MSPAPassword)
                {
                    mspa_mspa_passwd = Encrypt(value);
                    Save();
                }
            }
        }

        [ConfigurationItem()]
        private bool mspa_allow_restricted_user_login = false;
        public bool MSPAAllowRestrictedUserLogin
        {
            get
            {
                return mspa_allow_restricted_user_login;
            }
            set
            {
                if( value != mspa_allow_restricted_user_login )
                {
                    mspa_allow_restricted_user_login = value;
                    Save();
                }
            }
        }

        [ConfigurationItem()]
        private bool mspa_allow_empty_passwd = false;
        /// <summary>
        /// Defaults to false. This flag is stored independently of the MSPAPassword value.
        /// </summary>
        public bool MSPAAllowEmptyPassword
        {
            get
            {
                return mspa_allow_empty_passwd;
            }
            set
            {
                if(value != mspa_allow_empty_passwd)
                {
                    mspa_allow_empty_passwd = value;
                    Save();
                }
            }
        }

        [ConfigurationItem()]
        private bool mspa_require_local_user_approval = false;
        public bool MSPARequireLocalUserApproval
        {
            get
            {
                return mspa_require_local_user_approval;
            }
            set
            {
                if (value != mspa_require_local_user_approval)
                {
                    mspa_require_local_user_approval = value;
                    Save();
                }
            }
        }

        [ConfigurationItem()]
        private string mspa_local_user_approval_msg = string.Empty;
        public string MSPALocalUserApprovalMessage
        {
            get
            {
                return mspa_local_user_approval_msg;
            }
            set
            {
                if (value != mspa_local_user_approval_msg)
                {
                    mspa_local_user_approval_msg = value;
                    Save();
                }
            }
        }

        [ConfigurationItem()]
        private int mspa_local_user_approval_timeout = 0;
        /// <summary>
        /// Defaults to 0. The setter accepts any int.
        /// </summary>
        public int MSPALocalUserApprovalTimeout
        {
            get
            {
                return mspa_local_user_approval_timeout;
            }
            set
            {
                if (value != mspa_local_user_approval_timeout)
                {
                    mspa_local_user_approval_timeout = value;
                    Save();
                }
            }
        }

        [ConfigurationItem()]
        private string mspa_action_after_user_approval_timeout = String.Empty;
        public string MSPAActionAfterUserApprovalTimeout
        {
            get
            {
                return mspa_action_after_user_approval_timeout;
            }
            set
            {
                if (value != mspa_action_after_user_approval_timeout)
                {
                    mspa_action_after_user_approval_timeout = value;
                    Save();
                }
            }
        }

        [ConfigurationItem()]
        private string mspa_server_unique_id = String.Empty;
        public string MSPAServerUniqueID
        {
            get
            {
                // Stored encrypted like the passwords, so every read runs Decrypt.
                return Decrypt(mspa_server_unique_id);
            }
            set
            {
                if (value != MSPAServerUniqueID)
                {
                    mspa_server_unique_id = Encrypt(value);
                    Save();
                }
            }
        }

        [ConfigurationItem()]
        private string mspa_secret_key = String.Empty;
        public string MSPASecretKey
        {
            get
            {
                // Each read decrypts. Each changed write re-encrypts with the same fixed entropy
                // string and then saves.
                return Decrypt(mspa_secret_key);
            }
            set
            {
                if (value != MSPASecretKey)
                {
                    mspa_secret_key = Encrypt(value);
                    Save();
                }
            }
        }

        [ConfigurationItem()]
        private System.Version mspa_version = new Version();
        public System.Version MSPAVersion
        {
            get
            {
                return mspa_version;
            }
            set
            {
                // Version overloads != to compare Major, Minor, Build and Revision by value and to
                // handle null. An equal version therefore doesn't save, while null against the 0.0
                // default does.
                if (value != mspa_version)
                {
                    mspa_version = value;
                    Save();
                }
            }
        }

        [ConfigurationItem()]
        private bool mspa_autoreinstall = true;
        /// <summary>
        /// Defaults to true.
        /// </summary>
        public bool MSPAAutoReinstall
        {
            get
            {
                return mspa_autoreinstall;
            }
            set
            {
                if(mspa_autoreinstall != value)
                {
                    mspa_autoreinstall = value;
                    Save();
                }
            }
        }

        [ConfigurationItem()]
        private int maps_install_check_intervall = 60000;
        /// <summary>
        /// Defaults to 60000 unless Load supplies a value. The setter saves any int without a range
        /// check.
        /// </summary>
        public int MSPAInstallCheckIntervall
        {
            get
            {
                return maps_install_check_intervall;
            }
            set
            {
                if (maps_install_check_intervall != value)
                {
                    maps_install_check_intervall = value;
                    Save();
                }
            }
        }

    }
}
