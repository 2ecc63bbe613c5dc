/*
 * Writes a Qlik Sense app's script, properties, objects, sheets, selections and library files into
 * a folder tree, staging everything in a per-user temp directory first. Save builds the temp tree
 * and runs each Save method into it. It then adds .gitkeep files to empty folders, prunes
 * bookmarks and old subfolders under the root path, and copies the temp tree over the root. The
 * root is only changed after every save step has succeeded, and the temp directory is removed
 * whether or not a step fails. When an object's file already exists under the root and its content
 * is unchanged, the existing text is reused; otherwise the file is rewritten with any YAML
 * comments carried over, so unchanged items produce no diff.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using QmsApi;
using QopsModule.Dtos.QlikSense;
using QopsModule.Helpers;
using QopsModule.Helpers.Serialization;
using QopsModule.YamlCommentMerger;
using Qlik.Engine;
using Qlik.Sense.Client;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace QopsModule
{
    public class AppSaver
    {
        private readonly string _rootPath;
        /// <summary>
        /// Falls back to QsFileAdapter.GetEOLStyle() when config gives none, while the file adapter
        /// itself receives only config's value, which may be null.
        /// </summary>
        private readonly EOLStyle? _eolStyle;
        private readonly QsFileAdapter _fileAdapter;
        private readonly Logger _logger;

        private readonly QopsModule.Helpers.Serialization.ISerializationService _serializationService;

        private string FileExtension => _serializationService.FileExtension;

        /// <summary>
        /// Per-user staging root under the system temp folder; TempAppDir below it is named only
        /// after the last segment of the root path.
        /// </summary>
        private static string TempFolderPath => Path.Combine(Path.GetTempPath(), "QOps_" + Environment.UserName);

        private string TempAppDir => TempFolderPath.Cd(Path.GetFileName(_rootPath));

        private string TempSelectionsDirPath => TempAppDir.Cd("Selections");

        /// <summary>
        /// Single file for all selections, e.g. "selections.yaml" with a YAML serializer.
        /// </summary>
        private string TempSelectionsFilePath => Path.Combine(TempSelectionsDirPath, "selections" + FileExtension);

        private string TempScriptPath => TempAppDir.Cd("Script.qvs");

        private string TempSheetsDirPath => TempAppDir.Cd("Sheets");

        private string TempVariablesDirPath => TempAppDir.Cd("Variables");

        private string TempDimensionsDirPath => TempAppDir.Cd("Dimensions");

        private string TempMeasuresDirPath => TempAppDir.Cd("Measures");

        private string TempExtensionsDirPath => TempAppDir.Cd("Extensions");

        private string TempBookmarksDirPath => TempAppDir.Cd("Bookmarks");

        private string TempStoriesDirPath => TempAppDir.Cd("Stories");

        private string TempSnapshotsDirPath => TempAppDir.Cd("Snapshots");

        private string TempMasterObjectsDirPath => TempAppDir.Cd("MasterObjects");

        private string TempGenericObjectsDirPath => TempAppDir.Cd("GenericObjects");

        private string TempLibraryContentDirPath => TempAppDir.Cd("LibraryContent");

        /// <summary>
        /// Set once in the constructor by checking for the App file under the root path; when
        /// false, no local file is read and every object is written fresh.
        /// </summary>
        private readonly bool _existsAppInLocalStorage;
        /// <summary>
        /// Defaults to true when there is no config; when true, CleanAppDirectory leaves the root's
        /// Extensions folder in place.
        /// </summary>
        private readonly bool _skipExtensions;
        /// <summary>
        /// When true, SaveSheets keeps Published, Approved and Owner from existing sheet files and
        /// marks sheets without a local file as published and approved.
        /// </summary>
        private readonly bool _isAppFromWork;
        /// <summary>
        /// Both bookmark flags only affect CleanBookmarks: allBookmarks replaces the root's
        /// Bookmarks folder entirely, includeBookmarks removes unpublished local bookmarks, and
        /// with neither the local bookmarks are kept and merged with the saved ones.
        /// </summary>
        private readonly bool _includeBookmarks;
        private readonly bool _allBookmarks;
        private readonly QSApp _app;

        /// <summary>
        /// Save properties, script, variables, masterobjects etc of QlikApp
        /// </summary>
        /// <param name="rootPath">Folder where to save App json</param>
        public AppSaver(QSApp app, string rootPath, Logger logger, QopsModule.Helpers.Serialization.ISerializationService serializationService, QopsConfig? config, bool isAppFromWork, bool includeBookmarks, bool allBookmarks)
        {
            _fileAdapter = new QsFileAdapter(rootPath, logger, serializationService, config?.EOLStyle);
            // Backslashes become forward slashes, so the path.Replace(TempAppDir, _rootPath) calls
            // below yield forward-slash local paths; the file adapter above still receives the
            // unconverted rootPath.
            _rootPath = rootPath.Replace("\\", "/");
            _logger = logger;
            _eolStyle = config?.EOLStyle ?? QsFileAdapter.GetEOLStyle();
            _serializationService = serializationService;
            _skipExtensions = config?.SkipExtensions ?? true;
            _includeBookmarks = includeBookmarks;
            _allBookmarks = allBookmarks;
            _isAppFromWork = isAppFromWork;

            _app = app;
            // Evaluated before any writes and against the root path, not the temp tree.
            _existsAppInLocalStorage = File.Exists(_rootPath.Cd("App" + FileExtension));
        }

        /// <summary>
        /// Save to files
        /// </summary>
        public virtual void Save()
        {
            // If any save step throws, the root has not yet been cleaned or overwritten, and the
            // finally block still removes the staging directory.
            try
            {
                CreateTempFolder();
                CreateInitialFolders();
                SaveAllData();
                // Runs after all saves, so folders created by CreateInitialFolders that stayed
                // empty get a .gitkeep and are kept by Git.
                CreateGitKeepsInEmptyDirs(TempAppDir);

                //Remove unpublished bookmarks from repo
                CleanBookmarks();

                //Delete the subfolders of rootPath, except bookmarks and skipped extensions
                CleanAppDirectory();

                //Copy files from temp to rootPath
                CopyFilesRecursivelyFromTemp(new DirectoryInfo(TempAppDir), new DirectoryInfo(_rootPath));
            }
            finally
            {
                // Runs even when a step throws; an exception raised here replaces any exception
                // from the try block.
                Directory.Delete(TempAppDir, true);
            }
        }

        /// <summary>
        /// Takes all files and all directories of the "source" directory, and copies them to the "target" directory.
        /// </summary>
        private static void CopyFilesRecursivelyFromTemp(DirectoryInfo source, DirectoryInfo target)
        {
            // Makes sure the target exists
            Directory.CreateDirectory(target.FullName);

            // Copies all files
            foreach (System.IO.FileInfo file in source.GetFiles())
                file.CopyTo(Path.Combine(target.FullName, file.Name), true);

            // Recursively copies all directories
            foreach (DirectoryInfo dir in source.GetDirectories())
            {
                // CreateSubdirectory succeeds when the folder already exists, so copying merges
                // into existing trees and overwrites same-named files.
                DirectoryInfo subDir = target.CreateSubdirectory(dir.Name);
                CopyFilesRecursivelyFromTemp(dir, subDir);
            }
        }

        /// <summary>
        /// Adjusts the root's Bookmarks folder before the temp copy merges into it; it must run
        /// before the copy because CleanAppDirectory never touches that folder.
        /// </summary>
        private void CleanBookmarks()
        {
            var bookmarkDir = _rootPath.Cd("Bookmarks");

            if (!Directory.Exists(bookmarkDir))
                return;

            if (_allBookmarks)
            {
                // Removing the whole folder means it ends up holding only the bookmarks saved in
                // this run.
                Directory.Delete(bookmarkDir, true);
                return;
            }

            if (!_includeBookmarks)
                return;

            var bookmarks = _fileAdapter.LoadBookmarks(true, bookmarkDir);

            if (!bookmarks.Any())
                return;

            var unpublishedBookmarks = bookmarks.Where(x => x.Published == false);

            // Each bookmark's folder is taken to be named by its Id; Directory.Delete throws if
            // that folder does not exist.
            foreach (var bookmark in unpublishedBookmarks)
                Directory.Delete(bookmarkDir.Cd(bookmark.Id), true);
        }

        /// <summary>
        /// Deletes each immediate subfolder of the root except the excluded ones, so objects
        /// removed from the app disappear; top-level files such as App and Script are not deleted
        /// here but overwritten by the copy.
        /// </summary>
        private void CleanAppDirectory()
        {
            if (!Directory.Exists(_rootPath))
                return;

            var folders = Directory.GetDirectories(_rootPath);

            foreach (var folder in folders)
            {
                var folderName = new DirectoryInfo(folder).Name;

                // Names are compared case-sensitively, so a folder named "bookmarks" would be
                // deleted.
                if (folderName == "Bookmarks" || (folderName == "Extensions" && _skipExtensions))
                    continue;

                DeleteDirectoryIfExists(folder);
            }
        }

        private static void DeleteDirectoryIfExists(string path, bool recursive = true)
        {
            if (Directory.Exists(path))
                Directory.Delete(path, recursive);
        }

        /// <summary>
        /// Generate a recursive .gitkeep file in every empty directory under <paramref name="path" />
        /// </summary>
        /// <param name="path">The directory path where to generate .gitkeep files</param>
        /// <returns>True when <paramref name="path" /> holds no files and only empty subdirectories, false otherwise</returns>
        private static bool CreateGitKeepsInEmptyDirs(string path)
        {
            // Post-order walk: a child that returns true gets a .gitkeep yet still counts as empty
            // for its parent. Example: with A/B both empty, B gets a .gitkeep and returns true, A
            // has no files so returns true and gets one from its caller; the starting path itself
            // never receives one.
            bool allSubDirectoriesEmpty = true;
            foreach (var subDirectory in Directory.EnumerateDirectories(path))
            {
                if (CreateGitKeepsInEmptyDirs(subDirectory))
                {
                    CreateGitKeep(subDirectory);
                }
                else
                {
                    allSubDirectoriesEmpty = false;
                }
            }

            if (allSubDirectoriesEmpty && !Directory.EnumerateFiles(path).Any())
            {
                return true;
            }

            return false;
        }

        private static void CreateGitKeep(string path)
        {
            var gitKeepPath = Path.Combine(path, ".gitkeep");
            // Writes a zero-length file, overwriting any existing .gitkeep.
            File.WriteAllText(gitKeepPath, string.Empty);
        }

        /// <summary>
        /// Remove existing and create new temp folder
        /// </summary>
        private void CreateTempFolder()
        {
            //delete temp folder if exists
            if (Directory.Exists(TempAppDir))
            {
                try
                {
                    Directory.Delete(TempAppDir, true);
                }
                catch (IOException)
                {
                    // Rethrown with the folder path in the message so the locked folder can be
                    // identified.
                    throw new IOException($"Cannot delete folder: {TempAppDir}. It may be open in another process.");
                }
                catch (UnauthorizedAccessException)
                {
                    throw new UnauthorizedAccessException($"Access denied to folder: {TempAppDir}.");
                }
            }

            //create temp folder
            Directory.CreateDirectory(TempAppDir);
        }

        private void SaveAllData()
        {
            // Runs sequentially; an exception in one action stops the remaining ones and, through
            // Save, leaves the root untouched.
            var saveActions = new List<Action>
    {
        () => SaveScript(_app.Script),
        () => SaveAppProperties(_app.Properties),
        () => SaveAppLocalProperties(_app.LocalProperties),
        () => SaveVariables(_app.Variables),
        () => SaveDimensions(_app.Dimensions),
        () => SaveMeasures(_app.Measures),
        () => SaveSelections(_app.Selections),
        () => SaveBookmarks(_app.Bookmarks),
        () => SaveMasterObjects(_app.MasterObjects),
        () => SaveGenericObjects(_app.GenericObjects),
        () => SaveStories(_app.Stories),
        () => SaveSheets(_app.SheetAndWidgets, _isAppFromWork),
        () => SaveSnapshots(_app.Snapshots),
        () => SaveLibraryContent(_app.LibraryContent)
    };

            // Execute save actions
            foreach (var action in saveActions)
            {
                action();
            }
        }

        /// <summary>
        /// Create folders to save app files
        /// </summary>
        public void CreateInitialFolders()
        {
            //create initial folders
            var folderNames = new[]
            {
                "Selections", "MasterObjects", "GenericObjects", "Sheets", "Snapshots",
                "Bookmarks", "Stories", "Measures", "Dimensions", "Variables", "Extensions", "LibraryContent"
            };

            // Fixed list, so every category folder exists in the temp tree even when the app has
            // nothing of that kind.
            foreach (var folderName in folderNames)
            {
                Directory.CreateDirectory(TempAppDir.Cd(folderName));
            }
        }

        /// <summary>
        /// Save app qlik app properties
        /// </summary>
        public virtual void SaveAppProperties(QSAppProperties appProperties)
        {
            // The App file sits at the top of the temp tree, e.g. App.yaml with a YAML serializer.
            string path = Path.Combine(TempAppDir, "App" + FileExtension);
            SaveObjectOrLocal(appProperties, path);
            _logger.LogInformation($" Written app info");
        }

        public virtual void SaveAppLocalProperties(QSAppProperties appProperties)
        {
            // Null local properties produce no App.local file; since top-level root files are not
            // deleted, an older App.local in the root stays.
            if (appProperties != null)
            {
                string path = Path.Combine(TempAppDir, "App.local" + _serializationService.FileExtension);
                SaveObjectOrLocal(appProperties, path);
                _logger.LogInformation($" Written local app info");
            }
        }

        /// <summary>
        /// The extension match is exact and case-sensitive: ".yaml" goes through a dynamic YAML
        /// object re-serialized to JSON with nulls dropped, ".json" is parsed directly, and
        /// anything else throws.
        /// </summary>
        public JObject DeserializeYamlOrJsonToJObject(string text, string extension)
        {
            if (extension == ".yaml")
            {
                var yamlObject = _serializationService.DeserializeYaml<dynamic>(text);
                var settings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };
                var json = JsonConvert.SerializeObject(yamlObject, settings);
                return JObject.Parse(json);
            }

            if (extension == ".json")
            {
                return JObject.Parse(text);
            }

            throw new InvalidOperationException("Unknown file extension");
        }

        /// <summary>
        /// Looks up the same relative file under the root; if IComparableObject.Compare finds it
        /// equal, the existing text is copied into temp verbatim so formatting and the stored
        /// QOpsVersion stay unchanged, otherwise the object is serialized fresh.
        /// </summary>
        public void SaveObjectOrLocal(IComparableObject obj, string path)
        {
            // Path must start with TempAppDir, e.g. <TempAppDir>/Measures/x.yaml becomes
            // <root>/Measures/x.yaml.
            var localPath = path.Replace(TempAppDir, _rootPath); // turn temp path to local path

            List<YamlComment> localComments = null;

            if (_existsAppInLocalStorage && File.Exists(localPath))
            {
                var localText = File.ReadAllText(localPath);

                // before they had a QopsVersion with an unknown value. This ensured it to avoid unnecessary diffs
                if (obj.Compare(localText, _serializationService))
                {
                    _fileAdapter.WriteWithRetries(path, localText, _eolStyle);
                    return;
                }

                // if the version is different, then we need to extract the comments from the local file
                // and add to the new object also. This is only available in yaml files
                if (_serializationService.FileExtension.ToLower() == ".yaml")
                {
                    localComments = YamlMerger.GetComments(localText);
                }


            }
            // localComments stays null when there is no local file or the output is JSON.
            _fileAdapter.WriteWithRetries(path, obj, _eolStyle, comments: localComments!);
        }

        /// <summary>
        /// Compares element by element with CompareEnumerables, so order matters; the rule of
        /// reusing local text or rewriting with comments is the same as for single objects.
        /// </summary>
        public void SaveObjectOrLocal(IEnumerable<OneAndOnlyOneSelections> selections, string path)
        {
            var localPath = path.Replace(TempAppDir, _rootPath); // turn temp path to local path


            List<YamlComment> localComments = null;

            if (_existsAppInLocalStorage && File.Exists(localPath))
            {
                var localText = File.ReadAllText(localPath);

                var localSelections = _serializationService.Deserialize<IEnumerable<OneAndOnlyOneSelections>>(localText);

                if (ComparableObjectBase.CompareEnumerables(selections, localSelections))
                {
                    _fileAdapter.WriteWithRetries(path, localText, _eolStyle);
                    return;
                }

                // if the version is different, then we need to extract the comments from the local file
                // and add to the new object also. This is only available in yaml files
                if (_serializationService.FileExtension.ToLower() == ".yaml")
                {
                    localComments = YamlMerger.GetComments(localText);
                }
            }
            

            _fileAdapter.WriteWithRetries(path, selections, _eolStyle, comments: localComments!);
            
        }

        /// <summary>
        /// Each object must also implement IComparableObject; the cast throws InvalidCastException
        /// otherwise.
        /// </summary>
        public void SaveAppObject(IEnumerable<IAppObject>? appObjects, string objDir)
        {
            if (appObjects == null|| !appObjects.Any())
                return;

            foreach (var obj in appObjects)
            {
                var path = obj.GetObjectPath(objDir, FileExtension);
                SaveObjectOrLocal((IComparableObject)obj, path);
            }
        }

        /// <summary>
        /// Computes each object's own file path, saves its ChildrenFull recursively with that path
        /// as the base, and only then writes the parent, so child locations derive from the
        /// parent's path.
        /// </summary>
        public virtual void SaveAppObject(IEnumerable<IHierarchyAppObject>? appObjects, string objectDirPath, string path = null)
        {
            if (appObjects == null)
                return;

            foreach (var obj in appObjects)
            {
                var dir = obj.GetObjectPath(objectDirPath, FileExtension, path);
                SaveAppObject(obj.ChildrenFull, objectDirPath, dir);

                SaveObjectOrLocal((IComparableObject)obj, dir);
            }
        }

        public virtual void SaveVariables(IEnumerable<QSVariable> variables)
        {
            SaveAppObject(variables, TempVariablesDirPath);
            _logger.LogInformation($"Written {variables.Count()} variables");
        }

        public virtual void SaveDimensions(IEnumerable<QsDimension> dimensions)
        {
            SaveAppObject(dimensions, TempDimensionsDirPath);
            _logger.LogInformation($"Written {dimensions.Count()} dimensions");
        }

        public virtual void SaveMeasures(IEnumerable<QsMeasure> measures)
        {
            SaveAppObject(measures, TempMeasuresDirPath);
            _logger.LogInformation($"Written {measures.Count()} measures");
        }

        public virtual void SaveStories(IEnumerable<QsStory> stories)
        {
            SaveAppObject(stories, TempStoriesDirPath);
            _logger.LogInformation($"Written {stories.Count()} stories");
        }

        public virtual void SaveBookmarks(IEnumerable<QSBookmark> bookmarks)
        {
            SaveAppObject(bookmarks, TempBookmarksDirPath);
            _logger.LogInformation($"Written {bookmarks.Count()} bookmarks");
        }

        public virtual void SaveSnapshots(IEnumerable<QsSnapshot> snapshots)
        {
            SaveAppObject(snapshots, TempSnapshotsDirPath);
            _logger.LogInformation($"Written {snapshots.Count()} snapshots");
        }

        public void SaveScript(string script)
        {
            // A null script becomes an empty file; the script is always rewritten without
            // comparing it to the local copy.
            _fileAdapter.WriteWithRetries( TempScriptPath, script ?? "",_eolStyle);
            _logger.LogInformation($"Written script");
        }
     
        /// <summary>
        /// Stamps the local file's QOpsVersion onto every incoming selection, then compares the
        /// serialized text with the local text character for character; only the first local
        /// entry's version is used.
        /// </summary>
        public virtual void SaveSelections(IEnumerable<OneAndOnlyOneSelections>? selections)
        {
            if(selections == null)
                return;

            var localPath = TempSelectionsFilePath.Replace(TempAppDir, _rootPath); // turn temp path to local path

            List<YamlComment> localComments = null;

            if (_existsAppInLocalStorage && File.Exists(localPath))
            {
                var localText = File.ReadAllText(localPath);

                var localSelections = _serializationService.Deserialize<List<OneAndOnlyOneSelections>>(localText).FirstOrDefault();

                // An empty local list gives null here, so the selections are written fresh without
                // carried-over comments.
                if (localSelections != null)
                {
                    
                    foreach(var selection in selections)
                    {
                        // Mutates the caller's selection objects; the changed version persists
                        // after this method returns.
                        selection.QOpsVersion = localSelections.QOpsVersion;
                    }

                    // Serialize must reproduce the file exactly, line endings included, for the
                    // local text to be reused.
                    if (localText == _serializationService.Serialize(selections, false))
                    {
                        _fileAdapter.WriteWithRetries(TempSelectionsFilePath, localText, _eolStyle);
                        return;
                    }

                    // if the version is different, then we need to extract the comments from the local file
                    // and add to the new object also. This is only available in yaml files
                    if (_serializationService.FileExtension.ToLower() == ".yaml")
                    {
                        localComments = YamlMerger.GetComments(localText);
                    }
                }
            }

            _fileAdapter.WriteWithRetries(TempSelectionsFilePath, selections, _eolStyle, comments: localComments!);

            _logger.LogInformation($"Written selections");
        }

        protected virtual void SaveMasterObjects(IEnumerable<QsMasterObject> qsMasterObjects, string path = null)
        {
            SaveAppObject(qsMasterObjects, TempMasterObjectsDirPath);
            _logger.LogInformation($" Written master objects");
        }

        public virtual void SaveGenericObjects(IEnumerable<QsGenericObject> qsGenericObjects, string path = null)
        {
            SaveAppObject(qsGenericObjects, TempGenericObjectsDirPath);
            _logger.LogInformation($" Written generic objects");
        }

        /// <summary>
        /// Each sheet gets a folder named by its Id that holds the sheet file and a Widgets
        /// subfolder; entries with a null Sheet or Widgets are skipped entirely.
        /// </summary>
        public void SaveSheets(IEnumerable<QSSheetAndWidgets> sheetsAndWidgets,bool isAppFromWork)
        {
            foreach (var sheetAndWidgets in sheetsAndWidgets)
            {
                if (sheetAndWidgets?.Sheet != null && sheetAndWidgets?.Widgets != null)
                {
                    var sheetDirPath = TempSheetsDirPath.Cd(sheetAndWidgets.Sheet.Id);
                    Directory.CreateDirectory(sheetDirPath);

                    _logger.LogDebug($"Saving sheet props: {sheetDirPath}");

                    var sheetFilePath = sheetDirPath.Cd("sheet" + FileExtension);

                    var localPath = sheetFilePath.Replace(TempAppDir, _rootPath);

                    var sheetWidgetsDir = sheetDirPath.Cd("Widgets");
                    Directory.CreateDirectory(sheetWidgetsDir);

                    List<YamlComment> localComments = null;



                    if (_existsAppInLocalStorage && File.Exists(localPath))
                    {
                        var localText = File.ReadAllText(localPath);

                        var localSheetAndWidgets = _serializationService.Deserialize<QSSheetAndWidgets>(localText);

                        // On a match the local text is reused, and widgets are still saved one by
                        // one through the usual comparison.
                        if (localSheetAndWidgets.Compare(sheetAndWidgets))
                        {
                            // if we compare the serialized version, we might end up in trouble because of the order of the properties
                            _fileAdapter.WriteWithRetries(sheetFilePath, localText, _eolStyle);
                            SaveAppObject(sheetAndWidgets.Widgets, sheetWidgetsDir);
                            continue;
                        }

                        if (_serializationService.FileExtension.ToLower() == ".yaml")
                        {
                            localComments = YamlMerger.GetComments(localText);
                        }

                        // Keep the 3 config fields from the local file when the app comes from work
                        if (isAppFromWork)
                        {
                            sheetAndWidgets.Sheet.Published = localSheetAndWidgets.Sheet.Published;
                            sheetAndWidgets.Sheet.Approved = localSheetAndWidgets.Sheet.Approved;
                            // Owner falls back to the incoming value only when the local file has
                            // none.
                            sheetAndWidgets.Sheet.Owner = localSheetAndWidgets.Sheet.Owner ?? sheetAndWidgets.Sheet.Owner;
                        }
                    }
                    else if (isAppFromWork)
                    {
                        // A sheet from work with no local file is written as published and
                        // approved.
                        sheetAndWidgets.Sheet.Published = true;
                        sheetAndWidgets.Sheet.Approved = true;
                    }

                    // localComments is null unless a differing local YAML file exists.
                    _fileAdapter.WriteWithRetries(sheetFilePath, sheetAndWidgets, _eolStyle, comments: localComments);

                    SaveAppObject(sheetAndWidgets.Widgets, sheetWidgetsDir);
                  
                }
            }
            _logger.LogInformation("Written sheets and widgets");
        }


  
        /// <summary>
        /// Entries are flattened into LibraryContent/_self/appcontent by file name only, so two
        /// entries with the same name end up in one file, and the later one wins.
        /// </summary>
        public virtual void SaveLibraryContent(IQsLibraryContentHelper libraryContent)
        {
            var entries = libraryContent.GetContentLibraryEntries();

            foreach (var entry in entries)
            {
                var fullPathFromApp = entry.Name;

                var fileName = Path.GetFileName(fullPathFromApp);
                var saveFile = Path.Combine(TempLibraryContentDirPath, "_self", "appcontent", fileName);

                // AppHash.txt is matched ignoring case; the regex is case-sensitive and
                // unanchored, so any name containing a pattern like "LOGO12.jpg" is skipped.
                if (fileName.IsMatch("AppHash.txt", System.Management.Automation.WildcardOptions.IgnoreCase) ||
                    Regex.IsMatch(fileName, @"LOGO\d+\.jpg"))
                {
                    continue;
                }

                Directory.CreateDirectory(Path.GetDirectoryName(saveFile));

                // Truncate empties an existing file before writing; CreateNew is used only when no
                // file exists yet.
                var mode = File.Exists(saveFile) ? FileMode.Truncate : FileMode.CreateNew;

                // Disposes each entry's stream after copying; seeking to the start needs a
                // seekable stream and undoes any earlier reads.
                using(entry.Content)
                // Save file
                using (var targetFile = File.Open(saveFile, mode, FileAccess.Write, FileShare.Read))
                {
                    entry.Content.Seek(0, SeekOrigin.Begin);
                    entry.Content.CopyTo(targetFile);
                }
            }


            _logger.LogInformation($" Written library contents");
        }
    }
}
