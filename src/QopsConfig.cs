/*
 * Holds the settings for one run: filters and export options that are serialized, plus connection
 * details that are excluded from JSON and YAML and filled from a named profile. ApplyGlobalConfig
 * first fills an unset serialization format and line-ending style from the global settings, then
 * AddProfileInfo picks a profile and copies its connection fields onto this object, overwriting
 * any earlier values. The SenseUrl setter normalizes the address using Mode and QlikSenseAuthMode,
 * so those must be set before it. ToString renders a readable summary and masks the password.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using YamlDotNet.Serialization;

namespace QopsModule
{
    public class QopsConfig
    {
        /// <summary>
        /// Normalized address kept by the SenseUrl setter; null when unset.
        /// </summary>
        private string _senseUrl;
        public string Filter { get; set; } = "";

        public string Ignore { get; set; } = "";

        public EOLStyle? EOLStyle { get; set; }

        public string CustomPropertiesFilter { get; set; }
        public string TasksFilter { get; set; }
        public string TagsFilter { get; set; }

        public string ExtensionsFilter { get; set; }

        public string DataConnectionsFilter { get; set; }

        /// <summary>
        /// The ignored members here and below are not stored with the config; AddProfileInfo copies
        /// them from the chosen profile.
        /// </summary>
        [JsonIgnore, YamlIgnore]
        public string JwtToken { get; set; }

        [JsonIgnore, YamlIgnore]
        public string ApiKey { get; set; }

        public Hashtable Placeholders { get; set; }

        [JsonIgnore, YamlIgnore]
        public string Prefix { get; set; }

        /// <summary>
        /// Profile name saved with the config; AddProfileInfo uses it when no explicit name is
        /// given and overwrites it with the resolved name.
        /// </summary>
        public string Profile { get; set; }

        [JsonIgnore, YamlIgnore]
        public QopsMode Mode { get; set; } = QopsMode.QlikSense;

        [JsonIgnore, YamlIgnore]
        public QlikSenseAuthMode QlikSenseAuthMode { get; set; }

        [JsonIgnore, YamlIgnore]
        public string QlikSenseOAuthAccessToken { get; set; }

        [JsonIgnore, YamlIgnore]
        public string QlikSenseOAuthRefreshToken { get; set; }

        [JsonIgnore, YamlIgnore]
        public Uri QopsProxyOauthUrl { get; set; }
        
        public string AppSubfolders { get; set; }

        public string Reduce { get; set; } = "";

        public bool SkipExtensions { get; set; } = true;

        public bool UseBuildDiffs { get; set; }

        [JsonIgnore, YamlIgnore]
        public string SenseCertificate { get; set; }

        [JsonIgnore, YamlIgnore]
        public string SensePassword { get; set; }

        [JsonIgnore, YamlIgnore]
        public string SenseSessionCookie { get; set; }

        /// <summary>
        /// Stores a normalized https address ending in a slash, or null for null or empty input.
        /// </summary>
        [JsonIgnore, YamlIgnore]
        public string SenseUrl
        {
            get
            {
                return this._senseUrl;
            }
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    this._senseUrl = null;
                    return;
                }

                var senseUrlBuilder = new UriBuilder(value);

                // Self-hosted Sense connections, other than through the Azure AD proxy, are forced
                // to port 4747; other modes keep the given port.
                if (Mode == QopsMode.QlikSense && QlikSenseAuthMode != QlikSenseAuthMode.QopsProxyViaAzureAD)
                {
                    senseUrlBuilder.Port = 4747;
                }

                var senseUrl = senseUrlBuilder.Uri.ToString().TrimEnd('/');
                this._senseUrl = senseUrl.StartsWith("https") ? senseUrl + "/" : senseUrl.Replace("http://", "https://") + "/";
            }
        }

        [JsonIgnore, YamlIgnore]
        public string SenseUser { get; set; }

        public bool IncludeBookmarks { get; set; }

        public bool AllBookmarks { get; set; }

        public SerializationType? SerializationType { get; set; }

        /// <summary>
        /// Extensions are always read and written as JSON, whatever SerializationType says.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        [JsonIgnore]
        public SerializationType? ExtensionsSerializationType { 
            get { return QopsModule.SerializationType.Json; }
        }

        /// <summary>
        /// Host part of the normalized SenseUrl, so SenseUrl must be set first.
        /// </summary>
        internal string GetHost()
        {
            return new Uri(SenseUrl).Host;
        }

        /// <summary>
        /// Returns this for chaining; fields already set on this config win over the global ones.
        /// </summary>
        public QopsConfig ApplyGlobalConfig(GlobalConfig globalConfig, string profileName, string envProfileName, string profilePath, bool newProfile = false)
        {
            if (this.SerializationType == null)
            {
                this.SerializationType = globalConfig.SerializationType;
            }

            if (this.EOLStyle == null)
            {
                // Falls back from the global style to the Git setting, then to the system style,
                // taking the first non-null.
                this.EOLStyle = globalConfig.EolStyle ?? (QopsConfigurator.GetGitEolStyle() ?? QopsConfigurator.GetSystemEolStyle());
            }

            // A missing profile list is treated as empty, so the lookup then finds nothing.
            AddProfileInfo(globalConfig.Profiles ?? new List<QopsConfigProfile>(), profileName, envProfileName, profilePath, newProfile);
            return this;
        }

        /// <summary>
        /// Resolves the profile name by precedence: the explicit profileName, then this config's
        /// own Profile, then envProfileName, then "default". Matching is case-insensitive and takes
        /// the first match, so with profileName empty, Profile "Prod" and envProfileName "Test",
        /// the entry named "prod" is used.
        /// </summary>
        public QopsConfig AddProfileInfo(List<QopsConfigProfile> profiles, string profileName, string envProfileName, string profilePath, bool newProfile = false)
        {
            QopsConfigProfile configProfile;
            string currentProfileName;

            if (!string.IsNullOrEmpty(profileName))
            {
                configProfile = profiles.FirstOrDefault(x => x.ProfileName.ToLower() == profileName.ToLower());
                currentProfileName = profileName;
            }
            else if (!string.IsNullOrEmpty(Profile))
            {
                currentProfileName = Profile;
                configProfile = profiles.FirstOrDefault(x => x.ProfileName.ToLower() == Profile.ToLower());
            }
            else if (!string.IsNullOrEmpty(envProfileName))
            {
                currentProfileName = envProfileName;
                configProfile = profiles.FirstOrDefault(x => x.ProfileName.ToLower() == envProfileName.ToLower());
            }
            else
            {
                currentProfileName = "default";
                configProfile = profiles.FirstOrDefault(x => x.ProfileName.ToLower() == "default");
            }

            // An unknown name throws unless newProfile is set, in which case an empty profile is
            // used, which leaves its strings and URL null and Mode at QlikSense.
            if (configProfile == null)
            {
                if (newProfile)
                {
                    configProfile = new QopsConfigProfile()
                    {
                        ProfileName = currentProfileName,
                        Profile = new QopsProfile()
                    };              
                }
                else
                {
                    throw new Exception(currentProfileName + " doesn`t exist. Please use qops-setConfig command to create it or change the profile to another." +
                        "\nFor example: qops-setconfig -Profile \"" + currentProfileName + "\" -SenseCertificate \"C://client.pfx\" -SenseCertificatePassword \"password\" -SenseURL \"https://test/\" -SenseUser \"user\"");
                }
            }

            // Mode and auth mode are assigned before SenseUrl because the SenseUrl setter reads
            // them to decide the port.
            Mode = configProfile.Profile.Mode;
            QlikSenseAuthMode = configProfile.Profile.QlikSenseAuthMode;
            QlikSenseOAuthAccessToken = configProfile.Profile.QlikSenseOAuthAccessToken;
            QlikSenseOAuthRefreshToken = configProfile.Profile.QlikSenseOAuthRefreshToken;
            QopsProxyOauthUrl = configProfile.Profile.QopsProxyOauthUrl;
            SenseCertificate = configProfile.Profile.SenseCertificate;
            SensePassword = configProfile.Profile.SensePassword;
            SenseSessionCookie = configProfile.Profile.SenseSessionCookie;
            SenseUrl = configProfile.Profile.SenseUrl;
            SenseUser = configProfile.Profile.SenseUser;
            // Keeps the resolved name as the caller gave it, not the stored casing.
            Profile = currentProfileName;
            JwtToken = configProfile.Profile.JwtToken;
            ApiKey = configProfile.Profile.ApiKey;
            Prefix = configProfile.Profile.Prefix;

            return this;
        }

        /// <summary>
        /// Sets Profile to "default" when empty as a side effect, then lists general settings; Qlik
        /// SaaS stops there, while other modes add auth details that depend on the auth mode.
        /// </summary>
        public override string ToString()
        {
            var newLine = Environment.NewLine;

            if (string.IsNullOrEmpty(Profile))
            {
                Profile = "default";
            }

            var result = string.Format("Profile: {0}{1}Mode: {2}{1}Filter: {3}{1}ExtensionsFilter: {4}{1}Reduce: {5}{1}Ignore: {6}{1}Skip extensions: {7}{1}Include bookmarks: {8}{1}All bookmarks: {9}{1}EOLStyle: {10}{1}SenseUrl: {11}{1}Max Parallel Sessions: {12}",
                Profile,
                newLine,
                Mode,
                Filter ?? "",
                ExtensionsFilter ?? "",
                Reduce ?? "",
                Ignore ?? "",
                SkipExtensions,
                IncludeBookmarks,
                AllBookmarks,
                EOLStyle,
                SenseUrl ?? "",
                LicenseHelper.GetMaxParallelSessions(null));

            if (Mode == QopsMode.QlikSaaS)
            {
                return result;
            }

            if (QlikSenseAuthMode == QlikSenseAuthMode.Certificate)
            {
                // Certificate mode shows the password as one asterisk per character, so "abc"
                // prints as "***".
                result = result + string.Format("{0}Auth mode: {1}{0}Senseuser: {2}{0}Sensecertificate: {3}{0}Sensepassword: {4}",
                newLine,
                QlikSenseAuthMode,
                SenseUser ?? "",
                SenseCertificate ?? "",
                new string((SensePassword ?? "").Select(x => '*').ToArray()));
            }
            else if (QlikSenseAuthMode == QlikSenseAuthMode.JWT)
            {
                // JWT mode shows the prefix instead of certificate details.
                result = result + string.Format("{0}Auth mode: {1}{0}Senseuser: {2}{0}Prefix: {3}",
                newLine,
                QlikSenseAuthMode,
                SenseUser ?? "",
                Prefix);
            }
            else
            {
                // Every other auth mode shows the proxy OAuth URL.
                result = result + string.Format("{0}Auth mode: {1}{0}Senseuser: {2}{0}Proxy auth Url: {3}",
                newLine,
                QlikSenseAuthMode,
                SenseUser ?? "",
                QopsProxyOauthUrl);
            }

            return result;
        }
    }
}
