using System.Diagnostics;
using System.IO;

namespace dradaria.agent.framework.util
{
    /// <summary>
    /// File operations on local paths and on administrative shares of remote machines (\\host\ADMIN$\...);
    /// for a share, the caller's WNetConnection is (re)connected first so the path is reachable.
    /// </summary>
    public partial class FileIOHelper
    {
        public static void Copy(WNetConnection connection, string sourceFile, string targetFile)
        {
            EnsureConnected(connection);
            File.Copy(sourceFile, targetFile, true);
        }

        /// <summary>Copies an execution's result file (output or exit code) from where the launcher left it.</summary>
        public static void CopyGVResultsFile(WNetConnection connection, string sourceFile, string targetFile, bool overwrite)
        {
            EnsureConnected(connection);
            File.Copy(sourceFile, targetFile, overwrite);
        }

        public static bool DirectoryExists(WNetConnection connection, string directory)
        {
            EnsureConnected(connection);
            return Directory.Exists(directory);
        }

        public static void Delete(string filePath, IAgentLog logger)
        {
            if (File.Exists(filePath))
            {
                File.SetAttributes(filePath, FileAttributes.Normal);
                File.Delete(filePath);
                if (logger != null && logger.IsDebugEnabled)
                {
                    logger.DebugFormat("FileIOHelper: deleted {0}", filePath);
                }
            }
        }

        public void DeleteFile(string filePath, IAgentLog logger)
        {
            Delete(filePath, logger);
        }

        /// <summary>The file version of a DLL or EXE, or null when the file is missing or has no version.</summary>
        public static string FileVersion(string filePath)
        {
            if (!File.Exists(filePath))
            {
                return null;
            }
            return FileVersionInfo.GetVersionInfo(filePath).FileVersion;
        }

        private static void EnsureConnected(WNetConnection connection)
        {
            if (connection != null)
            {
                connection.Connect();
            }
        }
    }
}
