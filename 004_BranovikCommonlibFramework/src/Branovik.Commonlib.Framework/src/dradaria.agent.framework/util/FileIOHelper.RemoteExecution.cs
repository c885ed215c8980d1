using System.IO;

namespace dradaria.agent.framework.util
{
    public partial class FileIOHelper
    {
        public static bool FileExists(WNetConnection connection, string filePath)
        {
            EnsureConnected(connection);
            return File.Exists(filePath);
        }

        public static void CreateDiretory(WNetConnection connection, string directory)
        {
            EnsureConnected(connection);
            Directory.CreateDirectory(directory);
        }

        public static void DeleteDirectory(WNetConnection connection, string directory)
        {
            EnsureConnected(connection);
            if (Directory.Exists(directory)) Directory.Delete(directory, true);
        }

        public static void Delete(WNetConnection connection, string filePath)
        {
            EnsureConnected(connection);
            Delete(filePath, null);
        }

        /// <summary>Copies a file from a network share (the connection is to the share) to a local path.</summary>
        public static void CopyFromShare(WNetConnection connection, string sourceFile, string targetFile)
        {
            EnsureConnected(connection);
            File.Copy(sourceFile, targetFile, true);
        }

        /// <summary>Copies and, when asked, marks the copy read-only.</summary>
        public static void Copy(WNetConnection connection, string sourceFile, string targetFile, bool readOnly)
        {
            Copy(connection, sourceFile, targetFile);
            if (readOnly) File.SetAttributes(targetFile, File.GetAttributes(targetFile) | FileAttributes.ReadOnly);
        }
    }
}
