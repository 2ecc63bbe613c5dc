using LicenseSpot.Framework;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace QopsModule.Helpers.License
{
    /// <summary>
    /// Keeps a licence file encrypted for one user. The file's first line is its salt; the rest is
    /// the encrypted text (SecureStringEncryptionHelperNonWindows) of a tag made from the salt and
    /// the user name, then the licence XML. A licence file as the licence server issues it (plain
    /// XML, installed with QOps-Activate -LicensePath) is read as it is.
    /// </summary>
    public static class QOpsEncryptor
    {
        private static readonly SecureStringEncryptionHelperNonWindows Encryption = new SecureStringEncryptionHelperNonWindows();

        /// <summary>
        /// Encrypts <paramref name="content"/> for <paramref name="user"/> (the current user when
        /// null) under a new salt, and returns the file text with the salt on its first line.
        /// </summary>
        public static string EncryptAndSaveSalt(string content, string user = null)
        {
            user = user ?? Environment.UserName;

            var salt = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
            return salt + "\n" + Encryption.EncryptString(UserTag(salt, user) + "\n" + content);
        }

        /// <summary>
        /// Reads the licence XML of the file at <paramref name="filePath"/> for
        /// <paramref name="user"/> (the current user when null), using the salt kept in the file. A
        /// file encrypted for another user, or changed, throws
        /// <see cref="ExtendedLicenseException"/>.
        /// </summary>
        public static string DecryptAndSaveSalt(string filePath, string user = null)
        {
            user = user ?? Environment.UserName;

            var text = File.ReadAllText(filePath);
            if (text.TrimStart().StartsWith("<"))
            {
                return text;
            }

            try
            {
                var lineEnd = text.IndexOf('\n');
                var salt = text.Substring(0, lineEnd);
                var encrypted = text.Substring(lineEnd + 1);
                if (!encrypted.StartsWith("$$$"))
                {
                    throw new FormatException("The encrypted part is missing.");
                }

                var plain = Encryption.DecryptEncryptedString(encrypted);
                var tagEnd = plain.IndexOf('\n');
                if (tagEnd < 0 || plain.Substring(0, tagEnd) != UserTag(salt, user))
                {
                    throw new ExtendedLicenseException("The licence file was not saved for " + user + ".");
                }

                return plain.Substring(tagEnd + 1);
            }
            catch (ExtendedLicenseException)
            {
                throw;
            }
            catch (Exception ex)
            {
                throw new ExtendedLicenseException("The licence file cannot be read.", ex);
            }
        }

        /// <summary>
        /// The SHA-256 (base64) of the salt and the user name, case ignored.
        /// </summary>
        private static string UserTag(string salt, string user)
        {
            using (var sha = SHA256.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(salt + "|" + user.ToLowerInvariant())));
            }
        }
    }
}
