/*
 * Encrypts with AES instead of the PowerShell secure-string cmdlets. Every method derives the same
 * AES-256 key and IV by PBKDF2 from a fixed password and salt, so text encrypted by one method
 * decrypts with another, on any machine. Text is encoded as UTF-16, encrypted, Base64-encoded and
 * prefixed with "$$$". DecryptEncryptedString uses that prefix to tell encrypted input from plain
 * input.
 */
using Org.BouncyCastle.Security;
using System;
using System.IO;
using System.Management.Automation;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace QopsModule.Helpers
{
    public class SecureStringEncryptionHelperNonWindows : ISecureStringEncryptionHelper
    {
        /// <summary>
        /// Gives the same output as EncryptString would for the secure string's plain text.
        /// </summary>
        public string ConvertFromSecureStringToEncryptedString(SecureString secureString)
        {
            string unsecureString = DecryptSecureString(secureString);
            byte[] unsecureBytes = Encoding.Unicode.GetBytes(unsecureString);

            using (Aes aes = Aes.Create())
            {
                Rfc2898DeriveBytes pdb = new Rfc2898DeriveBytes("ENCRYPTION_PASSWORD_PLACEHOLDER", Encoding.ASCII.GetBytes("SALT_PLACEHOLDER"));
                // Successive GetBytes calls continue one derived byte stream, so the key is the
                // first 32 bytes and the IV the next 16. The derivation never varies, so equal
                // inputs always give equal ciphertexts.
                aes.Key = pdb.GetBytes(32);
                aes.IV = pdb.GetBytes(16);

                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(unsecureBytes, 0, unsecureBytes.Length);
                        // Closing the CryptoStream writes the final padded block. This also closes
                        // the MemoryStream, but ToArray still works on it afterwards.
                        cs.Close();
                    }

                    // Example: "abc" is 6 UTF-16 bytes, padded to one 16-byte block. That gives 24
                    // Base64 characters, and 27 with the prefix.
                    unsecureString = Convert.ToBase64String(ms.ToArray());
                }
            }

            return $"$$${unsecureString}";
        }

        public string DecryptEncryptedString(string encryptedString)
        {
            if (string.IsNullOrEmpty(encryptedString))
            {
                return "";
            }

            // Input without the prefix is taken as plain text: it is encrypted here and then
            // decrypted below, so it comes back unchanged. Example: "secret" returns "secret".
            encryptedString = encryptedString.StartsWith("$$$") ? encryptedString.Substring(3) : EncryptString(encryptedString).Substring(3);

            byte[] unsecureBytes = Convert.FromBase64String(encryptedString);

            using (Aes aes = Aes.Create())
            {
                Rfc2898DeriveBytes pdb = new Rfc2898DeriveBytes("ENCRYPTION_PASSWORD_PLACEHOLDER", Encoding.ASCII.GetBytes("SALT_PLACEHOLDER"));
                aes.Key = pdb.GetBytes(32);
                aes.IV = pdb.GetBytes(16);

                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(unsecureBytes, 0, unsecureBytes.Length);
                        cs.Close();
                    }

                    encryptedString = Encoding.Unicode.GetString(ms.ToArray());
                }
            }

            return encryptedString;
        }

        public string EncryptString(string clearText)
        {
            byte[] unsecureBytes = Encoding.Unicode.GetBytes(clearText);

            using (Aes aes = Aes.Create())
            {
                Rfc2898DeriveBytes pdb = new Rfc2898DeriveBytes("ENCRYPTION_PASSWORD_PLACEHOLDER", Encoding.ASCII.GetBytes("SALT_PLACEHOLDER"));
                aes.Key = pdb.GetBytes(32);
                aes.IV = pdb.GetBytes(16);

                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(unsecureBytes, 0, unsecureBytes.Length);
                        cs.Close();
                    }

                    clearText = Convert.ToBase64String(ms.ToArray());
                }
            }

            return $"$$${clearText}";
        }

        /// <summary>
        /// Copies the SecureString into an unmanaged UTF-16 buffer to read it as a managed string.
        /// The finally block zeroes and frees that buffer even if reading fails.
        /// </summary>
        private static string DecryptSecureString(SecureString secureString)
        {
            if (secureString == null)
            {
                throw new ArgumentNullException(nameof(secureString));
            }

            IntPtr unmanagedString = IntPtr.Zero;

            try
            {
                unmanagedString = Marshal.SecureStringToGlobalAllocUnicode(secureString);
                return Marshal.PtrToStringUni(unmanagedString);
            }
            finally
            {
                if (unmanagedString != IntPtr.Zero)
                {
                    Marshal.ZeroFreeGlobalAllocUnicode(unmanagedString);
                }
            }
        }
    }
}
