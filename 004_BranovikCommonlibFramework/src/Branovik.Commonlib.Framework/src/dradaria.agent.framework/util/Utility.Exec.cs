using System;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace dradaria.agent.framework.util
{
    public static partial class Utility
    {
        private const string CacheDirectoryName = "cache";
        private const string ObfuscatedValue = "********";

        /// <summary>True when the host (name or address) is this machine.</summary>
        public static bool IsLocalHost(string host)
        {
            if (string.IsNullOrEmpty(host))
            {
                return false;
            }

            host = host.Trim();
            if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(host, Environment.MachineName, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(host, Dns.GetHostName(), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            try
            {
                IPAddress[] hostAddresses = Dns.GetHostAddresses(host);
                foreach (IPAddress hostAddress in hostAddresses)
                {
                    if (IPAddress.IsLoopback(hostAddress))
                    {
                        return true;
                    }
                }

                foreach (NetworkInterface networkInterface in NetworkInterface.GetAllNetworkInterfaces())
                {
                    foreach (UnicastIPAddressInformation address in networkInterface.GetIPProperties().UnicastAddresses)
                    {
                        foreach (IPAddress hostAddress in hostAddresses)
                        {
                            if (hostAddress.Equals(address.Address))
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            catch (SocketException)
            {
                // the name does not resolve: not this machine
            }
            catch (NetworkInformationException)
            {
            }

            return false;
        }

        /// <summary>The folder the service runs from.</summary>
        public static string GetBinFolder()
        {
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        /// <summary>The agent's cache folder (next to the bin folder), created when missing.</summary>
        public static string GetCacheFolder()
        {
            DirectoryInfo binFolder = new DirectoryInfo(GetBinFolder());
            string cacheFolder = Path.Combine(binFolder.Parent.FullName, CacheDirectoryName);
            Directory.CreateDirectory(cacheFolder);
            return cacheFolder;
        }

        public static bool Is64BitWindows()
        {
            return Environment.Is64BitOperatingSystem;
        }

        /// <summary>Wraps a value in double quotes, doubling the quotes inside it.</summary>
        public static string SQLQuote(string value)
        {
            return "\"" + (value ?? string.Empty).Replace("\"", "\"\"") + "\"";
        }

        /// <summary>Splits DOMAIN\user; a plain name gets the local machine ("."), a UPN (user@domain) an empty domain.</summary>
        public static void SplitUserNameIfRequired(string userName, out string domain, out string userNameOnly)
        {
            int separator = userName.IndexOf('\\');
            if (separator >= 0)
            {
                domain = userName.Substring(0, separator);
                userNameOnly = userName.Substring(separator + 1);
            }
            else if (userName.Contains("@"))
            {
                domain = string.Empty;
                userNameOnly = userName;
            }
            else
            {
                domain = ".";
                userNameOnly = userName;
            }
        }

        /// <summary>Writes every public member of the object (recursively) to the debug log.</summary>
        public static void LogObjectVerbosely(object value, IAgentLog logger)
        {
            if (logger.IsDebugEnabled)
            {
                logger.Debug(ObjectPrinter.PrintObjectValues(value, null));
            }
        }

        /// <summary>The value to show in a log for a parameter: hidden when the key names a secret.</summary>
        public static object ParamObfuscator(IAgentLog logger, object key, object value)
        {
            string keyName = key == null ? string.Empty : key.ToString().ToLowerInvariant();
            if (keyName.Contains("password") || keyName.Contains("pwd") || keyName.Contains("passphrase") ||
                keyName.Contains("secret") || keyName.Contains("privatekey"))
            {
                return ObfuscatedValue;
            }

            return value ?? string.Empty;
        }
    }
}
