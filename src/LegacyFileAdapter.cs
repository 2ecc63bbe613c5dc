/*
 * Reads and writes an app project stored as a folder tree: Script.qvs, an App file, an optional
 * App.local file, and one subfolder for each kind of item (sheets, dimensions, measures, master
 * objects, stories, variables, extensions, snapshots, selections and library content). Every path
 * is built by appending to _rootPath, and every record passes through the injected
 * ISerializationService, whose FileExtension sets the file suffix. Load checks the folder, calls
 * the per-kind Load methods and assembles a QSApp. Save deletes the existing item folders and core
 * files, then calls the per-kind Save methods. Several kinds are split into a main file plus a
 * "-Data" companion, and the Save methods change fields on the objects they are given so those
 * fields point at the companions.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QopsModule.Helpers;
using QopsModule.Helpers.Serialization;

namespace QopsModule
{
    public class LegacyFileAdapter : IFileAdapter
    {
        /// <summary>
        /// Project folder. Paths are formed by plain concatenation, such as _rootPath + "Sheets\",
        /// so it must end with a backslash. The static helpers normalize this; the constructor does
        /// not.
        /// </summary>
        public readonly string _rootPath;

        public Logger Logger;

        protected readonly ISerializationService SerializationService;

        /// <summary>
        /// When true, Load stops after reading the App and App.local properties and returns a QSApp
        /// with only those two set.
        /// </summary>
        private readonly bool _loadOnlyProps;

        public LegacyFileAdapter(string rootPath, Logger logger, ISerializationService serializationService, bool loadOnlyProps = false)
        {
            _rootPath = rootPath;
            Logger = logger;
            SerializationService = serializationService;
            this._loadOnlyProps = loadOnlyProps;
        }

        /// <summary>
        /// Suffix for every file this class reads or writes. The Load methods lower-case file names
        /// before comparing them with it, so an extension with upper-case letters would match no
        /// file there.
        /// </summary>
        private string FileExtension => this.SerializationService.FileExtension;

        public static QSAppProperties ReadAppJson(string prjPath, Logger logger, ISerializationService serializationService, bool skipLocal = false)
        {
            // Turns forward slashes into backslashes and adds a trailing backslash, because the
            // instance methods join paths by string concatenation. For example, "C:/prj" becomes
            // "C:\prj\".
            prjPath = prjPath.Replace("/", "\\");
            if (!prjPath.EndsWith("\\")) prjPath += "\\";
            if (!Directory.Exists(prjPath)) return null;
            // App.local takes precedence. The App file is read only when no local file exists or
            // skipLocal is set; in that case the local file is still read, then discarded. Returns
            // null without reading anything when the folder is missing.
            var prj = new LegacyFileAdapter(prjPath, logger, serializationService).LoadLocalProperties(prjPath, true);
            if (prj == null || skipLocal)
            {
                return new LegacyFileAdapter(prjPath, logger, serializationService).LoadProperties(prjPath);
            }
            return prj;
        }

        public static void SaveLocalProperties(QSApp app, string prjPath, Logger logger, ISerializationService serializationService)
        {
            logger.LogInformation($"Saving App.local{serializationService.FileExtension}");
            // Same normalization as ReadAppJson. The folder is created here so the write does not
            // fail on a missing directory. Nothing is written when app.LocalProperties is null.
            prjPath = prjPath.Replace("/", "\\");
            if (!prjPath.EndsWith("\\")) prjPath += "\\";
            if (!Directory.Exists(prjPath)) Directory.CreateDirectory(prjPath);
            new LegacyFileAdapter(prjPath, logger, serializationService).SaveLocalProperties(app.LocalProperties);
        }

        /// <summary>
        /// Throws ArgumentException when the folder is missing, and InvalidPrjStructureException
        /// when the App file or Script.qvs is absent. Otherwise it reads every kind of item in the
        /// order below.
        /// </summary>
        public virtual QSApp Load(bool skipCustomProperties, Dictionary<string, string> placeholders, bool includeBookmarks, bool allBookmarks, string server, bool loadExtensions = true,
            bool verbose = true)
        {
            if (!Directory.Exists(_rootPath))
            {
                throw new ArgumentException("Prj folder doesn`t exist: " + _rootPath);
            }
            if (verbose) Logger.LogInformation($"Working with -prj: {_rootPath}");

            var scriptPath = _rootPath + @"Script.qvs";
            // CheckProjectStructure also creates missing item folders. A folder holding only App
            // and Script.qvs therefore passes, and gains empty Variables, Sheets, Dimensions,
            // Measures and Extensions folders.
            if (!CheckProjectStructure(_rootPath, SerializationService))
            {
                throw new InvalidPrjStructureException("Structure of " + _rootPath + " is invalid");
            }

            var script = File.ReadAllText(scriptPath);
            var props = LoadProperties(_rootPath);

            // Null when no App.local file exists.
            var localProperties = LoadLocalProperties(_rootPath);
            if (_loadOnlyProps)
            {
                return new QSApp { Properties = props, LocalProperties = localProperties };
            }
            
            var variables = LoadVariables();
            var dimensions = LoadDimensions();
            var measures = LoadMeasures();
            var masterObjects = LoadMasterObjects();
            var stories = LoadStories();
            var snapshots = LoadSnapshots();
            var libraryContent = LoadLibraryContents();
            var selections = LoadSelections();
            // When extensions are not requested, the app gets an empty sequence rather than null.
            IEnumerable<QopsExtension> extensions = Array.Empty<QopsExtension>();
            if(loadExtensions)
                extensions = LoadExtensions(true, server);
            var sheets = LoadSheets();

            var app = new QSApp
            {
                Properties = props,
                LocalProperties = localProperties,
                Script = script,
                SheetAndWidgets = sheets,
                Variables = variables,
                Dimensions = dimensions,
                Measures = measures,
                MasterObjects = masterObjects,
                Extensions = extensions,
                Stories = stories,
                Snapshots = snapshots,
                LibraryContent = libraryContent,
                Selections = selections
            };

            return app;
        }

        /// <summary>
        /// Each dimension is a pair of files: &lt;name&gt;&lt;ext&gt; holds the serialized record,
        /// and &lt;name&gt;-data&lt;ext&gt; holds its properties, which are stored unparsed in
        /// PropertiesJson. With an extension of .json, "Dimensions\d1.json" pairs with
        /// "Dimensions\d1-data.json". A dimension whose data file is missing is logged and left
        /// out. A missing Dimensions folder gives an empty list.
        /// </summary>
        public virtual IEnumerable<QsDimension> LoadDimensions()
        {
            var dimensionPath = _rootPath + @"Dimensions\";
            var dimensions = new List<QsDimension>();

            if (Directory.Exists(dimensionPath))
            {
                var dims = Directory.GetFiles(dimensionPath, @"*", SearchOption.TopDirectoryOnly);
                foreach (var dim in dims)
                {
                    // Lower-casing lets a "-Data" file written by SaveDimensions be recognized as
                    // a companion instead of being parsed as a dimension.
                    if (dim.ToLower().EndsWith(FileExtension) && !dim.ToLower().EndsWith($"-data{FileExtension}"))
                    {
                        var dimString = File.ReadAllText(dim);
                        var qsDim = SerializationService.Deserialize<QsDimension>(dimString);

                        var dataPath = dim.Replace(FileExtension, $"-data{FileExtension}");
                        if (!File.Exists(dataPath))
                        {
                            Logger.LogInformation($"Can't get data of dimension {qsDim.Name}");
                            continue;
                        }
                        var dimData = File.ReadAllText(dataPath);

                        qsDim.PropertiesJson = dimData;

                        dimensions.Add(qsDim);
                    }
                }
            }

            return dimensions;
        }

        /// <summary>
        /// Each subfolder of Extensions is one extension. With workWithApp, the record is the first
        /// file with the serializer's suffix inside that subfolder; otherwise it is
        /// Extensions\&lt;folder name&gt;&lt;ext&gt; beside the subfolder. Reference records are
        /// then read from every file, at any depth, under &lt;subfolder&gt;\&lt;extension name&gt;\
        /// and attached as ext.references. Subfolders with no record file are logged and skipped.
        /// </summary>
        public virtual IEnumerable<QopsExtension> LoadExtensions(bool workWithApp, string server)
        {
            var extensionPathFull = _rootPath + "Extensions\\";
            var extensions = new List<QrsExtensionFull>();

            if (Directory.Exists(extensionPathFull))
            {
                var folders = Directory.GetDirectories(extensionPathFull, "*", SearchOption.TopDirectoryOnly);
                foreach (var folder in folders)
                {
                    string extensionPath;
                    if (workWithApp)
                    {
                        extensionPath = Directory.GetFiles(folder, "*" + SerializationService.FileExtension, SearchOption.TopDirectoryOnly)
                            .FirstOrDefault();
                    }
                    else
                    {
                        var name = folder.Split('\\').Last();
                        extensionPath = extensionPathFull + name + SerializationService.FileExtension;
                        if (!File.Exists(extensionPath))
                            extensionPath = null;
                    }

                    if (extensionPath == null)
                    {
                        Logger.LogInformation("Missing extension file: " + folder);
                        continue;
                    }

                    var ext = SerializationService.Deserialize<QrsExtensionFull>(File.ReadAllText(extensionPath));

                    // 100 is only an initial capacity; the list grows past it.
                    var references = new List<Reference>(100);
                    var refPath = folder.TrimEnd('\\') + "\\" + ext.Name + "\\";
                    // Directory.GetFiles throws DirectoryNotFoundException when the <extension
                    // name> folder does not exist inside the extension's subfolder. That ends the
                    // whole load.
                    var refs = Directory.GetFiles(refPath, @"*", SearchOption.AllDirectories);
                    foreach (var refFile in refs)
                    {
                        var reference = SerializationService.Deserialize<Reference>(File.ReadAllText(refFile));
                        references.Add(reference);
                    }

                    ext.references = references.ToArray();


                    extensions.Add(ext);
                }

            }

            return extensions;
        }

        /// <summary>
        /// Lists files only; no content is read here. Each immediate subfolder of LibraryContent is
        /// a location, and every file below it, at any depth, becomes an entry. For example, with
        /// root C:\prj\, the file C:\prj\LibraryContent\Default\img\a.png gives Location "Default"
        /// and Name "\img\a.png". Files lying directly in LibraryContent are not listed.
        /// </summary>
        public IQsLibraryContentHelper LoadLibraryContents()
        {
            var libraryContentPath = _rootPath + @"LibraryContent\";
            var libraryEntries = new List<QsContentLibraryEntry>();
            // The helper receives the list before it is filled, together with this adapter.
            // Entries are added afterwards to that same list instance.
            var helper = new QsLibraryContentFileHelper(libraryEntries, this);

            //skip processing if LibraryContent is not there
            if (!Directory.Exists(libraryContentPath))
            {
                return helper;
            }

            var locations = Directory.GetDirectories(libraryContentPath);
            foreach (var location in locations)
            {
                var files = Directory.GetFiles(location, "*", SearchOption.AllDirectories);
                foreach (var file in files)
                {
                    libraryEntries.Add(new QsContentLibraryEntry()
                    {
                        Name = file.Replace(location, ""),
                        Location = location.Replace(libraryContentPath, "")
                    });
                }
            }

            return helper;
        }

        /// <summary>
        /// Reads App.local from _rootPath; the prjPath argument does not change which file is read.
        /// Returns null when the file is absent.
        /// </summary>
        public virtual QSAppProperties LoadLocalProperties(string prjPath, bool verbose = true)
        {
            var appLocalPath = _rootPath + @"App.local" + FileExtension;
            QSAppProperties localProperties = null;
            if (File.Exists(appLocalPath))
            {
                if (verbose) Logger.LogInformation($@"Reading App.local{FileExtension}");
                var localPropertiesString = File.ReadAllText(appLocalPath);
                localProperties = SerializationService.Deserialize<QSAppProperties>(localPropertiesString);
            }

            return localProperties;
        }

        /// <summary>
        /// Uses the same main-file and "-data" companion scheme as LoadDimensions, for master
        /// objects. A missing companion is logged and the object is skipped.
        /// </summary>
        public virtual IEnumerable<QsMasterObject> LoadMasterObjects()
        {
            var masterObjectPath = _rootPath + @"MasterObjects\";
            var masterObjects = new List<QsMasterObject>();

            if (Directory.Exists(masterObjectPath))
            {
                var masterObjectsFiles = Directory.GetFiles(masterObjectPath, @"*", SearchOption.TopDirectoryOnly);
                foreach (var masterObject in masterObjectsFiles)
                {
                    if (masterObject.ToLower().EndsWith(FileExtension) && !masterObject.ToLower().EndsWith($"-data{FileExtension}"))
                    {
                        var masterObjectString = File.ReadAllText(masterObject);
                        var qsMasterObject = SerializationService.Deserialize<QsMasterObject>(masterObjectString);

                        var dataPath = masterObject.Replace(FileExtension, $"-data{FileExtension}");
                        if (!File.Exists(dataPath))
                        {
                            Logger.LogInformation($"Cant get data of measure {qsMasterObject.Name}");
                            continue;
                        }
                        var masterObjectData = File.ReadAllText(dataPath);

                        qsMasterObject.PropertiesJson = masterObjectData;

                        masterObjects.Add(qsMasterObject);
                    }
                }
            }

            return masterObjects;
        }

        /// <summary>
        /// Uses the same main-file and "-data" companion scheme as LoadDimensions, for measures. A
        /// missing companion is logged and the measure is skipped.
        /// </summary>
        public virtual IEnumerable<QsMeasure> LoadMeasures()
        {
            var measurePath = _rootPath + @"Measures\";
            var measures = new List<QsMeasure>();

            if (Directory.Exists(measurePath))
            {
                var measureFiles = Directory.GetFiles(measurePath, @"*", SearchOption.TopDirectoryOnly);
                foreach (var measureFile in measureFiles)
                {
                    if (measureFile.ToLower().EndsWith(FileExtension) && !measureFile.ToLower().EndsWith($"-data{FileExtension}"))
                    {
                        var measureString = File.ReadAllText(measureFile);
                        var qsMeasure = SerializationService.Deserialize<QsMeasure>(measureString);

                        var dataPath = measureFile.Replace(FileExtension, $"-data{FileExtension}");
                        if (!File.Exists(dataPath))
                        {
                            Logger.LogInformation($"Cant get data of measure {qsMeasure.Name}");
                            continue;
                        }
                        var measureData = File.ReadAllText(dataPath);

                        qsMeasure.PropertiesJson = measureData;

                        measures.Add(qsMeasure);
                    }
                }
            }

            return measures;
        }

        /// <summary>
        /// Reads App&lt;ext&gt; from _rootPath regardless of prjPath. File.ReadAllText throws when
        /// the file is missing; Load checks for it first through CheckProjectStructure.
        /// </summary>
        public virtual QSAppProperties LoadProperties(string prjPath)
        {
            var appPath = _rootPath + @"App" + FileExtension;
            var appString = File.ReadAllText(appPath);

            return SerializationService.Deserialize<QSAppProperties>(appString);
        }

        /// <summary>
        /// Opens one library file for reading, or returns null if it does not exist. Name may use
        /// either slash and may start with a separator, as LoadLibraryContents produces it.
        /// GetPathWithin throws if location or name would lead outside LibraryContent. The caller
        /// owns the returned stream and must dispose it.
        /// </summary>
        public Stream LoadQlikSenseLibraryContent(string name, string location)
        {
            var path = _rootPath + $@"LibraryContent\";
            // For example, location "Default" and name "/img/a.png" become
            // LibraryContent\Default\img\a.png.
            var fullPath = GetPathWithin(path, Path.Combine(path, location, name.Replace("/", "\\").Trim('\\')));
            this.Logger.LogInformation(fullPath);

            if (!File.Exists(fullPath))
                return null;

            return File.OpenRead(fullPath);
        }

        /// <summary>
        /// Creates the Selections folder as a side effect, even though it only reads. Returns an
        /// empty array when selections&lt;ext&gt; is absent.
        /// </summary>
        public IEnumerable<OneAndOnlyOneSelections> LoadSelections()
        {
            var path = _rootPath + $@"Selections\";
            Directory.CreateDirectory(path);

            var selectionPath = Path.Combine(path, "selections" + FileExtension);
            if (!File.Exists(selectionPath))
                return Array.Empty<OneAndOnlyOneSelections>();

            var selectionData = File.ReadAllText(selectionPath);

            return SerializationService.Deserialize<IEnumerable<OneAndOnlyOneSelections>>(selectionData);
        }

        /// <summary>
        /// A sheet is loaded only when Sheets\&lt;x&gt;&lt;ext&gt; has a sibling folder
        /// Sheets\&lt;x&gt;, which is the layout SaveSheets writes. Inside the folder named after
        /// the deserialized sheet's Id, Properties&lt;ext&gt; is read unparsed into
        /// SheetProperties, and ReadAllText throws if that file is missing. Widgets\ is then loaded
        /// recursively.
        /// </summary>
        public virtual IEnumerable<QSSheetAndWidgets> LoadSheets()
        {
            var sheetPath = _rootPath + @"Sheets\";
            var sheets = new List<QSSheetAndWidgets>();

            if (Directory.Exists(sheetPath))
            {
                var sheetsFiles = Directory.GetFiles(sheetPath, @"*" + FileExtension, SearchOption.TopDirectoryOnly);
                var sheetsFolders = Directory.GetDirectories(sheetPath, "*", SearchOption.TopDirectoryOnly);
                foreach (var sheetFile in sheetsFiles)
                {
                    // GetDirectories returns full paths without a trailing separator, so stripping
                    // the suffix from the full file path gives a string that can be compared
                    // directly.
                    if (sheetsFolders.Contains(sheetFile.Replace(FileExtension, "")))
                    {
                        var sheetAndWidgetString = File.ReadAllText(sheetFile);
                        var sheet = SerializationService.Deserialize<QSSheetAndWidgets>(sheetAndWidgetString);

                        // This path is built from the Id inside the file, not from the file name,
                        // so the two must agree.
                        var sheetFullPath = sheetPath + sheet.Sheet.Id + @"\";
                        var propsPath = sheetFullPath + "Properties" + FileExtension;
                        var propsString = File.ReadAllText(propsPath);
                        var props = new QsSheetProperties()
                        {
                            Id = sheet.Sheet.Id,
                            PropertiesJson = propsString
                        };
                        sheet.SheetProperties = props;

                        var widgetPath = sheetFullPath + @"Widgets\";
                        // Load the widgets.

                        var widgets = LoadQsWidget(widgetPath, Logger, SerializationService);

                        sheet.Widgets = widgets;


                        sheets.Add(sheet);
                    }
                }
            }

            return sheets;
        }

        /// <summary>
        /// Every top-level file with the suffix is a snapshot. Unlike dimensions, there is no
        /// "-data" companion to skip or read.
        /// </summary>
        public IEnumerable<QsSnapshot> LoadSnapshots()
        {
            var snapshotPath = _rootPath + @"Snapshots\";
            var snapshots = new List<QsSnapshot>();

            if (Directory.Exists(snapshotPath))
            {
                var snapshotFiles = Directory.GetFiles(snapshotPath, @"*", SearchOption.TopDirectoryOnly);
                foreach (var snapshotFile in snapshotFiles)
                {
                    if (snapshotFile.ToLower().EndsWith(FileExtension))
                    {
                        var snapshotString = File.ReadAllText(snapshotFile);
                        var snapshot = SerializationService.Deserialize<QsSnapshot>(snapshotString);

                        snapshots.Add(snapshot);
                    }
                }
            }

            return snapshots;
        }

        /// <summary>
        /// Story files ending in -data are skipped but never read; each story is a single file.
        /// </summary>
        public virtual IEnumerable<QsStory> LoadStories()
        {
            var storyPath = _rootPath + @"Stories\";
            var stories = new List<QsStory>();

            if (Directory.Exists(storyPath))
            {
                var storiesFiles = Directory.GetFiles(storyPath, @"*", SearchOption.TopDirectoryOnly);
                foreach (var storyFile in storiesFiles)
                {
                    if (storyFile.ToLower().EndsWith(FileExtension) && !storyFile.ToLower().EndsWith($"-data{FileExtension}"))
                    {
                        var storyString = File.ReadAllText(storyFile);
                        var story = SerializationService.Deserialize<QsStory>(storyString);

                        stories.Add(story);
                    }
                }
            }

            return stories;
        }

        /// <summary>
        /// Every file in Variables is deserialized, whatever its suffix.
        /// </summary>
        public virtual IEnumerable<QSVariable> LoadVariables()
        {
            var variablePath = _rootPath + @"Variables\";
            var variables = new List<QSVariable>();

            if (Directory.Exists(variablePath))
            {
                var variablesFiles = Directory.GetFiles(variablePath, @"*", SearchOption.TopDirectoryOnly);
                foreach (var variable in variablesFiles)
                {
                    var variableString = File.ReadAllText(variable);
                    var qsVariable = SerializationService.Deserialize<QSVariable>(variableString);
                    variables.Add(qsVariable);
                }
            }

            return variables;
        }

        /// <summary>
        /// Replaces the project on disk. If the folder exists, the nine item folders, the App file,
        /// App.Local and Script.qvs are deleted first, then everything is rewritten from app.
        /// LibraryContent is not in the delete list, so old library files remain unless an entry
        /// overwrites them. The Save methods below change fields on objects inside app
        /// (PropertiesJson, WidgetJson, references, Widgets), so app does not keep its loaded shape
        /// afterwards.
        /// </summary>
        public virtual void Save(QSApp app, bool isAppFromWork, string server, bool includeBookmarks, bool allBookmarks, bool skipExtensions = false)
        {
            if (Directory.Exists(_rootPath))
            {
                try
                {
                    var sheetsPath = Path.Combine(_rootPath, "Sheets");
                    var dimensionPath = Path.Combine(_rootPath, "Dimensions");
                    var extensionPath = Path.Combine(_rootPath, "Extensions");
                    var masterObjectPath = Path.Combine(_rootPath, "MasterObjects");
                    var storyPath = Path.Combine(_rootPath, "Stories");
                    var measurePath = Path.Combine(_rootPath, "Measures");
                    var variablePath = Path.Combine(_rootPath, "Variables");
                    var selectionPath = Path.Combine(_rootPath, "Selections");
                    var snapshotsPath = Path.Combine(_rootPath, "Snapshots");

                    var directoriesToDelete = new[]{sheetsPath, dimensionPath, extensionPath, masterObjectPath, 
                        storyPath, measurePath, variablePath, selectionPath, snapshotsPath};

                    foreach (var dir in directoriesToDelete)
                    {
                        if (Directory.Exists(dir))
                        {
                            Directory.Delete(dir, true);
                        }
                    }

                    // File.Delete does not throw for a missing file, so App and Script.qvs need no
                    // existence check.
                    File.Delete(Path.Combine(_rootPath, @"App" + FileExtension));
                    if (File.Exists(Path.Combine(_rootPath, @"App.Local" + FileExtension)))
                        File.Delete(Path.Combine(_rootPath, @"App.Local" + FileExtension));
                    File.Delete(Path.Combine(_rootPath, @"Script.qvs"));
                }
                catch (Exception ex)
                {
                    // Turns the system message for a directory that cannot be removed into a
                    // clearer error. Any other failure is rethrown.
                    if (ex.Message == "The directory is not empty")
                    {
                        throw new Exception("Cannot delete existing folder because it`s open in explorer.");
                    }
                    throw ex;
                }
            }

            Directory.CreateDirectory(_rootPath);
            var scriptPath = _rootPath + @"Script.qvs";
            // A null script is written as an empty file, so a later structure check still finds
            // Script.qvs.
            File.WriteAllText(scriptPath, app.Script ?? "");
            Logger.LogInformation(@" Written script");
            SaveProperties(app.Properties);
            SaveLocalProperties(app.LocalProperties);

            SaveVariables(app.Variables);

            SaveDimensions(app.Dimensions);
            SaveMeasures(app.Measures);
            SaveMasterObjects(app.MasterObjects);

            SaveStories(app.Stories);

            // Extensions are always saved in per-extension subfolders here, matching Load, which
            // reads them with workWithApp true.
            SaveExtensions(app.Extensions, true, server);
            SaveSheets(app.SheetAndWidgets, false);
            SaveSnapshots(app.Snapshots);

            this.SaveLibraryContent(app.LibraryContent);
            this.SaveSelections(app.Selections);
        }

        /// <summary>
        /// Writes the serialized Properties to &lt;Id&gt;-Data&lt;ext&gt;. It then sets
        /// PropertiesJson to the relative name "./&lt;Id&gt;-Data&lt;ext&gt;" before serializing
        /// the dimension itself to &lt;Id&gt;&lt;ext&gt;. Dimensions sharing an Id overwrite each
        /// other's files.
        /// </summary>
        public virtual void SaveDimensions(IEnumerable<QsDimension> dimensions)
        {
            var dimensionPath = _rootPath + @"Dimensions\";
            Directory.CreateDirectory(dimensionPath);
            foreach (var dim in dimensions)
            {
                var dimPath = dimensionPath + dim.Id + FileExtension;
                var dataPath = dimensionPath + dim.Id + "-Data" + FileExtension;
                File.WriteAllText(dataPath, SerializationService.Serialize(dim.Properties));
                dim.PropertiesJson = "./" + dim.Id + "-Data" + FileExtension;
                File.WriteAllText(dimPath, SerializationService.Serialize(dim));
            }
            Logger.LogInformation(@" Written dimensions");
        }

        /// <summary>
        /// With workWithApp, each extension gets its own Extensions\&lt;Name&gt;\ folder; otherwise
        /// all files go straight into Extensions\. Each reference is written as its own file, at a
        /// path taken from its externalPath. The main record is then written last to
        /// &lt;Name&gt;&lt;ext&gt;. Returns one "Done" result per extension.
        /// </summary>
        public virtual List<ExtensionResult> SaveExtensions(IEnumerable<QopsExtension> extensions, bool workWithApp, string server, HookHelper hookHelper = null)
        {
            var extensionPath = _rootPath + "Extensions\\";
            Directory.CreateDirectory(extensionPath);
            var results = new List<ExtensionResult>();
            foreach (var ext in extensions)
            {
                var qrsExt = ext as QrsExtensionFull;
                string extensionPathFixed;
                if (workWithApp)
                {
                    // Throws when Name contains ".." or separators that would leave Extensions.
                    // The GetPathWithin calls whose result is ignored serve only as this check.
                    extensionPathFixed = GetPathWithin(extensionPath, extensionPath + qrsExt.Name + @"\");
                }
                else
                {
                    extensionPathFixed = extensionPath;
                }
                GetPathWithin(extensionPath, extensionPathFixed + qrsExt.Name + FileExtension);

                Directory.CreateDirectory(extensionPathFixed);

                foreach (var qrsExtensionReference in qrsExt.references)
                {
                    // For example, externalPath "/extensions/MyExt/js/main.js" gives
                    // "MyExt\js\main.js". Path then becomes the fixed folder plus "MyExt\js\",
                    // which is created below, and the reference is written to the fixed folder
                    // plus "MyExt\js\main.js". With workWithApp and Name "MyExt", that is
                    // Extensions\MyExt\MyExt\js\main.js, where LoadExtensions looks. The stripped
                    // path needs at least one backslash, or LastIndexOf returns -1 and Substring
                    // throws.
                    var src = qrsExtensionReference.externalPath.Replace("/extensions/", "").Replace("/", "\\");

                    var path = qrsExtensionReference.externalPath.Replace("/extensions/", "").Replace("/", "\\");
                    path = extensionPathFixed + path.Substring(0, path.LastIndexOf("\\")) + "\\";
                    GetPathWithin(extensionPathFixed, path);
                    GetPathWithin(extensionPathFixed, Path.Combine(extensionPathFixed, src));

                    try
                    {
                        Directory.CreateDirectory(path);
                        // The existence check turns a silent failure into a
                        // DirectoryNotFoundException; the failing path is logged before the
                        // rethrow.
                        if (!Directory.Exists(path))
                        {
                            throw new DirectoryNotFoundException("Didnt manage to create directory.");
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogInformation(path);
                        throw ex;
                    }

                    try
                    {
                        File.WriteAllText(Path.Combine(extensionPathFixed, src), SerializationService.Serialize(qrsExtensionReference));
                    }
                    catch (Exception ex)
                    {
                        Logger.LogInformation(qrsExt.Name);
                        Logger.LogInformation(qrsExtensionReference.externalPath);
                        Logger.LogInformation(Path.Combine(extensionPathFixed, src));

                        throw ex;
                    }
                }

                // The references already live in their own files, so they are cleared before the
                // main record is serialized. The caller's object keeps the empty array.
                qrsExt.references = new Reference[0];
                var path2 = extensionPathFixed + qrsExt.Name + FileExtension;

                File.WriteAllText(path2, SerializationService.Serialize(qrsExt));

                results.Add(qrsExt.GetActionResult("Done"));


            }
            Logger.LogInformation(" Written extensions");
            return results;
        }

        /// <summary>
        /// Writes each entry's Content stream to LibraryContent\&lt;Location&gt;\&lt;Name&gt;,
        /// creating folders as needed and replacing existing files. Content is rewound to position
        /// 0 first, so it must be seekable. The stream is not disposed here.
        /// </summary>
        public void SaveLibraryContent(IQsLibraryContentHelper libraryContent)
        {
            var path = _rootPath + @"LibraryContent\";
            Directory.CreateDirectory(path);

            foreach (var entry in libraryContent.GetContentLibraryEntries())
            {
                var filePath = GetPathWithin(path, Path.Combine(path, entry.Location, entry.Name.Replace("/", "\\").Trim('\\')));
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));

                using (var file = File.Create(filePath))
                {
                    entry.Content.Seek(0, SeekOrigin.Begin);
                    entry.Content.CopyTo(file);
                }    
            }

            this.Logger.LogInformation(" Written library contents");
        }

        /// <summary>
        /// Writes App.local only when properties are given; a null argument writes nothing.
        /// </summary>
        public virtual void SaveLocalProperties(QSAppProperties appProperties)
        {
            var localPropPath = Path.Combine(_rootPath, "App.local" + FileExtension);
            if (appProperties != null)
            {
                File.WriteAllText(localPropPath, SerializationService.Serialize(appProperties));
                Logger.LogInformation(@" Written local app info");
            }
        }

        /// <summary>
        /// Uses the same two-file layout as SaveDimensions, keyed by Id, and sets PropertiesJson to
        /// the companion's relative name.
        /// </summary>
        public virtual void SaveMasterObjects(IEnumerable<QsMasterObject> qsMasterObjects)
        {
            var masterObjectPath = _rootPath + @"MasterObjects\";
            Directory.CreateDirectory(masterObjectPath);
            foreach (var master in qsMasterObjects)
            {
                var masterObjectFilePath = masterObjectPath + master.Id + FileExtension;
                var dataPath = masterObjectPath + master.Id + "-Data" + FileExtension;
                File.WriteAllText(dataPath, SerializationService.Serialize(master.Properties));
                master.PropertiesJson = "./" + master.Id + "-Data" + FileExtension;
                File.WriteAllText(masterObjectFilePath, SerializationService.Serialize(master));

            }
            Logger.LogInformation(@" Written measures");
        }

        /// <summary>
        /// Uses the same two-file layout as SaveDimensions, keyed by Id, and sets PropertiesJson to
        /// the companion's relative name.
        /// </summary>
        public virtual void SaveMeasures(IEnumerable<QsMeasure> measures)
        {
            var measurePath = _rootPath + @"Measures\";
            Directory.CreateDirectory(measurePath);
            foreach (var measure in measures)
            {
                var measureFilePath = measurePath + measure.Id + FileExtension;
                var dataPath = measurePath + measure.Id + "-Data" + FileExtension;
                File.WriteAllText(dataPath, SerializationService.Serialize(measure.Properties));
                measure.PropertiesJson = "./" + measure.Id + "-Data" + FileExtension;
                File.WriteAllText(measureFilePath, SerializationService.Serialize(measure));
            }
            Logger.LogInformation(@" Written measures");
        }

        public virtual void SaveProperties(QSAppProperties appProperties)
        {
            var appPath = Path.Combine(_rootPath, @"App" + FileExtension);

            File.WriteAllText(appPath, SerializationService.Serialize(appProperties));
            Logger.LogInformation(@" Written app info");
        }

        /// <summary>
        /// Sorted by Field, so the file's order does not depend on the order the selections arrive
        /// in. All selections go into one file.
        /// </summary>
        public virtual void SaveSelections(IEnumerable<BaseSelection> selections)
        {
            var path = _rootPath + $@"Selections\";
            Directory.CreateDirectory(path);

            var sortedSelections = selections.OrderBy(x => x.Field).ToList();

            var selectionPath = Path.Combine(path, "selections" + FileExtension);
            File.WriteAllText(selectionPath, SerializationService.Serialize(sortedSelections));
        }

        /// <summary>
        /// Sheets that are null, or that lack Sheet or Widgets, are skipped. For each remaining
        /// sheet, Properties&lt;ext&gt; and the widget tree go into Sheets\&lt;Id&gt;\, and the
        /// sheet record goes to Sheets\&lt;Id&gt;&lt;ext&gt; beside it, the pairing LoadSheets
        /// requires. Widgets is set to an empty array first, so the record does not repeat the
        /// widget files; this changes the caller's object.
        /// </summary>
        public virtual void SaveSheets(IEnumerable<QSSheetAndWidgets> sheets, bool isAppFromWork)
        {
            var sheetPath = _rootPath + @"Sheets\";
            Directory.CreateDirectory(sheetPath);
            foreach (var sheetAndWidgets in sheets)
            {
                if (sheetAndWidgets != null && sheetAndWidgets.Sheet != null && sheetAndWidgets.Widgets != null)
                {
                    var sheetDirPath = sheetPath + sheetAndWidgets.Sheet.Id + @"\";
                    Directory.CreateDirectory(sheetDirPath);

                    var propsPath = sheetDirPath + "Properties" + FileExtension;
                    // SheetProperties must be non-null here, because only Sheet and Widgets are
                    // checked above.
                    File.WriteAllText(propsPath, SerializationService.Serialize(sheetAndWidgets.SheetProperties.Properties));

                    var widgetPath = sheetDirPath + @"Widgets\";
                    Directory.CreateDirectory(widgetPath);

                    foreach (var widget in sheetAndWidgets.Widgets)
                    {
                        SaveQsWidget(widget, widgetPath);
                    }
                    sheetAndWidgets.Widgets = new QSWidget[0];
                    File.WriteAllText(sheetPath + sheetAndWidgets.Sheet.Id + FileExtension, SerializationService.Serialize(sheetAndWidgets));
                }
            }

            Logger.LogInformation(@" Written sheets and widgets");
        }

        /// <summary>
        /// Writes one file per snapshot, named after Properties.Info.Id, so all three levels must
        /// be non-null.
        /// </summary>
        public virtual void SaveSnapshots(IEnumerable<QsSnapshot> snapshots)
        {
            var snapshotPath = this._rootPath + @"Snapshots\";
            Directory.CreateDirectory(snapshotPath);
            foreach (var snapshot in snapshots)
            {
                var snapshotItemPath = snapshotPath + snapshot.Properties.Info.Id + FileExtension;
                File.WriteAllText(snapshotItemPath, this.SerializationService.Serialize(snapshot));
            }

            this.Logger.LogInformation(@" Written snapshots");
        }

        /// <summary>
        /// Writes one file per story, named by Id; stories with equal Ids overwrite each other.
        /// </summary>
        public virtual void SaveStories(IEnumerable<QsStory> stories)
        {
            var storyPath = _rootPath + @"Stories\";
            Directory.CreateDirectory(storyPath);
            foreach (var story in stories)
            {
                var storyItemPath = storyPath + story.Id + FileExtension;
                File.WriteAllText(storyItemPath, SerializationService.Serialize(story));
            }
            Logger.LogInformation(@" Written stories");
        }

        /// <summary>
        /// Files are named by Name, not Id, so when two variables share a Name only the last one
        /// remains.
        /// </summary>
        public virtual void SaveVariables(IEnumerable<QSVariable> variables)
        {
            var variablePath = _rootPath + @"Variables\";
            Directory.CreateDirectory(variablePath);
            foreach (var qsVariable in variables)
            {
                File.WriteAllText(variablePath + qsVariable.Name + FileExtension, SerializationService.Serialize(qsVariable));
            }

            Logger.LogInformation(@" Written vars");
        }

        /// <summary>
        /// Creates the Variables, Sheets, Dimensions, Measures and Extensions folders before
        /// testing them. The result therefore turns on whether the App file and Script.qvs exist.
        /// </summary>
        private static bool CheckProjectStructure(string path, ISerializationService serializationService)
        {
            var scriptPath = path + @"Script.qvs";
            var appPath = path + "App" + serializationService.FileExtension;
            var variablePath = path + @"Variables\";
            var sheetPath = path + @"Sheets\";
            var dimensionPath = path + @"Dimensions\";
            var measurePath = path + @"Measures\";
            var extensionPath = path + @"Extensions\";
            CreateFoldersIfNotExists(variablePath, sheetPath, dimensionPath, measurePath, extensionPath);
            if (File.Exists(appPath) && File.Exists(scriptPath) && Directory.Exists(variablePath) &&
                Directory.Exists(sheetPath) && Directory.Exists(dimensionPath) && Directory.Exists(measurePath) && Directory.Exists(extensionPath))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Blocks paths that leave baseFolder, such as ".." segments, by comparing fully resolved
        /// paths case-insensitively. The extra separator test rejects siblings sharing a prefix:
        /// with base C:\prj\Lib, C:\prj\Lib\a passes but C:\prj\Library\a fails. Returns the path
        /// unchanged, not its resolved form, and otherwise throws InvalidOperationException.
        /// </summary>
        private static string GetPathWithin(string baseFolder, string path)
        {
            var fullBase = Path.GetFullPath(baseFolder).TrimEnd('\\', '/');
            var fullPath = Path.GetFullPath(path);
            if (!fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase) ||
                (fullPath.Length > fullBase.Length && fullPath[fullBase.Length] != '\\' && fullPath[fullBase.Length] != '/'))
            {
                throw new InvalidOperationException("Path is outside of the folder " + baseFolder + ": " + path);
            }

            return path;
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
        /// Loads the widgets in one folder: each &lt;Id&gt;&lt;ext&gt; file plus its
        /// &lt;Id&gt;-data&lt;ext&gt; companion, whose text goes unparsed into WidgetJson. Children
        /// are read recursively from the subfolder named after the widget's Id, and a missing
        /// folder ends the recursion with an empty list. A widget without a companion is logged and
        /// skipped, together with its children.
        /// </summary>
        private static List<QSWidget> LoadQsWidget(string path, Logger logger, ISerializationService serializationService)
        {
            var widgets = new List<QSWidget>();
            if (!Directory.Exists(path))
            {
                return widgets;
            }

            var widgetFiles = Directory.GetFiles(path, @"*" + serializationService.FileExtension, SearchOption.TopDirectoryOnly);

            foreach (var widgetFile in widgetFiles)
            {
                // Companion files are skipped here and read through their main file below.
                if (widgetFile.ToLower().EndsWith("data" + serializationService.FileExtension))
                {
                    continue;
                }

                var widgetFileContent = File.ReadAllText(widgetFile);
                var widget = serializationService.Deserialize<QSWidget>(widgetFileContent);

                var dataPath = widgetFile.Replace(serializationService.FileExtension, "-data" + serializationService.FileExtension);
                if (!File.Exists(dataPath))
                {
                    logger.LogInformation($"Cant get data of widget {dataPath}");
                    continue;
                }
                var widgetData = File.ReadAllText(dataPath);

                widget.WidgetJson = widgetData;

                var childrenPath = path + widget.Id + @"\";
                var children = LoadQsWidget(childrenPath, logger, serializationService);
                widget.ChildrenFull = children;

                widgets.Add(widget);
            }

            return widgets;
        }

        /// <summary>
        /// Writes the children first, into &lt;path&gt;&lt;Id&gt;\, then the widget's own pair of
        /// files. The data file receives WidgetJson as raw text, not re-serialized. WidgetJson is
        /// then replaced by the bare file name "&lt;Id&gt;-Data&lt;ext&gt;", with no "./" prefix
        /// unlike dimensions, before the record is written. ChildrenFull must be non-null.
        /// </summary>
        private void SaveQsWidget(QSWidget widget, string path)
        {
            foreach (QSWidget child in widget.ChildrenFull)
            {
                var childrenPath = path + widget.Id + @"\";
                if (!Directory.Exists(childrenPath))
                {
                    Directory.CreateDirectory(childrenPath);
                }
                SaveQsWidget(child, childrenPath);
            }
            var widgetJsonPath = path + widget.Id + SerializationService.FileExtension;
            var widgetDataJsonPath = path + widget.Id + "-Data" + SerializationService.FileExtension;
            File.WriteAllText(widgetDataJsonPath, widget.WidgetJson);
            widget.WidgetJson = widget.Id + "-Data" + SerializationService.FileExtension;
            File.WriteAllText(widgetJsonPath, SerializationService.Serialize(widget));


        }
    }
}
