using System;
using System.Linq;
using System.Security.Cryptography;

namespace PelvaDor
{
    /// <summary>
    /// Salted PBKDF2 password hashes. The text form is "iterations:salt:hash", with salt and hash
    /// in Base64, so a stored hash carries everything needed to check a password against it.
    /// </summary>
    public static class PasswordHash
    {
        private const int SaltBytes = 16;
        private const int HashBytes = 32;
        private const int Iterations = 10000;

        /// <summary>
        /// Hashes the password with a new random salt.
        /// </summary>
        public static string CreateHash(string password)
        {
            byte[] salt = new byte[SaltBytes];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(salt);
            }
            return Iterations + ":" + Convert.ToBase64String(salt) + ":" +
                Convert.ToBase64String(Derive(password, salt, Iterations, HashBytes));
        }

        /// <summary>
        /// True when the password gives the same hash with the stored salt and iteration count.
        /// </summary>
        public static bool ValidatePassword(string password, string correctHash)
        {
            string[] parts = correctHash.Split(':');
            byte[] salt = Convert.FromBase64String(parts[1]);
            byte[] hash = Convert.FromBase64String(parts[2]);
            return Derive(password, salt, int.Parse(parts[0]), hash.Length).SequenceEqual(hash);
        }

        private static byte[] Derive(string password, byte[] salt, int iterations, int length)
        {
            using (Rfc2898DeriveBytes pbkdf2 = new Rfc2898DeriveBytes(password, salt, iterations))
            {
                return pbkdf2.GetBytes(length);
            }
        }
    }
}
