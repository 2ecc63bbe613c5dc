using System.Security.Cryptography.Xml;

namespace QopsModule.Helpers.License
{
    /// <summary>
    /// Prepares the process for licence checks. LicenseHelper.Start calls it before any licence is
    /// read.
    /// </summary>
    public static class PatchedFramework
    {
        private static readonly object StartupLock = new object();

        private static bool started;

        /// <summary>
        /// Registers the enveloped-signature transform that licence file signatures use, so that
        /// the signature check resolves it by its URL. Later calls do nothing.
        /// </summary>
        public static void Startup()
        {
            lock (StartupLock)
            {
                if (started)
                {
                    return;
                }

                SignedXmlUtility.RegisterTransform(SignedXml.XmlDsigEnvelopedSignatureTransformUrl, typeof(XmlDsigEnvelopedSignatureTransform));
                started = true;
            }
        }
    }
}
