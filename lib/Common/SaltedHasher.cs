using System;
using System.Security.Cryptography;
using System.Text;

namespace Common
{
    /// <summary>Hashes a secret (a password) with a salt before it leaves the device.</summary>
    public static class SaltedHasher
    {
        //---------------------------------------------------------------------------------------------
        /// <summary>The base64 of the SHA-256 of the salt followed by the value, both as UTF-8.</summary>
        public static string GetHash(string value, string salt)
        {
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }
            using (var sha256 = SHA256.Create())
            {
                return Convert.ToBase64String(sha256.ComputeHash(Encoding.UTF8.GetBytes((salt ?? string.Empty) + value)));
            }
        }
    }
}
