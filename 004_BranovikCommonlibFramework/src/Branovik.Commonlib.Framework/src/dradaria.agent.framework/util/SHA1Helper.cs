using System;
using System.IO;
using System.Security.Cryptography;

namespace dradaria.agent.framework.util
{
    /// <summary>SHA1 digests of files, as the server publishes them for downloads.</summary>
    public static class SHA1Helper
    {
        /// <summary>
        /// The SHA1 of the file as hex pairs separated by '-' (BitConverter form),
        /// or null when the file cannot be read (typically because it is in use).
        /// </summary>
        public static string encodeFile(string filePath, IAgentLog logger)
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
                if (logger != null && logger.IsDebugEnabled)
                {
                    logger.DebugFormat("SHA1Helper.encodeFile: cannot read {0}: {1}", filePath, e.Message);
                }
                return null;
            }
        }

        /// <summary>True when the file's SHA1 matches the expected digest (case and '-' separators ignored).</summary>
        public static bool VerifySha1(string filePath, string expectedDigest, IAgentLog logger)
        {
            string digest = encodeFile(filePath, logger);
            if (digest == null || expectedDigest == null)
            {
                if (logger != null && logger.IsErrorEnabled)
                {
                    logger.ErrorFormat("SHA1Helper.VerifySha1: no digest to compare for {0}", filePath);
                }
                return false;
            }

            bool matches = string.Equals(digest.Replace("-", ""), expectedDigest.Replace("-", "").Trim(), StringComparison.OrdinalIgnoreCase);
            if (!matches && logger != null && logger.IsErrorEnabled)
            {
                logger.ErrorFormat("SHA1Helper.VerifySha1: digest mismatch for {0}: file {1}, expected {2}", filePath, digest, expectedDigest);
            }
            return matches;
        }
    }
}
