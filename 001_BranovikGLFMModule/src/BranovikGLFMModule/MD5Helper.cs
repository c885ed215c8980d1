/*
 * Hashes a string with MD5, returning the 16-byte digest as 32 uppercase hex characters.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace dradaria.agent.module.glfm
{
    class MD5Helper
    {
        public static string encodeString(string original_string)
        {
            Byte[] original_bytes;
            Byte[] encodeed_bytes;

            MD5 md5 = new MD5CryptoServiceProvider();
            // Encoding.Default varies by platform, so non-ASCII text may hash differently
            // elsewhere.
            original_bytes = System.Text.Encoding.Default.GetBytes(original_string);
            encodeed_bytes = md5.ComputeHash(original_bytes);
            string md5_encode = BitConverter.ToString(encodeed_bytes).Replace("-", "");
            return md5_encode;
        }
    }
}
