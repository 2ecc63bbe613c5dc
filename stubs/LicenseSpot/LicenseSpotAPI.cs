// Stand-in for the licence library's client of the licence server. No licence server exists
// here: every request is refused with an ExtendedLicenseException, and nothing is sent anywhere.
using System;
using System.Net;

namespace LicenseSpot.Framework
{
    /// <summary>
    /// The licence server's API. Every call refuses.
    /// </summary>
    public class LicenseSpotAPI
    {
        /// <summary>
        /// A client of the licence server at <paramref name="apiUrl"/> through
        /// <paramref name="proxy"/>. Nothing is contacted.
        /// </summary>
        public LicenseSpotAPI(string apiUrl, IWebProxy proxy)
        {
        }

        /// <summary>
        /// Would activate <paramref name="serialNumber"/> for <paramref name="hardwareId"/> and
        /// return the licence file XML. Refused.
        /// </summary>
        public string LicenseActivate(string serialNumber, string hardwareId)
        {
            throw Refused("activate the licence");
        }

        /// <summary>
        /// Would release the activation of <paramref name="serialNumber"/> for
        /// <paramref name="hardwareId"/>. Refused.
        /// </summary>
        public void LicenseDeactivate(string serialNumber, string hardwareId)
        {
            throw Refused("deactivate the licence");
        }

        /// <summary>
        /// Would confirm that <paramref name="serialNumber"/> is genuine for
        /// <paramref name="hardwareId"/>. Refused.
        /// </summary>
        public bool LicenseIsGenuine(string serialNumber, string hardwareId)
        {
            throw Refused("confirm that the licence is genuine");
        }

        /// <summary>
        /// Would return the usage state the server keeps for the licence. Refused.
        /// </summary>
        public string LicenseGetSecureStorage(string serialNumber, string hardwareId)
        {
            throw Refused("send the licence state");
        }

        /// <summary>
        /// Would save the usage state of the licence on the server. Refused.
        /// </summary>
        public void LicenseSetSecureStorage(string serialNumber, Guid connectionId, DateTime firstUse, bool isDaylightSavingsTime, DateTime lastIsGenuine, DateTime lastValidation, int uses, string hardwareId)
        {
            throw Refused("save the licence state");
        }

        private static ExtendedLicenseException Refused(string request)
        {
            return new ExtendedLicenseException("The licence server refused to " + request + ".");
        }
    }
}
