using System;
using System.IO;
using System.Security.Cryptography;

namespace Hashing
{
    /// <summary>
    /// Each method returns the file's digest as uppercase hex, or null if reading or hashing
    /// throws. The whole file is read into memory before hashing.
    /// </summary>
    internal class FileHasher
    {
        public static string ComputeMd5(string filePath)
        {
            string hash = null;

            try
            {
                using MD5 md5 = MD5.Create();

                byte[] inputBytes = File.ReadAllBytes(filePath);

                hash = SelbeRia.Crypto.BytesToHexString(md5.ComputeHash(inputBytes)).ToUpper();
            }
            catch
            {
            }

            return hash;
        }

        public static string ComputeSha256(string filePath)
        {
            string hash = null;

            try
            {
                using SHA256 sha256 = SHA256.Create();

                byte[] inputBytes = File.ReadAllBytes(filePath);

                hash = SelbeRia.Crypto.BytesToHexString(sha256.ComputeHash(inputBytes)).ToUpper();
            }
            catch
            {
            }

            return hash;
        }

        public static string ComputeSha1(string filePath)
        {
            string hash = null;

            try
            {
                using SHA1 sha1 = SHA1.Create();

                byte[] inputBytes = File.ReadAllBytes(filePath);

                hash = SelbeRia.Crypto.BytesToHexString(sha1.ComputeHash(inputBytes)).ToUpper();
            }
            catch
            {
            }

            return hash;
        }
    }
}
