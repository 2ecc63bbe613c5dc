// Stand-in for the licence library's exception type: the error every licence failure, and every
// refusal of the licence server, is reported with.
using System;

namespace LicenseSpot.Framework
{
    /// <summary>
    /// A licence failure: a licence file that cannot be read, state that cannot be kept, or a
    /// request the licence server refused.
    /// </summary>
    public class ExtendedLicenseException : Exception
    {
        /// <summary>
        /// A licence failure described by <paramref name="message"/>.
        /// </summary>
        public ExtendedLicenseException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// A licence failure described by <paramref name="message"/>, caused by <paramref name="inner"/>.
        /// </summary>
        public ExtendedLicenseException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
