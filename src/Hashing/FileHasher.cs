using System;
using System.IO;
using System.Security.Cryptography;

namespace Hashing
{
    internal class FileHasher
    {
        public static string ComputeMd5(string filePath)
        {
            string text = null;

            try
            {
                using MD5 mD = MD5.Create();

                byte[] inputBytes = File.ReadAllBytes(filePath);

                text = SelbeRia.Crypto.BytesToHexString(mD.ComputeHash(inputBytes)).ToUpper();
            }
            catch
            {
            }

            return text;
        }

        public static string ComputeSha256(string filePath)
        {
            string text = null;

            try
            {
                using SHA256 mD = SHA256.Create();

                byte[] inputBytes = File.ReadAllBytes(filePath);

                text = SelbeRia.Crypto.BytesToHexString(mD.ComputeHash(inputBytes)).ToUpper();
            }
            catch
            {
            }

            return text;
        }

        public static string ComputeSha1(string filePath)
        {
            string text = null;

            try
            {
                using SHA1 mD = SHA1.Create();

                byte[] inputBytes = File.ReadAllBytes(filePath);

                text = SelbeRia.Crypto.BytesToHexString(mD.ComputeHash(inputBytes)).ToUpper();
            }
            catch
            {
            }

            return text;
        }
    }
}
