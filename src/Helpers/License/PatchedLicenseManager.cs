using LicenseSpot.Framework;
using System.Net;

namespace QopsModule.Helpers.License
{
    /// <summary>
    /// Hands out licences that are checked against a given public key.
    /// </summary>
    public static class PatchedLicenseManager
    {
        /// <summary>
        /// A licence with no licence file yet, the starting point of an activation. Its signature
        /// checks use <paramref name="publicKey"/> (RSAKeyValue XML).
        /// </summary>
        public static PatchedLicense GetLicense(string publicKey)
        {
            return new PatchedLicense(null, publicKey, null, null);
        }

        /// <summary>
        /// The licence read from the licence file in <paramref name="validationInfo"/>, checked
        /// against <paramref name="publicKey"/> (RSAKeyValue XML). <paramref name="apiUrl"/> and
        /// <paramref name="proxy"/> say how the licence server is reached; null keeps the defaults.
        /// </summary>
        public static PatchedLicense GetLicense(string apiUrl, IWebProxy proxy, LicenseValidationInfo validationInfo, string publicKey)
        {
            return new PatchedLicense(validationInfo?.LicenseFile, publicKey, apiUrl, proxy);
        }
    }
}
