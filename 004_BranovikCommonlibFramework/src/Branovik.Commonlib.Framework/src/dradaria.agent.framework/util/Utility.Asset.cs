using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Management;
using System.Text;

namespace dradaria.agent.framework.util
{
    public static partial class Utility
    {
        /// <summary>The form the server takes dates in.</summary>
        private const string ServerTimeFormat = "yyyy-MM-dd HH:mm:ss";

        public static string FormatTimeString(DateTime time)
        {
            return time.ToString(ServerTimeFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>A WMI date (yyyyMMddHHmmss.ffffff+zzz) or a registry date (yyyyMMdd) in the server's form;
        /// null when the text is neither.</summary>
        public static string FormatTimeString(string time)
        {
            if (string.IsNullOrEmpty(time)) return null;
            time = time.Trim();
            DateTime parsed;
            if (time.Length >= 21 && time[14] == '.')
            {
                try
                {
                    return FormatTimeString(ManagementDateTimeConverter.ToDateTime(time));
                }
                catch (ArgumentOutOfRangeException)
                {
                    return null;
                }
            }
            if (DateTime.TryParseExact(time, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed))
            {
                return FormatTimeString(parsed);
            }
            return null;
        }

        public static string Base64Encode(string text)
        {
            return Convert.ToBase64String(Encoding.Default.GetBytes(text ?? ""));
        }

        public static string Base64EncodeUTF8(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text ?? ""));
        }

        /// <summary>The text of a job property, or null when the job does not give it.</summary>
        public static string ExtractParameter(Hashtable properties, string name)
        {
            return properties != null && properties.ContainsKey(name) && properties[name] != null ? properties[name].ToString() : null;
        }

        /// <summary>The install's folder for temporary files (beside bin), made when missing.</summary>
        public static string GetTempFolder()
        {
            return InstallFolder("temp");
        }

        /// <summary>Copies the N-central asset tag file (NcentralAsset.xml, in the folder above the install) into
        /// the Windows temp folder, where discovery from other machines reads it through ADMIN$\Temp.</summary>
        public static bool CopyAssetTagToWindowsTemp(IAgentLog logger)
        {
            try
            {
                string windows = Environment.GetEnvironmentVariable("windir");
                string source = Path.GetFullPath(Path.Combine(GetBinFolder(), "..", "..", "NcentralAsset.xml"));
                if (string.IsNullOrEmpty(windows) || !File.Exists(source))
                {
                    if (logger.IsDebugEnabled) logger.DebugFormat("CopyAssetTagToWindowsTemp: no Windows folder or no tag file {0}", source);
                    return false;
                }
                string target = Path.Combine(windows, "Temp", "NcentralAsset.xml");
                if (!File.Exists(target) || File.ReadAllText(target) != File.ReadAllText(source))
                {
                    File.Copy(source, target, true);
                }
                return true;
            }
            catch (Exception e)
            {
                if (logger.IsErrorEnabled) logger.ErrorFormat("CopyAssetTagToWindowsTemp: {0}", e.Message);
                return false;
            }
        }
    }
}
