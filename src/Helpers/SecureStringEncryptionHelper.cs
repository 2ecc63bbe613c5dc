/*
 * Encrypts and decrypts strings by running PowerShell's ConvertFrom-SecureString and
 * ConvertTo-SecureString in the caller's current runspace, so it must run on a thread that has
 * one, such as inside a cmdlet. Without a key, on Windows, these cmdlets use the Data Protection
 * API for the current user, so only the same user on the same machine can decrypt the output.
 * Encrypting and decrypting throw EncryptionException when the pipeline returns nothing.
 */
using System.Management.Automation;
using System.Security;
using Org.BouncyCastle.Security;

namespace QopsModule.Helpers
{
    public class SecureStringEncryptionHelper : ISecureStringEncryptionHelper
    {
        public string ConvertFromSecureStringToEncryptedString(SecureString secureString)
        {
            using (PowerShell powerShell = PowerShell.Create(RunspaceMode.CurrentRunspace))
            {
                powerShell.AddCommand("ConvertFrom-SecureString").AddParameter("SecureString", secureString);
                return powerShell.Invoke()[0].ToString();
            }
        }

        public string EncryptString(string clearText)
        {
            using (PowerShell powerShell = PowerShell.Create(RunspaceMode.CurrentRunspace))
            {
                // The plain text first becomes a SecureString; -AsPlainText needs -Force for that.
                // The converter then outputs the encrypted standard string that the method
                // returns.
                powerShell.AddScript("param($clearText) $secureString = ConvertTo-SecureString -String $clearText -AsPlainText -Force; ConvertFrom-SecureString -SecureString $secureString").AddParameter("clearText", clearText);
                var results = powerShell.Invoke();
                if (results.Count == 0)
                {
                    var errorMessage = "";
                    if (powerShell.HadErrors)
                    {
                        foreach (var error in powerShell.Streams.Error)
                        {
                            // Each error record goes on its own line. Example: two errors give
                            // "Failed to encrypt the string\nError: first\nError: second".
                            errorMessage += $"\nError: {error}";
                        }
                    }
                    throw new EncryptionException("Failed to encrypt the string" + errorMessage);
                }
                return results[0].ToString();
            }
        }
        public string DecryptEncryptedString(string encryptedString)
        {
            using (PowerShell powerShell = PowerShell.Create(RunspaceMode.CurrentRunspace))
            {
                // The recovered SecureString is turned back into text by copying it into a BSTR
                // and reading that BSTR as a managed string.
                powerShell.AddScript("param($encrypted) $encrypted | ConvertTo-SecureString | ForEach-Object { [System.Runtime.InteropServices.Marshal]::PtrToStringBSTR([System.Runtime.InteropServices.Marshal]::SecureStringToBSTR($_)) }").AddParameter("encrypted", encryptedString);
                var results = powerShell.Invoke();
                if (results.Count == 0)
                {
                    var errorMessage = "";
                    if (powerShell.HadErrors)
                    {
                        foreach (var error in powerShell.Streams.Error)
                        {
                            errorMessage += $"\nError: {error}";
                        }
                    }
                    throw new EncryptionException("Failed to decrypt the string" + errorMessage);
                }
                return results[0].ToString();
            }
        }
    }
}
