/*
 * Adds a shared optional Filter parameter to PowerShell cmdlets built on QopsCmdlet, which derived
 * classes inherit.
 */
using System.Management.Automation;
using System.Xml.Xsl;
using System.Security;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using Newtonsoft.Json;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Mozilla;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Extension;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Cms;
using ExifLibrary;
using System.Net.Http;
using System.Net.Http.Headers;
using YamlDotNet.Serialization;

using System.Security.Cryptography.Xml;
using System.Runtime.Versioning;
using System.Management.Automation.Runspaces;

namespace QopsModule {
    /// <summary>
    /// Being abstract, this class is never created directly; each concrete cmdlet that derives from
    /// it exposes Filter alongside whatever QopsCmdlet supplies.
    /// </summary>
    public abstract class FilteredQopsCmdlet : QopsCmdlet {
        /// <summary>
        /// The parameter is optional and at position 0, so a caller may pass the value as the first
        /// unnamed argument; when it is omitted, Filter stays null.
        /// </summary>
        [Parameter(Mandatory = false, Position = 0)]
        public string Filter;
    }

}
