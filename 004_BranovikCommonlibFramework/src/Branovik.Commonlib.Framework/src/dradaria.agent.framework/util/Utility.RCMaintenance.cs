using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;

namespace dradaria.agent.framework.util
{
    public static partial class Utility
    {
        /// <summary>The agent's version (the version of the running service, or of this framework).</summary>
        public static string GetAssemblyVersion()
        {
            Assembly assembly = Assembly.GetEntryAssembly() ?? typeof(Utility).Assembly;
            return assembly.GetName().Version.ToString();
        }

        /// <summary>The folder of the MSP Anywhere agent's configuration and updates, in the install's config folder.</summary>
        public static string GetMSPAConfigFolder()
        {
            return Path.Combine(GetConfigFolder(), "MSPA");
        }

        /// <summary>Where the MSP Anywhere agent installs itself (Program Files (x86)\BeAnywhere Support Express\GetSupportService).</summary>
        public static string GetMSPAInstallFolder()
        {
            string programFiles = Environment.GetEnvironmentVariable("ProgramFiles(x86)");
            if (string.IsNullOrEmpty(programFiles)) programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            return Path.Combine(programFiles, "BeAnywhere Support Express", "GetSupportService");
        }

        /// <summary>The service pack number of Windows ("Service Pack 3" gives 3), 0 when there is none.</summary>
        public static int GetServicePackNumber()
        {
            Match match = Regex.Match(Environment.OSVersion.ServicePack ?? "", @"\d+");
            return match.Success ? int.Parse(match.Value) : 0;
        }

        /// <summary>Waits up to the given seconds until the file can be opened exclusively (or is gone).</summary>
        public static bool WaitFileReleased(string path, int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (true)
            {
                try
                {
                    if (!File.Exists(path)) return true;
                    using (File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) return true;
                }
                catch (IOException)
                {
                    if (DateTime.Now >= end) return false;
                    Thread.Sleep(1000);
                }
            }
        }
    }
}
