// Stands in for the analytics server: the client certificate it issues for certificate logins.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace StandIn.Server
{
    /// <summary>
    /// The client certificate in &lt;data&gt;/client.pfx: made once with the password given, then
    /// loaded again on each start. The repository and proxy accept this certificate only.
    /// </summary>
    public static class ClientCertificate
    {
        /// <summary>
        /// The file name of the certificate in the data folder.
        /// </summary>
        public const string FileName = "client.pfx";

        /// <summary>
        /// Loads the certificate of the data folder, or makes and writes a new one when there is
        /// none or the password does not open it.
        /// </summary>
        public static X509Certificate2 LoadOrCreate(string dataFolder, string password)
        {
            string path = Path.Combine(dataFolder, FileName);
            if (File.Exists(path))
            {
                try
                {
                    return X509CertificateLoader.LoadPkcs12FromFile(path, password);
                }
                catch (CryptographicException)
                {
                    // Made with another password: a new one takes its place.
                }
            }

            using RSA key = RSA.Create(2048);
            var request = new CertificateRequest("CN=QlikClient", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.2") }, false));
            using X509Certificate2 certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
            byte[] pfx = certificate.Export(X509ContentType.Pfx, password);
            Directory.CreateDirectory(dataFolder);
            File.WriteAllBytes(path, pfx);
            return X509CertificateLoader.LoadPkcs12(pfx, password);
        }
    }
}
