/*
 * Computes MD5 digests and returns them as lowercase hex strings, either from raw bytes or from
 * Base64 text decoded first.
 */
using System;
using System.Security.Cryptography;

namespace ZenreTec.Plugin.Utils
{
    public static class FileUtils
    {
        public static string CalculateMd5FromBase64(string base64String)
        {
            // Convert.FromBase64String throws FormatException on input that is not valid Base64.
            return CalculateMd5(Convert.FromBase64String(base64String));
        }

        public static string CalculateMd5(byte[] payload)
        {
            using (var md5 = MD5.Create())
            {
                // BitConverter output such as "AB-CD-.." becomes "abcd..", which gives 32 hex
                // characters for the 16-byte digest.
                return BitConverter.ToString(md5.ComputeHash(payload)).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
