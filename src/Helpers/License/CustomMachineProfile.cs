using QopsModule.Dtos;
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace QopsModule.Helpers.License
{
    /// <summary>
    /// Describes this machine to the licence server: the hardware id of a licence slot and the
    /// activation token a user trades for a licence file.
    /// </summary>
    public static class CustomMachineProfile
    {
        /// <summary>
        /// The licence slot (1, 2, …) the next hardware id is made for. LicenseHelper sets it
        /// before a licence file is read or activated, so every slot is a machine of its own.
        /// </summary>
        public static int LicenseId { get; set; } = 1;

        /// <summary>
        /// Fills the activation token for <paramref name="user"/>: the configured serial number,
        /// the hardware id of the slot to activate (the next free one with
        /// <paramref name="additional"/>, else slot 1) and the additional flag. A missing serial
        /// number or no free slot throws.
        /// </summary>
        public static ActivationToken GetActivationToken(QopsCmdlet cmdlet, Logger logger, bool additional, string user = null)
        {
            user = user ?? Environment.UserName;

            var key = cmdlet.Configurator.GetLicense(user);
            if (string.IsNullOrEmpty(key))
            {
                throw new Exception("The serial number is not configured, first use the command: QOps-SetLicense <your_serial_number>.");
            }

            cmdlet.LicenseHelper.Key = key;
            var licenseId = cmdlet.LicenseHelper.FindNextLicenseId(additional, user);
            if (licenseId == -1)
            {
                throw new Exception("Already activated maximum amount of parallel licenses");
            }

            LicenseId = licenseId;
            logger.LogDebug($"Making the activation token of licence #{licenseId} for {user}");

            return new ActivationToken
            {
                HardwareId = GetHardwareId(user),
                LicenseSerial = key,
                AdditionalFlag = additional,
            };
        }

        /// <summary>
        /// The SHA-256 (hex) of this machine's id, the user name (case ignored) and
        /// <see cref="LicenseId"/>.
        /// </summary>
        internal static string GetHardwareId(string user)
        {
            var text = GetMachineId() + "|" + user.ToLowerInvariant() + "|" + LicenseId;
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(text));
                return string.Concat(hash.Select(b => b.ToString("X2")));
            }
        }

        /// <summary>
        /// The machine's own id: the product UUID on Windows, the systemd or D-Bus machine id on
        /// Linux, else the machine name.
        /// </summary>
        private static string GetMachineId()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                using (var searcher = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct"))
                {
                    foreach (ManagementObject product in searcher.Get())
                    {
                        return product["UUID"]?.ToString();
                    }
                }
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                foreach (var path in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
                {
                    if (File.Exists(path))
                    {
                        var id = File.ReadAllText(path).Trim();
                        if (id.Length > 0)
                        {
                            return id;
                        }
                    }
                }
            }

            return Environment.MachineName;
        }
    }
}
