/*
 * Hashes passwords with PBKDF2-SHA256, using a 16-byte random salt, 10000 iterations and a 32-byte
 * result. Validation derives the hash again with the stored iteration count and salt and compares
 * the two in fixed time.
 */
using System;
using System.Security.Cryptography;
using SceneSet.PlatformHelpers;

[assembly: Xamarin.Forms.Dependency(typeof(SceneSet.Droid.PasswordService))]
namespace SceneSet.Droid
{
    /* salted PBKDF2 hash, stored as "iterations:salt:hash" */
    public class PasswordService : IPasswordService
    {
        const int Iterations = 10000;

        public string CreateHash(string password)
        {
            byte[] salt = RandomNumberGenerator.GetBytes(16);
            byte[] hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, 32);
            return Iterations + ":" + Convert.ToBase64String(salt) + ":" + Convert.ToBase64String(hash);
        }

        public bool ValidatePassword(string password, string correctHash)
        {
            // A null stored hash becomes "", which splits into one part and so returns false.
            string[] parts = (correctHash ?? "").Split(':');
            if (parts.Length != 3 || password == null)
            {
                return false;
            }
            byte[] salt = Convert.FromBase64String(parts[1]);
            byte[] expected = Convert.FromBase64String(parts[2]);
            // The stored iteration count and the stored hash length are used, so hashes made with
            // other settings still validate. A part that is not Base64 makes
            // Convert.FromBase64String throw FormatException.
            byte[] hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, int.Parse(parts[0]), HashAlgorithmName.SHA256, expected.Length);
            return CryptographicOperations.FixedTimeEquals(hash, expected);
        }
    }
}
