using System;
using System.Security.Cryptography;
using System.Text;

namespace BelmeRel
{
    /// <summary>
    /// A class that contains security functions that are to used throughout the program
    /// </summary>
    public static class Security
    {
        /// <summary>
        /// Creates a SHA512 hash of the values supplied to it
        /// </summary>
        /// <param name="Password">The Input value, this is what will be hashed</param>
        /// <param name="Salt">The salt you wish to use in the hashing</param>
        /// <returns>A SHA512 hash of the Input value and the salt</returns>
        public static string CreateSHAHash(string Password, string Salt)
        {
            SHA512Managed SHA = new SHA512Managed();
            // The salt is appended after the password before UTF-8 encoding, so a stored hash only
            // matches when the same order and salt are used.
            byte[] SaltedHash = Encoding.UTF8.GetBytes(Password + Salt);
            byte[] Hashed = SHA.ComputeHash(SaltedHash);
            SHA.Clear();//Clearing the memory
            // The 64-byte SHA512 digest always becomes an 88-character Base64 string.
            return Convert.ToBase64String(Hashed);
        }
    }
}
