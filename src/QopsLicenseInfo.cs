/*
 * Holds a domain and user name pair, with a factory for the current OS user.
 */
using System;

namespace QopsModule
{
    public class QopsLicenseInfo
    {
        public QopsLicenseInfo() { }
        /// <summary>
        /// Each read builds a new instance from the current environment.
        /// </summary>
        public static QopsLicenseInfo CurrentUser => new QopsLicenseInfo()
        {
            Domain = Environment.UserDomainName,
            Username = Environment.UserName
        };
        public string Domain { get; set; }

        public string Username { get; set; }

        public override bool Equals(object obj)
        {
            var s = obj as QopsLicenseInfo;
            // Compares Username and Domain case-sensitively, and throws if this instance's
            // Username or Domain is null.
            return s != null && Username.Equals(s.Username) && Domain.Equals(s.Domain);
        }
    }
}
