/*
 * Registers a transform type under a URL name in CryptoConfig, so later lookups of that name, such
 * as those made while processing signed XML, create the given type.
 */
using System;
using System.Security.Cryptography;

namespace QopsModule.Helpers.License
{
    public class SignedXmlUtility
    {
        public static void RegisterTransform(string url, Type transform)
        {
            CryptoConfig.AddAlgorithm(transform, new string[] { url });
        }
    }
}
