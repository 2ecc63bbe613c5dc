/*
 * Reads and writes a Qlik Sense app project kept as a folder tree: a script, app properties, and a
 * file or subfolder per variable, dimension, measure, master object, generic object, bookmark,
 * story, snapshot, sheet, widget and extension, in the JSON or YAML format of the serialization
 * service. Load checks the layout, hands flat legacy projects to another adapter, then reads each
 * part with @{key} placeholders filled in. Save stages the whole tree in a per-user temp folder,
 * clears the project folder except Bookmarks (and Extensions on request) and copies the staged
 * tree over it. Line endings come from git settings or .gitattributes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Text.RegularExpressions;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QopsModule.Dtos.QlikSense;
using QopsModule.Helpers;
using QopsModule.Helpers.Serialization;

namespace QopsModule
{
    /// <summary>
    /// An instance is bound to one project root. Save points _rootPath at a staging folder while it
    /// runs, so every Save helper writes into whatever folder _rootPath holds at the moment it is
    /// called.
    /// </summary>
    public class QsFileAdapter : IFileAdapter
    {
        /// <summary>
        /// Saved extension files whose relative path ends with one of these are read back and
        /// rewritten through WriteWithRetries, so they get the project's line endings. The test is
        /// a case-sensitive EndsWith, so a file named 'MAIN.JS' is only copied as bytes.
        /// </summary>
        private static readonly string[] _textFormats = new string[] {
                            ".txt", ".json",".yaml", ".xml", ".log", ".html", ".css", ".htm", ".js", ".cs", ".ts", ".markdown",
                            ".mdown", ".mkdn", ".md", ".reg", ".bat", ".cmd", ".ps1", ".psd1", ".psm1", ".psf1", ".qvs",
                            ".qext", ".wbl", ".svg"
                        };
        /// <summary>
        /// Not readonly, because Save switches it to the staging folder and back again afterwards.
        /// </summary>
        private string _rootPath;
        /// <summary>
        /// Null leaves text exactly as the serializer produced it; see ChangeEolStyle.
        /// </summary>
        private readonly EOLStyle? _eolStyle;
        private readonly Logger _logger;
        /// <summary>
        /// Full paths that limit what is read in full; the single entry "*", which is the default,
        /// means everything is loaded.
        /// </summary>
        private readonly IEnumerable<string> _filesForLoading;
        private readonly ISerializationService _serializationService;
        private readonly bool _loadOnlyProps;
        /// <summary>
        /// Set only by Load; until Load runs, ReadAndReplace returns file text unchanged.
        /// </summary>
        private Dictionary<string, string> _placeholders;

        public QsFileAdapter(string rootPath, Logger logger, ISerializationService serializationService,
                            EOLStyle? eolStyle = null, bool loadOnlyProps = false,
                            IEnumerable<string> filesForLoading = null)
        {
            _filesForLoading = filesForLoading ?? new[] { "*" };
            _rootPath = rootPath;
            _logger = logger;
            _loadOnlyProps = loadOnlyProps;
            _eolStyle = eolStyle;
            _serializationService = serializationService;
        }

        /// <summary>
        /// Includes the leading dot, as in '.json', because it is appended straight after names
        /// such as "App" or "measure".
        /// </summary>
        private string FileExtension => _serializationService.FileExtension;
        /// <summary>
        /// With 10 attempts and 300 ms between them, a file that stays locked delays a write by up
        /// to nine sleeps, 2.7 seconds, before the last IOException is thrown.
        /// </summary>
        private static int DelayOnRetry => 300;
        private static int NumberOfRetries => 10;

        public bool LoadOnlyProperties { get; set; }

        /// <summary>
        /// For example &lt;temp&gt;/QOps_&lt;user&gt;; Save adds the project folder's name below
        /// it, so each user gets a separate staging area.
        /// </summary>
        private static string TempFolderPath => Path.GetTempPath().Cd($"QOps_{Environment.UserName}");

        /// <summary>
        /// LF turns every CRLF into LF. CRLF turns each LF into CRLF only when the text contains no
        /// CRLF at all, so "a\nb" becomes "a\r\nb", while text with mixed endings is left as it is.
        /// Null changes nothing.
        /// </summary>
        private static string ChangeEolStyle(string data, EOLStyle? eolStyle)
        {
            if (eolStyle == EOLStyle.LF)
            {
                data = data.Replace("\r\n", "\n");
            }
            else if (eolStyle == EOLStyle.CRLF && !data.Contains("\r\n"))
            {
                data = data.Replace("\n", "\r\n");
            }

            return data;
        }

        /// <summary>
        /// Uses the same order as Create: git core.autocrlf, then .gitattributes in the current
        /// directory, then the system default from QopsConfigurator.
        /// </summary>
        public static EOLStyle GetEOLStyle()
        {
            return GetEolFromAutocrlf() ?? GetEolFromAttributes("./") ?? QopsConfigurator.GetSystemEolStyle();
        }

        public static QsFileAdapter Create(
            string prjPath,
            Logger logger,
            ISerializationService serializationService,
            EOLStyle? eolStyle,
            bool loadOnlyProps = false,
            IEnumerable<string> filesForLoading = null)
        {
            // Backslashes become forward slashes, so "C:\prj\MyApp" is stored as "C:/prj/MyApp"
            // before it becomes the root path.
            prjPath = prjPath.Replace("\\", "/");

            // An explicit style always wins; otherwise the first source that gives an answer is
            // used.
            if (eolStyle == null)
            {
                eolStyle = GetEolFromAutocrlf() ?? (GetEolFromAttributes("./") ?? QopsConfigurator.GetSystemEolStyle());
            }

            return new QsFileAdapter(prjPath, logger, serializationService, eolStyle, loadOnlyProps, filesForLoading);
        }

        /// <summary>
        /// Reads .gitattributes line by line. The first *.json, *.yaml or "* text ... eol=" line
        /// that splits on '=' into exactly two parts decides: "*.json text eol=lf" gives LF and
        /// "eol=crlf" gives CRLF, in any case. A "* text=auto" line only marks auto mode, which
        /// falls back to git's own eol setting or CRLF. "* text=auto eol=lf" enters the first
        /// branch, splits into three parts and sets nothing. No file or no deciding line gives
        /// null.
        /// </summary>
        private static EOLStyle? GetEolFromAttributes(string rootPath)
        {
            var attributesPath = rootPath.Cd(".gitattributes");
            if (File.Exists(attributesPath))
            {
                var lines = File.ReadAllLines(attributesPath);
                var isAutoValue = false;
                foreach (var line in lines)
                {
                    if (line.StartsWith("*.json") || line.StartsWith("*.yaml") ||
                        (line.StartsWith("* text") && line.Contains("eol=")))
                    {
                        var splittedLine = line.Split('=');
                        if (splittedLine.Length == 2 && splittedLine[1].ToLower().Equals("lf"))
                        {
                            return EOLStyle.LF;
                        }

                        if (splittedLine.Length == 2 && splittedLine[1].ToLower().Equals("crlf"))
                        {
                            return EOLStyle.CRLF;
                        }
                    }
                    else if (line.StartsWith("* text=auto"))
                    {
                        isAutoValue = true;
                    }
                }
                if (isAutoValue)
                {
                    return QopsConfigurator.GetGitEolStyle() ?? EOLStyle.CRLF;
                }
            }

            return null;
        }

        /// <summary>
        /// Runs "git config core.autocrlf" and maps its output: "input" gives LF and "true" gives
        /// CRLF. "false", an unset value (non-zero exit code) or any exception, such as git not
        /// being found, gives null, so the caller moves on to the next source.
        /// </summary>
        private static EOLStyle? GetEolFromAutocrlf()
        {
            var result = new EOLStyle?();
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo()
                {
                    FileName = "git",
                    Arguments = "config core.autocrlf",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                };

                using (var process = Process.Start(startInfo))
                {
                    // Output is read to the end before WaitForExit, so a full redirected pipe
                    // cannot stall the child process.
                    var stdout = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    var returnCode = process.ExitCode;

                    if (returnCode == 0)
                    {
                        if (stdout.Trim().ToLower() == "input")
                        {
                            result = EOLStyle.LF;
                        }
                        else if (stdout.Trim().ToLower() == "true")
                        {
                            result = EOLStyle.CRLF;
                        }
                    }
                }
            }
            catch
            {
                result = null;
            }

            return result;
        }

        /// <summary>
        /// Splits on every character the OS forbids in file names plus both slashes and joins the
        /// pieces with '_', so "Sales/Region" becomes "Sales_Region". Variables, tags and custom
        /// properties are saved through it, so their file names can differ from the names stored
        /// inside.
        /// </summary>
        public static string GetSafeFilename(string filename)
        {
            return string.Join("_", filename.Split(Path.GetInvalidFileNameChars().Concat(new char[] { '/', '\\' }).ToArray()));
        }

        /// <summary>
        /// Returns the App.local properties when that file exists and skipLocal is false, otherwise
        /// the full App properties. Both are read by fresh adapters with no placeholders set. A
        /// missing folder or App file is logged and gives null.
        /// </summary>
        public static QSAppProperties ReadApp(string prjPath, Logger logger, ISerializationService serializationService, bool skipLocal = false)
        {
            prjPath = prjPath.Replace("\\", "/");
            if (!Directory.Exists(prjPath) || !File.Exists(prjPath.Cd("App" + serializationService.FileExtension)))
            {
                logger.LogInformation($"Cannot find App {serializationService.FileExtension} in directory: {prjPath}");

                return null;
            }

            var qsFileAdapter = new QsFileAdapter(prjPath, logger, serializationService);
            var app = qsFileAdapter.LoadLocalProperties(prjPath, false);

            // With skipLocal the local file is still read, but its result is dropped in favour of
            // App.
            if (app == null || skipLocal)
            {
                app = new QsFileAdapter(prjPath, logger, serializationService).LoadProperties(prjPath);
            }

            return app;
        }

        /// <summary>
        /// Creates the project folder when needed, so App.local can be written into a new location.
        /// </summary>
        public static void SaveLocalProperties(QSAppProperties localProps, string prjPath, Logger logger, ISerializationService serializationService)
        {
            logger.LogInformation("Saving App.local" + serializationService.FileExtension);
            prjPath = prjPath.Replace("\\", "/");
            if (!Directory.Exists(prjPath))
            {
                Directory.CreateDirectory(prjPath);
            }

            new QsFileAdapter(prjPath, logger, serializationService).SaveLocalProperties(localProps);
        }

        /// <summary>
        /// Finds the app whose full App properties carry originAppId among all project folders
        /// under rootDir and the listed subfolders, takes the one closest to rootDir, and writes
        /// its App.local with Id set to targetAppId. The local file starts from the existing
        /// App.local when there is one, else from the full properties. The status stays "Failed"
        /// unless the save is reached.
        /// </summary>
        public static SetLocalAppOutput SetLocalApp(string originAppId, string targetAppId, string rootDir,
                    Logger logger, string appSubfolders, ISerializationService serializationService)
        {
            SetLocalAppOutput setLocalAppOutput = new SetLocalAppOutput() { OriginAppId = originAppId, TargetAppId = targetAppId, Status = "Failed" };
            var dirs = QopsCmdlet.SplitBySemicolon(appSubfolders).ToList();
            dirs.Add(rootDir);
            // Project paths become relative to rootDir, e.g. rootDir "C:/r" and "C:/r/apps/a1"
            // give "apps/a1", and are joined back with Cd when read.
            var projectDirs = QopsActions.GetAllProjectDirs(dirs, serializationService)
             .Select(x => x.Replace(rootDir, "").Trim('\\', '/'));

            //apps with all values

            var apps = projectDirs.Select(x => ReadApp(rootDir.Cd(x), logger, serializationService, true));
            // ReadApp ran with skipLocal true, so the match is on the real App Id and not on a
            // local override.
            apps = apps.Where(x => x.Id == originAppId);

            var app = QSAppProperties.GetClosestAppProperty(apps, rootDir);

            if (app == null)
            {
                logger.LogInformation("Can`t find app with id " + originAppId);

                return setLocalAppOutput;
            }
            setLocalAppOutput.Name = app.Name;

            //apps with local values only
            string fullPath = Path.Combine(rootDir, app.prjPath);
            // Read again without skipLocal, so an existing App.local keeps all its values and only
            // its Id changes.
            var appLocal = ReadApp(fullPath, logger, serializationService);
            if (appLocal == null)
            {
                appLocal = app;
            }
            appLocal.Id = targetAppId;
            new QsFileAdapter(fullPath, logger, serializationService).SaveLocalProperties(appLocal);
            setLocalAppOutput.Status = "Done";
            return setLocalAppOutput;
        }

        /// <summary>
        /// Loads extensions in the flat layout, takes the one whose Properties name is
        /// originExtensionName, and writes its local properties (or the full ones when there is no
        /// local file) with Name set to targetExtensionName into
        /// rootDir/Extensions/&lt;origin&gt;.local plus the extension. The file stays keyed by the
        /// origin name; only the Name inside changes. Any exception is logged and reported as
        /// "Failed".
        /// </summary>
        public SetLocalExtensionOutput SetLocalExtension(string originExtensionName, string targetExtensionName, string rootDir, string server)
        {
            SetLocalExtensionOutput setLocalExtensionOutput = new SetLocalExtensionOutput() { OriginExtensionName = originExtensionName, TargetExtensionName = targetExtensionName, Status = "Failed" };
            try
            {
                var extension = LoadExtensions(false, server, true).FirstOrDefault(x => x.Properties.Name == originExtensionName);
                if (extension == null)
                {
                    _logger.LogInformation("Can`t find extension " + originExtensionName);
                    return setLocalExtensionOutput;
                }
                var ext = extension.LocalProperties ?? extension.Properties;
                ext.Name = targetExtensionName;
                SaveExtensionLocalJson(ext, rootDir.Cd("Extensions"), originExtensionName);
                setLocalExtensionOutput.Status = "Done";
                return setLocalExtensionOutput;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex.Message);

                return setLocalExtensionOutput;
            }
        }

        /// <summary>
        /// Load passes loadExtensions false to the legacy adapter, which is what the warning about
        /// extensions refers to.
        /// </summary>
        protected virtual IFileAdapter GetLegacyAdapter()
        {
            _logger.LogInformation("[Warning] Using LEGACY project structure. Extensions will not be built. After the next qops-prepare command, this project will be saved with NEW folder structure. Please, make a backup if it's needed");
            return new LegacyFileAdapter(_rootPath, _logger, _serializationService, _loadOnlyProps);
        }

        /// <summary>
        /// A project counts as legacy when item files sit directly in Dimensions, Measures or
        /// MasterObjects, where the current layout keeps each item in its own subfolder, or when
        /// any sheet folder has .json files directly in Widgets. The Widgets test looks for .json
        /// whatever FileExtension is. A missing folder is skipped and the first match returns true.
        /// </summary>
        protected virtual bool IsLegacyFolderStructure()
        {
            var dimPath = Path.Combine(_rootPath, "Dimensions");
            if (Directory.Exists(dimPath))
            {
                var dimFiles = Directory.GetFiles(dimPath, $"*{FileExtension}", SearchOption.TopDirectoryOnly);
                if (dimFiles.Length > 0)
                    return true;
            }

            var measPath = Path.Combine(_rootPath, "Measures");
            if (Directory.Exists(measPath))
            {
                var measFiles = Directory.GetFiles(measPath, $"*{FileExtension}", SearchOption.TopDirectoryOnly);
                if (measFiles.Length > 0)
                    return true;
            }

            var masterObjPath = Path.Combine(_rootPath, "MasterObjects");
            if (Directory.Exists(masterObjPath))
            {
                var masterObjFiles = Directory.GetFiles(masterObjPath, $"*{FileExtension}", SearchOption.TopDirectoryOnly);
                if (masterObjFiles.Length > 0)
                    return true;
            }

            var sheetsSubFolderPath = Path.Combine(_rootPath, "Sheets");
            if (Directory.Exists(sheetsSubFolderPath))
            {
                var subFolders = Directory.GetDirectories(sheetsSubFolderPath);

                if (subFolders.Any(x => Directory.Exists(Path.Combine(x, "Widgets")) && Directory.GetFiles(Path.Combine(x, "Widgets"), $"*.json", SearchOption.TopDirectoryOnly).Length > 0))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Placeholders are stored first, so every ReadAndReplace below uses them, and legacy
        /// projects are handed off before any folder is created. AddQSProperties may rewrite App
        /// and delete the CustomProperties and Tags folders as a side effect of loading. With the
        /// constructor's loadOnlyProps flag only the two property sets are returned.
        /// </summary>
        public virtual QSApp Load(bool skipCustomProperties, Dictionary<string, string> placeholders,
            bool includeBookmarks, bool allBookmarks, string server, bool loadExtensions = true, bool verbose = true)
        {
            _placeholders = placeholders;
            if (!Directory.Exists(_rootPath))
            {
                throw new ArgumentException("Prj folder doesn`t exist: " + _rootPath);
            }
            if (IsLegacyFolderStructure())
            {
                return GetLegacyAdapter().Load(skipCustomProperties, placeholders, includeBookmarks, allBookmarks, server, loadExtensions: false);
            }
            if (verbose)
            {
                _logger.LogInformation("Working with -prj: " + _rootPath);
            }

            var scriptFilePath = _rootPath.Cd("Script.qvs");

            // CheckProjectStructure creates Variables, Sheets, Dimensions, Measures and Extensions
            // first, so this throws only when App or Script.qvs is missing.
            if (!CheckProjectStructure(_rootPath))
            {
                throw new InvalidPrjStructureException("Structure of " + _rootPath + " is invalid");
            }

            var script = ReadAndReplace(scriptFilePath);
            var props = LoadProperties(_rootPath);
            var localProps = LoadLocalProperties(_rootPath, verbose);
            AddQSProperties(props, localProps, server);

            if (_loadOnlyProps)
            {
                return new QSApp { Properties = props, LocalProperties = localProps };
            }

            var variables = LoadVariables();
            var dimensions = LoadDimensions();
            var measures = LoadMeasures();
            var masterObjects = LoadMasterObjects();
            var genericObjects = LoadGenericObjects();

            var stories = LoadStories();
            var snapshots = LoadSnapshots();
            var libraryContents = LoadLibraryContents();
            var selections = LoadSelections();
            var bookmarks = new QSBookmark[] { };
            // Bookmarks are read only on request; LoadBookmarks(false) still returns published
            // ones, but as stubs with ShouldProcess false.
            if (includeBookmarks || allBookmarks)
            {
                bookmarks = LoadBookmarks(allBookmarks).ToArray();
            }


            // Extensions are read in the per-folder layout (workWithApp true), together with their
            // file streams.
            IEnumerable<QSExtension> extensions = Array.Empty<QSExtension>();
            if (loadExtensions)
            {
                extensions = LoadExtensions(true, server).Select(x => x);
            }



            var sheets = LoadSheets();

            // Extensions is a deferred LINQ projection, so ToQrsExtension runs each time the
            // sequence is enumerated rather than here.
            return new QSApp
            {
                Properties = props,
                LocalProperties = localProps,
                Script = script,
                SheetAndWidgets = sheets,
                Variables = variables,
                Dimensions = dimensions,
                Measures = measures,
                MasterObjects = masterObjects,
                GenericObjects = genericObjects,
                Extensions = extensions.Select(x => x.ToQrsExtension()),
                Stories = stories,
                Snapshots = snapshots,
                LibraryContent = libraryContents,
                Selections = selections,
                Bookmarks = bookmarks
            };
        }

        /// <summary>
        /// Runs only when both CustomProperties and Tags folders exist. Their entries become
        /// property entries for this server, are appended to props and saved to App, appended to
        /// the local set as well, and then both folders are deleted so the move happens once. With
        /// only one of the folders present nothing changes.
        /// </summary>
        private void AddQSProperties(QSAppProperties props, QSAppProperties localProps, string server)
        {
            string customPropertiesPath = _rootPath.Cd("CustomProperties");
            string tagsPath = _rootPath.Cd("Tags");

            if (Directory.Exists(customPropertiesPath) && Directory.Exists(tagsPath))
            {
                var customProperties = LoadAppCustomProperties();
                var tags = LoadTags();
                var propsToAdd = QrsExtensionFull.ToProperties(tags?.Select(x => x.ToTag(server)), customProperties, server).ToList();
                props.Properties.AddRange(propsToAdd);
                SaveProperties(props);
                localProps?.Properties?.AddRange(propsToAdd);
                Directory.Delete(customPropertiesPath, true);
                Directory.Delete(tagsPath, true);
            }
        }

        /// <summary>
        /// Reads one QopsCustomProperty per subfolder of CustomProperties from the first file with
        /// the project's extension; subfolders without one are logged and skipped. Placeholders are
        /// not applied, and a missing folder gives an empty list.
        /// </summary>
        public virtual IEnumerable<QopsCustomProperty> LoadAppCustomProperties()
        {
            var customPropertiesDir = _rootPath.Cd("CustomProperties");
            var customProperties = new List<QopsCustomProperty>();

            if (!Directory.Exists(customPropertiesDir))
            {
                return customProperties;
            }

            var customPropertiesPaths = Directory.GetDirectories(customPropertiesDir, "*", SearchOption.TopDirectoryOnly);

            foreach (var customPropertyDir in customPropertiesPaths)
            {
                var qsCustomProperty = Directory.GetFiles(customPropertyDir, $"*{FileExtension}", SearchOption.TopDirectoryOnly).FirstOrDefault();

                if (qsCustomProperty == null)
                {
                    _logger.LogInformation($"Missing custom property file: {customPropertyDir}");
                    continue;
                }
                var qsCustomPropertyObj = _serializationService.Deserialize<QopsCustomProperty>(File.ReadAllText(qsCustomProperty));
                customProperties.Add(qsCustomPropertyObj);
            }
            return customProperties;
        }
        /// <summary>
        /// Same folder walk as LoadAppCustomProperties, but reads a QrsCustomProperty from the
        /// first file of any extension in each subfolder.
        /// </summary>
        public virtual IEnumerable<QrsCustomProperty> LoadCustomProperties()
        {
            var customPropertiesDir = _rootPath.Cd("CustomProperties/");
            var customProperties = new List<QrsCustomProperty>();

            if (!Directory.Exists(customPropertiesDir))
            {
                return customProperties;
            }

            var customPropertiesPaths = Directory.GetDirectories(customPropertiesDir, "*", SearchOption.TopDirectoryOnly);

            foreach (var customPropertyDir in customPropertiesPaths)
            {
                var qsCustomProperty = Directory.GetFiles(customPropertyDir, "*", SearchOption.TopDirectoryOnly).FirstOrDefault();

                if (qsCustomProperty == null)
                {
                    _logger.LogInformation($"Missing custom property file: {customPropertyDir}");
                    continue;
                }
                var qsCustomPropertyString = File.ReadAllText(qsCustomProperty);
                var qsCustomPropertyObj = _serializationService.Deserialize<QrsCustomProperty>(qsCustomPropertyString);
                customProperties.Add(qsCustomPropertyObj);
            }
            return customProperties;
        }

        /// <summary>
        /// Each DataConnections subfolder yields one connection from its first file, with
        /// placeholders applied. JSON without a top-level Properties key is read directly as the
        /// server shape; anything else, including all YAML, is read as the project shape and
        /// converted.
        /// </summary>
        public virtual IEnumerable<QrsDataConnectionFull> LoadDataConnections()
        {
            var connectionsDir = _rootPath.Cd("DataConnections");
            var connections = new List<QrsDataConnectionFull>();

            if (!Directory.Exists(connectionsDir))
            {
                return connections;
            }

            var connectionPaths = Directory.GetDirectories(connectionsDir, "*", SearchOption.TopDirectoryOnly);

            foreach (var connectionDir in connectionPaths)
            {
                var qsConnectionFile = Directory.GetFiles(connectionDir, "*", SearchOption.TopDirectoryOnly).FirstOrDefault();

                if (qsConnectionFile == null)
                {
                    _logger.LogInformation($"Missing data connection file: {connectionDir}");
                    continue;
                }
                var qsConnectionJson = ReadAndReplace(qsConnectionFile);

                QrsDataConnectionFull qsConnectionObj;
                if (IsLegacyStructure(qsConnectionJson, _serializationService))
                {
                    qsConnectionObj = _serializationService.Deserialize<QrsDataConnectionFull>(qsConnectionJson);
                }
                else
                {
                    var qopsCon = _serializationService.Deserialize<DataConnection>(qsConnectionJson);
                    qsConnectionObj = qopsCon.ToQrsDataConnection();
                }

                connections.Add(qsConnectionObj);
            }
            return connections;
        }

        /// <summary>
        /// Each Dimensions/&lt;id&gt;/dimension file becomes one QsDimension; folders without that
        /// file are skipped silently. A path outside the requested list still yields an entry
        /// holding only the folder name as Id and ShouldProcess false, so callers can tell skipped
        /// items from absent ones.
        /// </summary>
        public virtual IEnumerable<QsDimension> LoadDimensions()
        {
            var dimensionsSubPath = _rootPath.Cd("Dimensions");
            var dimensions = new List<QsDimension>();

            if (!Directory.Exists(dimensionsSubPath))
            {
                return dimensions;
            }

            // Keeps the last path segment: "C:\prj\Dimensions\abc" becomes "C:/prj/Dimensions/abc"
            // and then "abc".
            IEnumerable<string> dimensionFolderNames = Directory.GetDirectories(dimensionsSubPath, "*", SearchOption.TopDirectoryOnly)
                .Select(x => x.Replace('\\', '/').Trim('/').Split("/".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).Reverse().FirstOrDefault());

            foreach (var dimensionFolderName in dimensionFolderNames)
            {
                _logger.LogDebug("Reading dimensions " + dimensionFolderName);
                var dimensionFolder = dimensionFolderName.Trim('.', '\\', '/');
                var dimensionStringPath = dimensionsSubPath.Cd(dimensionFolder).Cd("dimension" + FileExtension);
                if (File.Exists(dimensionStringPath))
                {
                    if (!ShouldLoadFile(dimensionStringPath))
                    {
                        dimensions.Add(new QsDimension
                        {
                            Id = new DirectoryInfo(dimensionStringPath).Parent.Name,
                            ShouldProcess = false
                        });
                        continue;
                    }
                    string dimensionString = ReadAndReplace(dimensionStringPath);

                    QsDimension dimension = _serializationService.Deserialize<QsDimension>(dimensionString);
                    dimensions.Add(dimension);
                    _logger.LogDebug("Finished reading dimensions " + dimensionFolderName);
                }
            }
            return dimensions;
        }

        /// <summary>
        /// Writes "&lt;name&gt;.local" plus the project extension into extensionsPath, replacing
        /// any existing local file.
        /// </summary>
        public void SaveExtensionLocalJson(QlikSenseExtension extension, string extensionsPath, string name)
        {
            var json = _serializationService.Serialize(extension);
            var localPath = Path.Combine(extensionsPath, name + ".local" + _serializationService.FileExtension);
            WriteWithRetries(localPath, json, _eolStyle);
        }

        /// <summary>
        /// workWithApp picks the layout. True: each Extensions/&lt;dir&gt; holds &lt;dir&gt; and
        /// &lt;dir&gt;.local property files, the folder filter applies, and extension files sit
        /// under &lt;dir&gt;/&lt;Name&gt;. False: property files sit beside the folders as
        /// Extensions/&lt;dir&gt; files and extension files under Extensions/&lt;Name&gt;. Name
        /// comes from the properties, not the folder. loadOnlyProps leaves References null, so no
        /// file streams are opened.
        /// </summary>
        public List<QSExtension> LoadExtensions(bool workWithApp, string server, bool loadOnlyProps = false)
        {
            var extensionsSubPath = _rootPath.Cd("Extensions");
            var extensions = new List<QSExtension>();

            if (!Directory.Exists(extensionsSubPath))
            {
                return extensions;
            }

            IEnumerable<string> dirs = Directory.GetDirectories(extensionsSubPath, "*", SearchOption.TopDirectoryOnly).Select(x => x.Replace('\\', '/'));

            string extensionsDir;
            foreach (var ext in dirs)
            {
                string localPath;
                string propsPath;
                string lastFolder = new DirectoryInfo(ext).Name;
                if (workWithApp)
                {
                    if (!ShouldLoadFolder(ext))
                    {
                        continue;
                    }

                    propsPath = ext.Cd(lastFolder + _serializationService.FileExtension);
                    localPath = ext.Cd(lastFolder + ".local" + _serializationService.FileExtension);
                }
                else
                {
                    propsPath = extensionsSubPath.Cd(lastFolder + FileExtension);
                    localPath = extensionsSubPath.Cd(lastFolder + ".local" + FileExtension);
                }

                // When the file is not in the project format, the other format is tried (.json and
                // .yaml swap) and the local path swaps with it; with neither present the extension
                // is logged and skipped.
                if (!File.Exists(propsPath))
                {
                    if (!File.Exists(ChangeFileExtension(propsPath)))
                    {
                        _logger.LogInformation("Missing extension file: " + propsPath);
                        continue;
                    }
                    propsPath = ChangeFileExtension(propsPath);
                    if(!string.IsNullOrEmpty(localPath))
                    {
                        localPath = ChangeFileExtension(localPath); 
                    }
                }

                // Placeholders are not applied to extension property files.
                string extString = File.ReadAllText(propsPath);
                var extFull = DeserializeExtension(extString, server);

                // A missing local file leaves LocalProperties null.
                QlikSenseExtension extensionLocal = null;
                if (File.Exists(localPath))
                {
                    extensionLocal = _serializationService.Deserialize<QlikSenseExtension>(File.ReadAllText(localPath));
                }

                if (workWithApp)
                {
                    extensionsDir = ext;
                }
                else
                {
                    extensionsDir = extensionsSubPath;
                }

                extensions.Add(new QSExtension
                {
                    LocalProperties = extensionLocal,
                    Properties = extFull,
                    References = loadOnlyProps ? null : GetExtensionReferences(extensionsDir.Cd(extFull.Name))
                });
            }

            return extensions;
        }

        /// <summary>
        /// Swaps the format anywhere in the path string: in a JSON project
        /// "Extensions/ext/ext.json" becomes "Extensions/ext/ext.yaml", and in a YAML project
        /// ".yaml" becomes ".json".
        /// </summary>
        public string ChangeFileExtension(string path)
        {
            if (FileExtension == ".json")
            {
                return path.Replace(".json", ".yaml");
            }
            else
            {
                return path.Replace(".yaml", ".json");
            }
        }

        /// <summary>
        /// Text that isn't JSON is read as YAML. JSON without a top-level Properties key is the
        /// server shape and is converted for this server. JSON with it is read as the current
        /// shape, and any exception there falls back to the older Sense shape.
        /// </summary>
        private QlikSenseExtension DeserializeExtension(string extString, string server)
        {
            if (!IsJson(extString))
            {
                return _serializationService.DeserializeYaml<QlikSenseExtension>(extString);
            }
            else
            {
                if (IsLegacyStructure(extString, _serializationService))
                {
                    return _serializationService.DeserializeJson<QrsExtensionFull>(extString).ToSenseExtension(server);
                }
                else
                {
                    try
                    {
                        return _serializationService.DeserializeJson<QlikSenseExtension>(extString);
                    }
                    catch
                    {
                        return _serializationService.DeserializeJson<LegacyQlikSenseExtension>(extString).ToQlikSenseExtension();
                    }
                }
            }
        }

        /// <summary>
        /// Lists every file under the extension folder and wraps each in an open read stream with
        /// the path "/extensions/" plus its relative path, so ".../myext/js/a.js" gives
        /// "/extensions/js/a.js". The streams stay open for whoever consumes the references. A
        /// CustomProperties subfolder found inside is deleted from disk and its files are not
        /// referenced.
        /// </summary>
        private ExtensionReference[] GetExtensionReferences(string extensionsDir)
        {
            _logger.LogDebug("extensionsDir: " + extensionsDir);

            var references = new List<ExtensionReference>();

            foreach (var extensionFile in GetAllFilePaths(extensionsDir))
            {
                // The leading separator is trimmed, so the "CustomProperties" check works with
                // either separator.
                var relativePath = extensionFile.Replace(extensionsDir, "").TrimStart('\\', '/');
                _logger.LogDebug(relativePath);

                if (relativePath.StartsWith("CustomProperties"))
                {
                    Directory.Delete(Path.Combine(extensionsDir, "CustomProperties"), true);
                    continue;
                }

                references.Add(new ExtensionReference
                {
                    Content = new ExtensionStream(File.OpenRead(extensionFile), Path.GetExtension(extensionFile)),
                    Path = "/extensions/" + extensionFile.Replace(extensionsDir, "").TrimStart('\\', '/')
                });
            }

            return references.ToArray();
        }

        /// <summary>
        /// Depth-first: a folder's own files come before those of its subfolders.
        /// </summary>
        private static List<string> GetAllFilePaths(string directory)
        {
            var result  = new List<string>();
            foreach (var f in Directory.GetFiles(directory))
            {
                result.Add(f);
            }
            foreach (var d in Directory.GetDirectories(directory))
            {
                result.AddRange(GetAllFilePaths(d));
            }
            return result;
        }

        /// <summary>
        /// Reads GenericObjects/&lt;id&gt;/genericObject files and recurses into each loaded
        /// object's folder for its children, so nesting on disk mirrors ChildrenFull. Objects
        /// outside the requested list become Id-only stubs, and their children are not read.
        /// </summary>
        protected virtual List<QsGenericObject> LoadGenericObjects(string path = null)
        {
            var genericObjectsSubPath = path ?? _rootPath.Cd("GenericObjects");
            var genericObjects = new List<QsGenericObject>();

            if (!Directory.Exists(genericObjectsSubPath))
            {
                return genericObjects;
            }

            IEnumerable<string> genericObjectFolders = Directory.GetDirectories(genericObjectsSubPath, "*", SearchOption.TopDirectoryOnly)
                .Select(x => x.Replace('\\', '/').Trim('/').Split("/".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).Reverse().FirstOrDefault());

            foreach (var genericObjectFolder in genericObjectFolders)
            {
                _logger.LogDebug("Reading generic object " + genericObjectFolder);
                var folder = genericObjectFolder.Trim('.', '\\', '/');
                var genericObjectStringPath = genericObjectsSubPath.Cd(folder).Cd("genericObject" + FileExtension);
                if (File.Exists(genericObjectStringPath))
                {
                    if (!ShouldLoadFile(genericObjectStringPath))
                    {
                        genericObjects.Add(new QsGenericObject
                        {
                            Id = new DirectoryInfo(genericObjectStringPath).Parent.Name,
                            ShouldProcess = false
                        });
                        continue;
                    }

                    string genericObjectString = ReadAndReplace(genericObjectStringPath);

                    QsGenericObject genericObject = _serializationService.Deserialize<QsGenericObject>(genericObjectString);
                    genericObject.ChildrenFull = LoadGenericObjects(genericObjectsSubPath.Cd(folder));
                    genericObjects.Add(genericObject);
                    _logger.LogDebug("Finished reading generic object " + genericObjectFolder);
                }
            }
            return genericObjects;
        }

        /// <summary>
        /// Entries are appended to the list after the helper is built over it. Name is the path
        /// below the location folder with its leading separator, e.g. "\img\a.png", and Location is
        /// the folder name, such as "_self"; LoadQlikSenseLibraryContent trims both back. .gitkeep
        /// files and files outside the requested list are left out, not stubbed.
        /// </summary>
        public IQsLibraryContentHelper LoadLibraryContents()
        {
            var contentLibrarySubPath = _rootPath.Cd("LibraryContent");
            var contentLibraryEntries = new List<QsContentLibraryEntry>();
            IQsLibraryContentHelper libraryContent =  new QsLibraryContentFileHelper(contentLibraryEntries, this);

            if (!Directory.Exists(contentLibrarySubPath))
            {
                return libraryContent;
            }

            var locationPaths = Directory.GetDirectories(contentLibrarySubPath);

            foreach (var locationPath in locationPaths)
            {
                var files = Directory.GetFiles(locationPath, "*", SearchOption.AllDirectories);

                foreach (var file in files)
                {
                    if (Path.GetFileName(file) == ".gitkeep")
                    {
                        continue;
                    }
                    if (ShouldLoadFile(file))
                    {

                        contentLibraryEntries.Add(new QsContentLibraryEntry
                        {
                            Name = file.Replace(locationPath, ""),
                            Location = locationPath.Replace(contentLibrarySubPath, "").TrimStart('\\','/'),
                        });
                    }
                }
            }
            return libraryContent;
        }

        /// <summary>
        /// Reads App from _rootPath; prjPath is only stored on the result. YAML goes straight
        /// through the service. JSON is parsed to a JObject first so an Owner stored as a plain
        /// string can be reshaped, then re-serialized and read with Json.NET directly rather than
        /// through the service.
        /// </summary>
        public virtual QSAppProperties LoadProperties(string prjPath)
        {
            var appPropertiesPath = _rootPath.Cd("App"+FileExtension);
            var appPropertiesText =ReadAndReplace(appPropertiesPath);
            QSAppProperties appProps;
            if (_serializationService.FileExtension.ToLower() == ".yaml")
            {
                appProps = _serializationService.Deserialize<QSAppProperties>(appPropertiesText);
            }
            else
            {
                var jObj = JsonConvert.DeserializeObject<JObject>(appPropertiesText);
                // Owner may be stored as a plain string in older files. It is wrapped into an
                // object with a name so that it fits QSAppProperties. A file without Owner is
                // read as it is.
                if (jObj["Owner"] != null && jObj["Owner"].Values().Count() == 0)
                {
                    var qopsOwner = new QopsOwner { name = jObj["Owner"].ToString() };
                    jObj["Owner"] = JToken.FromObject(qopsOwner);
                }
                var jsonString = JsonConvert.SerializeObject(jObj, Formatting.Indented);
                appProps = JsonConvert.DeserializeObject<QSAppProperties>(jsonString);
            }

            appProps.prjPath = prjPath;
            return appProps;
        }

        /// <summary>
        /// Same as LoadProperties for App.local, including the Owner reshaping. A missing file
        /// returns null before anything is logged.
        /// </summary>
        public virtual QSAppProperties LoadLocalProperties(string prjPath, bool verbose = true)
        {
            var appPropertiesPath = _rootPath.Cd($"App.local{FileExtension}");
            QSAppProperties appProps = null;
            if (!File.Exists(appPropertiesPath))
            {
                return appProps;
            }

            if (verbose)
            {
                _logger.LogInformation("Reading App.local" + FileExtension);
            }

            var appPropertiesText = ReadAndReplace(appPropertiesPath);
            if (_serializationService.FileExtension.ToLower() == ".yaml")
            {
                appProps = _serializationService.Deserialize<QSAppProperties>(appPropertiesText);
            }
            else
            {
                var jObj = JsonConvert.DeserializeObject<JObject>(appPropertiesText);
                if (jObj["Owner"] != null && jObj["Owner"].Values().Count() == 0)
                {
                    var qopsOwner = new QopsOwner { name = jObj["Owner"].ToString() };
                    jObj["Owner"] = JToken.FromObject(qopsOwner);
                }
                var jsonString = JsonConvert.SerializeObject(jObj, Formatting.Indented);
                appProps = JsonConvert.DeserializeObject<QSAppProperties>(jsonString);
            }

            appProps.prjPath = prjPath;
            return appProps;
        }

        /// <summary>
        /// Starts at the MasterObjects folder with no parent.
        /// </summary>
        public virtual IEnumerable<QsMasterObject> LoadMasterObjects()
        {
            return LoadMasterObjects(null, null);
        }

        /// <summary>
        /// Reads MasterObjects/&lt;id&gt;/masterObject files and recurses into each object's
        /// folder. When the parent lists Children, those names replace the folder scan, so children
        /// load in the parent's order and folders it doesn't list are ignored; listed names without
        /// a file are skipped. The parent's ChildrenFull is cleared here, and the caller sets it
        /// from this call's result.
        /// </summary>
        public virtual IEnumerable<QsMasterObject> LoadMasterObjects(string path, QsMasterObject parent = null)
        {
            var masterObjectsSubPath = path ?? _rootPath.Cd("MasterObjects");
            var masterObjects = new List<QsMasterObject>();

            if (!Directory.Exists(masterObjectsSubPath))
            {
                return masterObjects;
            }

            IEnumerable<string> masterObjectFolders = Directory.GetDirectories(masterObjectsSubPath, "*", SearchOption.TopDirectoryOnly)
                .Select(x => x.Replace('\\', '/').Trim('/').Split("/".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).Reverse().FirstOrDefault());

            if (parent != null && parent.Children != null && parent.Children.Any())
            {
                masterObjectFolders = parent.Children;
                parent.ChildrenFull = null;
            }

            foreach (var childFolder in masterObjectFolders)
            {
                _logger.LogDebug("Reading master object " + childFolder);
                var folder = childFolder.Trim('.', '\\', '/');
                var masterObjectStringPath = masterObjectsSubPath.Cd(folder).Cd("masterObject" + FileExtension);
                if (File.Exists(masterObjectStringPath))
                {
                    if (!ShouldLoadFile(masterObjectStringPath))
                    {
                        masterObjects.Add(new QsMasterObject
                        {
                            Id = new DirectoryInfo(masterObjectStringPath).Parent.Name,
                            ShouldProcess = false
                        });
                        continue;
                    }

                    string masterObjectString = ReadAndReplace(masterObjectStringPath);

                    QsMasterObject masterObject = _serializationService.Deserialize<QsMasterObject>(masterObjectString);
                    masterObject.ChildrenFull = LoadMasterObjects(masterObjectsSubPath.Cd(folder), masterObject);
                    masterObjects.Add(masterObject);
                    _logger.LogDebug("Finished reading master object " + childFolder);
                }
            }
            return masterObjects;
        }

        /// <summary>
        /// Same walk as LoadDimensions, but each measure has its own try, so a failing file is
        /// logged as an error and the rest still load.
        /// </summary>
        public virtual IEnumerable<QsMeasure> LoadMeasures()
        {
            var measuresSubPath = _rootPath.Cd("Measures");
            var measures = new List<QsMeasure>();


            if (!Directory.Exists(measuresSubPath))
            {
                return measures;
            }

            IEnumerable<string> measureFolders = Directory.GetDirectories(measuresSubPath, "*", SearchOption.TopDirectoryOnly)
                .Select(x => x.Replace('\\', '/').Trim('/').Split("/".ToCharArray(), StringSplitOptions.RemoveEmptyEntries).Reverse().FirstOrDefault());

            foreach (var measureFolder in measureFolders)
            {
                try
                {
                    _logger.LogDebug("Reading Measure " + measureFolder);
                    var folder = measureFolder.Trim('.', '\\', '/');
                    var measureStringPath = measuresSubPath.Cd(folder).Cd("measure" + FileExtension);
                    if (!File.Exists(measureStringPath))
                    {
                        continue;
                    }

                    if (!ShouldLoadFile(measureStringPath))
                    {
                        measures.Add(new QsMeasure
                        {
                            Id = new DirectoryInfo(measureStringPath).Parent.Name,
                            ShouldProcess = false
                        });
                        continue;
                    }

                    string measureString = ReadAndReplace(measureStringPath);

                    QsMeasure measure = _serializationService.Deserialize<QsMeasure>(measureString);
                    measures.Add(measure);
                    _logger.LogDebug("Finished reading Measure " + measureFolder);
                }
                catch (Exception ex)
                {
                    _logger.LogError("Error reading Measure " + measureFolder + ": " + ex.Message);
                }
            }
            return measures;
        }

        /// <summary>
        /// folder lets CleanBookmarks read the real project's Bookmarks instead of _rootPath. A
        /// published bookmark is returned in full only with allBookmarks; otherwise it becomes an
        /// Id-only stub with ShouldProcess false, so by default unpublished ones are the only full
        /// entries. Read errors are logged at debug level and that bookmark is dropped.
        /// </summary>
        public virtual List<QSBookmark> LoadBookmarks(bool allBookmarks, string folder = null)
        {
            var bookmarksSubPath = folder ?? _rootPath.Cd("Bookmarks");
            var bookmarks = new List<QSBookmark>();


            if (!Directory.Exists(bookmarksSubPath))
            {
                return bookmarks;
            }

            IEnumerable<string> bookmarkFolders = Directory.GetDirectories(bookmarksSubPath, "*", SearchOption.TopDirectoryOnly)
                .Select(x => new DirectoryInfo(x).Name);

            foreach (var bookmarkFolder in bookmarkFolders)
            {
                try
                {
                    _logger.LogDebug("Reading Bookmark " + bookmarkFolder);
                    var bookmarkFolderName = bookmarkFolder.Trim('.', '\\', '/');
                    var bookmarkStringPath = bookmarksSubPath.Cd(bookmarkFolderName).Cd("bookmark" + FileExtension);
                    if (!File.Exists(bookmarkStringPath))
                    {
                        continue;
                    }

                    if (!ShouldLoadFile(bookmarkStringPath))
                    {
                        bookmarks.Add(new QSBookmark
                        {
                            Id = new DirectoryInfo(bookmarkStringPath).Parent.Name,
                            ShouldProcess = false
                        });
                        continue;
                    }

                    string bookmarkString = ReadAndReplace(bookmarkStringPath);

                    QSBookmark bookmark = _serializationService.Deserialize<QSBookmark>(bookmarkString);
                    if (!bookmark.Published || allBookmarks)
                    {
                        bookmarks.Add(bookmark);
                    }
                    else
                    {
                        bookmarks.Add(new QSBookmark
                        {
                            Id = bookmark.Id,
                            ShouldProcess = false
                        });
                    }
                    _logger.LogDebug("Finished reading Bookmark " + bookmarkFolder);
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex);
                }
            }
            return bookmarks;
        }

        /// <summary>
        /// With the "*" entry every file loads. Otherwise the file's full path must start with one
        /// of the entries, so the entry "C:\prj\Measures" selects
        /// "C:\prj\Measures\m1\measure.json". The test is a plain StartsWith, so entries must be
        /// full paths in the form DirectoryInfo.FullName returns.
        /// </summary>
        public bool ShouldLoadFile(string path)
        {
            if (_filesForLoading.Any(x => x == "*"))
            {
                return true;
            }
            path = new DirectoryInfo(path).FullName;

            return _filesForLoading.Any(path.StartsWith);
        }

        /// <summary>
        /// The reverse test of ShouldLoadFile: a folder loads when some entry starts with its full
        /// path, that is, the folder is a requested path or one of its ancestors.
        /// "C:\prj\Sheets\s1" is kept for the entry "C:\prj\Sheets\s1\Widgets\w1\widget.json".
        /// </summary>
        public bool ShouldLoadFolder(string path)
        {
            if (_filesForLoading.Any(x => x == "*"))
            {
                return true;
            }
            path = new DirectoryInfo(path).FullName;

            return _filesForLoading.Any(x => x.StartsWith(path));
        }

        /// <summary>
        /// Resolves LibraryContent/&lt;location&gt;/&lt;name&gt; after trimming slashes from both
        /// parts, so the Name and Location produced by LoadLibraryContents map back to the file.
        /// Returns an open read stream that the caller must dispose, or null when the file is
        /// missing.
        /// </summary>
        public Stream LoadQlikSenseLibraryContent(string name, string location)
        {
            var contentLibrarySubPath = _rootPath.Cd("LibraryContent");
            var path = Path.Combine(contentLibrarySubPath, location.Replace("\\", "/").Trim('/'), name.Replace("\\", "/").Trim('/'));
            _logger.LogDebug("Checking library content at location: " + path);

            if (!File.Exists(path))
            {
                _logger.LogError("Could find library content on path: " + location + name);

                return null;
            }

            return File.OpenRead(path);
        }

        /// <summary>
        /// Same pattern as LoadDataConnections for ReloadTasks: first file of each subfolder,
        /// placeholders applied, legacy JSON read as the server shape and anything else read as the
        /// project shape and converted.
        /// </summary>
        public virtual IEnumerable<QrsReloadTaskFull> LoadReloadTasks()
        {
            var reloadTasksDir = _rootPath.Cd("ReloadTasks");
            var reloadTasks = new List<QrsReloadTaskFull>();

            if (!Directory.Exists(reloadTasksDir))
            {
                return reloadTasks;
            }

            var reloadTaskPaths = Directory.GetDirectories(reloadTasksDir, "*", SearchOption.TopDirectoryOnly);

            foreach (var reloadTaskDir in reloadTaskPaths)
            {
                var reloadTaskFile = Directory.GetFiles(reloadTaskDir, "*", SearchOption.TopDirectoryOnly).FirstOrDefault();

                if (reloadTaskFile == null)
                {
                    _logger.LogInformation($"Missing reload task file: {reloadTaskDir}");
                    continue;
                }
                var reloadTaskText = ReadAndReplace(reloadTaskFile);

                QrsReloadTaskFull reloadTask;
                if (IsLegacyStructure(reloadTaskText, _serializationService))
                {
                    reloadTask = _serializationService.Deserialize<QrsReloadTaskFull>(reloadTaskText);
                }
                else
                {
                    var qopsReloadTask = _serializationService.Deserialize<ReloadTask>(reloadTaskText);
                    reloadTask = qopsReloadTask.ToQrsReloadTask();
                }

                reloadTasks.Add(reloadTask);
            }
            return reloadTasks;
        }

        /// <summary>
        /// Creates the Selections folder even though it only reads; a missing selections file gives
        /// an empty array.
        /// </summary>
        public IEnumerable<OneAndOnlyOneSelections> LoadSelections()
        {
            var selectionsDir = _rootPath.Cd("Selections");
            Directory.CreateDirectory(selectionsDir);
            var selectionsPath = Path.Combine(selectionsDir, "selections" + FileExtension);

            if (!File.Exists(selectionsPath))
            {
                return Array.Empty<OneAndOnlyOneSelections>();
            }
            var selectionsText = ReadAndReplace(selectionsPath);
            return _serializationService.Deserialize<IEnumerable<OneAndOnlyOneSelections>>(selectionsText);
        }

        /// <summary>
        /// Every subfolder of Sheets must hold a sheet file, or ReadAndReplace throws. Widgets load
        /// from its Widgets folder. A sheet outside the requested paths is still read in full with
        /// its widgets and only flagged ShouldProcess false.
        /// </summary>
        public virtual IEnumerable<QSSheetAndWidgets> LoadSheets()
        {
            var sheetsSubPath = _rootPath.Cd("Sheets");
            var sheets = new List<QSSheetAndWidgets>();


            if (Directory.Exists(sheetsSubPath))
            {

                var dirs = Directory.GetDirectories(sheetsSubPath, "*", SearchOption.TopDirectoryOnly);

                foreach (var dir in dirs)
                {
                    var sheetStringPath = Path.Combine(dir, $"sheet{FileExtension}");

                    _logger.LogDebug("Reading sheet " + Path.GetFileName(dir));

                    var sheetString = ReadAndReplace(sheetStringPath);

                    QSSheetAndWidgets sheet = _serializationService.Deserialize<QSSheetAndWidgets>(sheetString);
                    var widgetsDir = dir.Cd("Widgets");
                    var widgets = LoadQsWidgets(widgetsDir, _logger);
                    sheet.Widgets = widgets;
                    if (!ShouldLoadFolder(dir))
                    {
                        sheet.ShouldProcess = false;
                    }
                    sheets.Add(sheet);
                    _logger.LogDebug("Finished reading sheet " + Path.GetFileName(dir));
                }
            }
            return sheets;
        }

        /// <summary>
        /// Reads the top-level snapshot files and ignores files with other extensions. A stub's Id
        /// is the file name without the extension, so "abc.json" gives "abc".
        /// </summary>
        public IEnumerable<QsSnapshot> LoadSnapshots()
        {
            var snapshotsSubPath = _rootPath.Cd("Snapshots");
            var snapshots = new List<QsSnapshot>();
            if (!Directory.Exists(snapshotsSubPath))
            {
                return snapshots;
            }

            IEnumerable<string> snapshotFiles = Directory.GetFiles(snapshotsSubPath, "*", SearchOption.TopDirectoryOnly);

            foreach (var snapshotFile in snapshotFiles)
            {
                // The name is lower-cased before the test, so "ABC.JSON" passes when FileExtension
                // is ".json".
                if (!snapshotFile.ToLower().EndsWith(FileExtension))
                {
                    continue;
                }

                if (!ShouldLoadFile(snapshotFile))
                {
                    snapshots.Add(new QsSnapshot
                    {
                        Id = new DirectoryInfo(snapshotFile).Name.Replace(FileExtension, ""),
                        ShouldProcess = false
                    });
                    continue;
                }
                _logger.LogDebug("Reading snapshot " + snapshotFile);
                string snapshotString = ReadAndReplace(snapshotFile);

                QsSnapshot snapshot = _serializationService.Deserialize<QsSnapshot>(snapshotString);
                snapshots.Add(snapshot);
                _logger.LogDebug("Finished reading snapshot " + snapshotFile);
            }

            return snapshots;
        }

        /// <summary>
        /// Like LoadSnapshots, but files ending in "-data" plus the extension, such as
        /// "s1-data.json", are skipped.
        /// </summary>
        public virtual IEnumerable<QsStory> LoadStories()
        {
            var storiesSubPath = _rootPath.Cd("Stories");
            var stories = new List<QsStory>();
            if (!Directory.Exists(storiesSubPath))
            {
                return stories;
            }

            IEnumerable<string> storyFiles = Directory.GetFiles(storiesSubPath, "*", SearchOption.TopDirectoryOnly);

            foreach (var storyFile in storyFiles)
            {
                if (!storyFile.ToLower().EndsWith(FileExtension))
                {
                    continue;
                }
                if (storyFile.ToLower().EndsWith("-data" + FileExtension))
                {
                    continue;
                }
                if (!ShouldLoadFile(storyFile))
                {
                    stories.Add(new QsStory
                    {
                        Id = new DirectoryInfo(storyFile).Name.Replace(FileExtension, ""),
                        ShouldProcess = false
                    });
                    continue;
                }
                _logger.LogDebug("Reading story " + storyFile);
                string storyString = ReadAndReplace(storyFile);

                QsStory story = _serializationService.Deserialize<QsStory>(storyString);
                stories.Add(story);
                _logger.LogDebug("Finished reading story " + storyFile);
            }

            return stories;
        }

        /// <summary>
        /// One tag per Tags subfolder from its first file of any extension; placeholders are not
        /// applied.
        /// </summary>
        public virtual IEnumerable<QlikSenseTag> LoadTags()
        {
            var tagDir = _rootPath.Cd("Tags");
            var tags = new List<QlikSenseTag>();

            if (!Directory.Exists(tagDir))
            {
                return tags;
            }

            var tagPaths = Directory.GetDirectories(tagDir, "*", SearchOption.TopDirectoryOnly);

            foreach (var qsTagDir in tagPaths)
            {
                var qsTag = Directory.GetFiles(qsTagDir, "*", SearchOption.TopDirectoryOnly).FirstOrDefault();

                if (qsTag == null)
                {
                    _logger.LogInformation($"Missing tag file: {qsTagDir}");
                    continue;
                }
                _logger.LogDebug("Reading tag " + qsTagDir);
                var qsTagObj = _serializationService.Deserialize<QlikSenseTag>(File.ReadAllText(qsTag));
                tags.Add(qsTagObj);
                _logger.LogDebug("Finished reading tag " + qsTagDir);
            }
            return tags;
        }

        /// <summary>
        /// One variable per top-level file in Variables. Stubs take the file name, which
        /// SaveVariables built with GetSafeFilename, so a variable saved as "v/1" comes back as the
        /// stub name "v_1".
        /// </summary>
        public virtual IEnumerable<QSVariable> LoadVariables()
        {
            var variablesSubPath = _rootPath.Cd("Variables");
            var variables = new List<QSVariable>();

            if (Directory.Exists(variablesSubPath))
            {

                var files = Directory.GetFiles(variablesSubPath, $"*{FileExtension}", SearchOption.TopDirectoryOnly);

                foreach (var file in files)
                {
                    if (!ShouldLoadFile(file))
                    {
                        variables.Add(new QSVariable
                        {
                            Name = new DirectoryInfo(file).Name.Replace(FileExtension, ""),
                            ShouldProcess = false
                        });
                        continue;
                    }
                    _logger.LogDebug("Reading variable " + file);
                    string variableString = ReadAndReplace(file);

                    QSVariable variable = _serializationService.Deserialize<QSVariable>(variableString);
                    variables.Add(variable);
                    _logger.LogDebug("Finished reading variable " + file);
                }
            }
            return variables;
        }


        /// <summary>
        /// Works only in the flat layout: the Extensions/&lt;old&gt; file and the
        /// Extensions/&lt;old&gt; folder must both exist, and the file's name field must equal
        /// oldName. The property file, .qext and wbfolder.wbl are rewritten at their old paths
        /// first; RenameExtensionFiles moves files and the folder last, since the earlier steps
        /// look files up by the old name.
        /// </summary>
        public virtual bool RenameExtension(string oldName, string newName, string currentServer)
        {
            var extSubDir = _rootPath.Cd("Extensions");
            if (File.Exists(extSubDir.Cd(oldName + FileExtension)) && Directory.Exists(extSubDir.Cd(oldName)))
            {
                string extension = File.ReadAllText(extSubDir.Cd(oldName + FileExtension));
                var obj = _serializationService.Deserialize<Dictionary<string, object>>(extension);
                // The file must have a "name" key, or the dictionary indexer throws.
                var objName = obj["name"].ToString();
                if (objName == oldName)
                {
                    ChangeExtensionJsonFile(oldName, newName, extSubDir, currentServer);
                    string qext = extSubDir.Cd(oldName).Cd(oldName + ".qext");
                    ChangeExtensionQextFile(oldName, newName, qext);

                    ChangeWblFile(oldName, newName, extSubDir);

                    RenameExtensionFiles(oldName, newName, extSubDir);
                }
                else
                {
                    _logger.LogInformation("Can`t find extension with name " + oldName +
                        ". Maybe you meant '" + objName + "'?");
                    return false;
                }
            }
            else
            {
                _logger.LogInformation("Can`t find extension with name " + oldName);
                return false;
            }

            _logger.LogInformation("Extension has been successfully renamed");
            return true;
        }

        public virtual void Save(QSApp app, bool isAppFromWork, string server, bool includeBookmarks, bool allBookmarks, bool skipExtensions = false)
        {
            // Save writes the whole tree into a per-user temp folder first, then wipes the project
            // folder and copies the temp tree over it. _rootPath is switched to the temp path until
            // the copy is done, and AppFolderPath keeps the real target, so SaveSheets can read
            // the previous sheet files from it.
            AppFolderPath = _rootPath;
            // For example C:/prj/MyApp stages into <temp>/QOps_<user>/MyApp; a staging folder
            // already there from an earlier run is removed first.
            _rootPath = TempFolderPath.Cd(Path.GetFileName(_rootPath));
            if (Directory.Exists(_rootPath))
            {
                try
                {
                    Directory.Delete(_rootPath, true);
                }
                catch (Exception ex)
                {
                    if (ex.Message == "The directory is not empty")
                        throw new Exception("Cannot delete existing folder because it`s open in explorer.");
                    throw;
                }
            }

            var scriptFilePath = _rootPath.Cd("Script.qvs");

            Directory.CreateDirectory(_rootPath);
            WriteWithRetries(scriptFilePath, app.Script ?? "", _eolStyle);
            _logger.LogInformation(" Written script");
            SaveProperties(app.Properties);
            SaveLocalProperties(app.LocalProperties);
            SaveVariables(app.Variables);
            SaveDimensions(app.Dimensions);
            SaveMeasures(app.Measures);
            SaveSelections(app.Selections);
            SaveBookmarks(app.Bookmarks);
            SaveMasterObjects(app.MasterObjects);
            SaveGenericObjects(app.GenericObjects);
            SaveStories(app.Stories);
            SaveExtensions(app.Extensions, true, server);
            SaveSheets(app.SheetAndWidgets, isAppFromWork);
            SaveSnapshots(app.Snapshots);
            SaveLibraryContent(app.LibraryContent);
            // After all parts are written, empty folders get a .gitkeep so they survive in git.
            CreateGitKeepsInEmptyDirs(_rootPath);
            // CleanBookmarks runs on the real folder before CleanDirectory, which always keeps
            // Bookmarks, so the staged bookmark folders are then copied over whatever bookmarks
            // remain.
            CleanBookmarks(AppFolderPath, allBookmarks, includeBookmarks);
            // With skipExtensions the real Extensions folder is kept, so extension folders not
            // written by this save stay on disk.
            CleanDirectory(AppFolderPath, skipExtensions);
            // The copy overwrites files of the same name and leaves all others, so anything still
            // in Bookmarks or a kept Extensions folder remains next to the staged files.
            CopyFilesRecursively(new DirectoryInfo(_rootPath), new DirectoryInfo(AppFolderPath));
            Directory.Delete(_rootPath, true);
            _rootPath = AppFolderPath;
        }

        /// <summary>
        /// Set by Save to the real project folder; SaveSheets reads the previous sheet files from
        /// it.
        /// </summary>
        private string AppFolderPath { get; set; }

        /// <summary>
        /// With allBookmarks, the whole Bookmarks folder is removed because the new set replaces it.
        /// With includeBookmarks, only unpublished bookmarks are removed, so published ones stay on
        /// disk. With neither flag, the folder is left untouched.
        /// </summary>
        private void CleanBookmarks(string appFolder, bool allBookmarks, bool includeBookmarks)
        {
            var bookmarkDir = appFolder.Cd("Bookmarks");
            if (!Directory.Exists(bookmarkDir))
            {
                return;
            }

            if (allBookmarks)
            {
                Directory.Delete(bookmarkDir, true);
                return;
            }

            if (!includeBookmarks)
            {
                return;
            }

            // Reading with allBookmarks true gets every bookmark in full, so Published is known
            // for each.
            var bookmarks = LoadBookmarks(true, bookmarkDir);

            if (!bookmarks.Any())
            {
                return;
            }

            foreach (var item in bookmarks.Where(x => !x.Published))
            {
                // Folders are named by bookmark Id, as SaveBookmarks writes them.
                Directory.Delete(bookmarkDir.Cd(item.Id), true);
            }
        }

        /// <summary>
        /// Deletes the top-level files and every subfolder of directoryPath except Bookmarks, and
        /// except Extensions when skipExtensions is set. A missing folder is a no-op.
        /// </summary>
        public static void CleanDirectory(string directoryPath, bool skipExtensions)
        {
            if (!Directory.Exists(directoryPath))
            {
                return;
            }

            foreach (string file in Directory.GetFiles(directoryPath))
            {
                File.Delete(file);
            }

            foreach (string subDirPath in Directory.GetDirectories(directoryPath))
            {
                if (new DirectoryInfo(subDirPath).Name == "Bookmarks" ||
                    (new DirectoryInfo(subDirPath).Name == "Extensions" && skipExtensions))
                {
                    continue; // skip
                } 

                try
                {
                    Directory.Delete(subDirPath, true);
                }
                catch (Exception ex)
                {
                    if (ex.Message == "The directory is not empty")
                        throw new Exception("Cannot delete existing folder because it`s open in explorer.");
                    throw;
                }
            }

        }

        /// <summary>
        /// Creates target folders as needed and overwrites files with the same name; files that
        /// exist only in the target are kept.
        /// </summary>
        private static void CopyFilesRecursively(DirectoryInfo source, DirectoryInfo target)
        {
            Directory.CreateDirectory(target.FullName);

            // Copy each file into the new directory.
            foreach (System.IO.FileInfo fi in source.GetFiles())
            {
                fi.CopyTo(Path.Combine(target.FullName, fi.Name), true);
            }

            // Copy each subdirectory using recursion.
            foreach (DirectoryInfo diSourceSubDir in source.GetDirectories())
            {
                DirectoryInfo nextTargetSubDir =
                    target.CreateSubdirectory(diSourceSubDir.Name);
                CopyFilesRecursively(diSourceSubDir, nextTargetSubDir);
            }
        }

        /// <summary>
        /// Each custom property goes to CustomProperties/&lt;value&gt;/&lt;value&gt; plus the
        /// extension, both names passed through GetSafeFilename, so entries with the same value
        /// overwrite one another. The folder is created even for a null list.
        /// </summary>
        public virtual void SaveAppCustomProperties(IEnumerable<QopsCustomProperty> customProperties, string customPropertiesDir = null)
        {
            var customPropertiesSubPath = customPropertiesDir ?? _rootPath.Cd("CustomProperties");

            Directory.CreateDirectory(customPropertiesSubPath);

            if (customProperties == null)
            {
                return;
            }

            foreach (var customProperty in customProperties)
            {
                var customPropertySubPath = Path.Combine(customPropertiesSubPath, GetSafeFilename(customProperty.value));
                Directory.CreateDirectory(customPropertySubPath);

                var customPropertyJsonPath = Path.Combine(customPropertySubPath, GetSafeFilename(customProperty.value + FileExtension));

                WriteWithRetries(customPropertyJsonPath, _serializationService.Serialize(customProperty), _eolStyle);
            }

            _logger.LogInformation(" Written custom properties");
        }

        /// <summary>
        /// Writes one CustomProperties/&lt;Name&gt;/&lt;Name&gt; file per property after deleting
        /// the files already in that folder. Hooks run before and after each item. The first
        /// exception ends the loop, and the returned list holds the Done results so far plus one
        /// Failed.
        /// </summary>
        public virtual List<ExtensionResult> SaveCustomProperties(IEnumerable<QrsCustomProperty> customProperties, HookHelper hookHelper = null)
        {
            var customPropertiesSubPath = _rootPath.Cd("CustomProperties");
            Directory.CreateDirectory(customPropertiesSubPath);

            var result = new List<ExtensionResult>();
            var path = "";

            foreach (var customProp in customProperties)
            {
                try
                {
                    path = customPropertiesSubPath.Cd(customProp.Name);
                    hookHelper?.StartBeforeScriptInLoop(customProp.GetDictionary(path));
                    _logger.LogInformation("Saving custom property " + customProp.Name);
                    Directory.CreateDirectory(path);
                    foreach (string file in Directory.GetFiles(path))
                    {
                        File.Delete(file);
                    }

                    var customPropertyPath = path.Cd(customProp.Name + FileExtension);
                    var json = _serializationService.Serialize(customProp);
                    WriteWithRetries(customPropertyPath, json, _eolStyle);

                    result.Add(customProp.GetActionResult("Done"));
                    hookHelper?.StartAfterScriptInLoop(customProp.GetDictionary(path, "Done"));
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex.Message);
                    _logger.LogDebug(ex);
                    result.Add(customProp.GetActionResult("Failed"));
                    hookHelper?.StartAfterScriptInLoop(customProp.GetDictionary(path, "Failed"));
                    return result;
                }
            }

            _logger.LogInformation(" Written custom properties");

            return result;
        }
        /// <summary>
        /// Per connection, old values are merged before the folder is emptied:
        /// AddPropertiesFromSerialized reads the existing file to keep custom properties and tags
        /// of other servers, and only then are the files deleted and the project-shape file
        /// written. The first failure ends the loop, as in SaveCustomProperties.
        /// </summary>
        internal List<ExtensionResult> SaveDataConnections(IEnumerable<QrsDataConnectionFull> dataConnections, string server, HookHelper hookHelper = null)
        {
            var dataConnectionSubpath = _rootPath.Cd("DataConnections");
            Directory.CreateDirectory(dataConnectionSubpath);
            var result = new List<ExtensionResult>();
            foreach (var con in dataConnections)
            {
                var path = dataConnectionSubpath.Cd(con.Name);
                try
                {
                    hookHelper?.StartBeforeScriptInLoop(con.GetDictionary(path));
                    Directory.CreateDirectory(path);
                    var dataConnectionPath = path.Cd(con.Name + FileExtension);
                    // Must run before the delete below, because it reads the previous file from
                    // disk.
                    AddPropertiesFromSerialized(con, dataConnectionPath, server, _serializationService);
                    var json = _serializationService.Serialize(con.ToQopsDataConnection(server));
                    foreach (string file in Directory.GetFiles(path))
                    {
                        File.Delete(file);
                    }
                    WriteWithRetries(dataConnectionPath, json, _eolStyle);

                    result.Add(con.GetActionResult("Done"));
                    hookHelper?.StartAfterScriptInLoop(con.GetDictionary(path, "Done"));
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex.Message);
                    _logger.LogDebug(ex);
                    result.Add(con.GetActionResult("Failed"));
                    hookHelper?.StartAfterScriptInLoop(con.GetDictionary(path, "Failed"));
                    return result;
                }

            }
            _logger.LogInformation(" Written data connections");
            return result;
        }

        /// <summary>
        /// Writes Dimensions/&lt;Id&gt;/dimension plus the extension through the object overload of
        /// WriteWithRetries, which serializes the dimension.
        /// </summary>
        public virtual void SaveDimensions(IEnumerable<QsDimension> dimensions)
        {
            var dimensionsSubPath = _rootPath.Cd("Dimensions");
            Directory.CreateDirectory(dimensionsSubPath);

            if (dimensions == null)
            {
                return;
            }

            foreach (var dimension in dimensions)
            {
                var dimensionStringPath = dimensionsSubPath.Cd(dimension.Id).Cd("dimension" + FileExtension);

                if (!Directory.Exists(dimensionsSubPath.Cd(dimension.Id)))
                {
                    Directory.CreateDirectory(dimensionsSubPath.Cd(dimension.Id));
                }

                WriteWithRetries(dimensionStringPath, dimension, _eolStyle);
            }

            _logger.LogInformation(" Written dimensions");
        }

        /// <summary>
        /// Saves each extension's files and metadata. originalName maps a locally renamed extension
        /// back to its folder: if a local file sets Name "ext-dev" for folder "ext", an incoming
        /// "ext-dev" is saved under "ext" and treated as renamed. The extension's file folder is
        /// deleted and rebuilt from the references. A failing file adds a Failed result while the
        /// rest continue; any other exception ends the loop with a Failed result.
        /// </summary>
        public virtual List<ExtensionResult> SaveExtensions(IEnumerable<QopsExtension> extensions, bool workWithApp, string server, HookHelper hookHelper = null)
        {
            var extensionsSubPath = _rootPath.Cd("Extensions");
            var localExtensions = LoadExtensions(workWithApp, server, true);
            _logger.LogDebug("Saving extensions");

            Directory.CreateDirectory(extensionsSubPath);
            var result = new List<ExtensionResult>();
            if (extensions == null)
            {
                return result;
            }

            foreach (var qExt in extensions)
            {
                string originalName = localExtensions.FirstOrDefault(x => x?.LocalProperties?.Name == qExt.Name)?.Properties.Name ?? qExt.Name;

                var extension = qExt as QrsExtensionFull;
                string extensionsDir = workWithApp ? extensionsSubPath.Cd(originalName) : extensionsSubPath;
                var extensionPath = Path.Combine(extensionsDir, originalName);
                // True when the server name differs from the folder name, e.g. folder "ext" and
                // server name "ext-dev".
                var renamed = originalName != extension.Name;
                var referenceFailed = false;
                try
                {
                    hookHelper?.StartBeforeScriptInLoop(extension.GetDictionary(extensionsDir));
                    Directory.CreateDirectory(extensionsDir);
                    if (Directory.Exists(extensionPath))
                    {
                        Directory.Delete(extensionPath, true);
                    }

                    _logger.LogDebug("Saving extension " + extensionsDir);
                    Reference htmlReference = null;
                    Reference jsReference = null;
                    // For a renamed extension the .qext and the main .html (or, without one, .js)
                    // are written under the original name, so the file names keep matching the
                    // folder.
                    if (renamed)
                    {
                        var qext = extension.references.FirstOrDefault(x => x.externalPath.EndsWith(extension.Name + ".qext"));
                        qext.externalPath = qext.externalPath.Replace(extension.Name + ".qext", originalName + ".qext");

                        htmlReference = extension.references.FirstOrDefault(x => x.externalPath.EndsWith(extension.Name + ".html"));
                        jsReference = extension.references.FirstOrDefault(x => x.externalPath.EndsWith(extension.Name + ".js"));
                        if (htmlReference != null)
                        {
                            htmlReference.externalPath = htmlReference.externalPath.Replace(extension.Name + ".html", originalName + ".html");
                        }
                        else if (jsReference != null)
                        {
                            jsReference.externalPath = jsReference.externalPath.Replace(extension.Name + ".js", originalName + ".js");
                        }
                    }

                    foreach (var reference in extension.references)
                    {
                        // Paths are URL-decoded first, so "my%20file.js" is written as "my
                        // file.js".
                        reference.externalPath = HttpUtility.UrlDecode(reference.externalPath);
                        var relativePath = reference.GetRelativePath(extension.Name);
                        _logger.LogDebug("Saving extension  file " + relativePath);
                        try
                        {
                            var fileName = extensionPath + relativePath;
                            // A relative path whose ".." segments resolve outside the extension
                            // folder is refused and counted as a failed file.
                            if (!IsInsideFolder(extensionPath, fileName))
                            {
                                throw new InvalidOperationException("Extension file path is outside of the extension folder: " + relativePath);
                            }
                            using (var stream = reference.Content)
                            {
                                Directory.CreateDirectory(Path.GetDirectoryName(fileName));
                                using (var fileStream = File.Open(fileName, FileMode.Create, FileAccess.Write, FileShare.Read))
                                {
                                    // Rewinding makes the copy start at the first byte whatever
                                    // position the stream was left at.
                                    stream.Seek(0, SeekOrigin.Begin);
                                    stream.CopyTo(fileStream);
                                }
                            }

                            // Text files are read back and rewritten so they get the project's
                            // line endings; other files stay as copied.
                            if (_textFormats.Any(relativePath.EndsWith))
                            {
                                // A renamed .qext gets every occurrence of the server name
                                // replaced by the original name through ChangeExtensionQextFile,
                                // which writes it itself.
                                if (renamed && fileName.EndsWith(".qext"))
                                {
                                    ChangeExtensionQextFile(extension.Name, originalName, fileName);
                                    continue;
                                }
                                var text = File.ReadAllText(fileName);
                                // In a renamed wbfolder.wbl the main file and .qext entries point
                                // back at the original names, matching the references changed
                                // above.
                                if (renamed && fileName.EndsWith(".wbl"))
                                {
                                    if (htmlReference != null)
                                    {
                                        _logger.LogDebug(extension.Name + ".html -> " + originalName + ".html");
                                        text = text.Replace(extension.Name + ".html", originalName + ".html");
                                    }
                                    else if (jsReference != null)
                                    {
                                        _logger.LogDebug(extension.Name + ".js -> " + originalName + ".js");
                                        text = text.Replace(extension.Name + ".js", originalName + ".js");
                                    }
                                    _logger.LogDebug(extension.Name + ".qext -> " + originalName + ".qext");
                                    text = text.Replace(extension.Name + ".qext", originalName + ".qext");
                                }

                                WriteWithRetries(fileName, text, _eolStyle);
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.LogError(ex.Message);
                            _logger.LogDebug(ex);
                            result.Add(qExt.GetActionResult("Failed"));
                            hookHelper?.StartAfterScriptInLoop(qExt.GetDictionary(extensionsDir, "Failed"));
                            referenceFailed = true;
                        }
                    }

                    // Content is cleared before the metadata is built from the extension; the
                    // streams were already disposed by the using blocks.
                    foreach (var reference in extension.references)
                    {
                        reference.Content = null;
                    }

                    // A renamed extension's server properties go to "<original>.local", leaving
                    // the main file in place; otherwise the main file is overwritten. Custom
                    // properties and tags of other servers in that file are merged in first.
                    var extPropertiesPath = renamed ? extensionsDir.Cd(originalName + ".local" + _serializationService.FileExtension) : extensionsDir.Cd(originalName + _serializationService.FileExtension);
                    _logger.LogDebug("Saving extension metadata " + extPropertiesPath);
                    AddPropertiesFromSerialized(extension, extPropertiesPath, server, _serializationService);
                    var senseExtension = extension.ToSenseExtension(server);
                    var extString = _serializationService.Serialize(senseExtension);
                    WriteWithRetries(extPropertiesPath, extString, _eolStyle);

                    // A copy in the other format (.json versus .yaml) is deleted, so only one
                    // metadata file remains.
                    if (File.Exists(ChangeFileExtension(extPropertiesPath)))
                    {
                        File.Delete(ChangeFileExtension(extPropertiesPath));
                    }

                    // update properties to local file
                    if (renamed)
                    {
                        // The main file keeps its other keys; only its "Properties" value is
                        // replaced with the new one.
                        var originalExtPropertiesPath = extensionsDir.Cd(originalName + _serializationService.FileExtension);
                        var json = _serializationService.Deserialize<Dictionary<string, object>>(File.ReadAllText(originalExtPropertiesPath));
                        json["Properties"] = senseExtension.Properties;
                        WriteWithRetries(originalExtPropertiesPath, _serializationService.Serialize(json), _eolStyle);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex.Message);
                    _logger.LogDebug(ex);
                    result.Add(qExt.GetActionResult("Failed"));
                    hookHelper?.StartAfterScriptInLoop(qExt.GetDictionary(extensionsDir, "Failed"));
                    return result;
                }
                // An extension with a file that failed is reported Failed only.
                if (referenceFailed)
                {
                    continue;
                }
                result.Add(extension.GetActionResult("Done"));
                hookHelper?.StartAfterScriptInLoop(extension.GetDictionary(extensionsDir, "Done"));
            }

            _logger.LogInformation(" Written extensions");
            return result;
        }
        
        /// <summary>
        /// Both paths are made absolute and a separator is appended to the folder, so "C:/e/ext"
        /// does not match "C:/e/ext2/a.js", and "C:/e/ext/../x.js" resolves to "C:/e/x.js" and is
        /// outside. Case is ignored.
        /// </summary>
        private static bool IsInsideFolder(string folder, string path)
        {
            var fullFolder = Path.GetFullPath(folder).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(fullFolder, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Carries over custom properties and tags of other servers from the file already at path:
        /// with old tags for servers A and B and a save for A, B's tags are appended to
        /// extension.tags. The old file may be YAML, the server JSON shape or either Sense JSON
        /// shape. No file means nothing is added.
        /// </summary>
        private static void AddPropertiesFromSerialized(QrsExtensionFull extension, string path, string server, ISerializationService serializationService)
        {
            if (!File.Exists(path))
            {
                return;
            }
            var oldExtString = File.ReadAllText(path);

            QrsExtensionFull oldExtension;
            if (!IsJson(oldExtString))
            {
                oldExtension = serializationService.DeserializeYaml<QlikSenseExtension>(oldExtString).ToQrsExtension();
            }
            else
            {
                if (IsLegacyStructure(oldExtString))
                {
                    oldExtension = JsonConvert.DeserializeObject<QrsExtensionFull>(oldExtString);
                }
                else
                {
                    try
                    {
                        var extNew = JsonConvert.DeserializeObject<QlikSenseExtension>(oldExtString);
                        oldExtension = extNew.ToQrsExtension();
                    }
                    catch
                    {
                        var legacyExt = JsonConvert.DeserializeObject<LegacyQlikSenseExtension>(oldExtString);
                        oldExtension = legacyExt.ToQrsExtension();
                    }
                }
            }
            var oldCustomProps = oldExtension?.customProperties?.Where(x => x.server != server);
            var oldTags = oldExtension?.tags?.Where(x => x.server != server);

            if (oldCustomProps != null)
            {
                extension.customProperties.AddRange(oldCustomProps);
            }

            if (oldTags != null)
            {
                extension.tags.AddRange(oldTags);
            }
        }

        /// <summary>
        /// Same merge for reload tasks; here JSON counts as legacy only when the project format is
        /// JSON as well.
        /// </summary>
        private static void AddPropertiesFromSerialized(QrsReloadTaskFull reloadTask, string path, string server, ISerializationService serializationService)
        {
            if (!File.Exists(path))
            {
                return;
            }
            var oldReloadTaskString = File.ReadAllText(path);


            QrsReloadTaskFull oldReloadTask;
            if (!IsJson(oldReloadTaskString))
            {
                oldReloadTask = serializationService.DeserializeYaml<ReloadTask>(oldReloadTaskString).ToQrsReloadTask();
            }
            else
            {
                if (IsLegacyStructure(oldReloadTaskString, serializationService))
                {
                    oldReloadTask = serializationService.DeserializeJson<QrsReloadTaskFull>(oldReloadTaskString);

                }
                else
                {
                    var opsReloadTask = serializationService.DeserializeJson<ReloadTask>(oldReloadTaskString);
                    oldReloadTask = opsReloadTask.ToQrsReloadTask();
                }
            }


            var oldCustomProps = oldReloadTask?.customProperties?.Where(x => x.server != server);
            var oldTags = oldReloadTask?.tags?.Where(x => x.server != server);

            if (oldCustomProps != null)
            {
                reloadTask.customProperties.AddRange(oldCustomProps);
            }

            if (oldTags != null)
            {
                reloadTask.tags.AddRange(oldTags);
            }
        }

        /// <summary>
        /// Only the full server type has lists to merge into, so any other IDataConnection is left
        /// as it is; the merge itself matches the reload task one.
        /// </summary>
        private static void AddPropertiesFromSerialized(IDataConnection dataConnection, string path, string server, ISerializationService serializationService)
        {
            if (dataConnection is QrsDataConnectionFull == false)
            {
                return;
            }

            QrsDataConnectionFull rawDataConnection = (QrsDataConnectionFull)dataConnection;
            if (!File.Exists(path))
            {
                return;
            }
            var oldDataConnectionString = File.ReadAllText(path);


            QrsDataConnectionFull oldDataConnection = null;
            if (!IsJson(oldDataConnectionString))
            {
                oldDataConnection = serializationService.DeserializeYaml<DataConnection>(oldDataConnectionString).ToQrsDataConnection();
            }
            else
            {
                if (IsLegacyStructure(oldDataConnectionString, serializationService))
                {
                    oldDataConnection = serializationService.DeserializeJson<QrsDataConnectionFull>(oldDataConnectionString);

                }
                else
                {
                    var opsDataCon = serializationService.DeserializeJson<DataConnection>(oldDataConnectionString);
                    oldDataConnection = opsDataCon.ToQrsDataConnection();
                }
            }


            var oldCustomProps = oldDataConnection?.CustomProperties?.Where(x => x.server != server);
            var oldTags = oldDataConnection?.Tags?.Where(x => x.server != server);

            if (oldCustomProps != null)
            {
                rawDataConnection.CustomProperties.AddRange(oldCustomProps);
            }

            if (oldTags != null)
            {
                rawDataConnection.Tags.AddRange(oldTags);
            }
        }

        /// <summary>
        /// Writes children first into subfolders of the parent's folder,
        /// GenericObjects/&lt;id&gt;/&lt;childId&gt;, mirroring LoadGenericObjects. ChildrenFull
        /// and PropertiesJson are nulled on the passed objects before serializing, so the file
        /// holds no nested children and the caller's objects change. Only the top-level call logs.
        /// </summary>
        public virtual void SaveGenericObjects(IEnumerable<QsGenericObject> qsGenericObjects, string path = null)
        {
            var genericObjectsSubPath = path ?? _rootPath.Cd("GenericObjects");
            Directory.CreateDirectory(genericObjectsSubPath);

            if (qsGenericObjects == null)
            {
                return;
            }

            foreach (var qsGenericObject in qsGenericObjects)
            {
                var genericObjectStringPath = genericObjectsSubPath.Cd(qsGenericObject.Id).Cd("genericObject" + FileExtension);

                if (!Directory.Exists(genericObjectsSubPath.Cd(qsGenericObject.Id)))
                {
                    Directory.CreateDirectory(genericObjectsSubPath.Cd(qsGenericObject.Id));
                }

                // ChildrenFull must be non-null here, since Cast throws on null.
                SaveGenericObjects(qsGenericObject.ChildrenFull.Cast<QsGenericObject>(), genericObjectsSubPath.Cd(qsGenericObject.Id));
                qsGenericObject.ChildrenFull = null;
                qsGenericObject.PropertiesJson = null;
                WriteWithRetries(genericObjectStringPath, _serializationService.Serialize(qsGenericObject), _eolStyle);
            }

            if (path == null)
            {
                _logger.LogInformation(" Written generic objects");
            }
        }

        public virtual void SaveLibraryContent(IQsLibraryContentHelper libraryContent)
        {
            var librarySubPath = _rootPath.Cd("LibraryContent");
            Directory.CreateDirectory(librarySubPath);

            var entries = libraryContent.GetContentLibraryEntries();
            foreach (var entry in entries)
            {
                var fileName = Path.GetFileName(entry.Name);
                var appContentFilePath = Path.Combine(librarySubPath, "_self", "appcontent", fileName);

                if (!fileName.IsMatch("AppHash.txt", WildcardOptions.IgnoreCase) && !Regex.IsMatch(fileName, @"LOGO\d+\.jpg"))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(appContentFilePath));
                    // Truncate empties an existing file before writing; CreateNew is used only
                    // when no file exists yet.
                    var fileMode = File.Exists(appContentFilePath) ? FileMode.Truncate : FileMode.CreateNew;
                    using (var stream = entry.Content)
                    {
                        using (var fileStream = File.Open(appContentFilePath, fileMode, FileAccess.Write, FileShare.Read))
                        {
                            // Rewinding makes the copy start at the first byte whatever position
                            // the stream was left at.
                            entry.Content.Seek(0, SeekOrigin.Begin);
                            entry.Content.CopyTo(fileStream);


                        }
                    }
                }
            }

            _logger.LogInformation(" Written library contents");
        }

        /// <summary>
        /// Null writes nothing. Within Save this means the project ends up without App.local, since
        /// CleanDirectory removes the old one and nothing is staged.
        /// </summary>
        public virtual void SaveLocalProperties(QSAppProperties appProperties)
        {
            string appPropertiesPath = Path.Combine(_rootPath, $"App.local{FileExtension}");

            if (appProperties != null)
            {
                WriteWithRetries(appPropertiesPath, appProperties, _eolStyle);
                _logger.LogInformation(" Written local app info");
            }
        }

        public virtual void SaveMasterObjects(IEnumerable<QsMasterObject> qsMasterObjects)
        {
            SaveMasterObjects(qsMasterObjects, null);
        }

        /// <summary>
        /// Same nesting as SaveGenericObjects, children under
        /// MasterObjects/&lt;id&gt;/&lt;childId&gt;, but ChildrenFull stays on the object and only
        /// PropertiesJson is nulled.
        /// </summary>
        protected virtual void SaveMasterObjects(IEnumerable<QsMasterObject> qsMasterObjects, string path)
        {

            var masterObjectsSubPath = path ?? _rootPath.Cd("MasterObjects");
            Directory.CreateDirectory(masterObjectsSubPath);

            if (qsMasterObjects == null)
            {
                return;
            }

            foreach (var qsMasterObject in qsMasterObjects)
            {
                var masterObjectStringPath = masterObjectsSubPath.Cd(qsMasterObject.Id).Cd("masterObject" + FileExtension);

                if (!Directory.Exists(masterObjectsSubPath.Cd(qsMasterObject.Id)))
                {
                    Directory.CreateDirectory(masterObjectsSubPath.Cd(qsMasterObject.Id));
                }

                SaveMasterObjects(qsMasterObject.ChildrenFull.Cast<QsMasterObject>(), masterObjectsSubPath.Cd(qsMasterObject.Id));
                qsMasterObject.PropertiesJson = null;
                WriteWithRetries(masterObjectStringPath, _serializationService.Serialize(qsMasterObject, true), _eolStyle);
            }

            if (path == null)
            {
                _logger.LogInformation(" Written master objects");
            }
        }

        /// <summary>
        /// Each measure goes to Measures/&lt;Id&gt;/measure plus the extension; PropertiesJson is
        /// nulled on the passed object first.
        /// </summary>
        public virtual void SaveMeasures(IEnumerable<QsMeasure> measures)
        {
            var measuresSubPath = _rootPath.Cd("Measures");
            Directory.CreateDirectory(measuresSubPath);

            if (measures == null)
            {
                return;
            }

            foreach (var qsMeasure in measures)
            {
                var measureStringPath = measuresSubPath.Cd(qsMeasure.Id).Cd("measure" + FileExtension);

                if (!Directory.Exists(measuresSubPath.Cd(qsMeasure.Id)))
                {
                    Directory.CreateDirectory(measuresSubPath.Cd(qsMeasure.Id));
                }
                qsMeasure.PropertiesJson = null;
                WriteWithRetries(measureStringPath, _serializationService.Serialize(qsMeasure), _eolStyle);
            }

            _logger.LogInformation(" Written measures");
        }

        /// <summary>
        /// Same layout for bookmarks, Bookmarks/&lt;Id&gt;/bookmark plus the extension, which
        /// LoadBookmarks and CleanBookmarks expect.
        /// </summary>
        public virtual void SaveBookmarks(IEnumerable<QSBookmark> bookmarks)
        {
            var bookmarksSubPath = _rootPath.Cd("Bookmarks");
            Directory.CreateDirectory(bookmarksSubPath);

            if (bookmarks == null)
            {
                return;
            }

            foreach (var qsBookmark in bookmarks)
            {
                var bookmarkStringPath = bookmarksSubPath.Cd(qsBookmark.Id).Cd("bookmark" + FileExtension);

                if (!Directory.Exists(bookmarksSubPath.Cd(qsBookmark.Id)))
                {
                    Directory.CreateDirectory(bookmarksSubPath.Cd(qsBookmark.Id));
                }
                qsBookmark.PropertiesJson = null;
                WriteWithRetries(bookmarkStringPath, _serializationService.Serialize(qsBookmark), _eolStyle);
            }

            _logger.LogInformation(" Written bookmarks");
        }

        /// <summary>
        /// Overwrites App in _rootPath: during Save that is the staging folder, while
        /// AddQSProperties calls it on the real project.
        /// </summary>
        public virtual void SaveProperties(QSAppProperties appProperties)
        {
            string appPropertiesPath = Path.Combine(_rootPath, "App"+ FileExtension);
            var json = _serializationService.Serialize(appProperties);

            WriteWithRetries(appPropertiesPath, json, _eolStyle);

            _logger.LogInformation(" Written app info");
        }

        /// <summary>
        /// Folders are named by task Name, so two tasks called "Daily" would share
        /// ReloadTasks/Daily; any duplicate name logs an error and returns null before anything is
        /// written. Otherwise each task is merged with other servers' values from its old file, the
        /// folder is emptied and the project-shape file written. The first failure ends the loop.
        /// </summary>
        public virtual List<ExtensionResult> SaveReloadTasks(ICollection<QrsReloadTaskFull> reloadTasks, string server, HookHelper hookHelper = null)
        {
            var reloadTasksSubPath = _rootPath.Cd("ReloadTasks");
            bool hasDuplicatedNames = reloadTasks.GroupBy(x => x.Name).Any(g => g.Count() > 1);
            if (hasDuplicatedNames)
            {
                _logger.LogError("Warning: there are some duplicate names.");
                return null;
            }

            Directory.CreateDirectory(reloadTasksSubPath);
            var result = new List<ExtensionResult>();
            foreach (var reloadTask in reloadTasks)
            {
                var path = reloadTasksSubPath.Cd(reloadTask.Name);
                try
                {
                    _logger.LogInformation("Getting task " + reloadTask.Name);
                    hookHelper?.StartBeforeScriptInLoop(reloadTask.GetDictionary(path));
                    Directory.CreateDirectory(path);
                    var reloadTaskPath = path.Cd(reloadTask.Name + FileExtension);
                    AddPropertiesFromSerialized(reloadTask, reloadTaskPath, server, _serializationService);
                    var fullTask = reloadTask.ToQopsReloadTask(server);
                    var json = _serializationService.Serialize(fullTask);
                    foreach (string file in Directory.GetFiles(path))
                    {
                        File.Delete(file);
                    }
                    WriteWithRetries(reloadTaskPath, json, _eolStyle);
                    result.Add(reloadTask.GetActionResult("Done"));
                    hookHelper?.StartAfterScriptInLoop(reloadTask.GetDictionary(path, "Done"));
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex.Message);
                    _logger.LogDebug(ex);
                    result.Add(reloadTask.GetActionResult("Failed"));
                    hookHelper?.StartAfterScriptInLoop(reloadTask.GetDictionary(path, "Failed"));
                    return result;
                }

            }
            _logger.LogInformation(" Written reload tasks");
            return result;
        }

        /// <summary>
        /// Null writes nothing and, unlike the other Save methods, does not create the folder; all
        /// selections go into one file.
        /// </summary>
        public virtual void SaveSelections(IEnumerable<BaseSelection> selections)
        {
            var selectionsDir = _rootPath.Cd("Selections");
            if (selections == null)
            {
                return;
            }
            Directory.CreateDirectory(selectionsDir);

            var selectionsPath = Path.Combine(selectionsDir, "selections" + FileExtension);


            WriteWithRetries(selectionsPath, _serializationService.Serialize(selections), _eolStyle);
        }

        /// <summary>
        /// Sheets with no Sheet or a null Widgets list are skipped. Widgets are written into
        /// Sheets/&lt;Id&gt;/Widgets/&lt;widgetId&gt;, then emptied on the sheet object so the
        /// sheet file doesn't repeat them. isAppFromWork keeps the Published flag from the sheet
        /// file in the real project and marks new sheets published.
        /// </summary>
        public virtual void SaveSheets(IEnumerable<QSSheetAndWidgets> sheets, bool isAppFromWork)
        {
            var sheetsSubPath = _rootPath.Cd("Sheets");
            Directory.CreateDirectory(sheetsSubPath);
            _logger.LogDebug("Writing sheets: " + sheetsSubPath);
            foreach (var sheet in sheets)
            {
                _logger.LogDebug($"Saving sheet: {sheet}");
                if (sheet?.Sheet ==null || sheet.Widgets==null)
                {
                    continue;
                }
                _logger.LogDebug($"Saving sheet: {sheet}");

                var sheetSubPath = sheetsSubPath.Cd(sheet.Sheet.Id);
                Directory.CreateDirectory(sheetSubPath);

                var widgetsSubPath = sheetSubPath.Cd("Widgets");
                Directory.CreateDirectory(widgetsSubPath);
                foreach (var widget in sheet.Widgets)
                {
                    _logger.LogDebug($"Saving widget: {widget}");
                    SaveQsWidget(widget, widgetsSubPath.Cd(widget.Id));
                }
                sheet.Widgets = Array.Empty<QSWidget>();
                sheet.SheetProperties.PropertiesJson = null;
                _logger.LogDebug("Saving sheet props: " + sheetSubPath);

                var sheetStringPath = sheetSubPath.Cd("sheet" + FileExtension);
                if (isAppFromWork)
                {
                    // Maps the staging path back to the real project, e.g.
                    // <temp>/QOps_<user>/MyApp/Sheets/s1/sheet.json to
                    // C:/prj/MyApp/Sheets/s1/sheet.json; AppFolderPath must have been set by Save.
                    var existingSheetPath = sheetStringPath.Replace(_rootPath, AppFolderPath);
                    if (File.Exists(existingSheetPath))
                    {
                        var props = _serializationService.Deserialize<QSSheetAndWidgets>(File.ReadAllText(existingSheetPath));
                        sheet.Sheet.Published = props.Sheet.Published;
                    }
                    else
                    {
                        sheet.Sheet.Published = true;
                    }
                }
                WriteWithRetries(sheetStringPath, _serializationService.Serialize(sheet, true), _eolStyle);
            }

            _logger.LogInformation(" Written sheets and widgets");
        }

        /// <summary>
        /// One file per snapshot named by Properties.Info.Id, directly in Snapshots, which is where
        /// LoadSnapshots takes stub Ids from. snapshots must not be null.
        /// </summary>
        public virtual void SaveSnapshots(IEnumerable<QsSnapshot> snapshots)
        {
            var snapshotsSubPath = _rootPath.Cd("Snapshots");
            Directory.CreateDirectory(snapshotsSubPath);

            foreach (var qsSnapshot in snapshots)
            {
                var snapshotStringPath = snapshotsSubPath.Cd(qsSnapshot.Properties.Info.Id + FileExtension);

                WriteWithRetries(snapshotStringPath, _serializationService.Serialize(qsSnapshot), _eolStyle);
            }

            _logger.LogInformation(" Written snapshots");
        }

        /// <summary>
        /// One file per story named by Id in Stories; PropertiesJson is nulled on each passed
        /// story.
        /// </summary>
        public virtual void SaveStories(IEnumerable<QsStory> stories)
        {
            var storiesSubPath = _rootPath.Cd("Stories");
            Directory.CreateDirectory(storiesSubPath);

            if (stories == null)
            {
                return;
            }

            foreach (var qsStory in stories)
            {
                var storyStringPath = storiesSubPath.Cd(qsStory.Id + FileExtension);
                qsStory.PropertiesJson = null;
                WriteWithRetries(storyStringPath, _serializationService.Serialize(qsStory), _eolStyle);
            }

            _logger.LogInformation(" Written stories");
        }

        /// <summary>
        /// Writes Tags/&lt;Name&gt;/&lt;Name&gt; plus the extension using the raw tag name; an
        /// error is logged for that tag and the loop carries on. A null list still creates the
        /// folder.
        /// </summary>
        public void SaveTags(ICollection<QlikSenseTag> tags)
        {

            var tagsSubFolder = _rootPath.Cd("Tags");
            Directory.CreateDirectory(tagsSubFolder);

            if (tags == null)
            {
                return;
            }

            _logger.LogInformation($"Found {tags.Count} tags");
            var counter = 0;
            foreach (var tag in tags)
            {
                try
                {
                    _logger.LogInformation($"[{++counter}/{tags.Count}] Getting tag {tag.Name}");
                    string targetFolder = tagsSubFolder.Cd(tag.Name);
                    Directory.CreateDirectory(targetFolder);

                    string jsonPath = targetFolder.Cd(tag.Name + FileExtension);
                    WriteWithRetries(jsonPath, _serializationService.Serialize(tag), _eolStyle);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex.Message);
                    _logger.LogDebug(ex);
                }
            }
            _logger.LogInformation(" Written tags");
        }

        /// <summary>
        /// Unlike SaveTags, names pass through GetSafeFilename, each folder is emptied first, hooks
        /// run around each tag, and the first failure ends the loop with a Failed result. An empty
        /// collection returns null and creates nothing.
        /// </summary>
        public virtual List<ExtensionResult> SaveTagsFull(ICollection<QlikSenseTag> tags, HookHelper hookHelper = null)
        {

            if (tags.Count == 0)
            {
                return null;
            }

            var tagsSubFolder = _rootPath.Cd("Tags");
            Directory.CreateDirectory(tagsSubFolder);
            _logger.LogInformation($"Found {tags.Count} tags");
            var result = new List<ExtensionResult>();
            var counter = 0;
            foreach (var tag in tags)
            {
                var path = tagsSubFolder.Cd(GetSafeFilename(tag.Name));
                try
                {
                    hookHelper?.StartBeforeScriptInLoop(tag.GetDictionary(path));
                    _logger.LogInformation($"[{++counter}/{tags.Count}] Getting tag {tag.Name}");
                    Directory.CreateDirectory(path);
                    foreach (string file in Directory.GetFiles(path))
                    {
                        File.Delete(file);
                    }

                    string jsonPath = path.Cd(GetSafeFilename(tag.Name + FileExtension));
                    WriteWithRetries(jsonPath, _serializationService.Serialize(tag), _eolStyle);
                    result.Add(tag.GetActionResult("Done"));
                    hookHelper?.StartAfterScriptInLoop(tag.GetDictionary(path, "Done"));
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex.Message);
                    _logger.LogDebug(ex);
                    result.Add(tag.GetActionResult("Failed"));
                    hookHelper?.StartAfterScriptInLoop(tag.GetDictionary(path, "Failed"));
                    return result;
                }
            }

            _logger.LogInformation(" Written tags");

            return result;
        }

        /// <summary>
        /// Each variable is written as Variables/&lt;safe name&gt; plus the extension, so "v/1"
        /// becomes "v_1.json" in a JSON project.
        /// </summary>
        public virtual void SaveVariables(IEnumerable<QSVariable> variables)
        {
            var variablesSubPath = _rootPath.Cd("Variables");
            Directory.CreateDirectory(variablesSubPath);

            if (variables == null)
            {
                return;
            }

            foreach (var variable in variables)
            {
                WriteWithRetries(variablesSubPath.Cd(GetSafeFilename(variable.Name + FileExtension)), variable, _eolStyle);
            }

            _logger.LogInformation(" Written vars");
        }

        /// <summary>
        /// The five folders are created first, so the result depends only on App and Script.qvs
        /// existing; a fresh folder holding just those two passes.
        /// </summary>
        private bool CheckProjectStructure(string path)
        {
            var scriptPath = path.Cd("Script.qvs");
            var appPath = path.Cd($"App"+ FileExtension);
            var variablePath = path.Cd("Variables");
            var sheetsPath = path.Cd("Sheets");
            var dimensionPath = path.Cd("Dimensions");
            var measurePath = path.Cd("Measures");
            var extensionsPath = path.Cd("Extensions");
            CreateFoldersIfNotExists(variablePath,
                                    sheetsPath,
                                    dimensionPath,
                                    measurePath,
                                    extensionsPath);

            if (File.Exists(appPath)
                && File.Exists(scriptPath)
                && Directory.Exists(variablePath)
                && Directory.Exists(sheetsPath)
                && Directory.Exists(dimensionPath)
                && Directory.Exists(measurePath)
                && Directory.Exists(extensionsPath))
            {
                return true;
            }

            return false;
        }

        private static void CreateFoldersIfNotExists(params string[] paths)
        {
            foreach (var path in paths)
            {
                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
            }
        }

        /// <summary>
        /// YAML projects and non-JSON text never count as legacy, so their files are read as the
        /// current project shape.
        /// </summary>
        private static bool IsLegacyStructure(string json, ISerializationService serializationService)
        {
            if (!IsJson(json) || serializationService.FileExtension == ".yaml")
            {
                return false;
            }

            return IsLegacyStructure(json);
        }

        /// <summary>
        /// Any text Json.NET can parse counts, even a bare number such as "42"; YAML such as "name:
        /// x" fails to parse. Null or blank input is not JSON.
        /// </summary>
        public static bool IsJson(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
            {
                return false;
            }
            try
            {
                JsonConvert.DeserializeObject(input);
                return true;
            }
            catch (JsonException)
            {
                return false;
            }
        }

        /// <summary>
        /// Legacy means a top-level object without a "Properties" key. Text that is not a JSON
        /// object, such as a top-level array, makes JObject.Parse throw and also counts as legacy.
        /// </summary>
        private static bool IsLegacyStructure(string json)
        {
            try
            {
                JObject obj = JObject.Parse(json);
                return !obj.TryGetValue("Properties", out _);
            }
            catch (Exception)
            {
                return true;
            }
        }

        /// <summary>
        /// Serializes obj with the project's service, then writes the text like the string
        /// overload.
        /// </summary>
        public void WriteWithRetries(string path, object obj, EOLStyle? eolStyle, bool withBOM = false, List<YamlCommentMerger.YamlComment> comments = null)
        {
            var data = _serializationService.Serialize(obj);
            WriteWithRetries(path, data, eolStyle, withBOM, comments);
        }

        /// <summary>
        /// Writes the text itself as UTF-8 (with a BOM only when asked for), after the kept YAML
        /// comments are put back and the line endings changed. A failed write is tried again.
        /// </summary>
        public void WriteWithRetries(string path, string data, EOLStyle? eolStyle, bool withBOM = false, List<YamlCommentMerger.YamlComment> comments = null)
        {
            // Comments go back in before the line-ending change, so they get the same endings as
            // the rest.
            if (comments != null && comments.Any())
            {
                data = YamlCommentMerger.YamlMerger.AddCommentsToYaml(data, comments);
            }

            data = ChangeEolStyle(data, eolStyle);
            // Only IOException is retried, DelayOnRetry ms apart, while attempt is below
            // NumberOfRetries; the tenth IOException, or any other exception, propagates.
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    File.WriteAllText(path, data, new System.Text.UTF8Encoding(withBOM));
                    return;
                }
                catch (IOException) when (attempt < NumberOfRetries)
                {
                    System.Threading.Thread.Sleep(DelayOnRetry);
                }
            }
        }

        /// <summary>
        /// Keeps a mapping from custom property name to the servers it was seen on: a known name
        /// gets server added once, a new name gets a list holding just server. Without a mapping
        /// file a new one is built from all names. With a file, it is rewritten after each name.
        /// </summary>
        private void AddCustomPropertiesToMapping(IEnumerable<string> customPropertiesNames, string server)
        {
            var customPropName = "CustomPropertiesMapper." + FileExtension;
            var customPropsMapperPath = Path.Combine(_rootPath, "CustomProperties", customPropName);
            if (File.Exists(customPropsMapperPath))
            {
                var rawJson = File.ReadAllText(customPropsMapperPath);
                var json = _serializationService.Deserialize<Dictionary<string, List<string>>>(rawJson);

                foreach (var name in customPropertiesNames)
                {
                    if (json.ContainsKey(name))
                    {
                        if (!json[name].Contains(server))
                        {
                            json[name].Add(server);
                        }
                    }
                    else
                    {
                        json.Add(name, new List<string> { server });
                    }
                    WriteWithRetries(customPropsMapperPath, json, _eolStyle);
                }
            }
            else
            {
                var mapping = customPropertiesNames.ToDictionary(key => key, _ => new List<string> { server });
                WriteWithRetries(customPropsMapperPath, mapping, _eolStyle);
            }
        }

        /// <summary>
        /// Rewrites Extensions/&lt;old&gt; in place with Name set to newName and "&lt;old&gt;.qext"
        /// in the raw text changed to "&lt;new&gt;.qext"; RenameExtensionFiles moves it afterwards.
        /// It is always written in the Sense shape for currentServer, whatever shape it was read
        /// in.
        /// </summary>
        private void ChangeExtensionJsonFile(string oldName, string newName, string extensionPath, string currentServer)
        {
            _logger.LogInformation("Working with " + oldName + FileExtension);
            string extensionJson = File.ReadAllText(extensionPath.Cd(oldName + FileExtension))
                .Replace(oldName + ".qext", newName + ".qext");
            QrsExtensionFull extension;
            if (IsLegacyStructure(extensionJson, _serializationService))
            {
                extension = _serializationService.Deserialize<QrsExtensionFull>(extensionJson);
            }
            else
            {
                try
                {
                    extension = _serializationService.Deserialize<QlikSenseExtension>(extensionJson).ToQrsExtension();
                }
                catch
                {
                    extension = _serializationService.Deserialize<LegacyQlikSenseExtension>(extensionJson).ToQrsExtension();
                }
            }

            _logger.LogDebug("\n\"name\": \"" + extension.Name + "\", ");
            extension.Name = newName;
            _logger.LogDebug("\n\"name\": \"" + extension.Name + "\", ");
            WriteWithRetries(extensionPath.Cd(oldName+ FileExtension), _serializationService.Serialize(extension.ToSenseExtension(currentServer)), _eolStyle);
        }

        /// <summary>
        /// Replaces every occurrence of oldName in the .qext text, not only the name field, and
        /// writes it back to the same path.
        /// </summary>
        private void ChangeExtensionQextFile(string oldName, string newName, string qextPath)
        {
            _logger.LogInformation("Working with " + oldName + ".qext");
            string qextText = File.ReadAllText(qextPath).Replace(oldName, newName);
            _logger.LogDebug("\"name\": \"" + oldName + "\", -> \"name\": \"" + newName + "\", ");
            WriteWithRetries(qextPath, qextText, _eolStyle);
        }

        /// <summary>
        /// A missing wbfolder.wbl is not an error; the rename goes on without it.
        /// </summary>
        private void ChangeWblFile(string oldName, string newName, string extensionPath)
        {
            _logger.LogInformation("Working with wbfolder.wbl");

            var wblPath = extensionPath.Cd(oldName).Cd("wbfolder.wbl");
            if (!File.Exists(wblPath))
            {
                return;
            }
            var wbfolderWbl = GetNewWBL(oldName, newName, extensionPath);
            WriteWithRetries(wblPath, wbfolderWbl, _eolStyle);
        }

        /// <summary>
        /// Rewrites the .html entry when Extensions/&lt;old&gt;/&lt;old&gt;.html exists, else the
        /// .js entry, and always the .qext entry: with old "a" and new "b", "a.html;a.qext" becomes
        /// "b.html;b.qext".
        /// </summary>
        public string GetNewWBL(string oldName, string newName, string extensionPath)
        {
            var wblPath = extensionPath.Cd(oldName).Cd("wbfolder.wbl");

            string wblText = File.ReadAllText(wblPath);
            if (File.Exists(extensionPath.Cd(oldName).Cd(oldName + ".html")))
            {
                _logger.LogDebug(oldName + ".html -> " + newName + ".html");
                wblText = wblText.Replace(oldName + ".html", newName + ".html");
            }
            else
            {
                _logger.LogDebug(oldName + ".js -> " + newName + ".js");
                wblText = wblText.Replace(oldName + ".js", newName + ".js");
            }

            _logger.LogDebug(oldName + ".qext -> " + newName + ".qext");
            return wblText.Replace(oldName + ".qext", newName + ".qext");
        }

        /// <summary>
        /// Works bottom-up and returns true when path has no files and only empty subfolders. Each
        /// such subfolder gets a .gitkeep: for a folder A whose only child B is empty, B gets one
        /// and then A does, since A held no files when it was checked. The starting folder itself
        /// never gets one.
        /// </summary>
        private bool CreateGitKeepsInEmptyDirs(string path)
        {
            var empty = true;

            foreach (var subDirectory in Directory.EnumerateDirectories(path))
            {
                if (CreateGitKeepsInEmptyDirs(subDirectory))
                {
                    File.WriteAllText(subDirectory.Cd(".gitkeep"), "");
                }
                else
                {
                    empty = false;
                }
            }

            if (!empty)
            {
                return false;
            }

            if (Directory.EnumerateFiles(path).Any())
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads each widget folder under path and recurses into it for children. When the parent
        /// lists Children, those names pick the folders and their order, as in LoadMasterObjects.
        /// JSON widget files first go through GetUpdatedWidgetStructure so Children holds Ids.
        /// </summary>
        private List<QSWidget> LoadQsWidgets(string path, Logger logger, QSWidget parent = null)
        {
            var qsWidgets = new List<QSWidget>();

            if (!Directory.Exists(path))
            {
                return qsWidgets;
            }

            IEnumerable<string> widgetFolders = Directory.GetDirectories(path, "*", SearchOption.TopDirectoryOnly).Select(Path.GetFileName);

            if (parent != null && parent.Children != null && parent.Children.Any())
            {
                widgetFolders = parent.Children;
            }

            foreach (var widgetFolder in widgetFolders)
            {
                logger.LogDebug("Reading widget" + widgetFolder);
                var widgetFilePath = path.Cd(widgetFolder).Cd("widget" + FileExtension);
                if (File.Exists(widgetFilePath))
                {
                    var widgetText = ReadAndReplace(widgetFilePath);
                    if (_serializationService.FileExtension == ".json")
                    {
                        widgetText = GetUpdatedWidgetStructure(widgetText);
                    }
                    QSWidget widget = _serializationService.Deserialize<QSWidget>(widgetText);

                    var widgetPath = path.Cd(widgetFolder);
                    var children = LoadQsWidgets(widgetPath, logger, widget);

                    widget.ChildrenFull = children;
                    qsWidgets.Add(widget);
                    logger.LogDebug("Finished reading widget " + widgetFolder);
                }
            }

            return qsWidgets;
        }

        /// <summary>
        /// Reduces a Children array of objects to their Ids: [{"Id":"a",...},{"Id":"b",...}]
        /// becomes ["a","b"]. When Children already holds strings, indexing a string value throws
        /// inside ToList, the exception is swallowed and the text comes back unchanged.
        /// </summary>
        public static string GetUpdatedWidgetStructure(string widgetText)
        {
            var widgetObject = JsonConvert.DeserializeObject<JObject>(widgetText);

            var children = (JArray)widgetObject["Children"];
            if (children.Any())
            {
                try
                {
                    var childIds = children.Select(x => x["Id"]).ToList();
                    widgetObject["Children"] = JArray.FromObject(childIds);
                    widgetText = JsonConvert.SerializeObject(widgetObject, Formatting.Indented);
                }
                catch { }
            }

            return widgetText;
        }

        /// <summary>
        /// Every placeholder-aware load reads its file through here.
        /// </summary>
        private string ReadAndReplace(string path)
        {
            return ReplacePlaceholders(File.ReadAllText(path));
        }

        /// <summary>
        /// Renames &lt;old&gt;.html (or .js) and &lt;old&gt;.qext inside Extensions/&lt;old&gt;,
        /// then the flat property file, deletes any local property file, and moves the folder last,
        /// because the earlier paths all sit inside the old folder.
        /// </summary>
        private void RenameExtensionFiles(string oldName, string newName, string extensionPath)
        {
            string extProp = extensionPath.Cd(oldName).Cd(oldName);
            string newExtProp = extensionPath.Cd(oldName).Cd(newName);

            if (File.Exists(extensionPath.Cd(oldName).Cd(oldName + ".html")))
            {
                _logger.LogDebug("Renaming " + oldName + ".html");
                File.Move(extProp + ".html", newExtProp + ".html");
            }
            else if (File.Exists(extensionPath.Cd(oldName).Cd(oldName + ".js")))
            {
                _logger.LogDebug("Renaming " + oldName + ".js");
                File.Move(extProp + ".js", newExtProp + ".js");
            }
            _logger.LogDebug("Renaming " + oldName + ".qext");
            File.Move(extProp + ".qext", newExtProp + ".qext");
            _logger.LogDebug("Renaming " + oldName + FileExtension);
            File.Move(extensionPath.Cd(oldName + FileExtension), extensionPath.Cd(newName + FileExtension));
            if (File.Exists(extensionPath.Cd(oldName + ".local" + FileExtension)))
            {
                File.Delete(extensionPath.Cd(oldName + ".local" + FileExtension));
            }
            Directory.Move(extensionPath.Cd(oldName), extensionPath.Cd(newName));
        }

        /// <summary>
        /// Replaces each "@{key}" with its value in the dictionary's enumeration order, so with env
        /// = prod, "db_@{env}" becomes "db_prod". A value that itself contains "@{other}" is
        /// replaced only if "other" is visited later.
        /// </summary>
        private string ReplacePlaceholders(string value)
        {
            if (_placeholders == null || _placeholders.Count == 0)
            {
                return value;
            }

            foreach (var placeholder in _placeholders)
            {
                value = value.Replace("@{" + placeholder.Key + "}", placeholder.Value);
            }

            return value;
        }

        /// <summary>
        /// Children are written first into subfolders named by their Id, then WidgetJson is nulled
        /// and the widget file written; this is the layout LoadQsWidgets reads.
        /// </summary>
        private void SaveQsWidget(QSWidget widget, string path)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            foreach (QSWidget child in widget.ChildrenFull)
            {
                var childWidgetPath = path.Cd(child.Id);
                SaveQsWidget(child, childWidgetPath);
            }

            var widgetStringPath = path.Cd("widget" + FileExtension);
            widget.WidgetJson = null;

            WriteWithRetries(widgetStringPath, _serializationService.Serialize(widget, true), _eolStyle);
        }

        /// <summary>
        /// Converts only the property files directly in Extensions, the flat layout; files inside
        /// extension folders are not touched.
        /// </summary>
        public void ChangeExtensionsSerializationType(string rootDir, bool isYaml)
        {
            var workDir = Path.Combine(rootDir, "Extensions");
            ChangeSerializationTypeInDir<QlikSenseExtension>(workDir, isYaml);
        }

        /// <summary>
        /// Converts the files directly inside each subfolder of rootDir/subDirName, e.g.
        /// Measures/&lt;id&gt;/measure.json; deeper folders are not touched, and a missing folder
        /// does nothing.
        /// </summary>
        public void ChangeSerializationType<T>(string rootDir, string subDirName, bool isYaml)
        {
            var workDir = Path.Combine(rootDir, subDirName);
            if (Directory.Exists(workDir))
            {
                foreach (var subDir in Directory.GetDirectories(workDir))
                {
                    ChangeSerializationTypeInDir<T>(subDir, isYaml);
                }
            }
        }

        /// <summary>
        /// isYaml true converts *.json files to .yaml; false converts *.yaml to .json. Each file is
        /// read as T, written next to it with the extension changed, and the original is removed.
        /// Json.NET reads the JSON files, and the local SerializationService handles the YAML side.
        /// </summary>
        public void ChangeSerializationTypeInDir<T>(string dir, bool isYaml)
        {
            if (!Directory.Exists(dir))
            {
                return;
            }
            var jsonExt = ".json";
            var yamlExt = ".yaml";

            var searchPattern = $"*{(isYaml ? jsonExt : yamlExt)}";

            var service = new SerializationService(true, true);
            var files = Directory.GetFiles(dir, searchPattern);
            foreach (var file in files)
            {
                var text = File.ReadAllText(file);
                if (isYaml)
                {
                    var entity = JsonConvert.DeserializeObject<T>(text);
                    var yamlText = service.Serialize(entity, false);
                    ReplaceFile(file, yamlText, yamlExt);
                }
                else
                {
                    var entity = service.Deserialize<T>(text);
                    var jsonText = service.SerializeToJson(entity);
                    ReplaceFile(file, jsonText, jsonExt);
                }
            }
        }

        /// <summary>
        /// Deletes the source first, then writes the new content under the same name with the new
        /// extension.
        /// </summary>
        private void ReplaceFile(string filePath, string newContent, string newExtension)
        {
            var newFilePath = Path.ChangeExtension(filePath, newExtension);
            File.Delete(filePath);
            WriteWithRetries(newFilePath, newContent, _eolStyle);
        }
    }
}
