using System.IO;

namespace dradaria.agent.framework.util
{
    public partial class FileIOHelper
    {
        /// <summary>Copies one file, through the connection's share when one is given.</summary>
        public static void CopySimple(WNetConnection connection, string sourceFile, string targetFile, bool overwrite)
        {
            EnsureConnected(connection);
            File.Copy(sourceFile, targetFile, overwrite);
        }
    }
}
