/*
 * Connection settings stored for one named profile; unlike the matching QopsConfig members these
 * carry no ignore attributes, so they are serialized with the profile.
 */
using System;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace QopsModule
{
    public class QopsProfile
    {
        /// <summary>
        /// New profiles start in QlikSense mode.
        /// </summary>
        public QopsMode Mode { get; set; } = QopsMode.QlikSense;
        public QlikSenseAuthMode QlikSenseAuthMode { get; set; }
        public string QlikSenseOAuthAccessToken { get; set; }
        public string QlikSenseOAuthRefreshToken { get; set; }
        /// <summary>
        /// Written to YAML as a string rather than as a Uri object.
        /// </summary>
        [YamlMember(SerializeAs = typeof(string))]
        public Uri QopsProxyOauthUrl { get; set; }
        public string SenseCertificate { get; set; }
        public string SensePassword { get; set; }
        public string SenseSessionCookie { get; set; }
        public string SenseUrl { get; set; }
        public string SenseUser { get; set; }
        public string JwtToken { get; set; }
        public string ApiKey { get; set; }
        public string Prefix { get; set; }
    }
}
