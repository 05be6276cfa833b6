/*
 * Hashes a license key's UTF-8 bytes with MD5 and returns the digest as Base64 text.
 */
using System;
using System.Security.Cryptography;
using System.Text;
namespace Oblatix.ManicTime.Server.Licensing
{
    public static class LicenseKeyHashGenerator
    {
        public static string GenerateHash(string licenseKey)
        {
            return Convert.ToBase64String(HashAlgorithm.ComputeHash(
                Encoding.UTF8.GetBytes(licenseKey)));
        }

        /// <summary>
        /// A single instance is created once and shared by every call.
        /// </summary>
        private static readonly HashAlgorithm HashAlgorithm = MD5.Create();
    }
}
