/*
 * Reads a Qlik Sense project folder from disk into one QSApp object. Load first sets the per-call
 * file filter, then checks the folder layout (creating any missing object folders), and reads the
 * script and the App properties with "@{key}" placeholders replaced. It then merges any
 * CustomProperties and Tags folders into the properties, writes the App file back and deletes
 * those folders. After that it loads each kind of app object. Files left out by the filter become
 * empty stubs named after their folder or file, so the object list stays complete. The public
 * loaders consult _filesForLoading, so Load must run before them; otherwise ShouldLoadFile calls
 * Any on null and throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Qlik.Sense.Client;
using QopsModule.Dtos.QlikSense;
using QopsModule.Helpers;
using QopsModule.Helpers.Serialization;

namespace QopsModule
{
    /// <summary>
    /// Options are fixed at construction; only _filesForLoading changes, and it changes on every
    /// Load call.
    /// </summary>
    public class AppLoader
    {
        /// <summary>
        /// Maps placeholder keys to values; ReplacePlaceholders swaps each "@{key}" in read text
        /// for its value, and null or empty leaves text unchanged.
        /// </summary>
        private Dictionary<string, string> _placeholders;
        /// <summary>
        /// Project root with backslashes turned into forward slashes; every folder and file path
        /// below is built from it with Cd.
        /// </summary>
        private string _rootPath;

        /// <summary>
        /// Host taken from the config, or null with no config; it is passed to the tag and custom
        /// property conversion in AddQSProperties.
        /// </summary>
        private readonly string _server;

        private readonly bool _skipExtensions;

        private readonly bool _skipCustomProperties;

        /// <summary>
        /// With _allBookmarks, these decide in Load whether bookmarks are read at all; either flag
        /// being true is enough.
        /// </summary>
        private readonly bool _includeBookmarks;
        private readonly bool _allBookmarks;
        /// <summary>
        /// When false, LoadSheets keeps only published sheets; _allPublishedSheets then decides
        /// whether approval is also needed.
        /// </summary>
        private readonly bool _allSheets;
        private readonly bool _allPublishedSheets;
        /// <summary>
        /// Line ending style used for files written back, taken from the config or from
        /// QsFileAdapter's default.
        /// </summary>
        private readonly EOLStyle? _eolStyle;

        private readonly Logger _logger;
        private readonly QsFileAdapter _fileAdapter;
        /// <summary>
        /// Filter for the current Load: a single "*" means everything, otherwise entries are full
        /// path prefixes compared by ShouldLoadFile and ShouldLoadFolder.
        /// </summary>
        private IEnumerable<string> _filesForLoading;
        private readonly ISerializationService _serializationService;
        /// <summary>
        /// Extension from the serializer, such as ".json" or ".yaml"; it decides every object file
        /// name except the script.
        /// </summary>
        private string FileExtension => _serializationService.FileExtension;
        private string VariablesDirPath => _rootPath.Cd("Variables");
        private string SheetsDirPath => _rootPath.Cd("Sheets");
        private string DimensionsDirPath => _rootPath.Cd("Dimensions");
        private string MeasuresDirPath => _rootPath.Cd("Measures");
        private string ExtensionsDirPath => _rootPath.Cd("Extensions");
        private string BookmarksDirPath => _rootPath.Cd("Bookmarks");
        private string StoriesDirPath => _rootPath.Cd("Stories");
        private string SnapshotsDirPath => _rootPath.Cd("Snapshots");
        private string MasterObjectsDirPath => _rootPath.Cd("MasterObjects");
        private string GenericObjectsDirPath => _rootPath.Cd("GenericObjects");
        private string SelectionsDirPath => _rootPath.Cd("Selections");
        private string LibraryContentDirPath => _rootPath.Cd("LibraryContent");
        /// <summary>
        /// For example Selections/selections.json when the JSON serializer is used.
        /// </summary>
        private string SelectionsFilepath => SelectionsDirPath.Cd($"selections{FileExtension}");
        /// <summary>
        /// The script keeps the .qvs extension whatever serializer is in use.
        /// </summary>
        private string ScriptPath => _rootPath.Cd("Script.qvs");
        private string AppPropsPath => _rootPath.Cd($"App{FileExtension}");
        /// <summary>
        /// Optional; LoadPropertiesInternal returns null when this file is absent.
        /// </summary>
        private string AppLocalPropsPath => _rootPath.Cd($"App.local{FileExtension}");

        /// <summary>
        /// The file adapter gets rootPath as passed, not the slash-normalized copy kept in
        /// _rootPath.
        /// </summary>
        public AppLoader(
            string rootPath,
            Logger logger,
            ISerializationService serializationService,
            QopsConfig config,
            Dictionary<string, string> placeholders,
            bool skipCustomProperties,
            bool includeBookmarks,
            bool allBookmarks,
            bool allSheets,
            bool allPublishedSheets
        )
        {
            // For example "C:\prj" becomes "C:/prj"; the derived paths and prjPath use this form.
            _rootPath = rootPath.Replace("\\", "/");
            _logger = logger;
            _eolStyle = config?.EOLStyle ?? QsFileAdapter.GetEOLStyle();
            _serializationService = serializationService;
            _fileAdapter = new QsFileAdapter(rootPath, logger, serializationService, _eolStyle);
            _server = config?.GetHost();
            _skipExtensions = config?.SkipExtensions ?? true;
            _skipCustomProperties = skipCustomProperties;
            _allBookmarks = allBookmarks;
            _includeBookmarks = includeBookmarks;
            _placeholders = placeholders;
            _allSheets = allSheets;
            _allPublishedSheets = allPublishedSheets;
        }

        /// <summary>
        /// The call order matters: the filter is set before any loader consults it, and
        /// AddQSProperties runs after both property files are read because it appends to them.
        /// </summary>
        public virtual QSApp Load(IEnumerable<string> filesForLoading = null)
        {
            // A null argument loads everything, the same as passing "*".
            _filesForLoading = filesForLoading ?? new[] { "*" };
            if (Directory.Exists(_rootPath) == false)
            {
                throw new ArgumentException("Prj folder doesn`t exist: " + _rootPath);
            }
            _logger.LogDebug("Working with -prj: " + _rootPath);

            // Because the check creates the object folders first, it fails only when the App file
            // or Script.qvs is missing.
            var isPrjStructureValid = CheckProjectStructure();
            if (isPrjStructureValid == false)
            {
                throw new InvalidPrjStructureException("Structure of " + _rootPath + " is invalid");
            }

            var script = ReadAndReplace(ScriptPath);

            var appProps = LoadProperties();
            var localAppProps = LoadLocalProperties();

            // appProps is not null here, since the structure check already required the App file;
            // localAppProps may be null and is handled there.
            AddQSProperties(appProps, localAppProps, _server);

            var variables = LoadVariables();
            var dimensions = LoadDimensions();
            var measures = LoadMeasures();
            var masterObjects = LoadMasterObjects();
            var genericObjects = LoadGenericObjects();
            var stories = LoadStories();
            var snapshots = LoadSnapshots();
            var libContents = LoadLibraryContents();
            var selections = LoadSelections();
            // Bookmarks stay empty unless one of the two flags is set.
            QSBookmark[] bookmarks = [];
            if (_includeBookmarks || _allBookmarks)
            {
                bookmarks = LoadBookmarks(_allBookmarks).ToArray();
            }

            // Sheets ignore the file filter for the sheet files themselves; see LoadSheets.
            var sheets = LoadSheets();
            var app = new QSApp
            {
                Properties = appProps,
                LocalProperties = localAppProps,
                Script = script,
                SheetAndWidgets = sheets,
                Variables = variables,
                Dimensions = dimensions,
                Measures = measures,
                MasterObjects = masterObjects,
                GenericObjects = genericObjects,
                Stories = stories,
                Snapshots = snapshots,
                LibraryContent = libContents,
                Selections = selections,
                Bookmarks = bookmarks
            };

            return app;
        }

        /// <summary>
        /// The twelve folders are created first, so all the Directory.Exists checks then pass and
        /// the result depends only on the App properties file and Script.qvs.
        /// </summary>
        private bool CheckProjectStructure()
        {
            CreateFoldersIfNotExists(VariablesDirPath, SheetsDirPath, DimensionsDirPath, MeasuresDirPath,
                ExtensionsDirPath, BookmarksDirPath, StoriesDirPath, SnapshotsDirPath, MasterObjectsDirPath,
                GenericObjectsDirPath, LibraryContentDirPath, SelectionsDirPath);

            return File.Exists(AppPropsPath) &&
                   File.Exists(ScriptPath) &&
                   Directory.Exists(VariablesDirPath) &&
                   Directory.Exists(SheetsDirPath) &&
                   Directory.Exists(DimensionsDirPath) &&
                   Directory.Exists(MeasuresDirPath) &&
                   Directory.Exists(ExtensionsDirPath) &&
                   Directory.Exists(BookmarksDirPath) &&
                   Directory.Exists(StoriesDirPath) &&
                   Directory.Exists(SnapshotsDirPath) &&
                   Directory.Exists(MasterObjectsDirPath) &&
                   Directory.Exists(GenericObjectsDirPath) &&
                   Directory.Exists(LibraryContentDirPath) &&
                   Directory.Exists(SelectionsDirPath);
        }

        /// <summary>
        /// Directory.CreateDirectory does nothing for a folder that already exists, so calling this
        /// on every load is harmless.
        /// </summary>
        private static void CreateFoldersIfNotExists(params string[] paths)
        {
            foreach (var path in paths)
            {
                Directory.CreateDirectory(path);
            }
        }

        /// <summary>
        /// Pairs are applied one after another in dictionary order, so text inserted by one value
        /// can be replaced by a later pair. Example: with {"env":"prod"}, "db_@{env}" becomes
        /// "db_prod".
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

        private string ReadAndReplace(string path)
        {
            var value = File.ReadAllText(path);
            return ReplacePlaceholders(value);
        }

        /// <summary>
        /// The path is made absolute first, so filter entries must be absolute paths in the same
        /// form. An entry "/prj/Measures/m1" matches "/prj/Measures/m1/measure.json", because it is
        /// a prefix of that path.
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
        /// This is the reverse of ShouldLoadFile: a folder counts when some filter entry starts
        /// with its full path, that is, when a requested file lies inside it.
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
        /// Returns null for a missing file. YAML text is deserialized directly, while JSON goes
        /// through a JObject first so that an old Owner value can be reshaped.
        /// </summary>
        private QSAppProperties LoadPropertiesInternal(string filePath)
        {
            if (File.Exists(filePath) == false)
            {
                return null;
            }

            _logger.LogDebug("Reading " + Path.GetFileName(filePath));
            var appPropsText = ReadAndReplace(filePath);
            QSAppProperties appProps;
            if (_serializationService.FileExtension.ToLower() == ".yaml")
            {
                appProps = _serializationService.Deserialize<QSAppProperties>(appPropsText);
            }
            else
            {
                var rootObject = JsonConvert.DeserializeObject<JObject>(appPropsText);
                // A 1.0-format file holds Owner as a plain string; it has no child values, so it
                // is wrapped into an owner object before the typed deserialize. A file without
                // Owner is read as it is.
                if (rootObject["Owner"] != null && !rootObject["Owner"].Values().Any()) //it should be compatible with 1.0 format
                {
                    var ownerObj = new QopsOwner() { name = rootObject["Owner"].ToString() };
                    rootObject["Owner"] = JToken.FromObject(ownerObj);
                }

                // The adjusted JObject is written out to text again and then read into the typed
                // class, so the wrapped Owner is deserialized like a native one.
                var text = JsonConvert.SerializeObject(rootObject, Formatting.Indented);
                appProps = JsonConvert.DeserializeObject<QSAppProperties>(text);
            }

            // prjPath always points at the normalized root, whatever the file contains.
            appProps.prjPath = _rootPath;
            return appProps;
        }

        public virtual QSAppProperties LoadProperties()
        {
            return LoadPropertiesInternal(AppPropsPath);
        }

        public virtual QSAppProperties LoadLocalProperties()
        {
            return LoadPropertiesInternal(AppLocalPropsPath);
        }

        /// <summary>
        /// Runs only when both the CustomProperties and Tags folders exist. Tags are converted with
        /// the server host, combined with the custom properties, appended to both property sets,
        /// and written to the App file.
        /// </summary>
        private void AddQSProperties(QSAppProperties props, QSAppProperties localProps, string server)
        {
            var customPropsDirPath = _rootPath.Cd("CustomProperties");
            var tagsDirPath = _rootPath.Cd("Tags");
            if (Directory.Exists(customPropsDirPath) && Directory.Exists(tagsDirPath))
            {
                var customProperties = _fileAdapter.LoadAppCustomProperties();
                var tags = _fileAdapter.LoadTags();
                var qsProps = QrsExtensionFull.ToProperties(tags?.Select(x => x.ToTag(server)), customProperties, server).ToList();
                props.Properties.AddRange(qsProps);

                // The App file is saved before the folders are deleted, so if writing throws the
                // folders remain. After deletion, the next load does not append the same entries
                // again. Local properties get the entries in memory but are not saved.
                SaveProperties(props);
                localProps?.Properties?.AddRange(qsProps);
                Directory.Delete(customPropsDirPath, true);
                Directory.Delete(tagsDirPath, true);
            }
        }

        /// <summary>
        /// Always writes App{ext}, never the local properties file, using the adapter's retrying
        /// write.
        /// </summary>
        public virtual void SaveProperties(QSAppProperties appProperties)
        {
            var appFilename = Path.Combine(_rootPath, "App" + FileExtension);
            _fileAdapter.WriteWithRetries(appFilename, appProperties, _eolStyle);

            _logger.LogInformation(" Written app info", true);
        }


        /// <summary>
        /// Each object lives in its own subfolder as
        /// &lt;objDir&gt;/&lt;name&gt;/&lt;objFileName&gt;&lt;ext&gt;, for example
        /// Measures/abc/measure.json. Subfolders without that file are skipped. An error reading
        /// one folder is logged and the loop goes on, so one bad file does not stop the rest.
        /// </summary>
        public virtual IEnumerable<T> LoadObjects<T>(string objDirPath, string objFileName, bool loadAllFiles = false)
                    where T : IAppObject
        {
            var result = new List<T>();
            if (!Directory.Exists(objDirPath))
            {
                return result;
            }

            var dirs = Directory.GetDirectories(objDirPath, "*", SearchOption.TopDirectoryOnly)
                .Select(Path.GetFileName)
                .Where(name => !string.IsNullOrEmpty(name));

            foreach (var dirName in dirs)
            {
                try
                {
                    _logger.LogDebug("Reading " + objFileName + " " + dirName);
                    var filePath = objDirPath.Cd(dirName).Cd(objFileName + FileExtension);
                    if (!File.Exists(filePath))
                    {
                        continue;
                    }

                    if (!loadAllFiles && !ShouldLoadFile(filePath))
                    {
                        // The stub is built by calling CreateInstance on a default T with the
                        // folder name and false, and keeps the object's place in the list without
                        // reading its file.
                        var empty = Activator.CreateInstance<T>().CreateInstance(dirName, false);
                        result.Add((T)empty);
                        continue;
                    }

                    var objectText = ReadAndReplace(filePath);
                    var val = _serializationService.Deserialize<T>(objectText);
                    result.Add(val);
                    _logger.LogDebug("Finished reading " + objFileName + " " + dirName);
                }
                catch (Exception ex)
                {
                    _logger.LogError("Error reading " + objFileName + " " + dirName + ": " + ex.Message);
                }
            }

            return result;
        }

        /// <summary>
        /// Works like LoadObjects, but recurses: an object's children are subfolders of its own
        /// folder holding the same file name. Exceptions are not caught here and propagate to the
        /// caller.
        /// </summary>
        protected virtual IEnumerable<T> LoadHierarchyObjects<T>(string objDirPath, string objFileName, bool loadAllFiles = false, IHierarchyAppObject parent = null)
            where T : IHierarchyAppObject
        {
            var result = new List<T>();
            if (!Directory.Exists(objDirPath))
            {
                return result;
            }

            var dirs = Directory.GetDirectories(objDirPath, "*", SearchOption.TopDirectoryOnly)
                .Select(Path.GetFileName)
                .Where(name => !string.IsNullOrEmpty(name));

            if (parent != null && parent.Children != null && parent.Children.Any())
            {
                // Folders are sorted by their position in the parent's Children list. Unlisted
                // names get index -1 and come first, in their original order because OrderBy is
                // stable. Example: Children ["b","a"] and folders a, b, c give c, b, a.
                dirs = dirs.OrderBy(x => Array.IndexOf(parent.Children.ToArray(), x));
            }

            foreach (var dirName in dirs)
            {
                _logger.LogDebug("Reading " + objFileName + " object " + dirName);
                var filePath = objDirPath.Cd(dirName).Cd(objFileName + FileExtension);
                if (!File.Exists(filePath))
                {
                    continue;
                }

                if (!loadAllFiles && !ShouldLoadFile(filePath))
                {
                    var empty = (T)Activator.CreateInstance<T>().CreateInstance(dirName, false);
                    result.Add(empty);
                    continue;
                }

                var objectText = ReadAndReplace(filePath);

                // Only JSON widget text is reshaped before deserializing; YAML widget text is used
                // as read.
                if (typeof(T) == typeof(QSWidget) && _serializationService.FileExtension == ".json")
                {
                    objectText = GetUpdatedWidgetStructure(objectText);
                }

                var val = _serializationService.Deserialize<T>(objectText);

                // Nested levels always pass loadAllFiles false, so even when the top call loads
                // everything, deeper objects are still filtered by ShouldLoadFile.
                val.ChildrenFull = LoadHierarchyObjects<T>(objDirPath.Cd(dirName), objFileName, false, val).Cast<IHierarchyAppObject>();

                result.Add(val);
                _logger.LogDebug("Finished reading " + objFileName + " object " + dirName);
            }

            return result;
        }

        public virtual IEnumerable<QsMeasure> LoadMeasures()
        {
            return LoadObjects<QsMeasure>(MeasuresDirPath, "measure", false);
        }

        public virtual IEnumerable<QsDimension> LoadDimensions()
        {
            return LoadObjects<QsDimension>(DimensionsDirPath, "dimension", false);
        }

        /// <summary>
        /// Without allBookmarks only unpublished bookmarks are returned; published ones are dropped
        /// after loading.
        /// </summary>
        public virtual IEnumerable<QSBookmark> LoadBookmarks(bool allBookmarks)
        {
            var bookmarks = LoadObjects<QSBookmark>(BookmarksDirPath, "bookmark", false);
            if (allBookmarks)
            {
                return bookmarks;
            }

            return bookmarks?.Where(x => x.Published == false);
        }

        /// <summary>
        /// Each matching file directly in the folder is one object, so there are no subfolders
        /// here. Filtered-out files become stubs named after the file name without its extension.
        /// </summary>
        public virtual IEnumerable<T> LoadObjectsFromFiles<T>(string rootObjFolder, string objFileName, string excludeFilesPattern = null)
            where T : IAppObject
        {
            var objDirPath = _rootPath.Cd(rootObjFolder);

            var result = new List<T>();
            if (!Directory.Exists(objDirPath))
            {
                return result;
            }

            foreach (var filePath in Directory.GetFiles(objDirPath, "*" + FileExtension, SearchOption.TopDirectoryOnly))
            {
                if (!filePath.ToLower().EndsWith(FileExtension))
                {
                    continue;
                }

                // The pattern is compared against the end of the lowercased path, so a file ending
                // in the pattern is skipped even though it has the right extension.
                if (!string.IsNullOrEmpty(excludeFilesPattern) && filePath.ToLower().EndsWith(excludeFilesPattern))
                {
                    continue;
                }

                if (!ShouldLoadFile(filePath))
                {
                    var empty = (T)Activator.CreateInstance<T>().CreateInstance(Path.GetFileNameWithoutExtension(filePath), false);
                    result.Add(empty);
                    continue;
                }

                _logger.LogDebug("Reading " + objFileName + " " + filePath);
                var objectText = ReadAndReplace(filePath);
                var val = _serializationService.Deserialize<T>(objectText);
                result.Add(val);
                _logger.LogDebug("Finished reading " + objFileName + " " + filePath);
            }

            return result;
        }

        public virtual IEnumerable<QSVariable> LoadVariables()
        {
            return LoadObjectsFromFiles<QSVariable>("Variables", "variable");
        }


        public IEnumerable<QsSnapshot> LoadSnapshots()
        {
            return LoadObjectsFromFiles<QsSnapshot>("Snapshots", "snapshot");
        }

        public virtual IEnumerable<QsStory> LoadStories()
        {
            // For example "s1.json" is loaded as a story while "s1-data.json" is skipped.
            return LoadObjectsFromFiles<QsStory>("Stories", "story", "-data" + FileExtension);
        }

        public virtual IEnumerable<QsMasterObject> LoadMasterObjects()
        {
            var masterObjDirPath = _rootPath.Cd("MasterObjects");
            return LoadHierarchyObjects<QsMasterObject>(masterObjDirPath, "masterObject");
        }

        protected virtual IEnumerable<QsGenericObject> LoadGenericObjects()
        {
            var genericObjDirPath = _rootPath.Cd("GenericObjects");
            return LoadHierarchyObjects<QsGenericObject>(genericObjDirPath, "genericObject");
        }

        /// <summary>
        /// Sheet files are all read because the Published and Approved checks need their contents.
        /// Unless _allSheets is set, a sheet is kept when it is published and, unless
        /// _allPublishedSheets is set, also approved.
        /// </summary>
        public virtual IEnumerable<QSSheetAndWidgets> LoadSheets()
        {
            var sheets = LoadObjects<QSSheetAndWidgets>(SheetsDirPath, "sheet", true);
            if (!_allSheets)
            {
                // The Where runs over the same sheet objects, so the widgets and ShouldProcess set
                // in the loop below are kept when the caller enumerates the result.
                sheets = sheets.Where(x => x.Sheet.Published && (_allPublishedSheets || x.Sheet.Approved));
            }

            foreach (var sheet in sheets)
            {
                // The sheet folder is found by the sheet's Id, so the folder name must equal that
                // Id.
                var sheetDirPath = SheetsDirPath.Cd(sheet.Sheet.Id);
                // Top-level widgets are always read; nested widgets are filtered through
                // LoadHierarchyObjects.
                sheet.Widgets = LoadHierarchyObjects<QSWidget>(sheetDirPath.Cd("Widgets"), "widget", true);
                // Marks a sheet for processing when any requested file lies inside its folder.
                sheet.ShouldProcess = ShouldLoadFolder(sheetDirPath);
            }

            return sheets;
        }

        /// <summary>
        /// Replaces each child object with its "Id" token, so {"Children":[{"Id":"w1",...}]}
        /// becomes {"Children":["w1"]}. An empty Children array leaves the text unchanged.
        /// </summary>
        public static string GetUpdatedWidgetStructure(string widgetText)
        {
            var obj = JsonConvert.DeserializeObject<JObject>(widgetText);

            var children = (JArray)obj["Children"];
            if (children.Any())
            {
                try
                {
                    var childIds = children.Select(x => x["Id"]).ToList();
                    obj["Children"] = JArray.FromObject(childIds);
                    widgetText = JsonConvert.SerializeObject(obj, Formatting.Indented);
                }
                catch
                {
                    //skip.
                    //It can fail for some old widgets because for old ones Children is the array of strings
                }
            }

            return widgetText;
        }

        /// <summary>
        /// A missing selections file gives an empty sequence. The file is not checked against the
        /// filter, and its whole content is deserialized as one sequence.
        /// </summary>
        public IEnumerable<OneAndOnlyOneSelections> LoadSelections()
        {
            if (!File.Exists(SelectionsFilepath))
            {
                return [];
            }

            var selectionsJson = ReadAndReplace(SelectionsFilepath);
            return _serializationService.Deserialize<IEnumerable<OneAndOnlyOneSelections>>(selectionsJson);
        }

        /// <summary>
        /// Each top-level folder under LibraryContent is a location. Every file beneath it at any
        /// depth, except .gitkeep and files left out by the filter, becomes an entry. Example:
        /// LibraryContent/Images/logo.png gives Location "Images" and Name "/logo.png" or
        /// "\logo.png", because the Name keeps its leading separator.
        /// </summary>
        public IQsLibraryContentHelper LoadLibraryContents()
        {
            var libraryContents = new List<QsContentLibraryEntry>();
            var contentFileHelper = new QsLibraryContentFileHelper(libraryContents, _fileAdapter);

            //skip processing if LibraryContent is not there
            if (!Directory.Exists(LibraryContentDirPath))
            {
                // With no LibraryContent folder the helper is returned with an empty list.
                return contentFileHelper;
            }
            var rootDirs = Directory.GetDirectories(LibraryContentDirPath);

            foreach (var rootDir in rootDirs)
            {
                var files = Directory.GetFiles(rootDir, "*", SearchOption.AllDirectories);
                foreach (var file in files)
                {
                    if (Path.GetFileName(file) == ".gitkeep")
                    {
                        continue;
                    }
                    if (ShouldLoadFile(file))
                    {
                        libraryContents.Add(new QsContentLibraryEntry()
                        {
                            Name = file.Replace(rootDir, ""),
                            Location = rootDir
                                .Replace(LibraryContentDirPath, "")
                                .TrimStart('\\', '/')
                        });
                    }
                }
            }

            return contentFileHelper;
        }
    }
}
