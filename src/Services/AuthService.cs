/*
 * Stores and checks the app password. SetPassword derives a PBKDF2-SHA256 hash from a fresh random
 * salt and serializes the salt, hash and iteration count as an AuthSettings object to auth.xml in
 * the settings folder, replacing any earlier file. HasPassword and VerifyPassword reread that file
 * through LoadSettings on every call, so a password set by one instance is seen by any other.
 * Verification derives a hash again from the stored salt and count and compares the two in fixed
 * time.
 */
using System;
using System.IO;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using NotDefteri.Models;

namespace NotDefteri.Services
{
    /// <summary>
    /// The app password, kept only as a PBKDF2 hash with its salt and iteration count in a file
    /// under the user's application-data folder.
    /// </summary>
    public class AuthService
    {
        /// <summary>
        /// A new 16-byte salt is drawn on each SetPassword, so setting the same password twice
        /// stores two different hashes.
        /// </summary>
        private const int SaltSize = 16;
        private const int HashSize = 32;
        /// <summary>
        /// Applied only when hashing a new password; VerifyPassword reads the count back from the
        /// file.
        /// </summary>
        private const int IterationCount = 100000;

        /// <summary>
        /// On Unix, .NET resolves ApplicationData from XDG_CONFIG_HOME, which is how the tests move
        /// this folder into a temporary one.
        /// </summary>
        internal static string SettingsDirectory =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NotDefteri");

        private static string AuthFilePath => Path.Combine(SettingsDirectory, "auth.xml");

        public bool HasPassword()
        {
            var settings = LoadSettings();
            // A file that exists but holds an empty hash counts as no password.
            return settings != null && !string.IsNullOrEmpty(settings.HashBase64);
        }

        public void SetPassword(string password)
        {
            var salt = RandomNumberGenerator.GetBytes(SaltSize);
            var settings = new AuthSettings
            {
                SaltBase64 = Convert.ToBase64String(salt),
                HashBase64 = Convert.ToBase64String(DeriveHash(password, salt, IterationCount)),
                IterationCount = IterationCount
            };

            // CreateDirectory does nothing when the folder exists, and File.Create truncates an
            // existing auth.xml, so the new settings replace the old ones.
            Directory.CreateDirectory(SettingsDirectory);
            using (var stream = File.Create(AuthFilePath))
            {
                new DataContractSerializer(typeof(AuthSettings)).WriteObject(stream, settings);
            }
        }

        public bool VerifyPassword(string password)
        {
            var settings = LoadSettings();
            if (settings == null || string.IsNullOrEmpty(settings.HashBase64))
            {
                return false;
            }

            // The stored salt and count are used, so a hash made with another count still checks.
            var expected = Convert.FromBase64String(settings.HashBase64);
            var actual = DeriveHash(password, Convert.FromBase64String(settings.SaltBase64), settings.IterationCount);
            // The time taken does not depend on where the bytes first differ; arrays of different
            // lengths compare unequal.
            return CryptographicOperations.FixedTimeEquals(expected, actual);
        }

        private static byte[] DeriveHash(string password, byte[] salt, int iterations)
        {
            // A null password is hashed as the empty string.
            return Rfc2898DeriveBytes.Pbkdf2(
                Encoding.UTF8.GetBytes(password ?? string.Empty),
                salt,
                iterations,
                HashAlgorithmName.SHA256,
                HashSize);
        }

        private static AuthSettings? LoadSettings()
        {
            // With no file, both callers read null as no password set.
            if (!File.Exists(AuthFilePath))
            {
                return null;
            }

            using (var stream = File.OpenRead(AuthFilePath))
            {
                return (AuthSettings?)new DataContractSerializer(typeof(AuthSettings)).ReadObject(stream);
            }
        }
    }
}
