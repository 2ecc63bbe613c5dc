/*
 * Reads, prompts for and writes QOps settings that live in two places. One is a repository file
 * named .qopsconfig, found by walking up from the PowerShell location. The other is a per-user
 * folder under the home directory, which holds a profile file of the same name and a license.key
 * file. Interactive setup fills a QopsConfig through numbered prompts, and SaveConfig then stores
 * its connection fields as a named profile in the user file, stores the whole object in the
 * repository file and adds ignore lines to .gitignore. Reading through GetConfig merges the
 * selected profile back in, re-encrypts secrets that are not in the current encrypted form and
 * rewrites the repository file on every read. The repository path is recomputed on each access and
 * can move the session's current location, so the first lookup in a command decides which
 * repository later lookups see.
 */
namespace QopsModule
{
    using Newtonsoft.Json;

    using QopsModule.Helpers;
    using QopsModule.Helpers.Serialization;

    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Management.Automation;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Class that incapsulates configuration processes
    /// </summary>
    public class QopsConfigurator
    {
        /// <summary>
        /// Service for (de)serialization
        /// </summary>
        private static readonly SerializationService _serializationService = new SerializationService(true, false);

        /// <summary>
        /// Main helper: every encryption, decryption and test-decryption of stored secrets goes
        /// through it, and anything it cannot read is converted into its format.
        /// </summary>
        private readonly ISecureStringEncryptionHelper _encryptionHelper;
        /// <summary>
        /// Used only in EncryptNotEncrypted, to read a SensePassword stored in the other encrypted
        /// form before it is re-encrypted with the main helper.
        /// </summary>
        private readonly ISecureStringEncryptionHelper _encryptionHelperNonWindows;

        /// <summary>
        /// Initializes a new instance of the <see cref="QopsConfigurator"/> class
        /// </summary>
        /// <param name="cmdlet">Current powershell command</param>
        public QopsConfigurator(QopsCmdlet cmdlet, Logger logger)

        {
            // Logger is assigned before the parameter check because ValidateParamsNumber writes
            // its prompts and messages through it.
            this.Logger = logger;
            // ValidateParamsNumber keeps prompting on the host until no mandatory cmdlet field is
            // null, so Cmdlet is stored only after every mandatory value is filled.
            this.Cmdlet = this.ValidateParamsNumber(cmdlet);
            _encryptionHelper = new SecureStringEncryptionHelper();
            _encryptionHelperNonWindows = new SecureStringEncryptionHelperNonWindows();
        }

        /// <summary>
        /// Gets a value indicating whether the environment is .NET Standard
        /// </summary>
        public static bool IsNetStandard => true;

        /// <summary>
        /// Gets path for powershell executable file
        /// </summary>
        public static string PowershellPath => Environment.OSVersion.Platform == PlatformID.Win32NT
            ? "powershell.exe"
            : "pwsh";

        /// <summary>
        /// Gets path for update binary file
        /// </summary>
        public static string UpdateToolBinaryName => Environment.OSVersion.Platform == PlatformID.Win32NT
            ? "QopsUpdateTool.exe"
            : "QopsUpdateTool";

        /// <summary>
        /// Gets path for update library file
        /// </summary>
        public static string UpdateToolDllName => "QopsUpdateTool.dll";

        /// <summary>
        /// Gets license key
        /// </summary>
        public string LicenseKey => GetLicense();

        /// <summary>
        /// Gets or sets Powershell Host User Interface's Logger
        /// </summary>
        public Logger Logger { get; set; }

        /// <summary>
        /// Gets end of line style from git config
        /// </summary>
        /// <returns>CRLF, LF or null</returns>
        public static EOLStyle? GetGitEolStyle()
        {
            // Any failure to start or read git, for example when git is not on the path, is
            // swallowed and reported as null, the same as an unset value.
            try
            {
                var startInfo = new ProcessStartInfo
                {
                    FileName = "git",
                    Arguments = "config core.eol",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };

                using (var process = Process.Start(startInfo))
                {
                    // Standard output is read to the end before WaitForExit, because waiting first
                    // can block once git fills the redirected pipe buffer.
                    var output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();

                    var exitCode = process.ExitCode;
                    // A non-zero exit code gives null without the output being examined.
                    if (exitCode == 0)
                    {
                        // The comparison ignores case and surrounding whitespace, including the
                        // trailing newline, so "LF\n" gives LF. Any other setting, such as native,
                        // falls through to null.
                        if (output.Trim().ToLower() == "lf")
                        {
                            return EOLStyle.LF;
                        }
                        else if (output.Trim().ToLower() == "crlf")
                        {
                            return EOLStyle.CRLF;
                        }
                    }

                    return null;
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Gets end of line style using environment end of line symbols
        /// </summary>
        /// <returns>CRLF or LF</returns>
        public static EOLStyle GetSystemEolStyle()
        {
            // Only an exact "\n" newline selects LF; every other newline sequence maps to CRLF.
            if (Environment.NewLine == "\n")
            {
                return EOLStyle.LF;
            }
            else
            {
                return EOLStyle.CRLF;
            }
        }

        /// <summary>
        /// Appends line to .gitignore file.
        /// It's value adds when only there is no the same line in .gitignore file
        /// </summary>
        /// <param name="value">Line to be added</param>
        public void AppendLineToGitignore(string value)
        {
            // A missing .gitignore is created empty and the method calls itself once. The second
            // call finds the file and takes the normal path.
            if (!File.Exists(GitignorePath))
            {
                File.WriteAllText(GitignorePath, "", Encoding.UTF8);
                AppendLineToGitignore(value);
                return;
            }

            var lines = File.ReadAllLines(GitignorePath);

            // The cleanup runs only when a line exactly equal to ".qopsconfig" exists, but it then
            // removes every line that begins with that text.
            if (lines.Contains(".qopsconfig"))
            {
                lines = lines.Where(x => !x.StartsWith(".qopsconfig")).ToArray();

                // Some older versions of QOps added .qopsconfig to .gitignore
                File.WriteAllLines(GitignorePath, lines, Encoding.UTF8);
            }

            // The duplicate check uses the already-filtered lines and exact, case-sensitive
            // equality, so repeated calls with the same value append it only once.
            if (!lines.Contains(value))
            {
                File.AppendAllLines(GitignorePath, new string[] { value });
            }
        }

        /// <summary>
        /// Change local profile
        /// </summary>
        /// <param name="profileName">name of profile to be changed</param>
        public void ChangeLocalProfile(string profileName)
        {
            // GetProfiles returns null when the profile file is missing, empty or without
            // profiles, which is reported like any other missing profile. Names match without
            // regard to case, as when a profile is read.
            var currProfileNames = GetProfiles();

            if (currProfileNames?.Contains(profileName, StringComparer.OrdinalIgnoreCase) != true)
            {
                this.Logger.LogInformation($"There is no profile named {profileName}");
                return;
            }

            // When the repository has no config file, nothing is written, even though the profile
            // exists in the user file.
            if (!File.Exists(ConfigPath))
            {
                return;
            }

            var localFile = File.ReadAllText(ConfigPath);
            var localConfig = _serializationService.Deserialize<QopsConfig>(localFile);

            // The name is stored in lower case, matching how SetConfig and GetProfile name
            // profiles in the user file.
            localConfig.Profile = profileName.ToLower();

            var tofile = _serializationService.SerializeToYaml(localConfig);
            File.WriteAllText(ConfigPath, tofile);
        }

        /// <summary>
        /// Gets local QopsConfig or configures if it isn't configured
        /// </summary>
        /// <param name="init">If true - start configuration</param>
        /// <param name="newProfile">If true - configures new profile</param>
        /// <returns>QopsConfig</returns>
        public QopsConfig GetConfigOrConfigure(bool init = true, bool newProfile = false)
        {
            // IsConfigured runs GetConfig, which rewrites the repository file when it exists, and
            // GetConfig runs again at the end, so a configured repository is read twice.
            if (!this.IsConfigured(newProfile))
            {
                this.Logger.LogWarning("Repository is not configured");
                // There are three outcomes when the repository is unconfigured. With init, the
                // full interactive setup runs. Without it, if the user profile file exists, a
                // blank config is written to the repository and then read back through GetConfig.
                // If the profile file does not exist, SetConfig writes a default profile and
                // repository file and the new object is returned directly.
                if (init)
                {
                    this.Logger.LogInformation("Configuring...");
                    return this.Initialize();
                }
                else if (File.Exists(StringExtensions.Cd(ProfilePath, ".qopsconfig")))
                {
                    this.SaveLocalConfig(new QopsConfig());
                }
                else
                {
                    var qopsConfig = new QopsConfig();
                    this.SetConfig(qopsConfig);
                    this.Logger.LogInformation("Created default config...");
                    return qopsConfig;
                }
            }

            return this.GetConfig(newProfile);
        }

        public string GetLicense(string user = null)
        {
            string licenseKey = null;

            // Lookup order: license.key in the user's config folder first. If that is missing or
            // empty, a license-*.lic file name in the IP manager folder is used, and failing that
            // the user-level QopsConfig environment variable. The result is then written back
            // through SetLicense.
            var globalConfigPath = GetGlobalConfigPath(user);
            if (File.Exists(StringExtensions.Cd(globalConfigPath, "license.key")))
            {
                licenseKey = File.ReadAllText(StringExtensions.Cd(globalConfigPath, "license.key"));
            }

            if (string.IsNullOrEmpty(licenseKey))
            {
                var lisensePath = LicenseHelper.GetOrCreateIpManagerPath(user);
                var files = Directory.GetFiles(lisensePath).Select(Path.GetFileName);
                var file = files.FirstOrDefault(x => x.StartsWith("license-") && x.EndsWith(".lic"));
                // A null user also differs from Environment.UserName, so the file-name branch is
                // taken whenever a matching file exists and the user is not given as the current
                // account name.
                if (user != Environment.UserName && file != null)
                {
                    // The key is the 34 characters that follow the eight-character "license-"
                    // prefix of the file name.
                    licenseKey = file.Substring(8, 34);
                }
                else
                {
                    licenseKey = Environment.GetEnvironmentVariable("QopsConfig", EnvironmentVariableTarget.User);
                }

                // Persisting the value means the next call reads license.key directly and skips
                // the folder scan.
                SetLicense(licenseKey, user);
            }

            return licenseKey;
        }

        public string GetLicenseMasked()
        {
            // Each read of LicenseKey runs GetLicense again and touches the disk, including once
            // per loop iteration below.
            if (string.IsNullOrEmpty(this.LicenseKey))
            {
                return "";
            }

            char[] maskedArray = new char[this.LicenseKey.Length];
            for (int i = 0; i < this.LicenseKey.Length; i++)
            {
                // The first four and last four characters stay visible. For a 10-character key,
                // indices 0–3 and 6–9 are kept and indices 4–5 become '*'. A key of eight
                // characters or fewer is shown unmasked.
                if (i < 4 || i > this.LicenseKey.Length - 5)
                {
                    maskedArray[i] = this.LicenseKey[i];
                }
                else
                {
                    maskedArray[i] = '*';
                }
            }
            return new string(maskedArray);
        }

        /// <summary>
        /// Get profile name from current repository
        /// </summary>
        /// <returns>profile name</returns>
        public string GetLocalProfile()
        {
            // Returns null only when the repository has no config file. A file without a profile
            // name yields "default".
            if (!File.Exists(this.ConfigPath))
            {
                return null;
            }

            var file = File.ReadAllText(this.ConfigPath);
            var qopsConfig = _serializationService.Deserialize<QopsConfig>(file);
            var profileName = qopsConfig.Profile;
            if (string.IsNullOrEmpty(profileName))
            {
                profileName = "default";
            }

            return profileName;
        }

        /// <summary>
        /// Starts programmer configuring QopsConfig
        /// </summary>
        /// <returns>Initialized QopsConfig</returns>
        public QopsConfig Initialize()
        {
            // GetConfig returns null when the repository file is missing, and the fresh object
            // then gets all its fields from the prompts that follow.
            var qopsConfig = this.GetConfig() ?? new QopsConfig();

            // Configure Module

            this.Logger.LogInformation("To setup QOps configuration, please enter all requested parameters. Input (only Enter key) nothing for previous or default values, if old was empty. You will be prompted with old value if it exists.");
            this.Logger.LogInformation(string.Empty);

            // Stage #1
            // Profile
            var profile = this.InputProfile(qopsConfig, "1.1.");
            // An empty profile answer ends setup at once. The current values are saved with
            // rewriteProfile false, which keeps the profile already in the repository file, and
            // every later prompt is skipped.
            if (string.IsNullOrEmpty(profile))
            {
                SaveConfig(qopsConfig, false);
                return qopsConfig;
            }

            this.InputMode(qopsConfig, "1.2.");
            // The mode decides which connection prompts run. QlikView clears all Sense and cloud
            // connection fields and asks for a reduce list. QlikSaaS asks for an API key. Any
            // other mode takes the QlikSense auth path and clears Reduce.
            if (qopsConfig.Mode == QopsMode.QlikView)
            {
                SetQlikViewMode(qopsConfig, "1.3.");
                this.InputReduce(qopsConfig, "1.4.");
            }
            else if (qopsConfig.Mode == QopsMode.QlikSaaS)
            {
                this.SetQlikSaasMode(qopsConfig, "1.3.");
            }
            else
            {
                this.SetQlikSenseMode(qopsConfig, "1.3.");
                qopsConfig.Reduce = "";
            }

            // Stage #2
            this.InputFilters(qopsConfig, "2.1.");
            this.InputExtensionsFilter(qopsConfig, "2.2.");
            this.InputEol(qopsConfig, "2.3.");
            this.InputIgnore(qopsConfig, "2.4.");
            this.InputAppSubfolders(qopsConfig, "2.5.");
            this.InputUseBuildDiffs(qopsConfig, "2.6.");
            this.InputSkipExtensions(qopsConfig, "2.7.");
            this.InputSerializationType(qopsConfig, "2.8");
            // The config is saved before the global prompts because GetGlobalConfig below re-reads
            // the user file. Reading it earlier would let SaveGlobalConfig overwrite the profile
            // that SaveConfig has just stored.
            SaveConfig(qopsConfig);

            var globalConfig = GetGlobalConfig();
            // The QlikSense and QlikCloud paths have already asked for and saved the global EOL
            // style in InputSenseUrlEolUser, and the answer to this later prompt replaces it.
            this.InputGlobalSerializationType(globalConfig, "2.9.");
            this.InputGlobalEol(globalConfig, "2.10.");
            SaveGlobalConfig(globalConfig);

            return qopsConfig;
        }

        private void InputGlobalSerializationType(GlobalConfig config, string number)
        {
            this.WriteTitle(number, "Set serialization type by default. Available types: Json, Yaml.");
            var serializationTypes = new List<string> { "Json", "Yaml" };
            this.Logger.LogInformation("SerializationType type (Yaml by default):");
            // Only "json", in any case, selects Json; every other answer, including an empty one,
            // selects Yaml.
            string serializationType = Hinter.ReadHintedLine(serializationTypes).ToLower();
            config.SerializationType = serializationType == "json" ? SerializationType.Json : SerializationType.Yaml;
            this.Logger.LogInformation(config.SerializationType.ToString(), false);
        }

        private void InputSerializationType(QopsConfig config, string number)
        {
            this.WriteTitle(number, "Set serialization type for current folder. Available types: Json, Yaml.");
            var serializationTypes = new List<string> { "Json", "Yaml" };
            this.Logger.LogInformation("SerializationType type (Yaml by default):");
            // Parsing matches the global prompt, but the result goes into the repository config
            // rather than into the user-wide default.
            string serializationType = Hinter.ReadHintedLine(serializationTypes).ToLower();
            config.SerializationType = serializationType == "json" ? SerializationType.Json : SerializationType.Yaml;
            this.Logger.LogInformation(config.SerializationType.ToString(), false);
        }

        public bool IsPasswordCorrect(string pfxFilePath, string password)
        {
            try
            {
                // The stored value is decrypted into a secure string and used to open the .pfx, so
                // success means the path and password match; the certificate object itself is
                // discarded. Only CryptographicException becomes false, and any other exception
                // leaves the method.
                var secureString = _encryptionHelper.DecryptEncryptedString(password);
                var cert = new X509Certificate2(pfxFilePath, secureString, X509KeyStorageFlags.UserKeySet);
                return true;
            }
            catch (System.Security.Cryptography.CryptographicException)
            {
                this.Logger.LogInformation("Incorrect password or certificate path. Please try again");
                return false;
            }
        }

        private void SetQlikSenseMode(QopsConfig config, string number)
        {
            bool isValid;

            // The whole auth-mode prompt repeats until one of the three modes is chosen, either by
            // number or by name in any case.
            do
            {
                isValid = true;
                this.WriteTitle(number, "Choose QlikSense auth mode. Available modes: Certificate (1), QOpsProxyViaAzureAD (2), JWT (3).");
                this.Logger.LogInformation("Auth mode: ");
                var simpleHint = new List<string> { "1", "2", "3", "Certificate", "QOpsProxyViaAzureAD", "JWT" };
                var modeName = Hinter.ReadHintedLine(simpleHint);
                this.Logger.LogInformation(modeName, false);

                // Choosing a mode clears the fields that belong to the other modes, so only one
                // set of credentials stays in the config and in the profile saved from it.
                if (modeName == "1" || modeName.ToLower() == "Certificate".ToLower())
                {
                    config.JwtToken = null;
                    config.Prefix = null;
                    config.ApiKey = null;
                    config.SenseSessionCookie = null;
                    config.QopsProxyOauthUrl = null;
                    config.QlikSenseOAuthAccessToken = null;
                    config.QlikSenseOAuthRefreshToken = null;
                    config.QlikSenseAuthMode = QlikSenseAuthMode.Certificate;


                    // The outer loop re-asks both path and password until IsPasswordCorrect can
                    // open the certificate, so a wrong password sends the user back to the path
                    // prompt as well.
                    do
                    {
                        this.WriteTitle(number, "1. Enter path for exported QlikSense .pfx certificate. Example: C:/Users/username/Certificates/client.pfx");
                        if (!string.IsNullOrEmpty(config.SenseCertificate))
                        {
                            this.Logger.LogInformation("If nothing is entered, the old value will be used.");
                            this.Logger.LogInformation("Old value: " + config.SenseCertificate);
                        }

                        string input;
                        var attempt = 0;
                        // Reading repeats until the entered path, or the old one for an empty
                        // answer, names an existing file.
                        do
                        {
                            // The attempt counter only serves to print the retry message after the
                            // first failed read.
                            if (attempt > 0)
                            {
                                this.Logger.LogInformation("Incorrect path. Please try again");
                            }

                            input = this.Cmdlet.Host.UI.ReadLine();
                            attempt++;
                        }
                        while (!File.Exists(string.IsNullOrEmpty(input) ? config.SenseCertificate : input));

                        // An empty answer keeps the old path, and the inner loop has already made
                        // sure that path names an existing file.
                        if (!string.IsNullOrEmpty(input))
                        {
                            config.SenseCertificate = input;
                        }

                        this.Logger.LogInformation(config.SenseCertificate, false);

                        this.WriteTitle(number, "2. Enter password for exported QlikSense .pfx certificate");
                        this.Logger.LogInformation("Certificate Password:");
                        if (!string.IsNullOrEmpty(config.SensePassword))
                        {
                            this.Logger.LogInformation("If nothing is entered, the old value will be used.");
                        }

                        var secureString = this.Cmdlet.Host.UI.ReadLineAsSecureString();
                        // An empty secure input keeps the previously stored password. Typed input
                        // is encrypted right away and is stored on the config only in encrypted
                        // form.
                        if (secureString.Length != 0)
                        {
                            config.SensePassword = _encryptionHelper.ConvertFromSecureStringToEncryptedString(secureString);
                        }
                    }
                    while (!IsPasswordCorrect(config.SenseCertificate, config.SensePassword));
                }
                else if (modeName == "2" || modeName.ToLower() == "QOpsProxyViaAzureAD".ToLower())
                {
                    // The certificate fields become empty strings, not null, which matters for the
                    // null checks before connection validation below.
                    config.SenseCertificate = "";
                    config.SensePassword = "";
                    config.JwtToken = null;
                    config.Prefix = null;
                    config.ApiKey = null;
                    config.SenseSessionCookie = null;
                    config.QlikSenseAuthMode = QlikSenseAuthMode.QopsProxyViaAzureAD;

                    this.WriteTitle(number, "1. Enter QopsProxyOauthUrl:");
                    if (config.QopsProxyOauthUrl != null)
                    {
                        this.Logger.LogInformation("If nothing is entered, the old value will be used.");
                        this.Logger.LogInformation("Old value: " + config.QopsProxyOauthUrl);
                    }

                    var input = this.Cmdlet.Host.UI.ReadLine();
                    // A blank answer keeps the old URL. Non-empty input must be an absolute URI,
                    // because the Uri(string) constructor throws otherwise.
                    if (!string.IsNullOrEmpty(input))
                    {
                        config.QopsProxyOauthUrl = new Uri(input);
                    }

                    this.Logger.LogInformation(input, false);

                }
                else if (modeName == "3" || modeName.ToLower() == "JWT".ToLower())
                {
                    config.SenseCertificate = "";
                    config.SensePassword = "";
                    config.ApiKey = null;
                    config.SenseSessionCookie = null;
                    config.QopsProxyOauthUrl = null;
                    config.QlikSenseOAuthAccessToken = null;
                    config.QlikSenseOAuthRefreshToken = null;
                    config.QlikSenseAuthMode = QlikSenseAuthMode.JWT;


                    this.WriteTitle(number, "1. Enter JwtToken:");
                    if (!string.IsNullOrEmpty(config.JwtToken))
                    {
                        this.Logger.LogInformation("If nothing is entered, the old value will be used.");
                    }

                    // As with the certificate password, the token is stored only encrypted, and an
                    // empty answer keeps the old one.
                    var secureString = this.Cmdlet.Host.UI.ReadLineAsSecureString();
                    if (secureString.Length != 0)
                    {
                        config.JwtToken = _encryptionHelper.ConvertFromSecureStringToEncryptedString(secureString);
                    }

                    this.WriteTitle(number, "2. Enter Prefix:");

                    if (!string.IsNullOrEmpty(config.Prefix))
                    {
                        this.Logger.LogInformation("Old value: " + config.Prefix);
                    }

                    var input = this.Cmdlet.Host.UI.ReadLine();
                    // Whitespace-only input keeps the old prefix, since this branch does not clear
                    // Prefix.
                    if (!string.IsNullOrWhiteSpace(input))
                    {
                        config.Prefix = input;
                    }

                    this.Logger.LogInformation(config.Prefix, false);
                }
                else
                {
                    this.Logger.LogWarning("Wrong mode name. Please, try again.");
                    isValid = false;
                }
            }
            while (!isValid);

            // The URL, global EOL and user prompts are shared with QlikCloud setup and reuse the
            // same number prefix.
            this.InputSenseUrlEolUser(config, number);

            // Failures are logged and swallowed here, so setup continues and the caller saves the
            // entered settings even when the server cannot be reached.
            try
            {
                // Empty strings pass these null checks, so after choosing QopsProxyViaAzureAD or
                // JWT, validation still runs once URL and user are non-null.
                if (config.SensePassword != null && config.SenseCertificate != null && config.SenseUrl != null && config.SenseUser != null)
                {
                    this.Logger.LogInformation("Validating QlikSense connection...");
                    this.ValidateQlikSenseConnection(config);
                }
                else
                {
                    this.Logger.LogWarning("QlikSense credentials are not set. QlikSense connection validation is skipped.");
                }
            }
            catch (Exception ex)
            {
                this.Logger.LogError("QlikSense connection validation failed. Reason: \"" + ex.Message + "\". Please, check your settings.");
                this.Logger.LogWarning("Setting are saved, but QlikSense connection is not validated.");
            }
        }

        private void InputSenseUrlEolUser(QopsConfig config, string number)
        {
            // QlikSense Url
            this.WriteTitle(number, "2. Enter QlikSense server URL. For example: https://domain.com:4747/");
            if (!string.IsNullOrEmpty(config.SenseUrl))
            {
                this.Logger.LogInformation("Old value: " + config.SenseUrl);
            }

            string pattern = @"^(http|https):\/\/[^\s$.?#].[^\s]*$";
            string input;
            while (true)
            {
                Logger.LogInformation("QlikSense URL:");
                input = Cmdlet.Host.UI.ReadLine();
                if (string.IsNullOrWhiteSpace(input) || Regex.IsMatch(input, pattern, RegexOptions.IgnoreCase))
                    break;
                Console.WriteLine("Invalid URL. Try again.");
            }
            if (!string.IsNullOrWhiteSpace(input))
            {
                config.SenseUrl = input;
            }

            this.Logger.LogInformation(config.SenseUrl, false);

            // Eol-style
            this.WriteTitle(number, "3. Enter GlobalEolStyle. Available modes: LF, CRLF.");
            // This EOL style goes into the user-wide global config, not the repository config, and
            // is written immediately through SaveGlobalConfig.
            var globalConfig = GetGlobalConfig();
            this.Logger.LogInformation("Old value: " + globalConfig.EolStyle.ToString());
            this.Logger.LogInformation("GlobalEolStyle (system EOL style will be used by default):");
            var eolStyles = new List<string> { "LF", "CRLF" };
            var eolString = Hinter.ReadHintedLine(eolStyles).ToLower();
            // Answers other than lf or crlf, in any case and including blank, fall back to the
            // operating system's style.
            globalConfig.EolStyle = eolString == "crlf" ? EOLStyle.CRLF : eolString == "lf" ? EOLStyle.LF : GetSystemEolStyle();
            SaveGlobalConfig(globalConfig);
            this.Logger.LogInformation(globalConfig.EolStyle.ToString(), false);

            // QlikSense User
            this.WriteTitle(number, "4. Enter username for QlikSense. Example: yourdomain\\user");
            if (!string.IsNullOrEmpty(config.SenseUser))
            {
                this.Logger.LogInformation("Old value: " + config.SenseUser);
            }

            this.Logger.LogInformation("Username:");
            var userString = this.Cmdlet.Host.UI.ReadLine();
            // An empty answer keeps the old user name.
            if (!string.IsNullOrEmpty(userString))
            {
                config.SenseUser = userString;
            }

            this.Logger.LogInformation(config.SenseUser, false);
        }

        private void SetQlikSaasMode(QopsConfig config, string number)
        {
            // Clearing the certificate and token fields leaves the API key as the only credential.
            // Unlike the QlikSense path, no connection check follows.
            config.SenseCertificate = "";
            config.SensePassword = "";
            config.JwtToken = null;
            config.Prefix = null;
            config.SenseSessionCookie = null;
            config.QopsProxyOauthUrl = null;

            this.WriteTitle(number, "1. Enter ApiKey:");
            if (!string.IsNullOrEmpty(config.ApiKey)) 
            { 
                this.Logger.LogInformation("If nothing is entered, the old value will be used.");
            }

            var secureString = this.Cmdlet.Host.UI.ReadLineAsSecureString();
            // Empty input keeps the stored key, and a typed key is stored encrypted.
            if (secureString.Length != 0)
            {
                // Api key
                config.ApiKey = _encryptionHelper.ConvertFromSecureStringToEncryptedString(secureString);
            }

            this.InputSenseUrlEolUser(config, number);
        }

        /// <summary>
        /// Static because it only changes the passed config. URL, user and certificate fields
        /// become empty strings and token fields become null, and nothing is prompted.
        /// </summary>
        private static void SetQlikViewMode(QopsConfig config, string number)

        {
            config.SenseUrl = "";
            config.SenseUser = "";
            config.SenseCertificate = "";
            config.SensePassword = "";

            config.JwtToken = null;
            config.Prefix = null;
            config.ApiKey = null;
            config.SenseSessionCookie = null;
            config.QopsProxyOauthUrl = null;
        }

        private void InputMode(QopsConfig config, string number)
        {
            // These names serve as hints for the user; the answer "QlikCloud" is stored as
            // QopsMode.QlikSaaS.
            var modes = new List<string> { "QlikSense", "QlikCloud", "QlikView" };
            bool isValid;

            do
            {
                isValid = true;

                // Mode
                this.WriteTitle(number, "Set QOps working mode. Available modes: QlikSense, QlikCloud, QlikView.");
                this.Logger.LogInformation("Mode (QlikSense by default): ");
                var modeName = Hinter.ReadHintedLine(modes).ToLower();

                // A blank answer selects QlikSense, and any unknown name repeats the prompt.
                if (modeName == "qliksense" || string.IsNullOrWhiteSpace(modeName))
                {
                    config.Mode = QopsMode.QlikSense;
                }
                else if (modeName == "qlikview")
                {
                    config.Mode = QopsMode.QlikView;
                }
                else if (modeName == "qlikcloud")
                {
                    config.Mode = QopsMode.QlikSaaS;
                }
                else
                {
                    this.Logger.LogWarning("Wrong mode name. Please, try again.");
                    isValid = false;
                }
            }
            while (!isValid);

            this.Logger.LogInformation(config.Mode.ToString(), false);
        }

        private void InputFilters(QopsConfig config, string number)
        {
            // Filters
            this.WriteTitle(number, "Set list of Qlik applications which must be processed. Wild-characters are allowed. Masks are separated with ';' symbol. Example:");
            this.Logger.LogInformation("\t Transformer *.qvw\t\tIncludes applications" +
                             " like 'Transformer First.qvw' and 'Transformer Second.qvw'");
            this.Logger.LogInformation("\t SenseApp1;SenseApp2;Testing*\tIncludes applications" +
                             " 'SenseApp1', 'SenseApp2' and all that begins with 'Testing'");
            this.Logger.LogInformation("\t *\t\t\t\tIncludes all applications (Recommended by default)'");
            if (!string.IsNullOrEmpty(config.Filter))
            {
                this.Logger.LogInformation("Old value: " + config.Filter);
            }

            this.Logger.LogInformation("Filters list (* by default):");
            var simpleHint = new List<string> { "*" };
            var filterString = Hinter.ReadHintedLine(simpleHint);
            // Whitespace keeps the old filter, and a missing or blank old filter becomes "*", so
            // Filter is never left empty after this prompt.
            if (!string.IsNullOrWhiteSpace(filterString))
            {
                config.Filter = filterString;
            }
            else if (string.IsNullOrWhiteSpace(config.Filter))
            {
                config.Filter = "*";
            }

            this.Logger.LogInformation(config.Filter, false);
        }

        private void InputEol(QopsConfig config, string number)
        {
            // EOL style

            this.WriteTitle(number, "Set EOL style for text files.");
            if (config.EOLStyle is not null)
            {
                this.Logger.LogInformation("Old value: " + config.EOLStyle.ToString());
            }

            this.Logger.LogInformation("EOL style (system EOL style will be used by default):");
            var eolStyles = new List<string> { "LF", "CRLF" };
            var eolString = Hinter.ReadHintedLine(eolStyles);
            // A blank answer resolves to the operating system's style, not to the stored value.
            if (string.IsNullOrWhiteSpace(eolString))
            {
                config.EOLStyle = GetSystemEolStyle();
            }
            else
            {
                config.EOLStyle = eolString == "LF" ? EOLStyle.LF : EOLStyle.CRLF;
            }

            this.Logger.LogInformation(config.EOLStyle.ToString(), false);
        }

        private void InputGlobalEol(GlobalConfig config, string number)
        {
            // EOL style

            this.WriteTitle(number, "Set global EOL style (for text files by default).");
            if (config.EolStyle is not null)
            {
                this.Logger.LogInformation("Old value: " + config.EolStyle.ToString());
            }

            this.Logger.LogInformation("EOL style (system EOL style will be used by default):");
            var eolStyles = new List<string> { "LF", "CRLF" };
            var eolString = Hinter.ReadHintedLine(eolStyles);
            // The same rule as in InputEol applies here, but to the user-wide default.
            if (string.IsNullOrWhiteSpace(eolString))
            {
                config.EolStyle = GetSystemEolStyle();
            }
            else
            {
                config.EolStyle = eolString == "LF" ? EOLStyle.LF : EOLStyle.CRLF;
            }

            this.Logger.LogInformation(config.EolStyle.ToString(), false);
        }

        private void InputIgnore(QopsConfig config, string number)
        {
            // Ignore list

            this.WriteTitle(number, "Set list of files which will be ignored by git. Masks are separated with ';' symbol, each value will be a single line in .gitignore. Examples:");
            this.Logger.LogInformation("\t*.qvw;*.zip\tIgnores all .qvw and .zip files");
            this.Logger.LogInformation("\t*.qvw\t\tIgnores only .qvw files");
            if (!string.IsNullOrEmpty(config.Ignore))
            {
                this.Logger.LogInformation("Old value: " + config.Ignore);
            }

            this.Logger.LogInformation("Ignore list (empty by default):");
            var ignoreString = this.Cmdlet.Host.UI.ReadLine();
            // Whitespace keeps the previous list, which stays null if none was set before.
            if (!string.IsNullOrWhiteSpace(ignoreString))
            {
                config.Ignore = ignoreString;
            }

            this.Logger.LogInformation(config.Ignore, false);
        }

        private void InputExtensionsFilter(QopsConfig config, string number)
        {
            // Filters
            this.WriteTitle(number, "Set list of extensions which must be processed. Wild-characters are allowed. Masks are separated with ';' symbol.");
            if (!string.IsNullOrEmpty(config.ExtensionsFilter))
            {
                this.Logger.LogInformation("Old value: " + config.ExtensionsFilter);
            }

            this.Logger.LogInformation("Extensions list (* by default):");
            var userString = this.Cmdlet.Host.UI.ReadLine();
            // Unlike InputFilters, the "*" default applies only when the old value is null; an old
            // empty string stays empty.
            if (!string.IsNullOrWhiteSpace(userString))
            {
                config.ExtensionsFilter = userString;
            }
            else if (config.ExtensionsFilter == null)
            {
                config.ExtensionsFilter = "*";
            }

            this.Logger.LogInformation(config.ExtensionsFilter, false);
        }

        // Profile
        private string InputProfile(QopsConfig config, string number)
        {
            // Profile
            this.WriteTitle(number, "Set profile. If existing profile is entered, it will be used. If not existing profile is entered, it will be created.");
            if (!string.IsNullOrEmpty(config.Profile))
            {
                this.Logger.LogInformation("Old value: " + config.Profile);
            }

            this.Logger.LogWarning("If nothing is entered, profile will not be configured.");

            // Existing profile names serve as hints. GetProfiles returns null when there are none,
            // so an empty list is used instead.
            var profilesString = GetProfiles() ?? new List<string>();
            var profile = Hinter.ReadHintedLine(profilesString);
            if (!string.IsNullOrWhiteSpace(profile))
            {
                config.Profile = profile;
            }

            this.Logger.LogInformation(config.Profile, false);

            // The raw answer is returned, not config.Profile, so a blank answer tells Initialize
            // to stop even when an old profile exists.
            return profile;
        }

        private void InputReduce(QopsConfig config, string number)
        {
            // Reduce list

            this.WriteTitle(number, "Set which files must be saved with a reduced copy. Wild-characters are allowed. Masks are separated with ';' symbol.");
            if (!string.IsNullOrEmpty(config.Reduce))
            {
                this.Logger.LogInformation("Old value: " + config.Reduce);
            }

            this.Logger.LogInformation("Reduce list (empty by default):");
            var reduceString = this.Cmdlet.Host.UI.ReadLine();
            // Whitespace input keeps the old reduce masks.
            if (!string.IsNullOrWhiteSpace(reduceString))
            {
                config.Reduce = reduceString;
            }

            this.Logger.LogInformation(config.Reduce, false);
        }

        private void InputAppSubfolders(QopsConfig config, string number)
        {
            // Application subfolders which should be processed

            this.WriteTitle(number, "Set list of subfolders which must be processed. Wild-characters are allowed. Masks are separated with ';' symbol.");
            // The old value is shown whenever it is not null, even when it is empty.
            if (config.AppSubfolders != null)
            {
                this.Logger.LogInformation("Old value: " + config.AppSubfolders);
            }

            this.Logger.LogInformation("Subfolders list (empty by default):");
            var appSubfoldersString = this.Cmdlet.Host.UI.ReadLine();
            if (!string.IsNullOrWhiteSpace(appSubfoldersString))
            {
                config.AppSubfolders = appSubfoldersString;
            }

            this.Logger.LogInformation(config.AppSubfolders, false);
        }

        private void InputUseBuildDiffs(QopsConfig config, string number)
        {
            // Use build diffs

            this.WriteTitle(number, "Set whether to use build diffs. If true, only changed files will be built.");
            this.Logger.LogInformation("Use build diffs [true/false] (false by default):");
            var useBuildDiffsString = Hinter.ReadHintedLine(new List<string> { "true", "false" }).ToLower();
            // Only "true", in any case, enables diffs; blank and any other text give false.
            if (string.IsNullOrEmpty(useBuildDiffsString))
            {
                config.UseBuildDiffs = false;
            }
            else
            {
                config.UseBuildDiffs = useBuildDiffsString == "true";
            }

            this.Logger.LogInformation(config.UseBuildDiffs.ToString(), false);
        }

        private void InputSkipExtensions(QopsConfig config, string number)
        {
            // Skip extensions

            this.WriteTitle(number, "Set whether to skip extensions.");
            this.Logger.LogInformation("Skip extensions [true/false] (true by default):");
            var skipExtensionsString = Hinter.ReadHintedLine(new List<string> { "true", "false" }).ToLower();
            // Blank gives true, but any other text except "true", such as "yes", gives false.
            if (string.IsNullOrEmpty(skipExtensionsString))
            {
                config.SkipExtensions = true;
            }
            else
            {
                config.SkipExtensions = skipExtensionsString == "true";
            }

            this.Logger.LogInformation(config.SkipExtensions.ToString(), false);
        }

        private void WriteTitle(string number, string text)
        {
            var spaceAfterNum = " ";
            // Titles that begin with a digit are sub-steps and are joined without a space: "1.3."
            // and "1. Enter JwtToken:" print as "1.3.1. Enter JwtToken:". Other titles get one
            // space after the number. The text must not be empty because its first character is
            // read.
            if (text[0] >= '0' && text[0] <= '9')
            {
                spaceAfterNum = "";
            }

            this.Logger.LogInformation(string.Empty);
            this.Logger.LogInformation(number + spaceAfterNum + text, true, ConsoleColor.DarkYellow);
        }

        private bool IsConfigured(bool newProfile = false)
        {
            // Configured means GetConfig found and read the repository file. The call also
            // rewrites that file, and it prints a message when the file is missing.
            var config = this.GetConfig(newProfile);
            if (config is not null)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Removes local QOps's configuration and cache files
        /// </summary>
        public void RemoveAllConfig()
        {
            // Order of removal: the user environment variables, the "Qops" cache folder under
            // local application data, the whole user config folder, then the repository file.
            this.RemoveEnvironmentVariables();

            var qopsCachePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Qops");

            if (Directory.Exists(qopsCachePath))
            {
                Directory.Delete(qopsCachePath, true);
                Console.WriteLine("Log files has been successfully deleted");
            }

            // ProfilePath is also the folder GetGlobalConfigPath returns for the current user, so
            // license.key is deleted together with the profiles.
            if (Directory.Exists(ProfilePath))
            {
                Directory.Delete(ProfilePath, true);
                Console.WriteLine("Profiles config has been successfully deleted");
            }

            this.RemoveRepositoryConfig();
        }

        /// <summary>
        /// Removes local QOps's environment variables
        /// </summary>
        private void RemoveEnvironmentVariables()
        {
            // These are cleared at user scope. QopsConfig is the last place GetLicense reads a key
            // from, and QopsProfile is the name GetEnvironmentProfile reads, though from the
            // process environment.
            Environment.SetEnvironmentVariable("QopsProfile", null, EnvironmentVariableTarget.User);
            Environment.SetEnvironmentVariable("QopsConfig", null, EnvironmentVariableTarget.User);

            Environment.SetEnvironmentVariable("QopsLastDailyUpdate", null, EnvironmentVariableTarget.User);
            Console.WriteLine("Environment variables has been successfully deleted");
        }

        /// <summary>
        /// Remove local config datas from repository
        /// </summary>
        public void RemoveLocalProfile()
        {
            if (!File.Exists(this.ConfigPath))
            {
                return;
            }

            var file = File.ReadAllText(this.ConfigPath);
            var qopsConfig = _serializationService.Deserialize<QopsConfig>(file);

            // GetLocalProfile later reports an empty profile as "default".
            qopsConfig.Profile = string.Empty;

            var tofile = _serializationService.SerializeToYaml(qopsConfig);
            File.WriteAllText(this.ConfigPath, tofile);
        }

        /// <summary>
        /// Removes profile
        /// </summary>
        /// <param name="profileName">profile name</param>
        public void RemoveProfile(string profileName)
        {
            if (!File.Exists(StringExtensions.Cd(ProfilePath, ".qopsconfig")))
            {
                return;
            }

            var cfg = File.ReadAllText(StringExtensions.Cd(ProfilePath, ".qopsconfig"));
            var globalConfig = _serializationService.Deserialize<GlobalConfig>(cfg);
            var profiles = globalConfig.Profiles ?? new List<QopsConfigProfile>();

            // Stored names are lower-cased before comparing them with profileName as given, and
            // only the first match is removed.
            var toBeDeleted = profiles.FirstOrDefault(x => x.ProfileName.ToLower() == profileName);

            if (toBeDeleted is not null)
            {
                profiles.Remove(toBeDeleted);
                this.Logger.LogInformation($"Profile {profileName} has been successfully deleted");
            }
            else
            {
                this.Logger.LogInformation($"{profileName} profile has not been found.");
            }

            // The user file is rewritten whether or not a profile was removed.
            File.WriteAllText(StringExtensions.Cd(ProfilePath, ".qopsconfig"), _serializationService.SerializeToYaml(globalConfig));
        }

        /// <summary>
        /// Removes all profiles from computer
        /// </summary>
        public void RemoveProfilesConfig()
        {
            // Only the profile file is removed; the folder and license.key remain.
            if (File.Exists(StringExtensions.Cd(ProfilePath, ".qopsconfig")))
            {
                File.Delete(StringExtensions.Cd(ProfilePath, ".qopsconfig"));
            }

            this.Logger.LogInformation($"Profiles config has been successfully deleted");
        }

        /// <summary>
        /// Removes .qopsconfig from repository
        /// </summary>
        public void RemoveRepositoryConfig()
        {
            if (File.Exists(this.ConfigPath))
            {
                // A failed delete only prints the exception message, and the method does not
                // throw.
                try
                {
                    File.Delete(this.ConfigPath);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.Message);
                }
            }

            Console.WriteLine("Repository config has been successfully deleted");
        }

        /// <summary>
        /// Saves QopsConfig settings in global (Users/-username-/qopsconfig) and local (ConfigPath) config files and appends line to .gitignore
        /// </summary>
        /// <param name="config">QopsConfig settings</param>
        /// <param name="rewriteProfile">[Optional] Parameter that defines should profile settings be overwritten, or only configuration settings.</param>
        public void SaveConfig(QopsConfig config, bool rewriteProfile = true)
        {
            // Writes the profile into the user file first and then the whole config into the
            // repository; see SetConfig.
            this.SetConfig(config, rewriteProfile);
        }

        private void ValidateQlikSenseConnection(QopsConfig config)
        {
            // The caller's try block catches this, so in other modes a validation attempt only
            // produces logged messages.
            if (config.Mode != QopsMode.QlikSense)
            {
                throw new InvalidOperationException("QlikSense connection can be validated only in QlikSense mode");
            }

            try
            {
                // The connection is opened only to prove that it works, and the using declaration
                // disposes it at once.
                using var qlikLocation = new QlikSenseActions(this.Cmdlet, config, this.Logger).ConnectProtected(false);
                this.Logger.LogInformation("QlikSense connection validated successfully");
            }
            catch (Exception ex)
            {
                this.Logger.LogError(ex.Message);
                this.Logger.LogWarning("Warning! Cannot connect to QlikSense. Please, check your settings. Please, correct QlikSense parameters with ");
                this.Logger.LogWarning("QOps-SetConfig -SenseUser 'domain\\user' \t\tWhen your username is wrong ");
                this.Logger.LogWarning("QOps-SetConfig -SenseCertificate 'C://.../client.pfx' \tWhen your certificate path is wrong ");
                this.Logger.LogWarning("QOps-SetConfig -SenseCertificatePassword 'password' \t\ttWhen your certificate password is wrong ");
                this.Logger.LogWarning("QOps-SetConfig -SenseUrl ' https://domain.com:4747/' \tWhen your connection is wrong ");
                // The hints are logged and the original exception is rethrown with its stack
                // trace, leaving the outcome to the catch in SetQlikSenseMode.
                throw;
            }
        }

        /// <summary>
        /// Saves locally
        /// </summary>
        /// <param name="config">Settings</param>
        /// <param name="rewriteProfile">[Default: false] </param>
        public void SaveLocalConfig(QopsConfig config, bool rewriteProfile = false)
        {
            var localFile = "";
            if (!File.Exists(this.ConfigPath))
            {
                // File.Create returns an open stream. Disposing it right away releases the handle
                // so that WriteAllText below can open the file.
                using(File.Create(this.ConfigPath)) { }
            }
            else
            {
                localFile = File.ReadAllText(this.ConfigPath);
            }

            // With rewriteProfile false, the profile already in the repository file wins over the
            // one in config, and config itself is changed. For example, a file holding "Prod" and
            // an incoming "test" are saved as "prod", and a null old profile becomes "default".
            if (!rewriteProfile && !string.IsNullOrEmpty(localFile))
            {
                var oldConfig = _serializationService.Deserialize<QopsConfig>(localFile);
                oldConfig.Profile ??= "default";

                config.Profile = oldConfig.Profile.ToLower();
            }

            File.WriteAllText(this.ConfigPath, _serializationService.SerializeToYaml(config));

            // Each pattern is appended only when absent, so repeated saves leave one copy of each
            // line.
            this.AppendLineToGitignore("*.*shared");
            this.AppendLineToGitignore("*App.local.json");
            this.AppendLineToGitignore("AppHash.json");

            this.AppendLineToGitignore("*App.local.yaml");
            this.AppendLineToGitignore("AppHash.yaml");

            this.AppendLineToGitignore("Extensions/*.local.json");
            this.AppendLineToGitignore("Extensions/*.local.yaml");
        }

        public void SetLicense(string value, string user = null)
        {
            var globalConfigPath = GetGlobalConfigPath(user);
            // Creating the folder first lets WriteAllText succeed on first use, and an existing
            // license.key is overwritten.
            if (!Directory.Exists(globalConfigPath))
            {
                Directory.CreateDirectory(globalConfigPath);
            }

            File.WriteAllText(StringExtensions.Cd(globalConfigPath, "license.key"), value);
        }

        /// <summary>
        /// Gets global_configuration files path
        /// </summary>
        /// <returns>Temp folder path</returns>
        public static string GetGlobalConfigPath(string user = null)
        {
            // A named user gets a "qopsconfig" folder under the home path from GetUserFolderPath,
            // while null gets the current user's ProfilePath.
            if (user != null)
            {
                return StringExtensions.Cd(GetUserFolderPath(user), "qopsconfig");
            }

            return ProfilePath;
        }

        public static string GetUserFolderPath(string username)
        {
            // Another user's folder is guessed from the standard home-directory location and is
            // not looked up, so other home layouts are not found. Other platforms throw.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return Path.Combine(@"C:\Users", username);
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                return username == Environment.UserName
                    ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
                    : Path.Combine(@"/home", username);
            }

            throw new PlatformNotSupportedException("This platform is not supported");
        }

        /// <summary>
        /// Gets profile list
        /// </summary>
        /// <returns>Profile list or null if Profile configuration</returns>
        internal static IEnumerable<string> GetProfiles()
        {
            // Null, not an empty list, means that there is no profile file, that it is empty or
            // that it holds no profiles.
            if (!File.Exists(StringExtensions.Cd(ProfilePath, ".qopsconfig")))
            {
                return null;
            }

            var file = File.ReadAllText(StringExtensions.Cd(ProfilePath, ".qopsconfig"));
            if (string.IsNullOrEmpty(file))
            {
                return null;
            }

            // The file may hold either a bare list of profiles or a full global config. The list
            // form is tried first, and any failure falls back to the global-config form, whose own
            // exceptions are not caught here.
            try
            {
                // Select is deferred, so the names are produced only when the caller enumerates
                // the result.
                return _serializationService.Deserialize<List<QopsConfigProfile>>(file).Select(x => x.ProfileName);
            }
            catch
            {
                return _serializationService.Deserialize<GlobalConfig>(file).Profiles?.Select(x => x.ProfileName);
            }
        }

        /// <summary>
        /// Gets local-path of profile config; Usually it's C/Users/-username-/qopsconfig
        /// </summary>
        private static string ProfilePath => StringExtensions.Cd(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "qopsconfig");

        /// <summary>
        /// Gets current powershell command variable
        /// </summary>
        private QopsCmdlet Cmdlet { get; set; }

        /// <summary>
        /// Gets current repository path
        /// </summary>
        public string RepositoryPath => this.FindFilePath(".qopsconfig");

        /// <summary>
        /// Gets local repository QopsConfig path
        /// </summary>
        private string ConfigPath => StringExtensions.Cd(this.FindFilePath(".qopsconfig"), ".qopsconfig");

        /// <summary>
        /// Gets profile from environment variable "QopsProfile"
        /// </summary>
        private string EnvironmentProfile => this.GetEnvironmentProfile();

        /// <summary>
        /// Gets .gitignore file path
        /// </summary>
        private string GitignorePath => StringExtensions.Cd(this.FindFilePath(".qopsconfig"), ".gitignore");

        private string FindFilePath(string fileName)
        {
            // Up to the first 14 characters of the command line are compared in lower case.
            // "qops-configure" and "qops-setconfig" are both exactly 14 characters long, so
            // "QOps-SetConfig -SenseUser x" matches, and those two commands always use the current
            // folder.
            var line = this.Cmdlet.MyInvocation.Line;
            if (line.Length > 13)
            {
                line = line.Substring(0, 14).ToLower();
            }

            var path = this.Cmdlet.SessionState.Path.CurrentFileSystemLocation.Path;

            // if current path is repository, don't travel anywhere
            if (File.Exists(StringExtensions.Cd(path, fileName)) || line == "qops-configure" || line == "qops-setconfig")
            {
                return path;
            }

            // Else - back to parent
            var container = path;
            // The number of path segments bounds the climb so that it stops at the root.
            // "/home/u/repo/sub" splits into five parts, the first one empty, which allows four
            // steps: "/home/u/repo", "/home/u", "/home" and "/".
            var max = container
                .Split(new[] { Path.DirectorySeparatorChar })
                .Length;
            for (var i = 0; i < max - 1; i++)
            {
                container = Directory.GetParent(container).ToString();
                if (File.Exists(StringExtensions.Cd(container, fileName)))
                {
                    this.Logger.LogInformation("Configuration file found in the current directory: " + container + ". Changing the working directory.");
                    // The session's location moves to the found folder, so later lookups in the
                    // same command find the file in the current directory without climbing again.
                    PowerShell ps = PowerShell.Create(RunspaceMode.CurrentRunspace);
                    ps.AddCommand("Set-Location").AddArgument(container).Invoke();
                    return container;
                }
            }

            // Without a match the current folder is returned, so a new config file would be
            // created there.
            return path;
        }

        /// <summary>
        /// Gets local QopsConfig or configures if it isn't configured
        /// </summary>
        /// <param name="newProfile">If true - returns configuration for new profile instead of current profile</param>
        /// <param name="user">The name of the user whose configuration will be read</param>
        /// <returns>QopsConfig</returns>
        private QopsConfig GetConfig(bool newProfile = false, string user = null)
        {
            // A missing repository file gives null and prints a message, and callers such as
            // Initialize and IsConfigured depend on that null.
            if (!File.Exists(this.ConfigPath))
            {
                Console.WriteLine("Config file not found");
                return null;
            }

            var file = File.ReadAllText(this.ConfigPath);
            var qopsConfig = _serializationService.Deserialize<QopsConfig>(file);

            // The user parameter selects only whose global file is read. The repository file
            // always comes from the current session, and ProfilePath passed on is the current
            // user's.
            if (File.Exists(StringExtensions.Cd(GetGlobalConfigPath(user), ".qopsconfig")))
            {
                var globalConfigFile = File.ReadAllText(StringExtensions.Cd(GetGlobalConfigPath(user), ".qopsconfig"));

                try
                {
                    var globalConfig = _serializationService.Deserialize<GlobalConfig>(globalConfigFile);
                    // The cmdlet's Profile parameter and the QopsProfile environment value are
                    // both passed, so that ApplyGlobalConfig can pick the profile to apply.
                    qopsConfig = qopsConfig.ApplyGlobalConfig(globalConfig, this.Cmdlet.Profile, this.EnvironmentProfile, ProfilePath, newProfile);

                    // A repository file written as JSON keeps Json as its serialization type after
                    // the merge.
                    if (QsFileAdapter.IsJson(file))
                    {
                        qopsConfig.SerializationType = SerializationType.Json;
                    }
                }
                catch (Exception)
                {
                    // maybe serialize json
                    var globalProfiles = JsonConvert.DeserializeObject<List<QopsConfigProfile>>(globalConfigFile);

                    if (QsFileAdapter.IsJson(file))
                    {
                        qopsConfig.SerializationType = SerializationType.Json;
                    }

                    // When the user file does not parse as a global config, it is read as a plain
                    // JSON profile list, and SaveConfig then rewrites it through SetConfig in the
                    // global-config layout.
                    qopsConfig = qopsConfig.AddProfileInfo(globalProfiles, this.Cmdlet.Profile, this.EnvironmentProfile, ProfilePath, newProfile);

                    this.SaveConfig(qopsConfig);
                }
            }

            // Every successful read re-encrypts secrets where needed and rewrites the repository
            // file and the .gitignore entries, so reading the config changes files on disk.
            this.EncryptNotEncrypted(qopsConfig);
            this.SaveLocalConfig(qopsConfig);

            return qopsConfig;
        }

        /// <summary>
        /// Get global config file
        /// </summary>
        /// <param name="user">The name of the user whose global configuration will be read</param>
        /// <returns>Global config, or a new one if the file doesn't exist</returns>
        public static GlobalConfig GetGlobalConfig(string user = null)
        {
            var globalConfigPath = StringExtensions.Cd(GetGlobalConfigPath(user), ".qopsconfig");
            // A missing file gives a new empty GlobalConfig, and nothing is written.
            if(!File.Exists(globalConfigPath))
            {
                return new GlobalConfig();
            }

            var globalConfigFile = File.ReadAllText(globalConfigPath);
            return _serializationService.Deserialize<GlobalConfig>(globalConfigFile);

        }

        /// <summary>
        /// Save global config
        /// </summary>
        /// <param name="globalConfig">Global config to be saved</param>
        public static void SaveGlobalConfig(GlobalConfig globalConfig)
        {
            // The result is always written to the current user's folder, whatever user it was read
            // for, and File.WriteAllText fails if that folder does not exist.
            var toFile = _serializationService.Serialize(globalConfig, false);
            File.WriteAllText(StringExtensions.Cd(GetGlobalConfigPath(), ".qopsconfig"), toFile);
        }

        /// <summary>
        /// Encrypts not encrypted string values
        /// </summary>
        /// <param name="config">Settings</param>
        private void EncryptNotEncrypted(QopsConfig config)
        {
            var toSave = false;
            // Each secret is test-decrypted with the main helper. Only a BouncyCastle
            // EncryptionException triggers conversion; other exceptions propagate.
            if (!string.IsNullOrEmpty(config.SensePassword))
            {
                try
                {
                    _encryptionHelper.DecryptEncryptedString(config.SensePassword);
                }
                catch (Org.BouncyCastle.Security.EncryptionException)
                {
                    // For backward compatibility
                    // If it's an old form of encryption, replace it with a new form of encryption.
                    var nonWindowsFormDecryptedString = _encryptionHelperNonWindows.DecryptEncryptedString(config.SensePassword);
                    // The value decrypted by the non-Windows helper is re-encrypted with the main
                    // helper, so later reads pass the first check.
                    config.SensePassword = _encryptionHelper.EncryptString(nonWindowsFormDecryptedString);
                    toSave = true;
                }
            }

            if (!string.IsNullOrEmpty(config.ApiKey))
            {
                try
                {
                    _encryptionHelper.DecryptEncryptedString(config.ApiKey);
                }
                catch (Org.BouncyCastle.Security.EncryptionException)
                {
                    // For the API key and the JWT token, a failed decryption is taken to mean
                    // plain text, which is then encrypted as it is.
                    this.Logger.LogWarning("ApiKey decryption failed. It may be not encrypted. Encrypting...");
                    config.ApiKey = _encryptionHelper.EncryptString(config.ApiKey);
                    toSave = true;
                }
            }

            if (!string.IsNullOrEmpty(config.JwtToken))
            {
                try
                {
                    _encryptionHelper.DecryptEncryptedString(config.JwtToken);
                }
                catch (Org.BouncyCastle.Security.EncryptionException)
                {
                    this.Logger.LogWarning("JwtToken decryption failed. It may be not encrypted. Encrypting...");
                    config.JwtToken = _encryptionHelper.EncryptString(config.JwtToken);
                    toSave = true;
                }
            }

            // One save covers all converted fields. SaveConfig updates both the user profile and
            // the repository file, and GetConfig then saves the repository file again.
            if (toSave)
            {
                this.SaveConfig(config);
            }
        }

        /// <summary>
        /// Gets user environment variable "Profile"
        /// </summary>
        /// <returns>user environment variable "Profile"</returns>
        private string GetEnvironmentProfile()
        {
            // Read and set without a target, so this uses the process environment: a missing value
            // becomes "default" for the rest of the process only, and the user-level variable is
            // left untouched.
            var profile = Environment.GetEnvironmentVariable("QopsProfile");
            if (profile is null)
            {
                Environment.SetEnvironmentVariable("QopsProfile", "default");
                profile = Environment.GetEnvironmentVariable("QopsProfile");
            }

            return profile;
        }

        /// <summary>
        /// Gets profiles string separated by ", " if at least 1 profile is configured
        /// </summary>
        /// <returns>Profile list as a string</returns>
        private string GetProfilesString()
        {
            // Profile
            var profileNames = GetProfiles();
            var str = "";

            if (profileNames == null)
            {
                return null;
            }

            foreach (var x in profileNames)
            {
                str += x + ", ";
            }

            return str.Substring(0, str.Length - 2);
        }

        /// <summary>
        /// Saves config to global config
        /// </summary>
        /// <param name="config">QopsConfig settings</param>
        /// <param name="rewriteProfile">Whether the local profile should be overwritten</param>
        private void SetConfig(QopsConfig config, bool rewriteProfile = true)
        {
            // The folder is created before the null check, so it exists even when nothing is
            // saved.
            if (!Directory.Exists(ProfilePath))
            {
                Directory.CreateDirectory(ProfilePath);
            }

            if (config == null)
            {
                return;
            }

            // GetProfile names the profile from config.Profile in lower case, or "default", and a
            // Profile parameter on the cmdlet overrides that name.
            var currentProfile = this.GetProfile(config);

            if (!string.IsNullOrEmpty(this.Cmdlet.Profile))
            {
                currentProfile.ProfileName = this.Cmdlet.Profile.ToLower();
            }
            else if (string.IsNullOrEmpty(currentProfile.ProfileName))
            {
                currentProfile.ProfileName = "default";
            }

            GlobalConfig globalConfig;
            if (File.Exists(StringExtensions.Cd(ProfilePath, ".qopsconfig")))
            {
                var cfg = File.ReadAllText(StringExtensions.Cd(ProfilePath, ".qopsconfig"));
                // A user file that does not parse as a global config is read as a JSON profile
                // list and wrapped in a new global config with Yaml serialization.
                try
                {
                    globalConfig = _serializationService.Deserialize<GlobalConfig>(cfg);
                }
                catch(Exception)
                {
                    // maybe json
                    globalConfig = new GlobalConfig()
                    {
                        SerializationType = SerializationType.Yaml,
                        Profiles = JsonConvert.DeserializeObject<List<QopsConfigProfile>>(cfg)
                    };
                }
            }
            else
            {
                globalConfig = new GlobalConfig() { SerializationType = SerializationType.Yaml, Profiles = new List<QopsConfigProfile>() };
            }

            if (globalConfig.Profiles == null)
            {
                globalConfig.Profiles = new List<QopsConfigProfile>();
            }

            // Matching is exact and case-sensitive. Names written here are lower case, so an entry
            // with the same name is replaced, and otherwise a new one is appended.
            int index = globalConfig.Profiles.FindIndex(c => c.ProfileName == currentProfile.ProfileName);
            if (index != -1)
            {
                globalConfig.Profiles[index] = currentProfile;
            }
            else
            {
                globalConfig.Profiles.Add(currentProfile);
            }

            // Other profiles in the file are kept; only the current one is replaced or added.
            File.WriteAllText(StringExtensions.Cd(ProfilePath, ".qopsconfig"), _serializationService.Serialize(globalConfig));

            // The repository file is written after the user file, and rewriteProfile decides
            // whether the profile name stored in it survives.
            this.SaveLocalConfig(config, rewriteProfile);
        }

        /// <summary>
        /// Validates params count for current cmdlet
        /// </summary>
        /// <param name="cmdlet">current cmdlet</param>
        private QopsCmdlet ValidateParamsNumber(QopsCmdlet cmdlet)
        {
            // Only public fields are scanned, and the first PowershellParamsAttribute on each
            // field is used. Its PropertyName must name a public field of the cmdlet, because
            // GetField is called with it below.
            var type = cmdlet.GetType();
            var fieldsInfo = type.GetFields();
            IEnumerable<PowershellParamsAttribute> paramsAttributes = fieldsInfo.Select(x => x.GetCustomAttributes(typeof(PowershellParamsAttribute), true) as PowershellParamsAttribute[])
                .Where(x => x is not null && x.Length > 0)
                .Select(x => x[0]);

#pragma warning disable SA1008 // Opening parenthesis should be spaced correctly
            IEnumerable<PowershellParamsAttribute> missingParams =
                paramsAttributes
                .Where(x => x.Mandatory)
                .Where(x => type.GetField(x.PropertyName).GetValue(cmdlet) is null);
#pragma warning restore SA1008 // Opening parenthesis should be spaced correctly

            // missingParams is a deferred query, evaluated again by the message below and by the
            // loop, and each evaluation re-reads the field values.
            int mandatoryParamsCount = missingParams.Count();

            if (mandatoryParamsCount == 0)
            {
                return cmdlet;
            }

            this.Logger.LogInformation("Please, enter " +
                                       mandatoryParamsCount +
                                       " required params (" +
                                       string.Join(", ", missingParams.Select(x => x.PropertyName)).TrimEnd(' ') +
                                       "):");

            foreach (var missingParam in missingParams)
            {
                var field = type.GetField(missingParam.PropertyName);

                this.Logger.LogInformation(missingParam.PropertyName + ": ");
                // Any answer, even an empty one, sets a non-null string, so the field counts as
                // supplied on the next pass.
                var input = cmdlet.Host.UI.ReadLine();
                field.SetValue(cmdlet, input);
            }

            // The method calls itself to check again, and it returns the cmdlet once a pass finds
            // no missing values.
            return this.ValidateParamsNumber(cmdlet);
        }

        /// <summary>
        /// Only connection and authentication fields are copied into the profile. Settings such as
        /// filters, EOL style, reduce list and serialization type stay in the repository file only.
        /// </summary>
        private QopsConfigProfile GetProfile(QopsConfig config)
        {
            var profile = string.IsNullOrEmpty(config.Profile) ? "default" : config.Profile.ToLower();
            return new QopsConfigProfile
            {
                ProfileName = profile,
                Profile = new QopsProfile
                {
                    Mode = config.Mode,
                    QlikSenseAuthMode = config.QlikSenseAuthMode,
                    QlikSenseOAuthAccessToken = config.QlikSenseOAuthAccessToken,
                    QlikSenseOAuthRefreshToken = config.QlikSenseOAuthRefreshToken,
                    QopsProxyOauthUrl = config.QopsProxyOauthUrl,
                    SenseCertificate = config.SenseCertificate,
                    SensePassword = config.SensePassword,
                    SenseSessionCookie = config.SenseSessionCookie,
                    SenseUrl = config.SenseUrl,
                    SenseUser = config.SenseUser,
                    JwtToken = config.JwtToken,
                    ApiKey = config.ApiKey,
                    Prefix = config.Prefix,
                },
            };
        }
    }
}
