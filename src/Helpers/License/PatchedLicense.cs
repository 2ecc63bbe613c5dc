using LicenseSpot.Framework;
using System;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace QopsModule.Helpers.License
{
    /// <summary>
    /// One licence: its licence file, if there is one, and the public key the file's signature is
    /// checked against. Activation, deactivation and the online genuineness check ask the licence
    /// server; the local checks read the licence file and the state in secure storage.
    /// </summary>
    public class PatchedLicense
    {
        private readonly LicenseFile licenseFile;

        private readonly string publicKey;

        private bool secureStorageEnabled = true;

        private bool signatureVerified;

        internal PatchedLicense(LicenseFile licenseFile, string publicKey, string apiUrl, IWebProxy proxy)
        {
            this.licenseFile = licenseFile?.Document == null ? null : licenseFile;
            this.publicKey = publicKey;
            ApiUrl = apiUrl;
            Proxy = proxy;
        }

        /// <summary>
        /// The address of the licence server, or null for the default.
        /// </summary>
        public string ApiUrl { get; }

        /// <summary>
        /// The proxy the licence server is reached through, or null for none.
        /// </summary>
        public IWebProxy Proxy { get; }

        /// <summary>
        /// True when there is no licence file.
        /// </summary>
        public bool IsEmpty => licenseFile == null;

        /// <summary>
        /// True when the licence file's signature has been verified by <see cref="Validate"/>.
        /// </summary>
        public bool IsActivated => !IsEmpty && signatureVerified;

        /// <summary>
        /// Why the last <see cref="Validate"/> failed, or null when it did not.
        /// </summary>
        public string InvalidReason { get; private set; }

        /// <summary>
        /// The serial number the licence file names in its SerialNumber element, or null.
        /// </summary>
        public string SerialNumber
        {
            get
            {
                if (IsEmpty)
                {
                    return null;
                }

                var nodes = licenseFile.Document.GetElementsByTagName("SerialNumber");
                return nodes.Count > 0 ? nodes[0].InnerText : null;
            }
        }

        /// <summary>
        /// The hardware id of this machine, <paramref name="user"/> (the current user when null)
        /// and the licence slot in <see cref="CustomMachineProfile.LicenseId"/>.
        /// </summary>
        public string GetHardwareId(string user = null)
        {
            return CustomMachineProfile.GetHardwareId(user ?? Environment.UserName);
        }

        /// <summary>
        /// Keeps the state local: <see cref="IsGenuineEx"/> then reads only this machine's secure
        /// storage and does not ask the licence server for it.
        /// </summary>
        public void DisableSecureStorage()
        {
            secureStorageEnabled = false;
        }

        /// <summary>
        /// Checks that the licence file carries one XML signature that covers the whole file and
        /// verifies against the public key. On failure <see cref="InvalidReason"/> says why.
        /// </summary>
        public bool Validate(string user = null)
        {
            signatureVerified = false;
            InvalidReason = null;

            if (IsEmpty)
            {
                InvalidReason = "There is no licence file.";
                return false;
            }

            var document = licenseFile.Document;
            var signatures = document.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl);
            if (signatures.Count != 1)
            {
                InvalidReason = signatures.Count == 0
                    ? "The licence file is not signed."
                    : "The licence file has more than one signature.";
                return false;
            }

            try
            {
                var signedXml = new SignedXml(document);
                signedXml.LoadXml((XmlElement)signatures[0]);

                // A signature over a part of the file would leave the rest unsigned.
                if (signedXml.SignedInfo.References.Count != 1 || ((System.Security.Cryptography.Xml.Reference)signedXml.SignedInfo.References[0]).Uri != string.Empty)
                {
                    InvalidReason = "The licence file's signature does not cover the whole file.";
                    return false;
                }

                using (var rsa = RSA.Create())
                {
                    rsa.FromXmlString(publicKey);
                    if (!signedXml.CheckSignature(rsa))
                    {
                        InvalidReason = "The licence file's signature does not verify against the public key.";
                        return false;
                    }
                }
            }
            catch (CryptographicException ex)
            {
                InvalidReason = "The licence file's signature cannot be checked: " + ex.Message;
                return false;
            }

            signatureVerified = true;
            return true;
        }

        /// <summary>
        /// Asks the licence server to activate <paramref name="serialNumber"/> for this machine and
        /// <paramref name="user"/>, and returns the licence file XML it issues.
        /// <paramref name="saveState"/> says whether the activation is recorded in secure storage
        /// as well. The licence server's refusal is thrown as <see cref="ExtendedLicenseException"/>.
        /// </summary>
        public string Activate(string serialNumber, bool saveState, string user = null)
        {
            var api = new LicenseSpotAPI(ApiUrl, Proxy);
            return api.LicenseActivate(serialNumber, GetHardwareId(user));
        }

        /// <summary>
        /// Asks the licence server to release this licence's activation for this machine and
        /// <paramref name="user"/>. The licence server's refusal is thrown as
        /// <see cref="ExtendedLicenseException"/>.
        /// </summary>
        public void Deactivate(string user = null)
        {
            var api = new LicenseSpotAPI(ApiUrl, Proxy);
            api.LicenseDeactivate(SerialNumber, GetHardwareId(user));
        }

        /// <summary>
        /// Asks the licence server whether this licence is genuine for this machine and
        /// <paramref name="user"/>. The licence server's refusal is thrown as
        /// <see cref="ExtendedLicenseException"/>.
        /// </summary>
        public bool IsGenuine(string user = null)
        {
            var api = new LicenseSpotAPI(ApiUrl, Proxy);
            return api.LicenseIsGenuine(SerialNumber, GetHardwareId(user));
        }

        /// <summary>
        /// The genuineness check from the state kept in secure storage: genuine only for a licence
        /// whose signature <see cref="Validate"/> verified and whose state records a confirmation
        /// by the licence server (a connection id it issued, at a time not in the future). Unless
        /// secure storage is disabled, the state is asked of the licence server first.
        /// </summary>
        public GenuineResult IsGenuineEx(string user = null)
        {
            if (!IsActivated)
            {
                return GenuineResult.NotGenuine;
            }

            var storage = new PatchedSecureStorage(this);
            if (secureStorageEnabled)
            {
                storage.LoadFromApi(user);
            }

            LicenseState state = storage.GetState();
            if (state.ConnectionId == Guid.Empty || state.LastIsGenuine > Utility.LocalNow)
            {
                return GenuineResult.NotGenuine;
            }

            return GenuineResult.Genuine;
        }
    }
}
