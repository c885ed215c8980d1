using System;
using System.IO;
using System.Text;

namespace dradaria.agent.framework.util
{
    public static partial class Utility
    {
        /// <summary>The install folder (the parent of the bin folder), without a trailing separator.</summary>
        public static string ApplianceBaseDirectory
        {
            get { return new DirectoryInfo(GetBinFolder()).Parent.FullName; }
        }


        public static void CreateDirectoriesAsNeeded(string path)
        {
            Directory.CreateDirectory(path);
        }

        public static string ReplaceNullStringWithEmptyString(string text)
        {
            return text ?? string.Empty;
        }
    }
}
