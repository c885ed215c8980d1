using System;
using System.IO;
using System.Security.Cryptography;

namespace dradaria.agent.framework
{
    /// <summary>SHA1 digests of files, as the server gives them for downloads.</summary>
    public static class SHA1Helper
    {
        /// <returns>the file's SHA1 as hex pairs joined by '-' (e.g. "0A-1B-..."), or null when the file cannot be read</returns>
        public static string encodeFile(string filePath, AgentLog logger)
        {
            try
            {
                using (FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (SHA1 sha1 = SHA1.Create())
                {
                    return BitConverter.ToString(sha1.ComputeHash(stream));
                }
            }
            catch (IOException e)
            {
                if (logger != null && logger.IsWarnEnabled)
                {
                    logger.WarnFormat("SHA1 of {0} not computed: {1}", filePath, e.Message);
                }
                return null;
            }
        }

        /// <returns>true when the file's SHA1 equals the digest (hex, any case, '-' separators ignored)</returns>
        public static bool VerifySha1(string filePath, string digest, AgentLog logger)
        {
            string fileDigest = encodeFile(filePath, logger);
            bool match = fileDigest != null && !string.IsNullOrEmpty(digest)
                         && string.Equals(fileDigest.Replace("-", ""), digest.Replace("-", ""), StringComparison.OrdinalIgnoreCase);
            if (!match && logger != null && logger.IsErrorEnabled)
            {
                logger.ErrorFormat("SHA1 mismatch for {0}: file {1}, expected {2}", filePath, fileDigest, digest);
            }
            return match;
        }
    }
}
