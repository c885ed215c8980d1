using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using dradaria.agent.framework;
using dradaria.agent.framework.util;
using log4net;

namespace RemoteControl
{
    /// <summary>The agent's control of the local UltraVNC server: its service, its ultravnc.ini settings and its port.</summary>
    public class VNCInterface
    {
        public const string SERVICE_NAME = "uvnc_service";
        public const string SETUP_PROCESS_NAME = "VNCSetup";
        private const string ADMIN_SECTION = "admin";
        private const string ULTRA_SECTION = "ultravnc";
        // UltraVNC keeps its password DES-encrypted with this fixed key (as the VNC authentication of RFB does)
        private static readonly byte[] VNC_KEY = { 23, 82, 107, 6, 35, 78, 88, 7 };
        private static readonly TimeSpan SERVICE_TIMEOUT = TimeSpan.FromMinutes(1);
        private static readonly AgentLog logger = new AgentLog(LogManager.GetLogger(typeof(VNCInterface)));

        /// <summary>ultravnc.ini of the UltraVNC installed under Program Files.</summary>
        public static string IniFilePath
        {
            get { return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), @"uvnc bvba\UltraVNC"), "ultravnc.ini"); }
        }

        public static bool IsKickRDPEnabled()
        {
            return new INIFileHelper(IniFilePath).ReadValue(ADMIN_SECTION, "kickrdp") == "1";
        }

        /// <summary>kickrdp=1 lets UltraVNC take the console session from an RDP session.</summary>
        public static void SetKickRDP(bool enabled)
        {
            new INIFileHelper(IniFilePath).WriteValue(ADMIN_SECTION, "kickrdp", enabled ? "1" : "0");
        }

        /// <summary>Writes the password (first 8 characters, as VNC uses) encrypted in UltraVNC's form.</summary>
        public static void SetPassword(string password)
        {
            byte[] plain = new byte[8];
            Encoding.ASCII.GetBytes(password ?? string.Empty, 0, Math.Min(8, (password ?? string.Empty).Length), plain, 0);
            byte[] encrypted;
            using (var des = DES.Create())
            {
                des.Mode = CipherMode.ECB;
                des.Padding = PaddingMode.None;
                des.Key = VNC_KEY;
                using (ICryptoTransform encryptor = des.CreateEncryptor())
                    encrypted = encryptor.TransformFinalBlock(plain, 0, plain.Length);
            }
            string hex = BitConverter.ToString(encrypted).Replace("-", "") + "00";
            new INIFileHelper(IniFilePath).WriteValue(ULTRA_SECTION, "passwd", hex);
        }

        public static void StopService()
        {
            ServiceUtil.StopService(SERVICE_NAME, true, SERVICE_TIMEOUT);
        }

        public static void StartService()
        {
            ServiceUtil.StartService(SERVICE_NAME, true, SERVICE_TIMEOUT);
        }

        /// <summary>True when the VNC server answers on the port with the RFB greeting (one retry after 5 s).</summary>
        public static bool CheckConnectivity(int port)
        {
            if (RCUtil.TestAvailablility(port, "RFB")) return true;
            System.Threading.Thread.Sleep(5000);
            return RCUtil.TestAvailablility(port, "RFB");
        }

        /// <summary>Ends running VNC installers so that a new one can run.</summary>
        public static void KillSetupProcesses()
        {
            foreach (Process process in Process.GetProcessesByName(SETUP_PROCESS_NAME))
            {
                try { process.Kill(); }
                catch (Exception ex) { if (logger.IsWarnEnabled) logger.Warn("Could not end " + SETUP_PROCESS_NAME, ex); }
            }
        }
        /// <summary>Writes RCConfig's VNC settings into ultravnc.ini (password, port, tray icon, wallpaper, blanking,
        /// connect priority, lock setting) and restarts the VNC service to take them.</summary>
        public void ConfigureVNC()
        {
            RCConfig config = RCConfig.Instance;
            INIFileHelper ini = new INIFileHelper(IniFilePath);
            SetPassword(config.VNCPassword);
            ini.WriteValue(ADMIN_SECTION, "PortNumber", config.VNC_HostPort.ToString());
            ini.WriteValue(ADMIN_SECTION, "DisableTrayIcon", config.VNC_DisplayTrayIcon ? "0" : "1");
            ini.WriteValue(ADMIN_SECTION, "RemoveWallpaper", config.VNC_RemoveWallpaper ? "1" : "0");
            ini.WriteValue(ADMIN_SECTION, "BlankMonitorEnabled", config.VNC_EnableBlankMonitor ? "1" : "0");
            ini.WriteValue(ADMIN_SECTION, "ConnectPriority", config.VNC_ConnectPriority ?? "0");
            ini.WriteValue(ADMIN_SECTION, "LockSetting", config.VNC_LockSetting ?? "0");
            StopService();
            StartService();
        }
    }
}
