/*
 * Time and connectivity helpers for license checks.
 */
using System;

namespace QopsModule.Helpers.License
{
    public class Utility
    {
        /// <summary>
        /// Returns UTC, not local time, so every state value built from it is in UTC.
        /// </summary>
        internal static DateTime LocalNow
        {
            get 
            {
                return DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Any failure to download the page, such as a timeout, DNS or TLS error, returns false;
        /// the content is not examined.
        /// </summary>
        internal static bool CheckForInternetConnection()
        {
            try
            {
                var client = new System.Net.WebClient();
                string content = client.DownloadString("https://app.licensespot.com");
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The UTC time is converted to the local zone before the daylight saving check.
        /// </summary>
        internal static bool IsDaylightTimeSavings()
        {
            return TimeZoneInfo.Local.IsDaylightSavingTime(LocalNow);
        }
    }
}
