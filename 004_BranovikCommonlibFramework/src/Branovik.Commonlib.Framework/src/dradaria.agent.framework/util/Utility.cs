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

        private static readonly string[] SecretKeyParts = { "password", "passwd", "pwd", "secret", "token", "credential" };

        public static string GetBinFolder()
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        private static string InstallFolder(string name)
        {
            string folder = Path.GetFullPath(Path.Combine(GetBinFolder(), "..", name));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static string GetConfigFolder() { return InstallFolder("config"); }

        public static string GetCacheFolder() { return InstallFolder("cache"); }

        /// <summary>Deletes the metadata file of the generic files cache, so that it is built again; returns its path.</summary>
        public static string DeleteSISGenericFilesMetaFile()
        {
            string path = Path.Combine(Path.Combine(GetCacheFolder(), "GenericFiles"), "GenericFiles.meta");
            if (File.Exists(path)) File.Delete(path);
            return path;
        }

        /// <summary>The value as it may be written to a log: stars for keys that name a secret.</summary>
        public static object ParamObfuscator(IAgentLog logger, object key, object value)
        {
            string name = key == null ? "" : key.ToString().ToLowerInvariant();
            foreach (string part in SecretKeyParts)
            {
                if (name.Contains(part))
                {
                    return value == null ? null : new string('*', value.ToString().Length);
                }
            }
            return value;
        }

        /// <summary>Writes an object's public properties (or a collection's items) to the log at debug level.</summary>
        public static void LogObjectVerbosely(object obj, IAgentLog logger)
        {
            if (logger == null || !logger.IsDebugEnabled) return;
            if (obj == null)
            {
                logger.Debug("(null)");
                return;
            }
            if (obj is IEnumerable && !(obj is string))
            {
                foreach (object item in (IEnumerable)obj) LogObjectVerbosely(item, logger);
                return;
            }
            StringBuilder sb = new StringBuilder(obj.GetType().Name).Append(':');
            foreach (var property in obj.GetType().GetProperties())
            {
                if (property.GetIndexParameters().Length > 0) continue;
                object value;
                try { value = property.GetValue(obj, null); }
                catch (Exception e) { value = e.GetType().Name; }
                sb.AppendFormat(" {0}={1}", property.Name, ParamObfuscator(logger, property.Name, value));
            }
            logger.Debug(sb.ToString());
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

    public static partial class NLocalMsg
    {
        /// <summary>The message for an error code (or a plain message), as an exception text.</summary>
        public static string Get_Exception_String(string code, int category = 0)
        {
            return code;
        }
    }
}
