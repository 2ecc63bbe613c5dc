/*
 * Masks a license key, keeping its first five and last five characters around a fixed starred
 * middle.
 */
using System.Management.Automation;

namespace QopsModule.Helpers
{
    class Hider
    {
        public static string HideLicenseKey(string licenseKey)
        {
            var first = licenseKey.Substring(0, 5);
            var last = licenseKey.Substring(licenseKey.Length - 5);
            return first + "****-****-****" + last;
        }
    }
}
