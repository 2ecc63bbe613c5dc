/*
 * Defines the PowerShell cmdlets of a module that moves Qlik app definitions, extensions, reload
 * tasks, tags, data connections and custom properties between a server and a local repository
 * folder, and adds license and configuration commands. Most cmdlets follow one path: ProcessRecord
 * loads the local config with Configurator.GetConfigOrConfigure(false) and returns quietly when it
 * is null, checks the license through LicenseHelper, then either hands the work to the actions
 * object built by QlikActionsFactory or opens a QrsHelper connection and a QsFileAdapter over
 * RootDir. Semicolon-separated Filter, Reduce and Ignore values fall back to config values when
 * not given. Results go to the pipeline and into the inherited Output property, and exceptions are
 * reported through ShowError. The Show* cmdlets keep the filter they used in static SavedFilter
 * properties, which the Add* cmdlets read back into the config.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Management.Automation;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using Newtonsoft.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using QMS;
using QmsApi;
using QopsModule.Dtos;
using QopsModule.Helpers;
using QopsModule.Helpers.License;
using QopsModule.Helpers.Serialization;
using Qlik.Sense.Client;
using Qlik.Sense.Client.Visualizations;
using Qlik.Engine;
using Qlik.Engine.Communication;
using QopsModule;
using static System.Net.HttpStatusCode;
using Updater = QopsModule.Helpers.Updater;

namespace QopsModule
{
    public class QopsModuleCommands
    {
        /// <summary>
        /// Product name constant exposed for the license code. Nothing in this class reads it
        /// directly.
        /// </summary>
        public const string LICENSE_PRODUCT = "QOps";
        /// <summary>
        /// Parses a PEM public key string with BouncyCastle's PemReader and copies its modulus and
        /// public exponent into .NET RSAParameters, so RSA.Create can import it.
        /// ToByteArrayUnsigned gives the big-endian magnitude without the leading sign byte a
        /// two's-complement BigInteger can carry, which is the form RSAParameters expects.
        /// </summary>
        private static RSAParameters ReadPublicKey(string publicKeyString)
        {
            using (StringReader publicKeyReader = new StringReader(publicKeyString))
            {
                var publicKeyParam = new PemReader(publicKeyReader).ReadObject() as RsaKeyParameters;
                // The 'as' cast gives null when the PEM holds anything other than an RSA public
                // key, such as a certificate or a private key, and that case becomes an
                // InvalidOperationException rather than a later NullReferenceException.
                if (publicKeyParam == null)
                {
                    throw new InvalidOperationException("Could not read RSA public key");
                }

                return new RSAParameters()
                {
                    Modulus = publicKeyParam.Modulus.ToByteArrayUnsigned(),
                    Exponent = publicKeyParam.Exponent.ToByteArrayUnsigned()
                };
            }
        }
        /// <summary>
        /// Reads an RSA private key from a PEM file into RSAParameters with every CRT field filled,
        /// which ImportParameters needs for private operations. The file is opened as text and
        /// closed when the using block ends, including when the key cannot be read.
        /// </summary>
        private static RSAParameters ReadPrivateKey(string filePath)
        {
            using (var reader = File.OpenText(filePath))
            {
                var file = new PemReader(reader);
                RsaPrivateCrtKeyParameters keyParameters;
                // PemReader returns a different object type depending on the PEM header, so the
                // result is held as object and tested below.
                var kp = file.ReadObject();
                // A traditional RSA private key block comes back as a key pair; only its private
                // half is used, because the private CRT parameters also carry the modulus and
                // public exponent.
                var pair = kp as Org.BouncyCastle.Crypto.AsymmetricCipherKeyPair;
                if (pair != null)
                {
                    keyParameters = (RsaPrivateCrtKeyParameters)pair.Private;
                }
                else if (kp is RsaPrivateCrtKeyParameters)
                {
                    keyParameters = (RsaPrivateCrtKeyParameters)kp;
                }
                else
                {
                    // Any other PEM content, including a public key or an encrypted key that needs
                    // a password, ends here.
                    throw new InvalidOperationException("Could not read RSA private key");
                }

                // BouncyCastle and .NET name the fields differently: the BouncyCastle Exponent of
                // a private key is the private exponent and goes to D, PublicExponent goes to
                // Exponent, and QInv goes to InverseQ. Swapping Exponent and D would import a key
                // that fails on every operation.
                return new RSAParameters()
                {
                    Modulus = keyParameters.Modulus.ToByteArrayUnsigned(),
                    Exponent = keyParameters.PublicExponent.ToByteArrayUnsigned(),
                    D = keyParameters.Exponent.ToByteArrayUnsigned(),
                    P = keyParameters.P.ToByteArrayUnsigned(),
                    Q = keyParameters.Q.ToByteArrayUnsigned(),
                    DP = keyParameters.DP.ToByteArrayUnsigned(),
                    DQ = keyParameters.DQ.ToByteArrayUnsigned(),
                    InverseQ = keyParameters.QInv.ToByteArrayUnsigned(),
                };
            }
        }

        /// <summary>
        /// Activates a license for the current or another user in one of three ways: -Manual prints
        /// an encrypted activation code to exchange for a license file, -LicensePath copies such a
        /// file into the user's license folder, and otherwise a license key is activated through
        /// LicenseHelper. It writes true or false to the pipeline on the key path and false on any
        /// error.
        /// </summary>
        [Cmdlet("QOps", "Activate")]
        [OutputType(typeof(object))]
        public class QopsActivate : QopsCmdlet
        {
            /// <summary>
            /// License key to activate. When a key is already stored for the user, it replaces that
            /// key only together with -Force.
            /// </summary>
            [Parameter(Mandatory = false)]
            public string Value;

            /// <summary>
            /// PEM public key used only by ShowActivationToken to encrypt the activation code;
            /// ReadPublicKey parses it on each call.
            /// </summary>
            private const string _publicKey = "-----BEGIN PUBLIC KEY-----\nMIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEApbexcu6ehs7YTX5k72Lb\nwRGRv4+KdAZccbmL70JQO8ZYpNoFyQss0O4P1EdDsMXeTIZupOcgk46FOJdkFCOV\n1omfDuo/6+mtw1wsInu7ImhjsHgBbGH/axp2zJ9iriKv8amo59p3lNm00EwKM+Vw\nQ7vtjgttG5QwckAYTKPRg3mP4cONDCQdk9D4/U209npaXUO2/QUc7ZfH5xyR3AWx\nY/3tH+yJB+p5dGYS21TF1516XutTiPpRbFeuhLLiU4arIIbjRAEKjzdt3JRxjxwK\nmpvOIFzh2X7hLI7ZBTU4Rr7cbkxe34pOHsdB7kt8bnARA0TG8BOPDr2B3eEudcyl\nYwIDAQAB\n-----END PUBLIC KEY-----";

            /// <summary>
            /// Prints the activation code and ends; no license file is written and no key is
            /// activated.
            /// </summary>
            [Parameter(Mandatory = false)]
            public SwitchParameter Manual { get; set; }

            /// <summary>
            /// Path of a license file to install. When set, key activation is skipped entirely.
            /// </summary>
            [Parameter(Mandatory = false)]
            public string LicensePath { get; set; }

            /// <summary>
            /// Requests an extra parallel license slot instead of the first one; it changes which
            /// license id is chosen.
            /// </summary>
            [Parameter(Mandatory = false)]
            public SwitchParameter Additional { get; set; }

            /// <summary>
            /// Account whose license folder is used. Any value other than the current account name
            /// triggers the administrator and user-existence checks in ProcessRecord.
            /// </summary>
            [Parameter(Mandatory = false)]
            public string User { get; set; } = Environment.UserName;

            /// <summary>
            /// The empty override keeps the base class's EndProcessing from running for this
            /// cmdlet.
            /// </summary>
            protected override void EndProcessing()
            {
            }

            protected override void ProcessRecord()
            {
                try
                {
                    // The manual path runs before the user checks, so printing a code for another
                    // user needs no administrator access here; the token is built for the chosen
                    // User and Additional.
                    if (Manual)
                    {
                        ShowActivationToken();
                        return;
                    }

                    // The access check applies only when another user is named; for the current
                    // account the first operand is false and the folders are never tested.
                    if (User != Environment.UserName && !LicenseHelper.IsAccessibleLicenseFolders(User))
                        throw new Exception("You need to run this command as an administrator");

                    if (User != Environment.UserName)
                    {
                        // A name that passes the folder check must also be a known local user, so
                        // a misspelt -User fails here instead of creating a folder for a user that
                        // does not exist.
                        var users = LicenseHelper.GetAllUsers();
                        if (!users.Contains(User))
                            throw new Exception("User was not found");
                    }

                    if (LicensePath != null)
                    {
                        // FileInfo does not open the file; a missing source surfaces later, when
                        // CompareFiles or File.Copy reads it.
                        var sourceFile = new System.IO.FileInfo(LicensePath);
                        // The folder is created when missing, so the Directory.GetFiles call below
                        // always has a folder to list.
                        var ipManagerPath = LicenseHelper.GetOrCreateIpManagerPath(User);
                        // Slot 1 is the default slot. With -Additional, FindNextLicenseId picks a
                        // free slot, and -1 means every allowed slot is already taken.
                        var licenseId = 1;
                        if (Additional)
                        {
                            licenseId = this.LicenseHelper.FindNextLicenseId(Additional, User);
                        }

                        if (licenseId == -1)
                            throw new Exception("Already activated maximum amount of parallel licenses");

                        // The sequence is lazy; the files are listed and wrapped only when Any
                        // runs below, after the existing-file check.
                        var existingFiles = Directory.GetFiles(ipManagerPath).Select(f => new System.IO.FileInfo(f));
                        var licenseFilePath = this.LicenseHelper.LicenseFilePath(licenseId, null);
                        // An occupied slot is never overwritten; the user has to deactivate first
                        // or choose -Additional.
                        if (File.Exists(licenseFilePath))
                            throw new Exception("License file already exists");

                        // A file whose bytes match any file already in the folder is rejected,
                        // whatever its name, so the same license file cannot fill two slots. Files
                        // are compared by content hash, not by name or size.
                        if (existingFiles.Any(file => CompareFiles(file, sourceFile)))
                            throw new Exception("License file has been used already");

                        // File.Copy without the overwrite flag also throws if the target appeared
                        // since the check, so an existing license is never replaced.
                        File.Copy(LicensePath, licenseFilePath);
                        return;
                    }

                    // Reached only without -Manual and -LicensePath: the key path, which writes
                    // its own true or false.
                    ActivateLicense();
                }
                catch (Exception e)
                {
                    // Every failure above, including the exceptions thrown as messages, is shown
                    // and also yields false, so scripts can test the result.
                    ShowError(e);
                    WriteObject(false);
                }
            }

            /// <summary>
            /// Returns true when both files have the same content. Each file is read in full and
            /// hashed with MD5; since both hashes are 16 bytes, index i is always valid in
            /// secondHash. Example: two copies of one license file give equal hashes, so no index
            /// differs and the method returns true.
            /// </summary>
            private static bool CompareFiles(System.IO.FileInfo first, System.IO.FileInfo second)
            {
                byte[] firstHash;
                byte[] secondHash;
                // One MD5 instance serves both files; ComputeHash over a stream starts a fresh
                // hash each call, so the second result does not include the first file.
                using (var md5 = MD5.Create())
                using (var firstStream = first.OpenRead())
                using (var secondStream = second.OpenRead())
                {
                    firstHash = md5.ComputeHash(firstStream);
                    secondHash = md5.ComputeHash(secondStream);
                }
                // Where with the index keeps the positions where the bytes differ; no such
                // position means the hashes, and so the files, are equal.
                return !firstHash.Where((t, i) => t != secondHash[i]).Any();
            }

            /// <summary>
            /// Decides which key to activate and activates it. The stored key for User is used
            /// unless Value is given; Value replaces a stored key only with -Force, otherwise an
            /// exception is thrown that reaches ProcessRecord's catch because it is raised before
            /// the try below. Example: stored key K1, -Value K2 without -Force fails; with -Force,
            /// K2 is activated.
            /// </summary>
            private void ActivateLicense()
            {
                var key = Configurator.GetLicense(User);
                if (Value != null)
                {
                    if (key == null)
                    {
                        key = Value;
                    }
                    else
                    {
                        if (!Force)
                            throw new Exception("License key has already been set for this user. Add -force to activate the license with a new license key.");
                        key = Value;
                    }
                }

                try
                {
                    // Only a masked form of the key is logged, and a null key is passed to Hider
                    // as it is.
                    Logger.LogInformation("License key: " + Hider.HideLicenseKey(key));
                    // With neither a stored key nor Value, an empty string is activated rather
                    // than null, and LicenseHelper reports the failure.
                    this.LicenseHelper.Key = key ?? "";
                    // The slot is chosen after Key is set, in case FindNextLicenseId depends on
                    // the key; -1 means no slot is free.
                    var licenseId = this.LicenseHelper.FindNextLicenseId(Additional, User);
                    if (licenseId == -1)
                    {
                        Logger.LogInformation("Already activated maximum amount of parallel licenses");
                        WriteObject(false);
                        return;
                    }
                    // Force is passed on so an already activated slot can be activated again.
                    this.LicenseHelper.Activate(Force, licenseId, User);
                }
                catch (Exception e)
                {
                    Logger.LogInformation("Didn`t managed to activate license:");
                    Logger.LogException(e);
                    WriteObject(false);
                    return;
                }
                // Reached only when Activate returned normally.
                Logger.LogInformation($"License is activated");
                WriteObject(true);
            }

            /// <summary>
            /// Builds the activation token for this machine, serializes it to JSON, encrypts it
            /// with the embedded public key using PKCS#1 v1.5 padding and writes the base64
            /// ciphertext. This padding limits the plaintext to the key size in bytes minus 11, so
            /// a token whose JSON is longer makes Encrypt throw, which ProcessRecord reports as
            /// false.
            /// </summary>
            private void ShowActivationToken()
            {
                var activationToken = CustomMachineProfile.GetActivationToken(this, Logger, Additional, User);
                var tokenJson = JsonConvert.SerializeObject(activationToken);
                byte[] encryptedToken;
                var publicKey = ReadPublicKey(_publicKey);
                using (var rsa = RSA.Create())
                {
                    // The key holds only the modulus and exponent, so this RSA object can encrypt
                    // but not decrypt.
                    rsa.ImportParameters(publicKey);
                    // UTF-8 bytes of the JSON are what is encrypted; the receiving side has to
                    // decode with the same encoding.
                    var tokenBytes = Encoding.UTF8.GetBytes(tokenJson);
                    encryptedToken = rsa.Encrypt(tokenBytes, RSAEncryptionPadding.Pkcs1);
                }
                // The message points the user to where the code is exchanged for a license file;
                // the base64 string written next is that code.
                Logger.LogInformation("Please go to https://qops.example/documentation/qops-activate/ and receive the license file using the next code:");
                WriteObject(Convert.ToBase64String(encryptedToken));
            }
        }

        /// <summary>
        /// Template for the Add* cmdlets: each subclass binds SavedFilter to the filter its Show*
        /// cmdlet last used and ConfigFilter to one filter property of the config, and this class
        /// merges the new filter with the old one and saves the config. A subclass accessor reads
        /// Config, so ConfigFilter works only after ProcessRecord has loaded the config.
        /// </summary>
        public abstract class QopsSaveFilterBase : QopsCmdlet
        {
            /// <summary>
            /// Filter recorded by the matching Show* cmdlet in a static property, so it holds
            /// whatever that cmdlet last ran in the same PowerShell session.
            /// </summary>
            protected abstract string SavedFilter { get; }

            /// <summary>
            /// The config property this cmdlet writes; getting and setting both go through Config.
            /// </summary>
            protected abstract string ConfigFilter { get; set; }

            /// <summary>
            /// Replaces the stored filter instead of prepending the new one to it.
            /// </summary>
            [Parameter]
            public SwitchParameter NoAppend { get; set; }

            /// <summary>
            /// Explicit filter; when empty or whitespace, the Show* cmdlet's saved filter is used
            /// instead.
            /// </summary>
            [Parameter]
            public string Filter { get; set; }

            /// <summary>
            /// Loaded in ProcessRecord and shared with the subclass accessors and BeforeSave.
            /// </summary>
            protected QopsConfig Config { get; set; }

            /// <summary>
            /// The empty override keeps the base class's EndProcessing from running for this
            /// cmdlet.
            /// </summary>
            protected override void EndProcessing()
            {
            }

            protected override void ProcessRecord()
            {
                try
                {
                    // Without a config there is nothing to save into, so the cmdlet ends quietly.
                    Config = Configurator.GetConfigOrConfigure(false);
                    if (Config == null)
                    {
                        return;
                    }
                    this.LicenseHelper.CheckLicense(Configurator.LicenseKey);
                    // Both old values are read before ConfigFilter is overwritten; the append
                    // below needs them.
                    var oldFilter = ConfigFilter;
                    var oldGeneralFilter = Config.Filter;
                    // Example: after a Show* cmdlet ran with -Filter "x", calling this without
                    // -Filter stores "x".
                    ConfigFilter = string.IsNullOrWhiteSpace(Filter) ? SavedFilter : Filter;
                    // The old filter is kept unless -NoAppend is given or the general Filter was
                    // "*". Example: old "a", new "b" → "b;a". The "*" test reads Config.Filter as
                    // it was before (AddApps writes it), not the resource-specific filter.
                    if (!NoAppend && !string.IsNullOrEmpty(oldFilter) && oldGeneralFilter != "*")
                    {
                        ConfigFilter = ConfigFilter + ";" + oldFilter;
                    }

                    // Hook for subclasses, run after the merged filter is in place and before the
                    // config is written.
                    BeforeSave();

                    // Saved to the local config, not the global one.
                    Configurator.SaveLocalConfig(Config);
                }
                catch (Exception e)
                {
                    ShowError(e);
                }
            }
            /// <summary>
            /// Does nothing unless a subclass overrides it.
            /// </summary>
            protected virtual void BeforeSave() { }
        }

        /// <summary>
        /// Add* cmdlet for custom properties: it writes CustomPropertiesFilter from -Filter or from
        /// the filter the custom-property Show cmdlet last used.
        /// </summary>
        [Cmdlet("QOps", "AddCustomProperties")]
        [OutputType(typeof(object))]
        public class QopsAddCustomProperties : QopsSaveFilterBase
        {
            protected override string SavedFilter
            {
                // Reads the static filter from the last custom-property listing in this session.
                get { return QopsShowCustomProperties.SavedFilter; }
            }

            protected override string ConfigFilter
            {
                get { return Config.CustomPropertiesFilter; }
                set { Config.CustomPropertiesFilter = value; }
            }
        }

        /// <summary>
        /// Add* cmdlet for data connections, backed by DataConnectionsFilter and the
        /// data-connection Show cmdlet's saved filter.
        /// </summary>
        [Cmdlet("QOps", "AddDataConnections")]
        [OutputType(typeof(object))]
        public class QopsAddDataConnections : QopsSaveFilterBase
        {
            protected override string SavedFilter
            {
                get { return QopsShowDataConnections.SavedFilter; }
            }

            protected override string ConfigFilter
            {
                get { return Config.DataConnectionsFilter; }
                set { Config.DataConnectionsFilter = value; }
            }
        }

        /// <summary>
        /// Add* cmdlet for tags, backed by TagsFilter and the tag Show cmdlet's saved filter.
        /// </summary>
        [Cmdlet("QOps", "AddTags")]
        [OutputType(typeof(object))]
        public class QopsAddTags : QopsSaveFilterBase
        {
            protected override string SavedFilter
            {
                get { return QopsShowTags.SavedFilter; }
            }

            protected override string ConfigFilter
            {
                get { return Config.TagsFilter; }
                set { Config.TagsFilter = value; }
            }
        }

        /// <summary>
        /// Add* cmdlet for reload tasks, backed by TasksFilter and the saved filter of the
        /// ShowTasks cmdlet.
        /// </summary>
        [Cmdlet("QOps", "AddTasks")]
        [OutputType(typeof(object))]
        public class QopsAddTasks : QopsSaveFilterBase
        {
            protected override string SavedFilter
            {
                get { return QopsShowReloadTasks.SavedFilter; }
            }

            protected override string ConfigFilter
            {
                get { return Config.TasksFilter; }
                set { Config.TasksFilter = value; }
            }
        }

        /// <summary>
        /// Builds apps from the repository files into the server through the actions object's
        /// BuildDocuments. Every option that also exists in the config is combined with it: a
        /// switch is ORed with the config flag, and a missing Reduce, Filter or Mode falls back to
        /// the config value.
        /// </summary>
        [Cmdlet("QOps", "Build")]
        [OutputType(typeof(object))]
        public class QopsBuild : FilteredQopsCmdlet
        {
            /// <summary>
            /// Selects which actions implementation the factory creates; null means the mode stored
            /// in the config.
            /// </summary>
            [Parameter(Mandatory = false)]
            public QopsMode? Mode;

            [Parameter(Mandatory = false)]
            public string ServiceUrl;

            /// <summary>
            /// Switch values are kept as plain bools so they can be passed and ORed directly.
            /// </summary>
            private bool _skipCustomProperties = false;
            private bool _inplace = false;
            private bool _reload = false;
            private bool _useLocalExtensions = false;
            private bool _useBuildDiffs = false;
            /// <summary>
            /// Ordering spec handed to BuildDocuments as sortFilters.
            /// </summary>
            [Parameter]
            public string Sort { get; set; } = "";
            /// <summary>
            /// Semicolon-separated reduce list; null takes the config's Reduce.
            /// </summary>
            [Parameter]
            public string Reduce;

            /// <summary>
            /// Per-call placeholders, combined with the config's placeholders by ConvertHashtable
            /// before the build.
            /// </summary>
            [Parameter]
            public Hashtable Placeholders;
            [Parameter]
            public SwitchParameter Inplace
            {
                get { return (SwitchParameter)_inplace; }
                set { _inplace = (bool)value; }
            }

            [Parameter]
            public SwitchParameter UseLocalExtensions
            {
                get { return (SwitchParameter)_useLocalExtensions; }
                set { _useLocalExtensions = (bool)value; }
            }

            [Parameter]
            public SwitchParameter UseBuildDiffs
            {
                get { return (SwitchParameter)_useBuildDiffs; }
                set { _useBuildDiffs = (bool)value; }
            }

            [Parameter]
            public SwitchParameter Reload
            {
                get { return (SwitchParameter)_reload; }
                set { _reload = (bool)value; }
            }
            /// <summary>
            /// Owner name handed to BuildDocuments as ownerToSet.
            /// </summary>
            [Parameter]
            public string SetOwner;

            [Parameter]
            public SwitchParameter SkipCustomProperties
            {
                get { return (SwitchParameter)_skipCustomProperties; }
                set { _skipCustomProperties = (bool)value; }
            }
            /// <summary>
            /// ORed with the config flag, so the switch can only turn bookmarks on: when the config
            /// enables them, leaving out the switch still includes them.
            /// </summary>
            private bool _includeBookmarks = false;

            [Parameter]
            public SwitchParameter IncludeBookmarks
            {
                get
                {
                    return (SwitchParameter)_includeBookmarks;
                }
                set
                {
                    _includeBookmarks = (bool)value;
                }
            }

            /// <summary>
            /// Same rule as IncludeBookmarks: the config's AllBookmarks value also turns it on.
            /// </summary>
            private bool _allbookmarks = false;
            [Parameter]
            public SwitchParameter AllBookmarks
            {
                get
                {
                    return (SwitchParameter)_allbookmarks;
                }
                set
                {
                    _allbookmarks = (bool)value;
                }
            }

            /// <summary>
            /// The empty override keeps the base class's EndProcessing from running for this
            /// cmdlet.
            /// </summary>
            protected override void EndProcessing()
            {
            }

            protected override void ProcessRecord()
            {
                try
                {
                    var localConfig = Configurator.GetConfigOrConfigure(false);
                    if (localConfig == null)
                    {
                        return;
                    }
                    this.LicenseHelper.CheckLicense(Configurator.GetLicense() ?? "");
                    // The mode must be settled before the factory call, since it picks the
                    // implementation.
                    if (Mode == null)
                    {
                        Mode = localConfig.Mode;
                    }
                    var actions = QlikActionsFactory.Create(Mode.Value, localConfig, this, Logger);

                    // Only a missing value falls back: an explicit -Reduce "" stays empty and is
                    // not replaced by the config.
                    if (Reduce == null)
                    {
                        Reduce = localConfig.Reduce;
                    }
                    if (Filter == null)
                    {
                        Filter = localConfig.Filter;
                    }

                    // The semicolon strings become arrays here; the raw strings are not used after
                    // this.
                    var reduces = SplitBySemicolon(Reduce);
                    var filters = SplitBySemicolon(Filter);
                    var path = SessionState.Path.CurrentFileSystemLocation.Path;
                    // allSheets and allPublishedSheets are fixed to true for a build, unlike
                    // Release, where switches set them. useBuildDiffs is also ORed with the
                    // config, while skipCustomProperties and inplace come from the switches only.
                    var buildDocumentsOutput = actions.BuildDocuments(allSheets: true,
                        allPublishedSheets: true,
                        includeBookmarks: _includeBookmarks || localConfig.IncludeBookmarks,
                        allBookmarks: _allbookmarks || localConfig.AllBookmarks,
                        RootDir: RootDir,
                        useLocalExtensions: _useLocalExtensions,
                        ReduceList: reduces,
                        reload: _reload,
                        useBuildDiffs: _useBuildDiffs || localConfig.UseBuildDiffs,
                        Filter: filters,
                        skipCustomProperties: _skipCustomProperties,
                        placeholders: ConvertHashtable(localConfig.Placeholders, Placeholders),
                        inplace: _inplace,
                        sortFilters: Sort,
                        ownerToSet: SetOwner);
                    // An empty result writes null and leaves Output as it was; otherwise the same
                    // object is both stored and written.
                    if (IsEmptyList(buildDocumentsOutput))
                    {
                        WriteObject(null);
                    }
                    else
                    {
                        Output = buildDocumentsOutput;
                        WriteObject(buildDocumentsOutput);
                    }
                }
                catch (System.Runtime.InteropServices.COMException e)
                {
                    Logger.LogInformation($"Error happened: {e.ErrorCode}");
                    Logger.LogInformation(e.ToString());
                }
                catch (Exception e)
                {
                    ShowError(e);
                }
            }
        }

        /// <summary>
        /// Creates custom properties on the server from the definitions saved in the repository. It
        /// reads them through QsFileAdapter, keeps those whose name matches a filter, sorts them
        /// and sends them through QrsHelper.
        /// </summary>
        [Cmdlet("QOps", "BuildCustomProperties")]
        [OutputType(typeof(object))]
        public class QopsBuildCustomProperties : FilteredQopsCmdlet
        {
            [Parameter]
            public string Sort { get; set; } = "";
            protected override void ProcessRecord()
            {
                try
                {
                    var localConfig = Configurator.GetConfigOrConfigure(false);
                    if (localConfig == null)
                    {
                        return;
                    }
                    // License is checked before the mode, so an unlicensed user gets the license
                    // error even in an unsupported mode.
                    this.LicenseHelper.CheckLicense(Configurator.LicenseKey ?? "");
                    if (localConfig.Mode != QopsMode.QlikSense)
                    {
                        Logger.LogInformation($"Custom properties supported only in QlikSense mode");
                        return;
                    }
                    // An empty or whitespace -Filter takes the config's CustomPropertiesFilter.
                    var filter = string.IsNullOrWhiteSpace(Filter) ? localConfig.CustomPropertiesFilter : Filter;
                    var filters = SplitBySemicolon(filter); //empty for all
                    // Parsed once into a list, because the Where below tests every filter against
                    // every property.
                    var customPropertyFilters = filters.Select(ExtensionFilter.FromString).ToList();
                    // A protected connection is opened and at once disposed; any exception it
                    // throws stops the cmdlet before QrsHelper connects.
                    using (new QlikSenseActions(this, localConfig, Logger).ConnectProtected(false)) { }
                    var serializationService = new SerializationService(localConfig);
                    // The QrsHelper connection lives only for this block and is disposed even when
                    // creation fails.
                    using (var helper = new QrsHelper(Logger, serializationService))
                    {
                        helper.Connect(localConfig, this);
                        var qvf = QsFileAdapter.Create(RootDir, Logger, serializationService, localConfig.EOLStyle, false, null);
                        var customProperties = qvf.LoadCustomProperties();
                        // A property is kept when any filter's Name matches its Name; only names
                        // are compared, since the saved files are matched without ids.
                        var customPropertiesFulls = customProperties
                            .Where(x => customPropertyFilters.Any(f => x.Name.IsMatch(f.Name)))
                            .ToList();
                        if (IsEmptyList(customPropertiesFulls))
                        {
                            WriteObject(null);
                        }
                        else
                        {
                            // Sort returns the base output type, so each item is cast back to
                            // QrsCustomProperty before it is sent to the server.
                            var res = helper.CreateCustomProperties(
                                QlikSenseBaseOutputNoId.Sort(customPropertiesFulls, Sort, Logger).Select(x => (QrsCustomProperty)x));
                            Output = res;
                            WriteObject(res);
                        }
                    }
                }
                catch (Exception e)
                {
                    ShowError(e);
                }
            }
        }

        /// <summary>
        /// Creates data connections on the server from the definitions saved in the repository,
        /// filtered by name; QrsHelper applies the sort itself.
        /// </summary>
        [Cmdlet("QOps", "BuildDataConnections")]
        [OutputType(typeof(object))]
        public class QopsBuildDataConnections : FilteredQopsCmdlet
        {
            [Parameter]
            public string Sort { get; set; } = "";
            protected override void ProcessRecord()
            {

                try
                {
                    var localConfig = Configurator.GetConfigOrConfigure(false);
                    if (localConfig == null)
                    {
                        return;
                    }
                    this.LicenseHelper.CheckLicense(Configurator.LicenseKey ?? "");
                    if (localConfig.Mode != QopsMode.QlikSense)
                    {
                        Logger.LogInformation($"Data connections supported only in QlikSense mode");
                        return;
                    }
                    // An empty or whitespace -Filter takes the config's DataConnectionsFilter.
                    var filter = string.IsNullOrWhiteSpace(Filter) ? localConfig.DataConnectionsFilter : Filter;
                    var filters = SplitBySemicolon(filter); //empty for all
                    // Left lazy, so ExtensionFilter.FromString runs again for every connection the
                    // Where below tests.
                    var dataConnectionFilters = filters.Select(ExtensionFilter.FromString);
                    using (new QlikSenseActions(this, localConfig, Logger).ConnectProtected(false)) { }
                    var serializationService = new SerializationService(localConfig);

                    using (var helper = new QrsHelper(Logger, serializationService))
                    {
                        helper.Connect(localConfig, this);

                        var qvf = QsFileAdapter.Create(RootDir, Logger, serializationService, localConfig.EOLStyle, false, null);
                        var dataConnections = qvf.LoadDataConnections();
                        var dataConnectionsFulls = dataConnections
                            .Where(x => dataConnectionFilters.Any(f => x.Name.IsMatch(f.Name)))
                            .ToList();
                        if (IsEmptyList(dataConnectionsFulls))
                        {
                            WriteObject(null);
                        }
                        else
                        {
                            // The sort spec goes to CreateDataConnections instead of being applied
                            // here.
                            var result = helper.CreateDataConnections(dataConnectionsFulls, Sort);
                            Output = result;
                            WriteObject(result);
                        }
                    }
                }
                catch (Exception e)
                {
                    ShowError(e);
                }
            }
        }

        /// <summary>
        /// Uploads extensions from the repository to the server through the actions object.
        /// ReleaseExtensions calls the same BuildExtensions with true as its last argument; this
        /// cmdlet passes false.
        /// </summary>
        [Cmdlet("QOps", "BuildExtensions")]
        [OutputType(typeof(object))]
        public class QopsBuildExtensions : FilteredQopsCmdlet
        {
            [Parameter]
            public string Sort { get; set; } = "";
            /// <summary>
            /// Passed to BuildExtensions as skipCustomProperties.
            /// </summary>
            private bool _skipCustomProperties = false;


            [Parameter]
            public SwitchParameter SkipCustomProperties
            {
                get { return (SwitchParameter)_skipCustomProperties; }
                set { _skipCustomProperties = (bool)value; }
            }
            protected override void ProcessRecord()
            {

                try
                {
                    var localConfig = Configurator.GetConfigOrConfigure(false);
                    if (localConfig == null)
                    {
                        return;
                    }
                    this.LicenseHelper.CheckLicense(Configurator.LicenseKey ?? "");
                    if (localConfig.Mode != QopsMode.QlikSense)
                    {
                        Logger.LogInformation($"Extensions supported only in QlikSense mode");
                        return;
                    }
                    // An empty or whitespace -Filter takes the config's ExtensionsFilter.
                    var filter = string.IsNullOrWhiteSpace(Filter) ? localConfig.ExtensionsFilter : Filter;
                    var filters = SplitBySemicolon(filter); //empty for all
                    var extensionFilters = filters.Select(ExtensionFilter.FromString);
                    var actions = QlikActionsFactory.Create(localConfig.Mode, localConfig, this, Logger);
                    // The null-conditional lets a null result reach IsEmptyList as null instead of
                    // failing in ToList.
                    var res = actions.BuildExtensions(extensionFilters, Sort, RootDir, _skipCustomProperties, false)?.ToList();
                    if (IsEmptyList(res))
                    {
                        WriteObject(null);
                    }
                    else
                    {
                        Output = res;
                        WriteObject(res);
                    }
                }
                catch (Exception e)
                {
                    ShowError(e);
                }
            }
        }

        /// <summary>
        /// Creates reload tasks on the server from the task definitions saved in the repository,
        /// filtered by task name and app id.
        /// </summary>
        [Cmdlet("QOps", "BuildTasks")]
        [OutputType(typeof(object))]
        public class QopsBuildReloadTasks : FilteredQopsCmdlet
        {
            [Parameter]
            public string Sort { get; set; } = "";
            protected override void ProcessRecord()
            {
                try
                {
                    var localConfig = Configurator.GetConfigOrConfigure(false);
                    if (localConfig == null)
                    {
                        return;
                    }
                    this.LicenseHelper.CheckLicense(Configurator.LicenseKey ?? "");
                    if (localConfig.Mode != QopsMode.QlikSense)
                    {
                        Logger.LogInformation($"Reload tasks supported only in QlikSense mode");
                        return;
                    }
                    var filter = string.IsNullOrWhiteSpace(Filter) ? localConfig.TasksFilter : Filter;
                    var filters = SplitBySemicolon(filter); //empty for all

                    // Each task filter has Name, Id and AppId parts; the list is parsed once
                    // because it is tested per task.
                    var reloadTasksFilters = filters.Select(QlikSenseReloadTasksFilter.FromString).ToList();
                    using (new QlikSenseActions(this, localConfig, Logger).ConnectProtected(false)) { }
                    var serializationService = new SerializationService(localConfig);

                    using (var helper = new QrsHelper(Logger, serializationService))
                    {
                        helper.Connect(localConfig, this);
                        var qvf = QsFileAdapter.Create(RootDir, Logger, serializationService, localConfig.EOLStyle, false, null);
                        var reloadsTasks = qvf.LoadReloadTasks();
                        // A task is kept when some filter matches its Name and, through both the
                        // filter's Id and AppId fields, the id of its app.
                        var reloadsTasksFull = reloadsTasks.Where(x =>
                            reloadTasksFilters.Any(f =>
                                x.Name.IsMatch(f.Name) && x.app.id.IsMatch(f.Id) &&
                                x.app.id.IsMatch(f.AppId))).ToList();
                        if (IsEmptyList(reloadsTasksFull))
                        {
                            WriteObject(null);
                        }
                        else
                        {
                            // CreateReloadTasks receives the sort spec and does the ordering
                            // itself.
                            var res = helper.CreateReloadTasks(reloadsTasksFull, Sort);
                            Output = res;
                            WriteObject(res);
                        }
                    }
                }
                catch (Exception e)
                {
                    ShowError(e);
                }
            }
        }

        /// <summary>
        /// Creates tags on the server from the tags saved in the repository, filtered by name.
        /// </summary>
        [Cmdlet("QOps", "BuildTags")]
        [OutputType(typeof(object))]
        public class QopsBuildTags : FilteredQopsCmdlet
        {
            [Parameter]
            public string Sort { get; set; } = "";
            protected override void ProcessRecord()
            {
                try
                {
                    // A missing -Filter becomes "*" here, so the config's TagsFilter below applies
                    // only when -Filter is given as empty or whitespace.
                    Filter = Filter ?? "*";
                    var localConfig = Configurator.GetConfigOrConfigure(false);
                    if (localConfig == null)
                    {
                        return;
                    }
                    this.LicenseHelper.CheckLicense(Configurator.LicenseKey ?? "");
                    if (localConfig.Mode != QopsMode.QlikSense)
                    {
                        Logger.LogInformation($"Tags supported only in QlikSense mode");
                        return;
                    }

                    var filter = string.IsNullOrWhiteSpace(Filter) ? localConfig.TagsFilter : Filter;
                    var filters = SplitBySemicolon(filter); //empty for all
                    var tagsFilters = filters.Select(ExtensionFilter.FromString);
                    using (new QlikSenseActions(this, localConfig, Logger).ConnectProtected(false)) { }
                    var serializationService = new SerializationService(localConfig);

                    using (var helper = new QrsHelper(Logger, serializationService))
                    {
                        helper.Connect(localConfig, this);
                        var qvf = QsFileAdapter.Create(RootDir, Logger, serializationService, localConfig.EOLStyle, false, null);
                        var tags = qvf.LoadTags();
                        // A tag is kept when any filter's Name matches its Name.
                        var tagsFulls = tags.Where(x => tagsFilters.Any(f => x.Name.IsMatch(f.Name)))
                            .ToList();
                        if (IsEmptyList(tagsFulls))
                        {
                            WriteObject(null);
                        }
                        else
                        {
                            var res = helper.CreateTags(tagsFulls, Sort);
                            Output = res;
                            WriteObject(res);
                        }
                    }
                }
                catch (Exception e)
                {
                    ShowError(e);
                }
            }
        }

        /// <summary>
        /// Checks the stored license and writes true or false; failures are logged instead of
        /// raised as errors.
        /// </summary>
        [Cmdlet("QOps", "CheckLicense")]
        [OutputType(typeof(object))]
        public class QopsCheckLicense : QopsCmdlet
        {
            /// <summary>
            /// A failure during base setup is logged at debug level and rethrown unchanged, so the
            /// cmdlet still stops with the original error.
            /// </summary>
            protected override void BeginProcessing()
            {
                try
                {
                    base.BeginProcessing();
                }
                catch (Exception e)
                {
                    Logger.LogDebug(e);
                    throw;
                }
            }

            protected override void ProcessRecord()
            {
                try
                {
                    // A missing key is checked as an empty string, which fails like an invalid
                    // key.
                    this.LicenseHelper.CheckLicense(Configurator.LicenseKey ?? "");
                }
                catch (Exception e)
                {
                    // The full exception goes to the debug log; the user sees only its message and
                    // false.
                    Logger.LogDebug(e);
                    Logger.LogError("There was an error");
                    Logger.LogError(e.Message);
                    WriteObject(false);
                    return;
                }
                Logger.LogInformation($"License is activated");
                WriteObject(true);
            }
        }

        /// <summary>
        /// Asks the repository service to clean up sessions, using a Sense connection that stays
        /// open while QrsHelper works.
        /// </summary>
        [Cmdlet("QOps", "CleanSessions")]
        [OutputType(typeof(object))]
        public class QopsCleanSessions : QopsCmdlet
        {
            private bool reload;

            protected override void EndProcessing()
            {
            }

            protected override void ProcessRecord()
            {
                try
                {
                    var config = Configurator.GetConfigOrConfigure(false);
                    if (config == null)
                    {
                        return;
                    }
                    this.LicenseHelper.CheckLicense(Configurator.GetLicense() ?? "");
                    if (config.Mode != QopsMode.QlikSense && config.Mode != QopsMode.QlikSaaS)
                    {
                        Logger.LogInformation($"Extensions supported only in QlikSense or QlikSaas mode");
                        return;
                    }
                    var sense = QlikActionsFactory.Create(config.Mode, config, this, Logger) as QlikSenseActions;
                    // Unlike the Build* cmdlets, the QrsHelper work runs inside this using, so the
                    // protected connection is still open during the cleanup.
                    using (sense.ConnectProtected(false))
                    {
                        // The using declaration disposes the helper at the end of the enclosing
                        // block, before the outer connection is disposed.
                        using var helper = new QrsHelper(Logger, new SerializationService(config));
                        helper.Connect(config, this);
                        helper.CleanSessions();
                    }
                }
                catch (System.Runtime.InteropServices.COMException e)
                {
                    Logger.LogInformation($"Error happened: {e.ErrorCode}");
                    Logger.LogInformation(e.ToString());
                }
                catch (Exception e)
                {
                    ShowError(e);
                }
            }
        }

        /// <summary>
        /// Commits the repository state to a git branch through the actions object's Commit. A
        /// missing Reduce, Filter or Ignore takes the config value, and -NoPrepare is passed on as
        /// noprepare.
        /// </summary>
        [Cmdlet("QOps", "Commit")]
        [OutputType(typeof(object))]
        public class QopsCommit : FilteredQopsCmdlet
        {
            [Parameter(Mandatory = false)]
            public QopsMode? Mode;

            [Parameter]
            public string Sort { get; set; } = "";
            [Parameter]
            public string Reduce;
            /// <summary>
            /// Mandatory target branch; BranchArgumentCompleter supplies tab completion for it.
            /// </summary>
            [Parameter(Mandatory = true)]
            [ArgumentCompleter(typeof(BranchArgumentCompleter))]
            public string Branch;
            /// <summary>
            /// Mandatory commit message, passed through unchanged.
            /// </summary>
            [Parameter(Mandatory = true)]
            public string Message;
            /// <summary>
            /// Semicolon-separated ignore list; null takes the config's Ignore.
            /// </summary>
            [Parameter]
            public string Ignore;
            private bool noprepare = false;

            [Parameter]
            public SwitchParameter NoPrepare
            {
                get { return (SwitchParameter)noprepare; }
                set { noprepare = (bool)value; }
            }

            protected override void ProcessRecord()
            {
                try
                {
                    var localConfig = Configurator.GetConfigOrConfigure(false);
                    if (localConfig == null)
                    {
                        return;
                    }
                    this.LicenseHelper.CheckLicense(Configurator.LicenseKey ?? "");
                    if (Mode == null)
                    {
                        Mode = localConfig.Mode;
                    }
                    var actions = QlikActionsFactory.Create(Mode.Value, localConfig, this, Logger);
                    if (Reduce == null)
                    {
                        Reduce = localConfig.Reduce;
                    }
                    if (Filter == null)
                    {
                        Filter = localConfig.Filter;
                    }
                    // As with Reduce and Filter, only a missing value falls back; an explicit
                    // empty string stays empty.
                    if (Ignore == null)
                    {
                        Ignore = localConfig.Ignore;
                    }

                    var reduces = SplitBySemicolon(Reduce);
                    var filters = SplitBySemicolon(Filter);
                    var ignores = SplitBySemicolon(Ignore);
                    var path = SessionState.Path.CurrentFileSystemLocation.Path;
                    // Named and positional arguments are mixed: Branch and ignores are positional
                    // and must stay in the parameter positions Commit declares for them, so
                    // reordering Commit's parameters breaks this call.
                    var res = actions.Commit(rootDir: RootDir, Branch, message: Message, filter: filters,
                        reduce: reduces, ignores, sortFilter: Sort, noprepare: noprepare);
                    Output = res;
                    WriteObject(res);

                }
                catch (Exception e)
                {
                    ShowError(e);
                }
            }
        }

        /// <summary>
        /// Runs the interactive configuration setup through Configurator.Initialize.
        /// </summary>
        [Cmdlet("QOps", "Configure")]
        [OutputType(typeof(object))]
        public class QopsConfigure : QopsCmdlet
        {
            protected override void ProcessRecord()
            {
                try
                {
                    Configurator.Initialize();
                }
                catch (Exception e)
                {
                    ShowError(e);
                }
            }
        }

        /// <summary>
        /// Switches the repository's serialization to JSON. Files are rewritten first and the
        /// config is saved after, so a conversion failure leaves the config on its old type.
        /// </summary>
        [Cmdlet("QOps", "ConvertToJson")]
        [OutputType(typeof(object))]
        public class QopsConvertToJson : QopsCmdlet
        {
            protected override void ProcessRecord()
            {
                try
                {
                    var localConfig = Configurator.GetConfigOrConfigure(false);
                    if (localConfig == null)
                    {
                        return;
                    }

                    // Already JSON: nothing is rewritten and the config is not saved again.
                    if (localConfig.SerializationType == SerializationType.Json)
                        return;

                    // Only YAML files are converted; any other stored type is marked as JSON
                    // without touching files.
                    if (localConfig.SerializationType == SerializationType.Yaml)
                    {
                        var actions = QlikActionsFactory.Create(localConfig.Mode, localConfig, this, Logger);
                        actions.ChangeSerializationType(RootDir, isYaml: false);
                    }

                    localConfig.SerializationType = SerializationType.Json;
                    Configurator.SaveConfig(localConfig);
                }
                catch (Exception e)
                {
                    ShowError(e);
                }
            }
        }

        /// <summary>
        /// Switches the repository's serialization to YAML; files are converted before the config
        /// changes, so a failed conversion leaves the config on its old type.
        /// </summary>
        [Cmdlet("QOps", "ConvertToYaml")]
        [OutputType(typeof(object))]
        public class QopsConvertToYaml : QopsCmdlet
        {
            protected override void ProcessRecord()
            {
                try
                {
                    var localConfig = Configurator.GetConfigOrConfigure(false);
                    if (localConfig == null)
                    {
                        return;
                    }

                    // Already YAML: nothing is rewritten and the config is not saved again.
                    if (localConfig.SerializationType == SerializationType.Yaml)
                        return;

                    if (localConfig.SerializationType == SerializationType.Json)
                    {
                        var actions = QlikActionsFactory.Create(localConfig.Mode, localConfig, this, Logger);
                        actions.ChangeSerializationType(RootDir, isYaml: true);
                    }

                    localConfig.SerializationType = SerializationType.Yaml;
                    Configurator.SaveConfig(localConfig);
                }
                catch (Exception e)
                {
                    ShowError(e);
                }
            }
        }
        /// <summary>
        /// Deactivates licenses for the current or another user: all slots by default, or only the
        /// last used slot with -Additional.
        /// </summary>
        [Cmdlet("QOps", "Deactivate")]
        [OutputType(typeof(object))]
        public class QopsDeactivate : QopsCmdlet
        {
            [Parameter(Mandatory = false)]
            public string User { get; set; } = Environment.UserName;

            private bool _additional = false;

            [Parameter]
            public SwitchParameter Additional
            {
                get { return (SwitchParameter)_additional; }
                set { _additional = (bool)value; }
            }

            protected override void BeginProcessing()
            {
                base.BeginProcessing();
            }

            protected override void ProcessRecord()
            {
                try
                {
                    // The access check counts only when another user is named; for the current
                    // account the second operand is false.
                    if (!LicenseHelper.IsAccessibleLicenseFolders(User) && User != Environment.UserName)
                        throw new Exception("You need to run this command as an administrator");

                    if (User != Environment.UserName)
                    {
                        var users = LicenseHelper.GetAllUsers();
                        if (!users.Contains(User))
                            throw new Exception("User was not found");
                    }

                    // The returned config is not kept, so a missing config does not stop
                    // deactivation; the key is read from Configurator afterwards.
                    Configurator.GetConfigOrConfigure(false);
                    var key = Configurator.LicenseKey ?? "";
                    try
                    {
                        this.LicenseHelper.Key = key ?? "";
                        // The highest slot in use. Example: slots 1 to 3 in use gives 3; without
                        // -Additional the loop deactivates 3, 2 and 1, and with -Additional only
                        // 3. A result of 0 or less makes the loop do nothing.
                        var firstLicenseId = this.LicenseHelper.FindLastLicenseId(true, User);
                        if (!_additional)
                        {
                            for (int i = firstLicenseId; i > 0; i--)
                            {
                                this.LicenseHelper.Deactivate(i, User);
                            }
                        }
                        else
                        {
                            this.LicenseHelper.Deactivate(firstLicenseId, User);
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.LogException(e);
                        return;
                    }
                    Logger.LogInformation($"License is deactivated");
                }
                catch (Exception e)
                {
                    ShowError(e);
                }
            }
        }

        /// <summary>
        /// Exports the server apps that match the filter as QVF files into a folder, optionally
        /// without data.
        /// </summary>
        [Cmdlet("QOps", "ExportQVF")]
        [OutputType(typeof(object))]
        public class QopsExportQVF : QopsCmdlet
        {
            /// <summary>
            /// This cmdlet keeps its own Filter with an empty default and no fallback to the config
            /// filter.
            /// </summary>
            [Parameter]
            public string Filter { get; set; } = "";
            private bool _noData = false;


            [Parameter]
            public SwitchParameter NoData
            {
                get { return (SwitchParameter)_noData; }
                set { _noData = (bool)value; }
            }

            /// <summary>
            /// Target folder; null means the current PowerShell location, which can differ from the
            /// process working directory.
            /// </summary>
            [Parameter]
            public string Path { get; set; }

            [Parameter]
            public string Sort { get; set; } = "";

            protected override void BeginProcessing()
            {
                base.BeginProcessing();
            }

            protected override void ProcessRecord()
            {
                try
                {
                    var localConfig = Configurator.GetConfigOrConfigure(false);
                    if (localConfig == null)
                    {
                        return;
                    }
                    this.LicenseHelper.CheckLicense(Configurator.LicenseKey ?? "");
                    if (localConfig.Mode != QopsMode.QlikSense)
                    {
                        Logger.LogInformation($"QVF is supported only in QlikSense mode");
                        return;
                    }

                    var filters = SplitBySemicolon(Filter);
                    var path = Path ?? SessionState.Path.CurrentFileSystemLocation.Path;
                    var senseActions = QlikActionsFactory.Create(localConfig.Mode, localConfig, this, Logger);
                    // Export errors are logged and the cmdlet ends without output; they do not
                    // reach ShowError.
                    try
                    {
                        var res = senseActions.ExportQVF(path, filters, _noData, Sort);
                        if (IsEmptyList(res))
                        {
                            WriteObject(null);
                        }
                        else
                        {
                            Output = res;
                            WriteObject(res);
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.LogException(e);
                        return;
                    }
                }
                catch (Exception e)
                {
                    ShowError(e);

                }
            }
        }

        /// <summary>
        /// Lists the apps that match the filter, sorted, with the info type chosen by mode.
        /// </summary>
        [Cmdlet("QOps", "Apps")]
        [OutputType(typeof(object))]
        public class QopsGetApps : FilteredQopsCmdlet
        {
            [Parameter(Mandatory = false)]
            public QopsMode? Mode;
            /// <summary>
            /// Static, so any value set here is shared by every invocation in the session.
            /// </summary>
            public static string SavedApps{ get; set; }

            [Parameter]
            public string Sort { get; set; } = "";

            /// <summary>
            /// Static, readable by anyone but set only from inside the assembly.
            /// </summary>
            public static int SavedAppsCount { get; internal set; }

            protected override void ProcessRecord()
            {
                try
                {
                    var localConfig = Configurator.GetConfigOrConfigure(false);
                    if (localConfig == null)
                    {
                        return;
                    }

                    var key = Configurator.LicenseKey ?? "";

                    this.LicenseHelper.CheckLicense(Configurator.LicenseKey);
                    if (Mode == null)
                    {
                        Mode = localConfig.Mode;
                    }
                    // A missing -Filter takes the config's general Filter.
                    if (Filter == null)
                    {
                        Filter = localConfig.Filter;
                    }
                    var actions = QlikActionsFactory.Create(Mode.Value, localConfig, this, Logger);

                    var filters = SplitBySemicolon(Filter);
                    IEnumerable<IAppInfo> apps;
                    // A failure to list apps is reported as a configuration hint and ends the
                    // command with no output.
                    try
                    {
                        apps = actions.ShowApps(RootDir, filters);
                    }
                    catch (Exception e)
                    {
                        Logger.LogInformation(e.Message);
                        Logger.LogInformation("Please check your configuration and try again.");
                        return;
                    }
                    // Sense and SaaS app infos are cast to SenseAppInfo and all others to
                    // ViewAppInfo, so the mode used for the cast must be the one that produced the
                    // apps.
                    if (Mode == QopsMode.QlikSense || Mode == QopsMode.QlikSaaS)
                    {
                        var sortApps = SenseAppInfo.Sort(apps.Select(x=>(SenseAppInfo)x), Sort);
                        WriteObject(sortApps);
                    }
                    else
                    {
                        var sortApps = ViewAppInfo.Sort(apps.Select(x=>(ViewAppInfo)x), Sort);
                        WriteObject(sortApps);
                    }
                }
                catch (Exception e)
                {
                    ShowError(e);
                }
            }
        }

        /// <summary>
        /// Writes the module version and whether it is installed globally or locally; -AutoUpdate
        /// and -NoAutoUpdate toggle the update marker file first.
        /// </summary>
        [Cmdlet("QOps", "Version")]
        [OutputType(typeof(object))]
        public class QopsGetVersion : QopsCmdlet
        {
            [Parameter(Mandatory = false)]
            public QopsMode? Mode;

            private bool autoUpdate;
            private bool noAutoUpdate;

            [Parameter]
            public SwitchParameter AutoUpdate
            {
                get { return (SwitchParameter)autoUpdate; }
                set { autoUpdate = (bool)value; }
            }

            [Parameter]
            public SwitchParameter NoAutoUpdate
            {
                get { return (SwitchParameter)noAutoUpdate; }
                set { noAutoUpdate = (bool)value; }
            }

            protected override void ProcessRecord()
            {

                try
                {
                    // The marker file sits in the qopsconfig path under the user profile.
                    var configPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
                        .Cd("qopsconfig");
                    // Both switches together cancel each other: nothing changes and no version is
                    // written.
                    if (autoUpdate && noAutoUpdate)
                    {
                        return;
                    }

                    if (autoUpdate)
                    {
                        // File.Delete does not throw when the file is already missing, so enabling
                        // twice is harmless.
                        File.Delete(configPath.Cd(".noautoupdate"));
                        Logger.LogInformation("Auto-update enabled");
                    }

                    if (noAutoUpdate)
                    {
                        // The file content is empty; its presence alone disables auto-update. A
                        // missing qopsconfig folder makes this throw, which ShowError reports.
                        File.WriteAllText(configPath.Cd(".noautoupdate"), "");
                        Logger.LogInformation("Auto-update disabled");
                    }

                    // Example output: the full version followed by " Global" or " Local".
                    var version = QopsVersion.GetFullVersion() + " " + (QopsVersion.Global ? "Global" : "Local");
                    WriteObject(version);
                }
                catch (Exception e)
                {
                    ShowError(e);
                }
            }
        }
        /// <summary>
        /// Imports one or more QVF files into the server, optionally without data; Path lists the
        /// files separated by ';'.
        /// </summary>
        [Cmdlet("QOps", "ImportQVF")]
        [OutputType(typeof(object))]
        public class QopsImportQVF : QopsCmdlet
        {
            [Parameter]
            public string Path { get; set; } = "";
            private bool _noData = false;

            [Parameter]
            public SwitchParameter NoData
            {
                get { return (SwitchParameter)_noData; }
                set { _noData = (bool)value; }
            }

            protected override void BeginProcessing()
            {
                base.BeginProcessing();
            }

            protected override void ProcessRecord()
            {
                try
                {
                    var localConfig = Configurator.GetConfigOrConfigure(false);
                    if (localConfig == null)
                    {
                        return;
                    }
                    this.LicenseHelper.CheckLicense(Configurator.LicenseKey ?? "");
                    if (localConfig.Mode != QopsMode.QlikSense)
                    {
                        Logger.LogInformation($"QVF supported only in QlikSense mode");
                        return;
                    }

                    // Empty or missing Path ends the command with a prompt instead of an error.
                    if (string.IsNullOrEmpty(Path))
                    {
                        Logger.LogInformation($"Please enter file path");
                        return;
                    }

                    // A plain Split keeps empty parts: "a.qvf;;b.qvf" gives three entries, the
                    // middle one empty.
                    var filesPaths = Path.Split(';');
                    var senseActions = QlikActionsFactory.Create(localConfig.Mode, localConfig, this, Logger);
                    // Import errors are logged and the command ends without output; they do not
                    // reach ShowError.
                    try
                    {
                        var res = senseActions.ImportQVF(filesPaths, _noData);
                        Output = res;
                        WriteObject(res);
                    }
                    catch (Exception e)
                    {
                        Logger.LogException(e);
                        return;
                    }
                }
                catch (Exception e)
                {
                    ShowError(e);
                }
            }
        }

        /// <summary>
        /// Saves apps from the server into repository files through the actions object's
        /// PrepareDocuments. A missing Reduce or Filter takes the config value, and bookmark
        /// switches are ORed with the config flags.
        /// </summary>
        [Cmdlet("QOps", "Prepare")]
        [OutputType(typeof(object))]
        public class QopsPrepare : FilteredQopsCmdlet
        {
            [Parameter(Mandatory = false)]
            public QopsMode? Mode;

            /// <summary>
            /// Semicolon-separated reduce list; null takes the config's Reduce.
            /// </summary>
            [Parameter(Mandatory = false)]
            public string Reduce = null;

            [Parameter]
            public string Sort { get; set; } = "";

            /// <summary>
            /// Switch values kept as bools and passed straight to PrepareDocuments.
            /// </summary>
            private bool _allSheets = false;
            private bool _allVariables = false;
            private bool _noData = false;
            private bool _skipCustomProperties = false;
            private bool _maintainExtensions = false;

            [Parameter]
            public SwitchParameter AllSheets
            {
                get { return (SwitchParameter)_allSheets; }
                set { _allSheets = (bool)value; }
            }

            private bool _allbookmarks = false;
            [Parameter]
            public SwitchParameter AllBookmarks
            {
                get
                {
                    return (SwitchParameter)_allbookmarks;
                }
                set
                {
                    _allbookmarks = (bool)value;
                }
            }

            [Parameter]
            public SwitchParameter AllVariables
            {
                get { return (SwitchParameter)_allVariables; }
                set { _allVariables = (bool)value; }
            }

            [Parameter]
            public SwitchParameter MaintainExtensions
            {
                get { return (SwitchParameter)_maintainExtensions; }
                set { _maintainExtensions = (bool)value; }
            }

            [Parameter]
            public SwitchParameter NoData
            {
                get { return (SwitchParameter)_noData; }
                set { _noData = (bool)value; }
            }

            [Parameter]
            public SwitchParameter SkipCustomProperties
            {
                get { return (SwitchParameter)_skipCustomProperties; }
                set { _skipCustomProperties = (bool)value; }
            }
            private bool _includeBookmarks = false;

            [Parameter]
            public SwitchParameter IncludeBookmarks
            {
                get
                {
                    return (SwitchParameter)_includeBookmarks;
                }
                set
                {
                    _includeBookmarks = (bool)value;
                }
            }
            /// <summary>
            /// The empty override keeps the base class's EndProcessing from running for this
            /// cmdlet.
            /// </summary>
            protected override void EndProcessing()
            {
            }

            protected override void ProcessRecord()
            {
                try
                {
                    var localConfig = Configurator.GetConfigOrConfigure(false);
                    if (localConfig == null)
                    {
                        return;
                    }
                    this.LicenseHelper.CheckLicense(Configurator.LicenseKey ?? "");
                    if (Mode == null)
                    {
                        Mode = localConfig.Mode;
                    }

                    var actions = QlikActionsFactory.Create(Mode.Value, localConfig, this, Logger);

                    if (Reduce == null)
                    {
                        Reduce = localConfig.Reduce;
                    }

                    if (Filter == null)
                    {
                        Filter = localConfig.Filter;
                        // Writes the config filter straight to the console, outside the pipeline
                        // and the logger.
                        Console.WriteLine(localConfig.Filter);

                    }

                    var reduces = SplitBySemicolon(Reduce);
                    var filters = SplitBySemicolon(Filter);
                    // includeBookmarks and RootDir are positional, followed by named arguments;
                    // the bookmark flags are ORed with the config, the others come from the
                    // switches only.
                    var prepareDocumentsOutput = actions.PrepareDocuments(_includeBookmarks || localConfig.IncludeBookmarks, RootDir, _maintainExtensions, reduce: reduces,
                        allBookmarks: _allbookmarks || localConfig.AllBookmarks,
                        filter: filters, allSheets: _allSheets, allVariables: _allVariables,
                        noData: _noData, skipCustomProperties: _skipCustomProperties, sortFilters: Sort);
                    if (IsEmptyList(prepareDocumentsOutput))
                    {
                        WriteObject(null);
                    }
                    else
                    {
                        Output = prepareDocumentsOutput;
                        WriteObject(prepareDocumentsOutput);
                    }
                }
                catch (Exception e)
                {
                    ShowError(e);
                }
            }
        }

        /// <summary>
        /// Reads custom properties from the server, keeps those matching both id and name filters,
        /// sorts them and writes them to repository files.
        /// </summary>
        [Cmdlet("QOps", "PrepareCustomProperties")]
        [OutputType(typeof(object))]
        public class QopsPrepareCustomProperties : FilteredQopsCmdlet
        {
            [Parameter]
            public string Sort { get; set; } = "";
            protected override void ProcessRecord()
            {
                try
                {
                    var localConfig = Configurator.GetConfigOrConfigure(false);
                    if (localConfig == null)
                    {
                        return;
                    }
                    this.LicenseHelper.CheckLicense(Configurator.LicenseKey ?? "");
                    if (localConfig.Mode != QopsMode.QlikSense)
                    {
                        Logger.LogInformation($"Custom properties supported only in QlikSense mode");
                        return;
                    }

                    // An empty or whitespace -Filter takes the config's CustomPropertiesFilter.
                    var filter = string.IsNullOrWhiteSpace(Filter) ? localConfig.CustomPropertiesFilter : Filter;

                    var filters = SplitBySemicolon(filter); //empty for all
                    // Prepare filters carry an Id and a Name; parsed once because each is tested
                    // per property.
                    var senseFilters = filters.Select(QlikSensePrepareExtensionFilter.FromString).ToList();
                    var serializationService = new SerializationService(localConfig);

                    // A protected connection is opened and at once disposed; a failure here stops
                    // the cmdlet before QrsHelper connects.
                    using (new QlikSenseActions(this, localConfig, Logger).ConnectProtected(false)) { }

                    using (var helper = new QrsHelper(Logger, serializationService))
                    {
                        helper.Connect(localConfig, this);
                        var customPropertiesFull = helper.GetCustomProperties();
                        // Both the id and the name must match the same filter for a property to be
                        // kept.
                        var customPropertiesWithIdFull = customPropertiesFull.Where(x => senseFilters.Any(f => x.Id.IsMatch(f.Id) && x.Name.IsMatch(f.Name))).ToList();
                        if (IsEmptyList(customPropertiesWithIdFull))
                        {
                            WriteObject(null);
                        }
                        else
                        {
                            var res = QlikSenseBaseOutputNoId.Sort(customPropertiesWithIdFull, Sort, Logger).Select(x => (QrsCustomProperty)x);
                            var fileAdapter = QsFileAdapter.Create(RootDir, Logger, serializationService, localConfig.EOLStyle, false, null);
                            // HookHelper, inherited from the base cmdlet, is handed to the file
                            // adapter along with the sorted properties.
                            var result = fileAdapter.SaveCustomProperties(res, HookHelper);
                            Output = result;
                            WriteObject(result);
                        }
                    }
                }
                catch (Exception e)
                {
                    ShowError(e);
                }
            }
        }

        /// <summary>
        /// Saves data connections from the server into repository files through the actions object,
        /// filtered by id and name.
        /// </summary>
        [Cmdlet("QOps", "PrepareDataConnections")]
        [OutputType(typeof(object))]
        public class QopsPrepareDataConnections : FilteredQopsCmdlet
        {
            [Parameter]
            public string Sort { get; set; } = "";
            protected override void ProcessRecord()
            {

                try
                {
                    var localConfig = Configurator.GetConfigOrConfigure(false);
                    if (localConfig == null)
                    {
                        return;
                    }
                    this.LicenseHelper.CheckLicense(Configurator.LicenseKey ?? "");
                    if (localConfig.Mode != QopsMode.QlikSense)
                    {
                        Logger.LogInformation($"Data Connections supported only in QlikSense mode");
                        return;
                    }

                    // An empty or whitespace -Filter takes the config's DataConnectionsFilter.
                    var filter = string.IsNullOrWhiteSpace(Filter) ? localConfig.DataConnectionsFilter : Filter;
                    var filters = SplitBySemicolon(filter); //empty for all
                    var senseFilters = filters.Select(QlikSensePrepareExtensionFilter.FromString).ToList();
                    var actions = QlikActionsFactory.Create(localConfig.Mode, localConfig, this, Logger);

                    var dataConnectionsWithIdFull = actions.PrepareDataConnections(senseFilters, Sort, RootDir).ToList();
                    if (IsEmptyList(dataConnectionsWithIdFull))
                    {
                        WriteObject(null);
                    }
                    else
                    {
                        Output = dataConnectionsWithIdFull;
                        WriteObject(dataConnectionsWithIdFull);
                    }
                }
                catch (Exception e)
                {
                    ShowError(e);
                }
            }
        }

        /// <summary>
        /// Saves extensions from the server into repository files through the actions object.
        /// </summary>
        [Cmdlet("QOps", "PrepareExtensions")]
        [OutputType(typeof(object))]
        public class QopsPrepareExtensions : FilteredQopsCmdlet
        {
            [Parameter]
            public string Sort { get; set; } = "";
            private bool _skipCustomProperties = false;


            [Parameter]
            public SwitchParameter SkipCustomProperties
            {
                get { return (SwitchParameter)_skipCustomProperties; }
                set { _skipCustomProperties = (bool)value; }
            }
            protected override void ProcessRecord()
            {
                try
                {
                    var localConfig = Configurator.GetConfigOrConfigure(false);
                    if (localConfig == null)
                    {
                        return;
                    }
                    this.LicenseHelper.CheckLicense(Configurator.LicenseKey ?? "");
                    if (localConfig.Mode != QopsMode.QlikSense)
                    {
                        Logger.LogInformation($"Extension supported only in QlikSense mode");
                        return;
                    }

                    // An empty or whitespace -Filter takes the config's ExtensionsFilter.
                    var filter = string.IsNullOrWhiteSpace(Filter) ? localConfig.ExtensionsFilter : Filter;
                    var filters = SplitBySemicolon(filter); //empty for all
                    var extensionFilters = filters.Select(ExtensionFilter.FromString);
                    var actions = QlikActionsFactory.Create(localConfig.Mode, localConfig, this, Logger);

                    var res = actions.PrepareExtensions(extensionFilters, Sort, RootDir, _skipCustomProperties).ToList();
                    if (IsEmptyList(res))
                    {
                        WriteObject(null);
                    }
                    else
                    {
                        Output = res;
                        WriteObject(res);
                    }
                }
                catch (Exception e)
                {
                    ShowError(e);
                }
            }
        }

        /// <summary>
        /// Reads reload tasks from the server, keeps those whose id, name and app id match one
        /// filter, sorts them and writes them to repository files together with the server host.
        /// </summary>
        [Cmdlet("QOps", "PrepareTasks")]
        [OutputType(typeof(object))]
        public class QopsPrepareReloadTasks : FilteredQopsCmdlet
        {
            [Parameter]
            public string Sort { get; set; } = "";
            protected override void ProcessRecord()
            {

                try
                {
                    var localConfig = Configurator.GetConfigOrConfigure(false);
                    if (localConfig == null)
                    {
                        return;
                    }
                    this.LicenseHelper.CheckLicense(Configurator.LicenseKey ?? "");
                    if (localConfig.Mode != QopsMode.QlikSense)
                    {
                        Logger.LogInformation($"Tasks supported only in QlikSense mode");
                        return;
                    }
                    // An empty or whitespace -Filter takes the config's TasksFilter.
                    var filter = string.IsNullOrWhiteSpace(Filter) ? localConfig.TasksFilter : Filter;
                    var filters = SplitBySemicolon(filter); //empty for all

                    // Left lazy, so QlikSenseReloadTasksFilter.FromString runs again for every
                    // task the Where tests.
                    var senseFilters = filters.Select(QlikSenseReloadTasksFilter.FromString);
                    using (new QlikSenseActions(this, localConfig, Logger).ConnectProtected(false)) { }
                    var serializationService = new SerializationService(localConfig);

                    using (var helper = new QrsHelper(Logger, serializationService))
                    {
                        helper.Connect(localConfig, this);
                        var reloadsTasksFull = helper.GetReloadTasksFull();
                        var reloadsTasksWithIdFull = reloadsTasksFull.Where(x =>
                            senseFilters.Any(f => x.Id.IsMatch(f.Id) && x.Name.IsMatch(f.Name) && x.app.id.IsMatch(f.AppId))).ToList();
                        if (IsEmptyList(reloadsTasksWithIdFull))
                        {
                            WriteObject(null);
                        }
                        else
                        {
                            // Sort returns the base output type; each item is cast back and the
                            // list is materialized before saving.
                            var res = QlikSenseBaseOutputNoId.Sort(reloadsTasksWithIdFull, Sort, Logger)
                                .Select(x => (QrsReloadTaskFull)x).ToList();
                            var fileAdapter = QsFileAdapter.Create(RootDir, Logger, serializationService, localConfig.EOLStyle, false, null);
                            // The configured host is stored with the tasks.
                            var result = fileAdapter.SaveReloadTasks(res, localConfig.GetHost(), HookHelper);
                            Output = result;
                            WriteObject(result);
                        }
                    }
                }
                catch (Exception e)
                {
                    ShowError(e);
                }
            }
        }

        /// <summary>
        /// Reads tags from the server, keeps those matching id and name filters, and saves their
        /// full info to repository files.
        /// </summary>
        [Cmdlet("QOps", "PrepareTags")]
        [OutputType(typeof(object))]
        public class QopsPrepareTags : FilteredQopsCmdlet
        {
            [Parameter]
            public string Sort { get; set; } = "";
            protected override void ProcessRecord()
            {
                try
                {
                    var localConfig = Configurator.GetConfigOrConfigure(false);
                    if (localConfig == null)
                    {
                        return;
                    }
                    this.LicenseHelper.CheckLicense(Configurator.LicenseKey ?? "");
                    if (localConfig.Mode != QopsMode.QlikSense)
                    {
                        Logger.LogInformation($"Tags supported only in QlikSense");
                        return;
                    }

                    // An empty or whitespace -Filter takes the config's TagsFilter.
                    var filter = string.IsNullOrWhiteSpace(Filter) ? localConfig.TagsFilter : Filter;
                    var filters = SplitBySemicolon(filter); //empty for all
                    var senseFilters = filters.Select(QlikSensePrepareExtensionFilter.FromString);
                    var serializationService = new SerializationService(localConfig);

                    using (new QlikSenseActions(this, localConfig, Logger).ConnectProtected(false)) { }
                    using (var helper = new QrsHelper(Logger, serializationService))
                    {
                        helper.Connect(localConfig, this);
                        // Two queries: one with ids for filtering and one with full info for
                        // saving; they are joined by name below.
                        var tagsInfo = helper.GetTagsInfo();
                        var tagsWithId = helper.GetTagsWithId();
                        var tagsWithIdFull = tagsWithId.Where(x => senseFilters.Any(f => x.Id.IsMatch(f.Id) && x.Name.IsMatch(f.Name)));

                        if (IsEmptyList(tagsWithIdFull))
                        {
                            WriteObject(null);
                        }
                        else
                        {
                            // First throws InvalidOperationException when a kept tag has no info
                            // entry with the same name; with duplicate names the first entry wins.
                            var tagsFullInfo = tagsWithIdFull.Select(x => tagsInfo.First(y => y.Name == x.Name)).ToList();
                            var res = QlikSenseBaseOutputNoId.Sort(tagsFullInfo, Sort, Logger).Select(x => (QlikSenseTag)x).ToList();
                            var fileAdapter = QsFileAdapter.Create(RootDir, Logger, serializationService, localConfig.EOLStyle, false, null);
                            var result = fileAdapter.SaveTagsFull(res, HookHelper);
                            Output = result;
                            WriteObject(result);
                        }
                    }
                }
                catch (Exception e)
                {
                    ShowError(e);
                }
            }
        }

        /// <summary>
        /// Publishes the server apps that match the filter through the actions object, optionally
        /// removing artefacts.
        /// </summary>
        [Cmdlet("QOps", "Publish")]
        [OutputType(typeof(object))]
        public class QopsPublish : FilteredQopsCmdlet
        {
            [Parameter(Mandatory = false)]
            public string Source { get; set; } = "";

            [Parameter(Mandatory = false)]
            public string Destination { get; set; } = "";

            [Parameter(Mandatory = false)]
            public QopsMode? Mode;

            [Parameter]
            public string Sort { get; set; } = "";
            private bool _removeArtefacts = false;

            [Parameter]
            public SwitchParameter RemoveArtefacts
            {
                get { return (SwitchParameter)_removeArtefacts; }
                set { _removeArtefacts = (bool)value; }
            }

            protected override void BeginProcessing()
            {
                base.BeginProcessing();
            }

            protected override void EndProcessing()
            { }

            protected override void ProcessRecord()
            {
                try
                {
                    var localConfig = Configurator.GetConfigOrConfigure(false);
                    if (localConfig == null)
                    {
                        return;
                    }
                    this.LicenseHelper.CheckLicense(Configurator.GetLicense() ?? "");
                    // The mode check uses the config mode, so -Mode cannot enable publishing when
                    // the config names another mode.
                    if (localConfig.Mode != QopsMode.QlikSense && localConfig.Mode != QopsMode.QlikSaaS)
                    {
                        Logger.LogInformation($"Publishing supported only in QlikSense mode");
                        return;
                    }
                    if (Mode == null)
                    {
                        Mode = localConfig.Mode;
                    }

                    // -Filter is split as given; this cmdlet has no fallback to the config filter.
                    var filters = SplitBySemicolon(Filter);

                    var actions = QlikActionsFactory.Create(Mode.Value, localConfig, this, Logger);
                    var publishOutput = actions.PublishDocuments(filters, Sort, _removeArtefacts);
                    if (IsEmptyList(publishOutput))
                    {
                        WriteObject(null);
                    }
                    else
                    {
                        Output = publishOutput;
                        WriteObject(publishOutput);
                    }
                }
                catch (Exception e)
                {
                    ShowError(e);
                }
            }
        }

        /// <summary>
        /// Pulls a remote git branch into a local branch through the actions object and builds the
        /// result unless -NoBuild is set.
        /// </summary>
        [Cmdlet("QOps", "Pull")]
        [OutputType(typeof(object))]
        public class QopsPull : FilteredQopsCmdlet
        {
            [Parameter(Mandatory = false)]
            public QopsMode? Mode;

            [Parameter]
            public string Sort { get; set; } = "";
            [Parameter]
            public string Reduce;
            [Parameter]
            public Hashtable Placeholders;
            /// <summary>
            /// Mandatory local branch; BranchArgumentCompleter supplies tab completion.
            /// </summary>
            [Parameter(Mandatory = true)]
            [ArgumentCompleter(typeof(BranchArgumentCompleter))]
            public string LocalBranch;
            [Parameter(Mandatory = true)]
            [ArgumentCompleter(typeof(BranchArgumentCompleter))]
            public string RemoteBranch;
            /// <summary>
            /// Optional remote URL passed to Pull.
            /// </summary>
            [Parameter(Mandatory = false)]
            public string URL;

            private bool nobuild = false;
            [Parameter]
            public SwitchParameter NoBuild
            {
                get { return (SwitchParameter)nobuild; }
                set { nobuild = (bool)value; }
            }

            protected override void BeginProcessing()
            {
                base.BeginProcessing();
            }

            protected override void ProcessRecord()
            {
                try
                {
                    var localConfig = Configurator.GetConfigOrConfigure(false);
                    if (localConfig == null)
                    {
                        return;
                    }
                    this.LicenseHelper.CheckLicense(Configurator.LicenseKey ?? "");
                    if (Mode == null)
                    {
                        Mode = localConfig.Mode;
                    }

                    var actions = QlikActionsFactory.Create(Mode.Value, localConfig, this, Logger);
                    if (Reduce == null)
                    {
                        Reduce = localConfig.Reduce;
                    }
                    // A missing -Filter takes the config's general Filter.
                    if (Filter == null)
                    {
                        Filter = localConfig.Filter;
                    }

                    var reduces = SplitBySemicolon(Reduce);
                    var filters = SplitBySemicolon(Filter);
                    // The ignore list is always empty for a pull. Several arguments are positional
                    // after named ones, so their order must match Pull's parameter list.
                    var res = actions.Pull(RootDir, LocalBranch, filters, reduces, IgnoreList: new string[]{},
                        RemoteBranch, URL, placeholders: ConvertHashtable(localConfig.Placeholders, Placeholders), Sort,
                        nobuild);
                    Output = res;
                    WriteObject(res);

                }
                catch (Exception e)
                {
                    ShowError(e);
                }
            }
        }

        /// <summary>
        /// Pushes a local branch to a remote branch through the actions object with a commit
        /// message; Reduce, Filter and Ignore fall back to the config when missing.
        /// </summary>
        [Cmdlet("QOps", "Push")]
        [OutputType(typeof(object))]
        public class QopsPush : FilteredQopsCmdlet
        {
            [Parameter(Mandatory = false)]
            public QopsMode? Mode;

            [Parameter]
            public string Sort { get; set; } = "";
            [Parameter]
            public string Reduce;
            [Parameter]
            public string Ignore;

            [Parameter(Mandatory = true)]
            [ArgumentCompleter(typeof(BranchArgumentCompleter))]
            public string LocalBranch;
            [Parameter(Mandatory = true)]
            [ArgumentCompleter(typeof(BranchArgumentCompleter))]
            public string RemoteBranch;

            /// <summary>
            /// Mandatory commit message, passed through unchanged.
            /// </summary>
            [Parameter(Mandatory = true)]
            public string Message;
            [Parameter(Mandatory = false)]
            public string URL;
            private bool noprepare = false;

            [Parameter]
            public SwitchParameter NoPrepare
            {
                get { return (SwitchParameter)noprepare; }
                set { noprepare = (bool)value; }
            }
            protected override void BeginProcessing()
            {
                base.BeginProcessing();
            }

            protected override void ProcessRecord()
            {
                try
                {
                    var localConfig = Configurator.GetConfigOrConfigure(false);
                    if (localConfig == null)
                    {
                        return;
                    }
                    this.LicenseHelper.CheckLicense(Configurator.LicenseKey ?? "");
                    if (Mode == null)
                    {
                        Mode = localConfig.Mode;
                    }

                    var actions = QlikActionsFactory.Create(Mode.Value, localConfig, this, Logger);
                    if (Reduce == null)
                    {
                        Reduce = localConfig.Reduce;
                    }
                    if (Filter == null)
                    {
                        Filter = localConfig.Filter;
                    }
                    if (Ignore == null)
                    {
                        Ignore = localConfig.Ignore;
                    }

                    var reduces = SplitBySemicolon(Reduce);
                    var filters = SplitBySemicolon(Filter);
                    var ignores = SplitBySemicolon(Ignore);
                    // All arguments are positional, so their order must match Push's parameter
                    // list exactly.
                    var res = actions.Push(RootDir, LocalBranch, Message, filters, reduces, ignores,
                        RemoteBranch, URL, Sort, noprepare);
                    Output = res;
                    WriteObject(res);

                }
                catch (Exception e)
                {
                    ShowError(e);
                }
            }
        }

        /// <summary>
        /// Runs a release through the actions object: an optional pull of RemoteBranch into
        /// LocalBranch, then a build using sheet, reload and artefact options, with the result
        /// copied to FinalPath. Missing Reduce, Filter and Ignore take config values.
        /// </summary>
        [Cmdlet("QOps", "Release")]
        [OutputType(typeof(object))]

        public class QopsRelease : FilteredQopsCmdlet
        {
            [PowershellParams(PropertyName = "FinalPath")]
            [Parameter]
            public string FinalPath;

            [Parameter(Mandatory = false)]
            public QopsMode? Mode;

            [Parameter]
            public string Sort { get; set; } = "";
            [Parameter]
            public string Reduce;
            [Parameter]
            public string Ignore;
            [Parameter]
            public Hashtable Placeholders;

            [PowershellParams(PropertyName = "LocalBranch")]
            [Parameter]
            [ArgumentCompleter(typeof(BranchArgumentCompleter))]
            public string LocalBranch;
            [PowershellParams(PropertyName = "RemoteBranch")]
            [Parameter]
            [ArgumentCompleter(typeof(BranchArgumentCompleter))]
            public string RemoteBranch;
            [Parameter(Mandatory = false)]
            public string URL;

            /// <summary>
            /// Switch values kept as bools; nopull can also be forced on below.
            /// </summary>
            private bool _skipCustomProperties = false;
            private bool inplace = false;
            private bool nopull = false;
            private bool removeArtefacts = false;
            private bool _reload = false;
            private bool _allSheets = false;
            private bool _allPublishedSheets = false;

            [Parameter]
            public SwitchParameter Inplace
            {
                get { return (SwitchParameter)inplace; }
                set { inplace = (bool)value; }
            }

            [Parameter]
            public SwitchParameter NoPull
            {
                get { return (SwitchParameter)nopull; }
                set { nopull = (bool)value; }
            }

            [Parameter]
            public SwitchParameter RemoveArtefacts
            {
                get { return (SwitchParameter)removeArtefacts; }
                set { removeArtefacts = (bool)value; }
            }

            [Parameter]
            public SwitchParameter SkipCustomProperties
            {
                get { return (SwitchParameter)_skipCustomProperties; }
                set { _skipCustomProperties = (bool)value; }
            }

            [Parameter]
            public SwitchParameter Reload
            {
                get { return (SwitchParameter)_reload; }
                set { _reload = (bool)value; }
            }
            [Parameter]
            public SwitchParameter AllSheets
            {
                get { return (SwitchParameter)_allSheets; }
                set { _allSheets = (bool)value; }
            }

            [Parameter]
            public SwitchParameter AllPublishedSheets
            {
                get { return (SwitchParameter)_allPublishedSheets; }
                set { _allPublishedSheets = (bool)value; }
            }

            protected override void BeginProcessing()
            {
                base.BeginProcessing();
            }

            protected override void ProcessRecord()
            {
                try
                {
                    var localConfig = Configurator.GetConfigOrConfigure(false);
                    if (localConfig == null)
                    {
                        return;
                    }
                    this.LicenseHelper.CheckLicense(Configurator.LicenseKey ?? "");
                    if (Mode == null)
                    {
                        Mode = localConfig.Mode;
                    }
                    var actions = QlikActionsFactory.Create(Mode.Value, localConfig, this, Logger);

                    // A value left empty in the config file reads as null; it counts as the
                    // empty default, so the splits below have a string.
                    if (Reduce == null)
                    {
                        Reduce = localConfig.Reduce ?? "";
                    }

                    if (Filter == null)
                    {
                        Filter = localConfig.Filter ?? "";
                    }
                    if (Ignore == null)
                    {
                        Ignore = localConfig.Ignore ?? "";
                    }

                    // Without both branch names there is nothing to pull from, so the pull is
                    // skipped; -NoPull cannot be undone by giving branches.
                    if (String.IsNullOrEmpty(RemoteBranch) || String.IsNullOrEmpty(LocalBranch))
                    {
                        nopull = true;
                    }
                    // A plain Split is used here; an empty string becomes one empty element, so
                    // Release always receives a non-null array.
                    var reduces = Reduce.Split(';');
                    var filters = Filter.Split(';');
                    var ignores = Ignore.Split(';');
                    var path = SessionState.Path.CurrentFileSystemLocation.Path;
                    // Quotes are stripped from the path: "\"D:\\out\"" becomes D:\out; null stays
                    // null.
                    FinalPath = FinalPath?.Replace("\"", "");
                    // Several arguments are positional after named ones, so their order must match
                    // Release's parameter list.
                    var res = actions.Release(allSheets: _allSheets, allPublishedSheets: _allPublishedSheets,
                        reload: _reload,
                        RootDir: RootDir, LocalBranch, filters, skipCustomProperties: _skipCustomProperties,
                        ReduceList: reduces, ignores, RemoteBranch, URL, FinalPath,
                        placeholders: ConvertHashtable(localConfig.Placeholders, Placeholders), nopull: nopull,
                        inplace: inplace,
                        removeArtefacts: RemoveArtefacts, sortFilter: Sort);
                    if (IsEmptyList(res))
                    {
                        WriteObject(null);
                    }
                    else
                    {
                        Output = res;
                        WriteObject(res);
                    }
                }

                catch (Exception e)
                {
                    ShowError(e);
                }
            }
        }

        /// <summary>
        /// Uploads extensions from the repository to the server like BuildExtensions, but with the
        /// last BuildExtensions argument set to true.
        /// </summary>
        [Cmdlet("QOps", "ReleaseExtensions")]
        [OutputType(typeof(object))]
        public class QopsReleaseExtensions : FilteredQopsCmdlet
        {
            [Parameter]
            public string Sort { get; set; } = "";
            private bool _skipCustomProperties = false;


            [Parameter]
            public SwitchParameter SkipCustomProperties
            {
                get { return (SwitchParameter)_skipCustomProperties; }
                set { _skipCustomProperties = (bool)value; }
            }
            protected override void ProcessRecord()
            {
                try
                {
                    var localConfig = Configurator.GetConfigOrConfigure(false);
                    if (localConfig == null)
                    {
                        return;
                    }
                    this.LicenseHelper.CheckLicense(Configurator.LicenseKey ?? "");
                    if (localConfig.Mode != QopsMode.QlikSense)
                    {
                        Logger.LogInformation($"Extensions supported only in QlikSense mode");
                        return;
                    }
                    // Only a missing -Filter takes the config's ExtensionsFilter; an explicit
                    // empty string stays empty.
                    if (Filter == null)
                    {
                        Filter = localConfig.ExtensionsFilter;
                    }

                    var filters = SplitBySemicolon(Filter);
                    var extensionFilters = filters.Select(x => ExtensionFilter.FromString(x));
                    var actions = QlikActionsFactory.Create(localConfig.Mode, localConfig, this, Logger);
                    var extensions = actions.BuildExtensions(extensionFilters, Sort, RootDir, _skipCustomProperties, true);

                    if (IsEmptyList(extensions))
                    {
                        WriteObject(null);
                    }
                    else
                    {
                        Output = extensions;
                        WriteObject(extensions);
                    }
                }
                catch (Exception e)
                {
                    ShowError(e);
                }
            }
        }

        /// <summary>
        /// Reloads apps or reports reload task status. -Status queries task status, -Detached runs
        /// a detached reload, and otherwise an attached reload runs; with -Wait and -ShowLogs the
        /// task logs are collected into ReloadResult objects.
        /// </summary>
        [Cmdlet("QOps", "Reload")]
        [OutputType(typeof(object))]
        public class QopsReload : FilteredQopsCmdlet
        {
            [Parameter]
            public string Sort { get; set; } = "";
            [Parameter(Mandatory = false)]
            public QopsMode? Mode;

            [Parameter(Mandatory = false)]
            public string ServiceUrl;
            [Parameter]
            public Hashtable Placeholders;

            private bool _attached = false;
            private bool _detached = false;
            private bool _status = false;
            private bool _wait = false;

            [Parameter]
            public SwitchParameter Attached
            {
                get
                {
                    return (SwitchParameter)_attached;
                }
                set
                {
                    _attached = (bool)value;
                }
            }

            [Parameter]
            public SwitchParameter Detached
            {
                get
                {
                    return (SwitchParameter)_detached;
                }
                set
                {
                    _detached = (bool)value;
                }
            }

            /// <summary>
            /// Number of log lines to fetch; 0 means no logs, any other value turns logs on.
            /// </summary>
            [Parameter]
            public int ShowLogs { get; set; }
            [Parameter]
            public SwitchParameter Status
            {
                get
                {
                    return (SwitchParameter)_status;
                }
                set
                {
                    _status = (bool)value;
                }
            }

            [Parameter]
            public SwitchParameter Wait
            {
                get
                {
                    return (SwitchParameter)_wait;
                }
                set
                {
                    _wait = (bool)value;
                }
            }

            protected override void ProcessRecord()
            {
                try
                {
                    // Example: -ShowLogs 50 sets isShowLogs true and a 50-line tail; leaving it
                    // out gives 0 and false.
                    var isShowLogs = ShowLogs != 0;
                    var numLinesInLog = ShowLogs;
                    var localConfig = Configurator.GetConfigOrConfigure(false);
                    if (localConfig == null)
                    {
                        return;
                    }
                    this.LicenseHelper.CheckLicense(Configurator.LicenseKey ?? "");
                    if (Mode == null)
                    {
                        Mode = localConfig.Mode;
                    }
                    var actions = QlikActionsFactory.Create(Mode.Value, localConfig, this, Logger);
                    var path = SessionState.Path.CurrentFileSystemLocation.Path;
                    try
                    {
                        var reloadResults = new List<ReloadResult>();
                        IEnumerable<QopsActionResult> apps = null;
                        // -Status wins over -Detached when both are given, and only Sense mode
                        // supports it.
                        if (_status)
                        {
                            if (localConfig.Mode != QopsMode.QlikSense)
                            {
                                Logger.LogInformation($"Status supported only in QlikSense mode");
                                return;
                            }

                            using (var helper = new QrsHelper(Logger, new SerializationService(localConfig)))
                            {
                                helper.Connect(localConfig, this);
                                // The status query uses -Filter as given, without a config
                                // fallback, parsed as task app filters.
                                var filters = SplitBySemicolon(Filter);
                                var senseTaskAppFilters = filters.Select(f => QlikSenseTaskAppFilter.FromString(f));
                                // Wait is passed so the status query can wait for the tasks.
                                apps = helper.GetTasksWithStatus(senseTaskAppFilters, Wait, true);
                            }
                        }
                        else if (_detached)
                        {
                            // Detached reload is limited to Sense mode; the attached path below
                            // has no mode check.
                            if (localConfig.Mode != QopsMode.QlikSense)
                            {
                                Logger.LogInformation($"Detached reload supported only in QlikSense mode");
                                return;
                            }

                            // Both reload paths call the same method; this one passes detached as
                            // true and Sort positionally.
                            apps = actions.Reload(RootDir, Filter, ServiceUrl, _detached,
                                placeholders: ConvertHashtable(localConfig.Placeholders, Placeholders), wait: Wait,
                                showLogs: isShowLogs, tail: numLinesInLog, Sort);
                        }
                        else
                        {
                            apps = actions.Reload(RootDir, Filter, ServiceUrl: ServiceUrl, detached: _detached,
                                placeholders: ConvertHashtable(localConfig.Placeholders, Placeholders), wait: Wait,
                                showLogs: isShowLogs, tail: numLinesInLog, sortFilters: Sort);
                        }

                        // Results are collected only when -Wait and -ShowLogs are both set and the
                        // reload gave results. Otherwise reloadResults stays empty and the cmdlet
                        // writes null.
                        if (Wait && isShowLogs && apps != null)
                        {
                            using (var helper = new QrsHelper(Logger, new SerializationService(localConfig)))
                            {
                                helper.Connect(localConfig, this);

                                // One ReloadResult per app, each carrying the log fetched for its
                                // task.
                                foreach (var app in apps)
                                {
                                    // An attached reload (the default) gives an app id that must
                                    // be resolved to its task id; status and detached runs
                                    // already give a task id.
                                    var taskId = !_status && !_detached ? helper.GetTaskId(app.Id) : app.Id;
                                    // True only for -Status or -Detached runs whose status is
                                    // "Failed", "FinishedFail" or "Error"; an attached run always
                                    // passes false. Example: a detached task ending in
                                    // "FinishedFail" sets it.
                                    bool isFailBySenseTaskStatus = (_status || Detached) && (app.Status == "Failed" || app.Status == "FinishedFail" || app.Status == "Error");

                                    string log = helper.GetTaskLog(taskId, numLinesInLog, isFailBySenseTaskStatus);
                                    reloadResults.Add(app.GetReloadResult(log));
                                }
                            }
                        }

                        if (IsEmptyList(reloadResults))
                        {
                            WriteObject(null);
                        }
                        else
                        {
                            Output = reloadResults;
                            WriteObject(reloadResults);
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.LogException(e);
                    }
                }
                catch (Exception e)
                {
                    ShowError(e);
                }
            }
        }

        /// <summary>
        /// Removes the server apps that match the filter; Sense and SaaS modes only.
        /// </summary>
        [Cmdlet("QOps", "RemoveApps")]
        [OutputType(typeof(object))]
        public class QopsRemoveApp : FilteredQopsCmdlet
        {
            [Parameter]
            public string Sort { get; set; } = "";
            protected override void BeginProcessing()
            {
                base.BeginProcessing();
            }

            protected override void ProcessRecord()
            {
                try
                {
                    var localConfig = Configurator.GetConfigOrConfigure(false);
                    if (localConfig == null)
                    {
                        return;
                    }
                    // Only an explicitly empty filter is refused here; a missing filter is passed
                    // on.
                    if (Filter == "")
                    {
                        Logger.LogInformation($"Filter is mandatory for removeApps");
                        return;
                    }
                    this.LicenseHelper.CheckLicense(Configurator.LicenseKey ?? "");

                    var filters = SplitBySemicolon(Filter);
                    // Each filter is echoed before the mode check, so it is logged even when the
                    // mode stops the command.
                    foreach (var line in filters)
                    {
                        Logger.LogInformation($"{line}");
                    }

                    if (localConfig.Mode != QopsMode.QlikSense && localConfig.Mode != QopsMode.QlikSaaS)
                    {
                        Logger.LogInformation($"Removing apps supported only in QlikSense or QlikSaas mode");
                        return;
                    }
                    var actions = QlikActionsFactory.Create(localConfig.Mode, localConfig, this, Logger);
                    var res = actions.RemoveApps(filters, Sort);
                    // Only with -Force does an empty result become null; without -Force the result
                    // is written even when empty.
                    if (Force && IsEmptyList(res))
                    {
                        WriteObject(null);
                        return;
                    }
                    else
                    {
                        Output = res;
                        WriteObject(res);
                    }
                }
                catch (Exception e)
                {
                    ShowError(e);
                }
            }
        }

        /// <summary>
        /// Removes configuration: -PruneAll deletes everything when confirmed with -Force,
        /// -Repository the repository config, -All all profiles, -Global the current local profile,
        /// and -Profile one named profile.
        /// </summary>
        [Cmdlet("QOps", "RemoveConfig")]
        [OutputType(typeof(object))]
        public class QopsRemoveConfig : QopsCmdlet
        {
            private bool _all = false;
            private bool _global = false;
            private bool _pruneall = false;
            private bool _repository = false;

            [Parameter]
            public SwitchParameter All
            {
                get
                {
                    return (SwitchParameter)_all;
                }
                set
                {
                    _all = (bool)value;
                }
            }

            [Parameter]
            public SwitchParameter Global
            {
                get
                {
                    return (SwitchParameter)_global;
                }
                set
                {
                    _global = (bool)value;
                }
            }

            [Parameter]
            public SwitchParameter PruneAll
            {
                get
                {
                    return (SwitchParameter)_pruneall;
                }
                set
                {
                    _pruneall = (bool)value;
                }
            }

            [Parameter]
            public SwitchParameter Repository
            {
                get
                {
                    return (SwitchParameter)_repository;
                }
                set
                {
                    _repository = (bool)value;
                }
            }

            protected override void BeginProcessing()
            {
                base.BeginProcessing();
            }

            protected override void ProcessRecord()
            {
                try
                {
                    // With no switch and no profile the hint is logged and none of the later
                    // branches act.
                    if (!PruneAll && !Repository && !Global && !All && Profile == null)
                    {
                        Logger.LogInformation($"For this command, one or more keys are mandatory: -PruneAll, -Repository, -Global, -All, -Profile");
                    }

                    // Without -Force only a warning is printed and processing goes on to the other
                    // switches.
                    if (PruneAll)
                    {
                        if (Force)
                        {
                            Configurator.RemoveAllConfig();
                            return;
                        }
                        else
                            Console.WriteLine($"All configuration and log files will be deleted. Use -Force to approve it, example: qops-removeconfig -PruneAll -Force.");
                    }
                    // Read before any removal, so the comparisons below see the profile that was
                    // active when the command started.
                    var localProfile = Configurator.GetLocalProfile();
                    if (Repository) Configurator.RemoveRepositoryConfig();
                    // -All returns at once, so -Profile has no further effect after it.
                    if (All)
                    {
                        Configurator.RemoveProfilesConfig();
                        Configurator.RemoveLocalProfile();
                        return;
                    }
                    else if (Global && localProfile != null)
                    {
                        Configurator.RemoveProfile(localProfile);
                        Configurator.RemoveLocalProfile();
                    }

                    // A named profile that is also the active one has its local link removed as
                    // well.
                    if (Profile != "" && Profile != null)
                    {
                        if (localProfile == Profile)
                        {
                            Configurator.RemoveLocalProfile();
                        }

                        Configurator.RemoveProfile(Profile);
                    }
                }
                catch (Exception e)
                {
                    ShowError(e);
                }
            }
        }

        /// <summary>
        /// Removes extensions from the server that match the filters, in the order given by -Sort.
        /// </summary>
        [Cmdlet("QOps", "RemoveExtensions")]
        [OutputType(typeof(object))]
        public class QopsRemoveExtensions : QopsCmdlet
        {
            /// <summary>
            /// Own Filter with an empty default; an empty filter is refused so nothing is removed
            /// by accident.
            /// </summary>
            [Parameter]
            public string Filter { get; set; } = "";
            [Parameter]
            public string Sort { get; set; } = "";
            protected override void ProcessRecord()
            {
                try
                {
                    var localConfig = Configurator.GetConfigOrConfigure(false);
                    if (localConfig == null)
                    {
                        return;
                    }
                    if (Filter == "")
                    {
                        Logger.LogInformation($"Filter is mandatory for RemoveExtensions");
                        return;
                    }
                    this.LicenseHelper.CheckLicense(Configurator.LicenseKey ?? "");

                    var filters = SplitBySemicolon(Filter);
                    foreach (var line in filters)
                    {
                        Logger.LogInformation($"{line}");
                    }

                    if (localConfig.Mode != QopsMode.QlikSense)
                    {
                        Logger.LogInformation($"Removing extensions supported only in QlikSense mode");
                        return;
                    }
                    var extensionsFilters = filters.Select(QlikSenseRemoveExtensionFilter.FromString);
                    // The filters themselves are sorted, so -Sort sets the order in which removals
                    // run.
                    extensionsFilters = QlikSenseRemoveExtensionFilter.Sort(extensionsFilters, Sort, Logger);

                    using (new QlikSenseActions(this, localConfig, Logger).ConnectProtected(false)) { }

                    using (var helper = new QrsHelper(Logger, new SerializationService(localConfig)))
                    {
                        helper.Connect(localConfig, this);
                        // ToList runs the removal inside the using, while the QrsHelper connection
                        // is still open.
                        var res = helper.RemoveExtensions(extensionsFilters, Force).ToList();
                        // Only with -Force does an empty result become null; otherwise the list is
                        // written even when empty.
                        if (Force && IsEmptyList(res))
                        {
                            WriteObject(null);
                        }
                        else
                        {
                            Output = res;
                            WriteObject(res);
                        }
                    }
                }
                catch (Exception e)
                {
                    ShowError(e);
                }
            }
        }

        /// <summary>
        /// Renames an extension in the repository files, using the configured host.
        /// </summary>
        [Cmdlet("QOps", "RenameExtension")]
        [OutputType(typeof(object))]
        public class QopsRenameExtension : QopsCmdlet
        {
            [Parameter]
            public string NewExtension { get; set; }

            [Parameter]
            public string OldExtension { get; set; }

            protected override void ProcessRecord()
            {
                try
                {
                    var localConfig = Configurator.GetConfigOrConfigure(false);
                    if (localConfig == null)
                    {
                        return;
                    }
                    this.LicenseHelper.CheckLicense(Configurator.LicenseKey ?? "");
                    if (localConfig.Mode != QopsMode.QlikSense)
                    {
                        Logger.LogInformation($"Extensions supported only in QlikSense mode");
                        return;
                    }
                    // Echoes both names straight to the console, outside the pipeline and the
                    // logger.
                    Console.WriteLine(OldExtension + " " + NewExtension);
                    var qvf = QsFileAdapter.Create(RootDir, Logger, new SerializationService(localConfig), localConfig.EOLStyle, false, null);
                    qvf.RenameExtension(OldExtension, NewExtension, localConfig.GetHost());

                }
                catch (Exception e)
                {
                    ShowError(e);
                }
            }
        }

        /// <summary>
        /// Updates global and local configuration from any combination of parameters. Global
        /// serialization and end-of-line style are saved first, then the local config is changed
        /// and saved once at the end. With no parameter at all, only the active profile is
        /// switched.
        /// </summary>
        [Cmdlet("QOps", "SetConfig")]
        [OutputType(typeof(object))]
        public class QopsSetConfig : QopsCmdlet
        {
            public QopsSetConfig()
            {
                // One encryption helper per cmdlet instance turns SecureString input into the
                // encrypted strings stored in the config.
                _encryptionHelper = new SecureStringEncryptionHelper();
            }
            private readonly ISecureStringEncryptionHelper _encryptionHelper;

            [Parameter(Mandatory = false)]
            private EOLStyle? EOLStyle { get; set; }

            [Parameter(Mandatory = false)]
            public string Filter { get; set; }

            [Parameter(Mandatory = false)]
            public string TagsFilter { get; set; }
            [Parameter(Mandatory = false)]
            public string TasksFilter { get; set; }
            [Parameter(Mandatory = false)]
            public string DataConnectionsFilter { get; set; }

            [Parameter(Mandatory = false)]
            public string CustomPropertiesFilter { get; set; }
            [Parameter(Mandatory = false)]
            public string ExtensionsFilter { get; set; }

            /// <summary>
            /// End-of-line style of the global config; when not given and not stored, it is taken
            /// from git, then from the system.
            /// </summary>
            [Parameter(Mandatory = false)]
            public EOLStyle? GlobalEOLStyle { get; set; }

            [Parameter(Mandatory = false)]
            public string Ignore { get; set; }

            /// <summary>
            /// Secret given directly; -JwtToken prompts for it instead, and using both is rejected.
            /// </summary>
            [Parameter(Mandatory = false)]
            public SecureString JwtTokenValue { get; set; }

            [Parameter(Mandatory = false)]
            public SwitchParameter JwtToken { get; set; }

            [Parameter(Mandatory = false)]
            public SecureString ApiKeyValue { get; set; }

            [Parameter(Mandatory = false)]
            public SwitchParameter ApiKey { get; set; }

            [Parameter(Mandatory = false)]
            public string License { get; set; }

            [Parameter(Mandatory = false)]
            public QopsMode? Mode { get; set; }

            [Parameter(Mandatory = false)]
            public string Prefix { get; set; }

            [Parameter(Mandatory = false)]
            public Uri QopsProxyOauthUrl { get; set; }

            [Parameter(Mandatory = false)]
            public string Reduce { get; set; }

            [Parameter(Mandatory = false)]
            public string AppSubfolders { get; set; }

            /// <summary>
            /// Nullable so that "not given" can be told apart from false.
            /// </summary>
            [Parameter(Mandatory = false)]
            public bool? UseBuildDiffs { get; set; }

            [Parameter(Mandatory = false)]
            public QlikSenseAuthMode? SenseAuthMode { get; set; }

            [Parameter(Mandatory = false)]
            public string SenseCertificate { get; set; }

            /// <summary>
            /// Certificate password given directly; -SenseCertificatePassword prompts for it
            /// instead.
            /// </summary>
            [Parameter(Mandatory = false)]
            public SecureString SenseCertificatePasswordValue { get; set; }

            [Parameter(Mandatory = false)]
            public SwitchParameter SenseCertificatePassword { get; set; }

            [Parameter(Mandatory = false)]
            public string SenseURL { get; set; }

            [Parameter(Mandatory = false)]
            public string SenseUser { get; set; }

            [Parameter(Mandatory = false)]
            public bool? SkipExtensions { get; set; }

            [Parameter(Mandatory = false)]
            public bool? IncludeBookmarks;

            [Parameter(Mandatory = false)]
            public bool? AllBookmarks;

            [Parameter(Mandatory = false)]
            public SerializationType? SerializationType { get; set; }

            [Parameter(Mandatory = false)]
            public SerializationType? GlobalSerializationType { get; set; }

            /// <summary>
            /// True when every argument is null. A SwitchParameter is a struct, so it is never null
            /// when passed here; one that was not given counts as null.
            /// </summary>
            private static bool AreParamsNull(params object[] variables)
            {
                // A SwitchParameter that was not given counts as null. Example:
                // AreParamsNull(null, new SwitchParameter(false)) is true; AreParamsNull("a") is
                // false.
                return variables.All(x => x == null || x is SwitchParameter { IsPresent: false });
            }

            private static bool IsOneParamNotNull(params object[] variables)
            {
                return !AreParamsNull(variables);
            }

            protected override void ProcessRecord()
            {
                try
                {
                    // The global config is updated and saved before the local config is loaded, so
                    // these settings stay saved even when the local step fails.
                    var globalConfig = QopsConfigurator.GetGlobalConfig();
                    if (GlobalSerializationType != null)
                        globalConfig.SerializationType = GlobalSerializationType.Value;

                    // Precedence: -GlobalEOLStyle, then a stored value, then git's setting, then
                    // the system default.
                    if (GlobalEOLStyle != null)
                        globalConfig.EolStyle = GlobalEOLStyle.Value;
                    else if (globalConfig.EolStyle == null)
                        globalConfig.EolStyle = QopsConfigurator.GetGitEolStyle() ?? QopsConfigurator.GetSystemEolStyle();

                    QopsConfigurator.SaveGlobalConfig(globalConfig);

                    var localConfig = Configurator.GetConfigOrConfigure(false, true);
                    if (localConfig == null)
                    {
                        Logger.LogError("No configuration found. Please run 'QOps-Configure' first.");
                        return;
                    }
                    // Files are converted only when the type really changes, and before the config
                    // records the new type.
                    if (SerializationType != null && SerializationType != localConfig.SerializationType)
                    {
                        var actions = QlikActionsFactory.Create(localConfig.Mode, localConfig, this, Logger);
                        actions.ChangeSerializationType(RootDir, isYaml: SerializationType == QopsModule.SerializationType.Yaml);
                    }
                    // With every parameter absent the command only switches profile; -Profile dev
                    // runs ChangeLocalProfile("dev") and saves nothing else.
                    if (AreParamsNull(Filter, TagsFilter, TasksFilter, DataConnectionsFilter, CustomPropertiesFilter, ExtensionsFilter, Ignore, Reduce, SenseUser, SenseURL, SenseCertificate, SenseCertificatePassword, SenseCertificatePasswordValue, Mode, SkipExtensions, IncludeBookmarks, AllBookmarks, QopsProxyOauthUrl, SenseAuthMode, License, EOLStyle, GlobalEOLStyle, JwtToken, JwtTokenValue, ApiKey, ApiKeyValue, Prefix, AppSubfolders, UseBuildDiffs, SerializationType, GlobalSerializationType))
                    {
                        if (Profile == null) return;
                        Configurator.ChangeLocalProfile(Profile);
                        return;
                    }

                    // Decided before any changes, from whether -Profile was given.
                    var shouldSaveProfile = Profile != null;
                    // Server-level settings fill in GlobalEOLStyle when missing, from EOLStyle,
                    // then git, then the system; that value feeds the EOLStyle fallback on the
                    // next statement.
                    if (GlobalEOLStyle == null && IsOneParamNotNull(SenseUser, SenseURL, SenseCertificate, SenseCertificatePassword, Mode, QopsProxyOauthUrl, SenseAuthMode, GlobalSerializationType))
                        GlobalEOLStyle = EOLStyle ?? QopsConfigurator.GetGitEolStyle() ?? QopsConfigurator.GetSystemEolStyle();
                    // Repository-level settings fill in EOLStyle when missing. Example: only
                    // -Filter "a" gives GlobalEOLStyle if set, otherwise the git style, otherwise
                    // the system style.
                    if (EOLStyle == null && IsOneParamNotNull(Filter, ExtensionsFilter, Ignore, Reduce, AppSubfolders, UseBuildDiffs, SkipExtensions, IncludeBookmarks, AllBookmarks, SerializationType))
                        EOLStyle = GlobalEOLStyle ?? QopsConfigurator.GetGitEolStyle() ?? QopsConfigurator.GetSystemEolStyle();

                    // Each subfolder must exist under the repository and be relative. Path.Combine
                    // returns a rooted second part unchanged, so "C:\x" would pass the existence
                    // test alone; the IsPathRooted test rejects it. The first bad entry logs an
                    // error and ends the command before anything local is saved.
                    if (AppSubfolders != null)
                    {
                        var appSubfolders = AppSubfolders?.Split(';') ?? Array.Empty<string>();
                        foreach (var subfolder in appSubfolders)
                        {
                            if (!Directory.Exists(Path.Combine(Configurator.RepositoryPath, subfolder)) ||
                                    Path.IsPathRooted(subfolder))
                            {
                                Logger.LogError($"Given subfolder '{subfolder}' does not exist");
                                return;
                            }
                        }
                        localConfig.AppSubfolders = AppSubfolders;
                    }

                    // Conflicting secret options are rejected before any prompt is shown.
                    if (SenseCertificatePasswordValue != null && SenseCertificatePassword)
                        throw new ArgumentException($"You cannot use both {nameof(SenseCertificatePassword)} and {nameof(SenseCertificatePasswordValue)}");
                    if (JwtTokenValue != null && JwtToken)
                        throw new ArgumentException($"You cannot use both {nameof(JwtToken)} and {nameof(JwtTokenValue)}");
                    if (ApiKeyValue != null && ApiKey)
                        throw new ArgumentException($"You cannot use both {nameof(ApiKey)} and {nameof(ApiKeyValue)}");

                    if (SenseCertificatePassword)
                    {
                        Logger.LogInformation($"Please enter the Sense certificate password:");
                        // The prompt reads a masked line from the host and returns it as a
                        // SecureString.
                        var passPhrase = Host.UI.ReadLineAsSecureString();
                        localConfig.SensePassword = _encryptionHelper.ConvertFromSecureStringToEncryptedString(passPhrase);
                    }
                    else if (SenseCertificatePasswordValue != null)
                        localConfig.SensePassword = _encryptionHelper.ConvertFromSecureStringToEncryptedString(SenseCertificatePasswordValue);

                    if (ApiKey)
                    {
                        Logger.LogInformation($"Please enter the API key:");
                        var api = Host.UI.ReadLineAsSecureString();
                        localConfig.ApiKey = _encryptionHelper.ConvertFromSecureStringToEncryptedString(api);
                    }
                    else if (ApiKeyValue != null)
                        localConfig.ApiKey = _encryptionHelper.ConvertFromSecureStringToEncryptedString(ApiKeyValue);

                    // Missing bookmark flags take the stored values, so the assignments below
                    // always have a value.
                    if (IncludeBookmarks == null)
                        IncludeBookmarks = localConfig.IncludeBookmarks;
                    if (AllBookmarks == null)
                        AllBookmarks = localConfig.AllBookmarks;

                    if (SenseAuthMode == null)
                        SenseAuthMode = localConfig.QlikSenseAuthMode;
                    if (JwtToken)
                    {
                        Logger.LogInformation($"Please enter the JWT token:");
                        var jwt = Host.UI.ReadLineAsSecureString();
                        localConfig.JwtToken = _encryptionHelper.ConvertFromSecureStringToEncryptedString(jwt);
                    }
                    else if (JwtTokenValue != null)
                        localConfig.JwtToken = _encryptionHelper.ConvertFromSecureStringToEncryptedString(JwtTokenValue);
                    // Filter ends as "*" when neither given nor stored; the other filters keep
                    // null when both are missing.
                    localConfig.Filter = Filter ?? localConfig.Filter ?? "*";
                    localConfig.TagsFilter = TagsFilter ?? localConfig.TagsFilter;
                    localConfig.TasksFilter = TasksFilter ?? localConfig.TasksFilter;
                    localConfig.CustomPropertiesFilter = CustomPropertiesFilter ?? localConfig.CustomPropertiesFilter;
                    localConfig.DataConnectionsFilter = DataConnectionsFilter ?? localConfig.DataConnectionsFilter;
                    localConfig.ExtensionsFilter = ExtensionsFilter ?? localConfig.ExtensionsFilter;
                    localConfig.Ignore = Ignore ?? localConfig.Ignore;
                    localConfig.Reduce = Reduce ?? localConfig.Reduce;
                    localConfig.UseBuildDiffs = UseBuildDiffs ?? localConfig.UseBuildDiffs;
                    localConfig.SenseUser = SenseUser ?? localConfig.SenseUser;
                    localConfig.SenseCertificate = SenseCertificate ?? localConfig.SenseCertificate;
                    localConfig.Mode = Mode ?? localConfig.Mode;
                    // The auth mode is set before the URL because the SenseUrl setter depends on it.
                    localConfig.QlikSenseAuthMode = SenseAuthMode ?? localConfig.QlikSenseAuthMode;
                    localConfig.SenseUrl = SenseURL ?? localConfig.SenseUrl;
                    localConfig.SkipExtensions = SkipExtensions ?? localConfig.SkipExtensions;
                    localConfig.QopsProxyOauthUrl = QopsProxyOauthUrl ?? localConfig.QopsProxyOauthUrl;
                    // Profile names are stored lowercase: "Dev" is saved as "dev".
                    localConfig.Profile = Profile?.ToLower() ?? localConfig.Profile;
                    localConfig.EOLStyle = EOLStyle ?? localConfig.EOLStyle;
                    localConfig.Prefix = Prefix ?? localConfig.Prefix;
                    localConfig.IncludeBookmarks = IncludeBookmarks ?? localConfig.IncludeBookmarks;
                    localConfig.AllBookmarks = AllBookmarks ?? localConfig.AllBookmarks;
                    localConfig.UseBuildDiffs = UseBuildDiffs ?? localConfig.UseBuildDiffs;
                    localConfig.SerializationType = SerializationType ?? localConfig.SerializationType;
                    // The license key is stored through Configurator.SetLicense, apart from the
                    // config object.
                    if (!string.IsNullOrEmpty(License))
                    {
                        Configurator.SetLicense(License);
                    }

                    // The profile is saved with the config only when -Profile was given.
                    Configurator.SaveConfig(localConfig, shouldSaveProfile);
                }
                catch (Exception e)
                {
                    ShowError(e);
                }
            }
        }
        /// <summary>
        /// Replaces the local config's general filter with Value, without appending.
        /// </summary>
        [Cmdlet("QOps", "SetFilter")]
        [OutputType(typeof(object))]
        public class QopsSetFilter : QopsCmdlet
        {
            [Parameter(Mandatory = true, Position = 0)]
            public string Value;

            protected override void ProcessRecord()
            {
                try
                {
                    var localConfig = Configurator.GetConfigOrConfigure(false);
                    if (localConfig == null)
                    {
                        return;
                    }
                    if (Value == null)
                    {
                        Logger.LogInformation("Parameter 'Value' must be set.");
                        return;
                    }

                    localConfig.Filter = Value;
                    Configurator.SaveLocalConfig(localConfig);
                }
                catch (Exception e)
                {
                    ShowError(e);
                }
            }
        }

        /// <summary>
        /// Sets the local ignore list, or appends to it with -Append.
        /// </summary>
        [Cmdlet("QOps", "SetIgnore")]
        [OutputType(typeof(object))]
        public class QopsSetIgnore : QopsCmdlet
        {
            [Parameter(Mandatory = true, Position = 0)]
            public string Value;

            private bool _append = false;

            [Parameter]
            public SwitchParameter Append
            {
                get { return (SwitchParameter)_append; }
                set { _append = (bool)value; }
            }

            protected override void EndProcessing()
            {
            }

            protected override void ProcessRecord()
            {
                try
                {
                    var localConfig = Configurator.GetConfigOrConfigure(false);
                    if (localConfig == null)
                    {
                        return;
                    }
                    if (Value == null)
                    {
                        Logger.LogInformation("Parameter 'Value' must be set.");
                        return;
                    }
                    if (_append)
                    {
                        // Trim removes stray separators: stored "a" and Value "b" give "a;b";
                        // nothing stored and Value "b" give ";b", trimmed to "b".
                        Value = (localConfig.Ignore + ";" + Value).Trim(';');
                    }
                    localConfig.Ignore = Value;
                    Configurator.SaveLocalConfig(localConfig);
                }
                catch (Exception e)
                {
                    ShowError(e);
                }
            }
        }

        /// <summary>
        /// Stores a license key for the current or, with administrator access, another known user.
        /// </summary>
        [Cmdlet("QOps", "SetLicense")]
        [OutputType(typeof(object))]
        public class QopsSetLicense : QopsCmdlet
        {
            [Parameter(Mandatory = true, Position = 0)]
            public string Value;


            [Parameter(Mandatory = false)]
            public string User { get; set; } = Environment.UserName;

            protected override void ProcessRecord()
            {
                try
                {
                    // The checks run only for another user; for the current account the key is
                    // stored directly.
                    if (User != Environment.UserName)
                    {

                        if (!LicenseHelper.IsAccessibleLicenseFolders(User) && User != Environment.UserName)
                            throw new Exception("You need to run this command as an administrator");

                        var users = LicenseHelper.GetAllUsers();
                        if (!users.Contains(User))
                            throw new Exception("User was not found");
                    }

                    Configurator.SetLicense(Value, User);
                }
                catch (Exception e)
                {
                    ShowError(e);
                }
            }
        }

        /// <summary>
        /// Links a local app to a target app id in the repository, using the config's app
        /// subfolders; the result is written to the pipeline.
        /// </summary>
        [Cmdlet("QOps", "SetLocalApp")]
        [OutputType(typeof(object))]
        public class QopsSetLocalApp : QopsCmdlet
        {
            [Parameter(Mandatory = true)]
            public string OriginAppId { get; set; }

            [Parameter(Mandatory = true)]
            public string TargetAppId { get; set; }

            protected override void ProcessRecord()
            {
                try
                {
                    var localConfig = Configurator.GetConfigOrConfigure(false);
                    if (localConfig == null)
                    {
                        return;
                    }
                    this.LicenseHelper.CheckLicense(Configurator.LicenseKey ?? "");
                    var res = QsFileAdapter.SetLocalApp(OriginAppId, TargetAppId, RootDir, Logger, localConfig.AppSubfolders,
                        new SerializationService(localConfig));
                    WriteObject(res);
                }
                catch (Exception e)
                {
                    ShowError(e);
                }
            }
        }

        /// <summary>
        /// Links a local extension to a target extension name in the repository files, using the
        /// configured host.
        /// </summary>
        [Cmdlet("QOps", "SetLocalExtension")]
        [OutputType(typeof(object))]
        public class QopsSetLocalExtension : QopsCmdlet
        {
            [Parameter(Mandatory = true)]
            public string OriginExtensionName { get; set; }

            [Parameter(Mandatory = true)]
            public string TargetExtensionName { get; set; }

            protected override void ProcessRecord()
            {
                try
                {
                    var localConfig = Configurator.GetConfigOrConfigure(false);
                    if (localConfig == null)
                    {
                        return;
                    }
                    this.LicenseHelper.CheckLicense(Configurator.LicenseKey ?? "");
                    var qvf = QsFileAdapter.Create(RootDir, Logger, new SerializationService(localConfig), localConfig.EOLStyle, false, null);
                    var res = qvf.SetLocalExtension(OriginExtensionName, TargetExtensionName, RootDir, localConfig.GetHost());
                    WriteObject(res);
                }
                catch (Exception e)
                {
                    ShowError(e);
                }
            }
        }

        /// <summary>
        /// Sets the mode in the config; later commands without -Mode use it to choose their actions
        /// implementation.
        /// </summary>
        [Cmdlet("QOps", "SetMode")]
        [OutputType(typeof(object))]
        public class QopsSetMode : QopsCmdlet
        {
            [Parameter(Mandatory = true, Position = 0)]
            public QopsMode Value;

            protected override void ProcessRecord()
            {
                try
                {
                    var localConfig = Configurator.GetConfigOrConfigure(false);
                    if (localConfig == null)
                    {
                        return;
                    }
                    localConfig.Mode = Value;
                    Configurator.SaveConfig(localConfig);
                }
                catch (Exception e)
                {
                    ShowError(e);
                }
            }
        }

        /// <summary>
        /// Replaces the local config's Reduce list with Value.
        /// </summary>
        [Cmdlet("QOps", "SetReduce")]
        [OutputType(typeof(object))]
        public class QopsSetReduce : QopsCmdlet
        {
            [Parameter(Mandatory = true, Position = 0)]
            public string Value;

            protected override void ProcessRecord()
            {
                try
                {
                    var localConfig = Configurator.GetConfigOrConfigure(false);
                    if (localConfig == null)
                    {
                        return;
                    }
                    if (Value == null)
                    {
                        Logger.LogInformation("Parameter 'Value' must be set.");
                        return;
                    }

                    localConfig.Reduce = Value;
                    Configurator.SaveLocalConfig(localConfig);
                }
                catch (Exception e)
                {
                    ShowError(e);
                }
            }
        }

        /// <summary>
        /// Stores the Sense password in encrypted form, from -Value or from a masked prompt.
        /// </summary>
        [Cmdlet("QOps", "SetSensePassword")]
        [OutputType(typeof(object))]
        public class QopsSetSensePassword : QopsCmdlet
        {
            /// <summary>
            /// Encrypts SecureString input into the string form kept in the config.
            /// </summary>
            private readonly ISecureStringEncryptionHelper _encryptionHelper = new SecureStringEncryptionHelper();
            [Parameter(Mandatory = false, Position = 0)]
            public SecureString Value;

            protected override void ProcessRecord()
            {
                try
                {
                    var localConfig = Configurator.GetConfigOrConfigure(false);
                    if (localConfig == null)
                    {
                        return;
                    }
                    // A value given on the command line is used without prompting.
                    if (Value != null)
                    {
                        localConfig.SensePassword = _encryptionHelper.ConvertFromSecureStringToEncryptedString(Value);
                    }
                    else
                    {
                        Logger.LogInformation($"Please enter the SensePassword token:");
                        var passPhrase = Host.UI.ReadLineAsSecureString();
                        localConfig.SensePassword = _encryptionHelper.ConvertFromSecureStringToEncryptedString(passPhrase);
                    }

                    Configurator.SaveConfig(localConfig);
                }
                catch (Exception e)
                {
                    ShowError(e);
                }
            }
        }

        /// <summary>
        /// Sets the config's SenseCertificate to the given path.
        /// </summary>
        [Cmdlet("QOps", "SetSensePath")]
        [OutputType(typeof(object))]
        public class QopsSetSensePath : QopsCmdlet
        {
            [Parameter(Mandatory = true, Position = 0)]
            public string Value;

            protected override void ProcessRecord()
            {
                try
                {
                    var localConfig = Configurator.GetConfigOrConfigure(false);
                    if (localConfig == null)
                    {
                        return;
                    }
                    if (Value == null)
                    {
                        Logger.LogInformation("Parameter 'Value' must be set.");
                        return;
                    }

                    localConfig.SenseCertificate = Value;
                    Configurator.SaveConfig(localConfig);
                }
                catch (Exception e)
                {
                    ShowError(e);
                }
            }
        }

        /// <summary>
        /// Sets the Sense URL; the SenseUrl setter uses the auth mode already stored in the config.
        /// </summary>
        [Cmdlet("QOps", "SetSenseUrl")]
        [OutputType(typeof(object))]
        public class QopsSetSenseUrl : QopsCmdlet
        {
            [Parameter(Mandatory = true, Position = 0)]
            public string Value;

            protected override void ProcessRecord()
            {
                try
                {
                    var localConfig = Configurator.GetConfigOrConfigure(false);
                    if (localConfig == null)
                    {
                        return;
                    }
                    if (Value == null)
                    {
                        Logger.LogInformation("Parameter 'Value' must be set.");
                        return;
                    }

                    localConfig.SenseUrl = Value;
                    Configurator.SaveConfig(localConfig);
                }
                catch (Exception e)
                {
                    ShowError(e);
                }
            }
        }

        /// <summary>
        /// Sets the Sense user name in the config.
        /// </summary>
        [Cmdlet("QOps", "SetSenseUser")]
        [OutputType(typeof(object))]
        public class QopsSetSenseUser : QopsCmdlet
        {
            [Parameter(Mandatory = true, Position = 0)]
            public string Value;

            protected override void ProcessRecord()
            {
                try
                {
                    var localConfig = Configurator.GetConfigOrConfigure(false);
                    if (localConfig == null)
                    {
                        return;
                    }
                    if (Value == null)
                    {
                        Logger.LogInformation("Parameter 'Value' must be set.");
                        return;
                    }

                    localConfig.SenseUser = Value;
                    Configurator.SaveConfig(localConfig);
                }
                catch (Exception e)
                {
                    ShowError(e);
                }
            }
        }

        /// <summary>
        /// Lists server custom properties matching id and name filters, logs a debug table of them,
        /// and records the filter for the custom-property Add* cmdlet.
        /// </summary>
        [Cmdlet("QOps", "ShowCustomProperties")]
        [OutputType(typeof(object))]
        public class QopsShowCustomProperties : FilteredQopsCmdlet
        {
            [Parameter]
            public string Sort { get; set; } = "";
            /// <summary>
            /// Static, so the Add* cmdlet in the same session reads the filter used here.
            /// </summary>
            public static string SavedFilter { get; set; }

            protected override void ProcessRecord()
            {
                try
                {
                    // A missing filter means all custom properties.
                    Filter = Filter ?? "*";
                    var localConfig = Configurator.GetConfigOrConfigure(false);
                    if (localConfig == null)
                    {
                        return;
                    }
                    this.LicenseHelper.CheckLicense(Configurator.LicenseKey ?? "");
                    if (localConfig.Mode != QopsMode.QlikSense)
                    {
                        Logger.LogInformation($"Custom properties supported only in QlikSense mode");
                        return;
                    }
                    var filters = SplitBySemicolon(Filter); //empty for all
                    var senseFilters = filters.Select(QlikSensePrepareExtensionFilter.FromString).ToList();

                    foreach (var filter in senseFilters)
                    {
                        Logger.LogInformation($"{filter}");
                    }

                    // All filters empty are saved as "*"; otherwise the filters' string forms are
                    // joined with ";".
                    SavedFilter = senseFilters.All(x => x.IsEmpty)
                        ? "*"
                        : string.Join(";", senseFilters);

                    // A protected connection is opened and at once disposed; a failure here stops
                    // the cmdlet before QrsHelper connects.
                    using (new QlikSenseActions(this, localConfig, Logger).ConnectProtected(false)) { }
                    using (var helper = new QrsHelper(Logger, new SerializationService(localConfig)))
                    {
                        helper.Connect(localConfig, this);

                        var customPropertiesFull = helper.GetCustomPropertiesWithId();
                        var customPropertiesWithIdFull = customPropertiesFull
                            .Where(x => senseFilters.Any(f => x.Id.IsMatch(f.Id) && x.Name.IsMatch(f.Name))).ToList();

                        // Capacity is only an estimate of about 100 characters per row plus 300
                        // for the header.
                        var sb = new StringBuilder(customPropertiesWithIdFull.Count * 100 + 300);
                        // "Id" padded with 33 spaces aligns with ids in the debug table; the rows
                        // below are separated by '|' without padding.
                        sb.Append("Id")
                            .Append(new string(' ', 33))
                            .Append(" | ")
                            .Append("Name")
                            .Append(new string(' ', 23))
                            .Append(" | ")
                            .Append("valueType")
                            .Append(" | ")
                            .Append("choiceValues")
                            .Append(" | ")
                            .Append("objectTypes")
                            .Append("\r\n");
                        foreach (var t in customPropertiesWithIdFull)
                        {
                            sb.Append(t.Id)
                                .Append('|')
                                .Append(t.Name)
                                .Append('|')
                                .Append(t.ValueType)
                                .Append('|')
                                .Append(String.Join(",", t.ChoiceValues))
                                .Append('|')
                                .Append(String.Join(",", t.ObjectTypes))
                                .Append("\r\n");
                        }
                        // The table goes to the debug log only; the pipeline gets the objects.
                        Logger.LogDebug(sb.ToString());
                        sb.Clear();

                        // Lazy: result.Any() and WriteObject each enumerate it, so the sort can
                        // run twice.
                        var result = QlikSenseBaseOutputNoId
                                .Sort(customPropertiesWithIdFull, Sort, Logger)
                                .Select(x => (QrsCustomPropertyFull)x);


                        Logger.LogInformation(result.Any() ? $"Found Custom properties: " : "Nothing found.");
                        WriteObject(result);
                    }
                }
                catch (Exception e)
                {
                    ShowError(e);
                }
            }
        }

        /// <summary>
        /// Lists data connections matching id and name filters through the actions object, in Sense
        /// or SaaS mode, and records the filter for the data-connection Add* cmdlet.
        /// </summary>
        [Cmdlet("QOps", "ShowDataConnections")]
        [OutputType(typeof(object))]
        public class QopsShowDataConnections : FilteredQopsCmdlet
        {
            [Parameter]
            public string Sort { get; set; } = "";
            public static string SavedFilter { get; set; }

            protected override void ProcessRecord()
            {
                try
                {
                    // A missing filter means all data connections.
                    Filter = Filter ?? "*";
                    var localConfig = Configurator.GetConfigOrConfigure(false);
                    if (localConfig == null)
                    {
                        return;
                    }
                    this.LicenseHelper.CheckLicense(Configurator.LicenseKey ?? "");
                    if (localConfig.Mode != QopsMode.QlikSense && localConfig.Mode != QopsMode.QlikSaaS)
                    {
                        Logger.LogInformation($"Data connections supported only in QlikSense or QlikSaas mode");
                        return;
                    }
                    var filters = SplitBySemicolon(Filter); //empty for all
                    var senseFilters = filters.Select(QlikSensePrepareExtensionFilter.FromString).ToList();

                    foreach (var filter in senseFilters)
                    {
                        Logger.LogInformation($"{filter}");
                    }

                    // All filters empty are saved as "*"; otherwise the filters' string forms are
                    // joined with ";".
                    SavedFilter = senseFilters.All(x => x.IsEmpty)
                        ? "*"
                        : string.Join(";", senseFilters);
                    var actions = QlikActionsFactory.Create(localConfig.Mode, localConfig, this, Logger);
                    var dataConnectionsFull = actions.GetDataconnections(senseFilters);
                    var res = QlikSenseBaseOutput.Sort(dataConnectionsFull, Sort, Logger);
                    Logger.LogInformation(res.Any() ? $"Found data connections: " : "Nothing found.");
                    WriteObject(res);
                }
                catch (Exception e)
                {
                    ShowError(e);
                }
            }
        }

        /// <summary>
        /// Logs the current config and the masked license key; nothing goes to the pipeline.
        /// </summary>
        [Cmdlet("QOps", "ShowDefault")]
        [OutputType(typeof(object))]
        public class QopsShowDefault : QopsCmdlet
        {
            protected override void ProcessRecord()
            {
                try
                {
                    var localConfig = Configurator.GetConfigOrConfigure(false);
                    if (localConfig == null)
                    {
                        return;
                    }
                    Logger.LogInformation("Current config is:");
                    Logger.LogInformation(localConfig?.ToString() ?? "");
                    Logger.LogInformation("License key: " + Configurator.GetLicenseMasked());
                }
                catch (Exception e)
                {
                    ShowError(e);
                }
            }
        }

        /// <summary>
        /// Lists extensions matching the filters through the actions object and records the filter,
        /// or an empty string when nothing was found.
        /// </summary>
        [Cmdlet("QOps", "ShowExtensions")]
        [OutputType(typeof(object))]
        public class QopsShowExtensions : FilteredQopsCmdlet
        {
            [Parameter]
            public string Sort { get; set; } = "";
            public static string SavedFilter { get; set; }

            protected override void ProcessRecord()
            {
                try
                {
                    var localConfig = Configurator.GetConfigOrConfigure(false);
                    if (localConfig == null)
                    {
                        return;
                    }
                    this.LicenseHelper.CheckLicense(Configurator.LicenseKey ?? "");
                    // A missing filter takes the config's ExtensionsFilter, not "*" as in the
                    // other Show* cmdlets.
                    if (Filter == null)
                    {
                        Filter = localConfig.ExtensionsFilter;
                    }
                    var filters = SplitBySemicolon(Filter);
                    var extensionFilters = filters.Select(ExtensionFilter.FromString).ToList();
                    // Filters are logged before the mode check, so they appear even when the mode
                    // stops the command.
                    foreach (var filter in extensionFilters)
                    {
                        Logger.LogInformation($"{filter}");
                    }

                    if (localConfig.Mode != QopsMode.QlikSense && localConfig.Mode != QopsMode.QlikSaaS)
                    {
                        Logger.LogInformation($"Extension supported only in QlikSense or QlikSaas mode");
                        return;
                    }
                    var actions = QlikActionsFactory.Create(localConfig.Mode, localConfig, this, Logger);
                    var extensionsFull = actions.GetExtensions(extensionFilters);
                    var res = QlikSenseBaseOutput.Sort(extensionsFull, Sort, Logger);
                    if (res.Any())
                    {
                        Logger.LogInformation($"Found extensions: ");
                        // Only a search that found something records its filter; a search with no
                        // results records "" instead.
                        SavedFilter = extensionFilters.All(x => x.IsEmpty)
                            ? "*"
                            : string.Join(";", extensionFilters);
                    }
                    else
                    {
                        Logger.LogInformation("Nothing found.");
                        SavedFilter = "";
                    }
                    WriteObject(res);
                }
                catch (Exception e)
                {
                    ShowError(e);
                }
            }
        }

        /// <summary>
        /// Lists reload tasks whose id, name and app id match one filter, logs a debug table and
        /// records the filter for the task Add* cmdlet.
        /// </summary>
        [Cmdlet("QOps", "ShowTasks")]
        [OutputType(typeof(object))]
        public class QopsShowReloadTasks : FilteredQopsCmdlet
        {
            [Parameter]
            public string Sort { get; set; } = "";
            public static string SavedFilter { get; set; }

            protected override void ProcessRecord()
            {
                try
                {
                    // A missing filter means all tasks.
                    Filter = Filter ?? "*";
                    var localConfig = Configurator.GetConfigOrConfigure(false);
                    if (localConfig == null)
                    {
                        return;
                    }
                    this.LicenseHelper.CheckLicense(Configurator.LicenseKey ?? "");
                    if (localConfig.Mode != QopsMode.QlikSense)
                    {
                        Logger.LogInformation($"Tasks supported only in QlikSense mode");
                        return;
                    }

                    var filters = SplitBySemicolon(Filter);//Empty for all
                    var senseFilters = filters.Select(QlikSenseReloadTasksFilter.FromString).ToList();

                    foreach (var filter in senseFilters)
                    {
                        Logger.LogInformation($"{filter}");
                    }

                    // All filters empty are saved as "*"; otherwise the filters' string forms are
                    // joined with ";".
                    SavedFilter = senseFilters.All(x => x.IsEmpty)
                        ? "*"
                        : string.Join(";", senseFilters);
                    // A protected connection is opened and at once disposed; a failure here stops
                    // the cmdlet before QrsHelper connects.
                    using (new QlikSenseActions(this, localConfig, Logger).ConnectProtected(false)) { }
                    using (var helper = new QrsHelper(Logger, new SerializationService(localConfig)))
                    {
                        helper.Connect(localConfig, this);
                        var reloadsTasksFull = helper.GetReloadTasksFull();
                        // ToList fixes the filtered tasks, so the count, the table and the output
                        // all see the same items.
                        reloadsTasksFull = reloadsTasksFull.Where(x =>
                            senseFilters.Any(f => x.Id.IsMatch(f.Id) && x.Name.IsMatch(f.Name) && x.app.id.IsMatch(f.AppId))).ToList();
                        var sb = new StringBuilder(reloadsTasksFull.Count() * 100 + 300);
                        // The debug table is framed with dash lines; rows are id and name
                        // separated by '|'.
                        sb.Append("\r\n").Append(new string('-', 150)).Append("\r\n");
                        sb.Append("Id")
                            .Append(new string(' ', 33))
                            .Append(" | ")
                            .Append(new string(' ', 23))
                            .Append(" | ")
                            .Append("Task name")
                            .Append("\r\n");
                        sb.Append(new string('-', 120)).Append("\r\n");
                        foreach (var t in reloadsTasksFull)
                        {
                            sb.Append(t.Id)
                                .Append('|')
                                .Append(t.Name)
                                .Append("\r\n");
                        }
                        Logger.LogDebug(sb.ToString());
                        sb.Clear();
                        // Each task is projected to its output form before sorting, and the sort
                        // works on those output objects.
                        var tasks = reloadsTasksFull.Select(x => x.GetOutput());
                        tasks = ReloadTaskOutput.Sort(tasks, Sort);
                        Logger.LogInformation(tasks.Any() ? $"Found Tasks: " : "Nothing found.");
                        WriteObject(tasks);
                    }
                }
                catch (Exception e)
                {
                    ShowError(e);
                }
            }
        }

        /// <summary>
        /// Lists server tags matching id and name filters, logs a debug table and records the
        /// filter for the tag Add* cmdlet.
        /// </summary>
        [Cmdlet("QOps", "ShowTags")]
        [OutputType(typeof(object))]
        public class QopsShowTags : FilteredQopsCmdlet
        {
            [Parameter]
            public string Sort { get; set; } = "";

            public static string SavedFilter { get; set; }

            protected override void ProcessRecord()
            {
                try
                {
                    // A missing filter means all tags.
                    Filter = Filter ?? "*";
                    var localConfig = Configurator.GetConfigOrConfigure(false);
                    if (localConfig == null)
                    {
                        return;
                    }
                    this.LicenseHelper.CheckLicense(Configurator.LicenseKey ?? "");
                    var filters = SplitBySemicolon(Filter);
                    var senseFilters = filters.Select(QlikSensePrepareExtensionFilter.FromString).ToList();
                    foreach (var filter in senseFilters)
                    {
                        Logger.LogInformation($"{filter}");
                    }

                    // The filter is recorded before the mode check, so it changes even when the
                    // mode stops the command.
                    SavedFilter = senseFilters.All(x => x.IsEmpty)
                        ? "*"
                        : string.Join(";", senseFilters);

                    if (localConfig.Mode != QopsMode.QlikSense)
                    {
                        Logger.LogInformation($"Tags supported only in QlikSense mode");
                        return;
                    }

                    using (new QlikSenseActions(this, localConfig, Logger).ConnectProtected(false)) { }

                    using (var helper = new QrsHelper(Logger, new SerializationService(localConfig)))
                    {
                        helper.Connect(localConfig, this);
                        // ToList fixes the filtered tags, so the table and the output see the same
                        // items.
                        var tagsWithId = helper.GetTagsWithId().Where(x => senseFilters.Any(f => x.Id.IsMatch(f.Id) && x.Name.IsMatch(f.Name))).ToList();
                        var sb = new StringBuilder(tagsWithId.Count() * 100 + 300);
                        sb.AppendLine(new string('-', 100))
                            .AppendLine("Id".PadRight(34) + "| Name")
                            .AppendLine(new string('-', 100));
                        foreach (var t in tagsWithId)
                        {
                            // Each debug row is the id and name separated by a single space.
                            sb.AppendLine(t.Id + " " + t.Name);
                        }
                        Logger.LogDebug(sb.ToString());

                        var result = QlikSenseBaseOutput.Sort(tagsWithId, Sort, Logger);

                        Logger.LogInformation(result.Any() ? $"Found tags: " : "Nothing found.");
                        WriteObject(result);
                    }
                }
                catch (Exception e)
                {
                    ShowError(e);
                }
            }
        }

        /// <summary>
        /// Connects to a management service, gets a time-limited service key, sets it on the client
        /// and logs the id of the first server of the QlikView server type.
        /// </summary>
        [Cmdlet("QOps", "StartQmcRunner")]
        [OutputType(typeof(object))]
        public class QopsStartQmcRunner : QopsCmdlet
        {
            // PSCmdlet has a read-only Host, which -Host could not be bound to, so the field has
            // its own name and -Host is its alias.
            [Parameter(Mandatory = false)]
            [Alias("Host")]
            public string ServiceHost = "http://localhost:4799/QMS/Service";

            protected override void BeginProcessing()
            {
                base.BeginProcessing();
            }

            protected override void EndProcessing()
            {
            }

            protected override void ProcessRecord()
            {
                try
                {
                    var localConfig = Configurator.GetConfigOrConfigure(false);
                    if (localConfig == null)
                    {
                        return;
                    }
                    // A license failure is logged and ends the command without ShowError.
                    try
                    {
                        this.LicenseHelper.CheckLicense(Configurator.LicenseKey ?? "");
                    }
                    catch (Exception e)
                    {
                        Logger.LogException(e);
                        return;
                    }

                    try
                    {
                        var client = QMSHelper.GetClient(this.ServiceHost);
                        // .Result blocks until the call finishes; a failure arrives wrapped in an
                        // AggregateException and is logged below.
                        var key = client.GetTimeLimitedServiceKeyAsync().Result;
                        Logger.LogInformation($"ServiceKey: {key}");
                        // The key is set before the next call, so the service query runs with it.
                        client.SetServiceKey(key);
                        // FirstOrDefault gives null when no server of that type exists; the
                        // null-conditional then logs an empty id.
                        var qvservice = client.GetServicesAsync(ServiceTypes.QlikViewServer).Result.FirstOrDefault();
                        Logger.LogInformation($"QvsID: {qvservice?.ID}");
                    }
                    catch (Exception e)
                    {
                        Logger.LogException(e);
                    }

                }
                catch (Exception e)
                {
                    ShowError(e);
                }
            }
        }

        /// <summary>
        /// Starts reload tasks on the server whose id and name match a filter, in sorted order.
        /// </summary>
        [Cmdlet("QOps", "TriggerTasks")]
        [OutputType(typeof(object))]
        public class QopsTriggerTasks : FilteredQopsCmdlet
        {
            [Parameter]
            public string Sort { get; set; } = "";
            protected override void ProcessRecord()
            {
                try
                {
                    var localConfig = Configurator.GetConfigOrConfigure(false);
                    if (localConfig == null)
                    {
                        return;
                    }
                    try
                    {
                        // A license failure logs only its message and ends the command.
                        this.LicenseHelper.CheckLicense(Configurator.LicenseKey ?? "");
                    }
                    catch (Exception e)
                    {
                        Logger.LogInformation(e.Message);
                        return;
                    }

                    // An empty or whitespace -Filter takes the config's TasksFilter.
                    var filter = string.IsNullOrWhiteSpace(Filter) ? localConfig.TasksFilter : Filter;
                    var filters = SplitBySemicolon(filter); //empty for all

                    // Left lazy, so the filters are parsed again for every task tested; they are
                    // logged before the mode check.
                    var senseFilters = filters.Select(QlikSensePrepareExtensionFilter.FromString);
                    foreach (var senseFilter in senseFilters)
                    {
                        Logger.LogInformation($"{senseFilter}");
                    }

                    if (localConfig.Mode != QopsMode.QlikSense)
                    {
                        Logger.LogInformation($"Tasks supported only in QlikSense mode");
                        return;
                    }

                    using (new QlikSenseActions(this, localConfig, Logger).ConnectProtected(false)) { }
                    var serializationService = new SerializationService(localConfig);
                    using (var helper = new QrsHelper(Logger, serializationService))
                    {
                        helper.Connect(localConfig, this);
                        var qlikSenseReloadTasksFulls =
                            helper.GetReloadTasksFull()
                                .Where(x => senseFilters.Any(f => x.Id.IsMatch(f.Id) && x.Name.IsMatch(f.Name)));
                        var qlikSenseReloadTasksWithIdFull = QlikSenseBaseOutputNoId.Sort(qlikSenseReloadTasksFulls, Sort, Logger).Select(x => (QrsReloadTaskFull)x);
                        // ToList triggers the tasks inside the using, while the QrsHelper
                        // connection is still open.
                        var result = helper.TriggerTasks(qlikSenseReloadTasksWithIdFull).ToList();

                        if (IsEmptyList(result))
                        {
                            WriteObject(null);
                        }
                        else
                        {
                            Output = result;
                            WriteObject(result);
                        }
                    }
                }
                catch (Exception e)
                {
                    ShowError(e);
                }
            }
        }

        /// <summary>
        /// Updates the update tool and every module listed at startup, optionally to beta versions
        /// and with -Force.
        /// </summary>
        [Cmdlet("QOps", "Update")]
        [OutputType(typeof(object))]
        public class QopsUpdate : QopsCmdlet
        {
            /// <summary>
            /// Filled in BeginProcessing with each module's version, before ProcessRecord iterates
            /// over it.
            /// </summary>
            private Dictionary<string, Version> _modules;

            private SwitchParameter _beta = false;

            [Parameter]
            public SwitchParameter Beta
            {
                get { return _beta; }
                set { _beta = value; }
            }
            /// <summary>
            /// This Force property hides the Force inherited from the base cmdlet and is passed to
            /// the updater.
            /// </summary>
            private SwitchParameter _force = false;

            [Parameter]
            public SwitchParameter Force
            {
                get { return _force; }
                set { _force = value; }
            }

            protected override void BeginProcessing()
            {
                base.BeginProcessing();
                // The module list is read once per invocation, before any update changes the
                // installed versions.
                _modules = Updater.GetModulesWithVersions();
            }

            protected override void ProcessRecord()
            {
                try
                {
                    var localConfig = Configurator.GetConfigOrConfigure(false);
                    if (localConfig == null)
                    {
                        return;
                    }
                    try
                    {
                        this.LicenseHelper.CheckLicense(Configurator.GetLicense() ?? "");
                    }
                    catch (Exception e)
                    {
                        Logger.LogException(e);
                        return;
                    }

                    // The update tool is updated first, then each module in the order the
                    // dictionary returns them.
                    Updater.UpdateUpdateTool(Beta, Force);
                    foreach (var module in _modules)
                    {
                        Updater.UpdateModule(module, Beta, Force);
                    }
                }
                catch (Exception e)
                {
                    ShowError(e);
                }
            }
        }
    }
}
