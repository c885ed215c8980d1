using System;
using System.Collections;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;

namespace dradaria.agent.framework.util
{
    /// <summary>Small helpers shared by the controller: folders, logging of objects, parsing.</summary>
    public static partial class Utility
    {
        /// <summary>Config types that the server may push on demand; they need no GetConfig.</summary>
        public enum OnDemandConfigType
        {
            LogUpload,
            TakeScreenshot,
            RefreshAssets
        }

        private static string InstallFolder(string name)
        {
            string folder = Path.GetFullPath(Path.Combine(GetBinFolder(), "..", name));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static string GetConfigFolder() { return InstallFolder("config"); }

        /// <summary>Deletes the metadata file of the generic files cache, so that it is built again; returns its path.</summary>
        public static string DeleteSISGenericFilesMetaFile()
        {
            string path = Path.Combine(Path.Combine(GetCacheFolder(), "GenericFiles"), "GenericFiles.meta");
            if (File.Exists(path)) File.Delete(path);
            return path;
        }

        /// <summary>Parses a decimal written with either '.' or ',' as the separator; null when it is not a number.</summary>
        public static decimal? LocalizedDecimalTryParse(string text, IAgentLog logger)
        {
            if (string.IsNullOrEmpty(text)) return null;
            decimal value;
            if (decimal.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out value)) return value;
            if (decimal.TryParse(text, NumberStyles.Any, CultureInfo.CurrentCulture, out value)) return value;
            if (decimal.TryParse(text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out value)) return value;
            if (logger != null && logger.IsWarnEnabled) logger.WarnFormat("Not a decimal value: {0}", text);
            return null;
        }

        public static string Base64DecodeUTF8(string encoded)
        {
            if (string.IsNullOrEmpty(encoded)) return encoded;
            return Encoding.UTF8.GetString(Convert.FromBase64String(encoded));
        }

        public static DateTime GetSystemStartupTime(IAgentLog logger)
        {
            return DateTime.Now - TimeSpan.FromMilliseconds(Environment.TickCount & int.MaxValue);
        }
    }
}
