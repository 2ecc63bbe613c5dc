// Stand-in for the licence library's licence file: the licence XML as the licence server issued
// it, signature included, kept as it was read so that the signature can be checked.
using System.Xml;

namespace LicenseSpot.Framework
{
    /// <summary>
    /// A licence file, kept as its XML document.
    /// </summary>
    public class LicenseFile
    {
        /// <summary>
        /// The licence XML, whitespace preserved; null until <see cref="FromXmlString"/> has run.
        /// </summary>
        public XmlDocument Document { get; private set; }

        /// <summary>
        /// Reads the licence from its XML text. Text that is not XML throws
        /// <see cref="ExtendedLicenseException"/>.
        /// </summary>
        public void FromXmlString(string xml)
        {
            var document = new XmlDocument();
            // Whitespace is part of what the signature covers.
            document.PreserveWhitespace = true;
            try
            {
                document.LoadXml(xml);
            }
            catch (XmlException ex)
            {
                throw new ExtendedLicenseException("The licence file is not valid XML.", ex);
            }

            Document = document;
        }
    }
}
