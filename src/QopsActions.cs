/*
 * Base class for the module's actions that move Qlik Sense apps between project folders in a git
 * working tree and the server. Project folders are the direct children of the root and of
 * configured subfolders that hold an App file with the serializer's extension. They are paired
 * with server apps through wildcard filters. The Set* and Create* methods rebuild an open app
 * through the engine API: each deletes objects the project lacks and recreates the ones marked to
 * process. Commit, Push, Pull and Release run git through PowerShell processes. Commit and Push
 * call PrepareDocuments before committing; Pull calls BuildDocuments and Release calls the
 * abstract Release after pulling.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Text;
using System.Text.RegularExpressions;
using ExifLibrary;
using Newtonsoft.Json;
using QmsApi;
using Qlik.Engine;
using Qlik.Engine.Communication;
using Qlik.Sense.Client;
using QopsModule.Dtos.QlikSense;
using QopsModule.Helpers;
using QopsModule.Helpers.Serialization;
using Field = Qlik.Engine.Field;
using Path = System.IO.Path;
using StringExtensions = QopsModule.Helpers.StringExtensions;

namespace QopsModule
{
    /// <summary>
    /// Subclasses supply Release and SetAppOwner and override the virtual operations that throw
    /// NotImplementedException here; the git and app-writing helpers are shared. Cmdlet, Config and
    /// Logger are read without null checks, so they must be assigned before those helpers run.
    /// </summary>
    public abstract class QopsActions : IQopsActions
    {
        /// <summary>
        /// Created in the constructor from the config passed in. Its extension names the App files
        /// that mark a project folder, and it is handed to every read and write of them.
        /// ChangeSerializationType builds separate instances for the old and new formats instead of
        /// using this one.
        /// </summary>
        protected ISerializationService SerializationService;

        public abstract IEnumerable<QopsActionResult> Release(bool allSheets, bool allPublishedSheets, bool reload, string rootDir, string target, string[] reduceList, string[] filter, bool skipCustomProperties, Dictionary<string, string> placeholders, bool inplace, bool removeArtefacts = false, string sortFilter = null);

        public abstract void SetAppOwner(string appId, string owner);

        /// <summary>
        /// Supplies the Force switch, the host UI used for prompts, and the Configurator whose
        /// RepositoryPath anchors configured app subfolders in some methods.
        /// </summary>
        public QopsCmdlet Cmdlet { get; set; }
        /// <summary>
        /// Supplies Mode, AppSubfolders, EOLStyle and the host. It is separate from the config
        /// given to the constructor, which only builds the serializer.
        /// </summary>
        public QopsConfig Config { get; set; }

        /// <summary>
        /// Appended directly to "App" and "App.local", with nothing between, to form the property
        /// file names.
        /// </summary>
        protected string FileExtension => SerializationService.FileExtension;

        /// <summary>
        /// Only the serializer is built here; Config, Cmdlet and Logger stay null until assigned.
        /// </summary>
        protected QopsActions(QopsConfig qopsConfig)
        {
            SerializationService = new SerializationService(qopsConfig);
        }

        /// <summary>
        /// find all directories in all subfolders based on search pattern
        /// </summary>
        /// <param name="path"></param>
        /// <param name="searchPattern"></param>
        /// <param name="alreadyFound"></param>
        /// <returns></returns>
        public static List<string> GetAllAccessibleDirectories(string path, string searchPattern, List<string> alreadyFound = null)
        {
            // The pattern is a regular expression anchored at the end of the full path, so "-prj"
            // matches "C:\repo\Sales-prj" but not "C:\repo\Sales-prj\old". The extended pattern is
            // passed down, so each level adds one more '$'; repeated end anchors test the same
            // position and match the same paths.
            searchPattern += '$';
            if (alreadyFound == null)
            {
                // One list is shared through the whole recursion and returned to the first caller,
                // so results accumulate depth first, a parent before its subfolders.
                alreadyFound = new List<string>();
            }

            try
            {
                var subDirectories = Directory.GetDirectories(path, "*", SearchOption.TopDirectoryOnly);

                foreach (var subPath in subDirectories) // process subfolders
                {
                    // The test succeeds when the pattern occurs at the end of the path, compared
                    // case-insensitively, whatever precedes it.
                    if (Regex.IsMatch(subPath,"\\w*" + searchPattern, RegexOptions.IgnoreCase))
                    {
                        alreadyFound.Add(subPath);
                    }

                    // Every subfolder is descended into, matched or not. A folder that cannot be
                    // listed throws inside its own call, so only that branch stops.
                    GetAllAccessibleDirectories(subPath, searchPattern, alreadyFound);
                }
            }
            catch (UnauthorizedAccessException)
            {
                // A folder whose listing is denied is dropped from the results even if its parent
                // added it as a match.
                alreadyFound.Remove(path);
            }

            return alreadyFound;
        }
        
        public static List<string> GetAllProjectDirs(IEnumerable<string> paths, ISerializationService serializationService)
        {
            // Null, empty and nonexistent paths are skipped, so a configured subfolder that is
            // missing does not throw.
            paths = paths.Where(x => !string.IsNullOrEmpty(x) && Directory.Exists(x));
            // Only direct children are examined, and a child counts as a project folder when it
            // holds App plus the serializer's extension. A root listed twice yields its folders
            // twice, since nothing removes duplicates.
            var files =
                paths
                    .SelectMany(path => Directory.GetDirectories(path, "*", SearchOption.TopDirectoryOnly),
                        (path, dir) => new
                        {
                            path,
                            dir
                        })
                    .Where(a => File.Exists(Path.Combine(a.dir, $"App{serializationService.FileExtension}")))
                    .Select(a => a.dir)
                    .ToList();

            // Paths are normalised to absolute form, which later comparisons with Path.GetFullPath
            // and Directory.GetParent depend on.
            return files.Select(x => new DirectoryInfo(x).FullName).ToList();
        }

        public virtual IEnumerable<ExtensionResult> BuildDataConnections(IEnumerable<ExtensionFilter> filters, string sortFilter,
            string rootDir)
        {
            throw new NotImplementedException();
        }

        public virtual IEnumerable<QopsActionResult> BuildDocuments(
            bool allSheets,
            bool allPublishedSheets,
            bool includeBookmarks,
            bool allBookmarks,
            string rootDir,
            bool useLocalExtensions,
            string[] reduce,
            bool reload,
            bool useBuildDiffs,
            string[] filter,
            bool skipCustomProperties,
            Dictionary<string, string> placeholders,
            bool inplace,
            bool publish = false,
            bool removeArtefacts = false,
            string sortFilters = null,
            string ownerToSet = null)
        {
            throw new NotImplementedException();
        }

        public virtual IEnumerable<ExtensionResult> BuildExtensions(IEnumerable<ExtensionFilter> filters, string sortFilter, string rootDir, bool skipCustomProperties, bool publish)
        {
            throw new NotImplementedException();
        }

        public int CloneBranch(string Folder, string GitUrl, string localBranch, string remoteBranch)
        {
            // Returns -1 without running git when the folder does not exist. Any other result is
            // the PowerShell exit code, which callers treat as success only when it is 0.
            if (!Directory.Exists(Folder))
            {
                Logger.LogInformation($"Invalid path: {Folder}");
                return -1;
            }
            // PowerShell provider-qualified paths carry this prefix. It is stripped so that git
            // and the process working directory receive a plain file system path.
            if (Folder.StartsWith("Microsoft.PowerShell.Core\\FileSystem::"))
            {
                Folder = Folder.Replace("Microsoft.PowerShell.Core\\FileSystem::", "");
            }

            // Every argument goes through QuoteShellArgument, so a branch or url with spaces or
            // quotes reaches git as one literal argument. The process also starts in Folder, so
            // the commands run there.
            string cmd = $"(cd {QuoteShellArgument(Folder)});";
            cmd += $"(git fetch {QuoteShellArgument(GitUrl)} {QuoteShellArgument(remoteBranch)});";
            // PowerShell's -or joins creating localBranch with checking out an existing branch of
            // that name. The -f flag discards local working tree changes on checkout.
            cmd += $"(git checkout -f -b {QuoteShellArgument(localBranch)}) -or (git checkout -f {QuoteShellArgument(localBranch)});";
            // git pull merges remoteBranch from the url into the checked-out branch. As the last
            // statement, its success decides the exit status the method returns.
            cmd += $"git pull {QuoteShellArgument(GitUrl)} {QuoteShellArgument(remoteBranch)};";
            Logger.LogInformation(cmd);
            return StartShellInWindows(cmd, Folder);
        }

        public IEnumerable<QopsActionResult> Commit(string rootDir, string branch, string message, string[] filter,
            string[] reduce, string[] ignore, string sortFilter, bool noprepare = false)
        {
            // Returns null when branch or message is missing. With noprepare the result also stays
            // null even though the commit runs, so null alone does not signal failure.
            IEnumerable<QopsActionResult> result = null;
            if (branch == null || branch.Length == 0)
            {
                Logger.LogInformation("Branch param is missing");
                return null;
            }

            if (message == null || message.Length == 0)
            {
                Logger.LogInformation("Commit message is missing");
                return null;
            }

            var status = false;
            if (!noprepare)
            {
                // Exports the apps under rootDir with bookmarks, all bookmarks, all sheets and all
                // variables, keeping extensions and data, before anything is committed. The base
                // PrepareDocuments throws, so this path needs a subclass override.
                result = PrepareDocuments(true, rootDir, true, reduce, true, filter, true, true, false, false,
                    sortFilter
                );
                // A null result, or any entry whose status reads "failed" in any letter case,
                // blocks the commit.
                status = result != null && !result.Any(x => x.Status.ToLower() == "failed");
            }

            if (noprepare || status)
            {
                CommitFolder(rootDir, branch, message, ignore);
            }
            else
            {
                Logger.LogError("Error while processing qvw`s");
            }

            return result;
        }

        protected bool ConfirmIfMoreThanTen(int count)
        {
            // A count of 10 or fewer, or the Force switch, skips the prompt and returns true.
            var ans = "";
            if (!Cmdlet.Force && count > 10)
            {
                Logger.LogInformation($"Are you sure to process {count} of applications");
                // Only the exact lowercase answers "yes" and "no" end the loop; "Yes" or "NO"
                // prompts again.
                while (ans != "yes" && ans != "no")
                {
                    Logger.LogInformation("Write yes or no");
                    ans = Cmdlet.Host.UI.ReadLine();
                }

                if (ans.ToLower() == "no") return false;
            }

            return true;
        }

        internal static string CreateTableLine(string id, string name, string owner, string stream)
        {
            var builder = new StringBuilder();
            // Name, owner and stream are each padded with spaces to 27 characters, so "Sales" gets
            // 22 spaces. Longer values are neither cut nor padded and push later columns right.
            // The id is not padded, and a null name, owner or stream throws at Length.
            var namePadding = 27 - name.Length;
            if (namePadding < 0)
            {
                namePadding = 0;
            }

            var ownerPadding = 27 - owner.Length;
            if (ownerPadding < 0)
            {
                ownerPadding = 0;
            }

            var streamPadding = 27 - stream.Length;
            if (streamPadding < 0)
            {
                streamPadding = 0;
            }

            var line = builder.Append(id).Append("|").Append(name).Append(' ', namePadding).Append("|").Append(owner).Append(' ', ownerPadding).Append("|")
                .Append(stream).Append(' ', streamPadding).Append("|").ToString();
            builder.Clear();
            return line;
        }

        public virtual IEnumerable<IQlikSenseBaseOutput> GetDataconnections(
            IEnumerable<QlikSensePrepareExtensionFilter> filters)
        {
            throw new NotImplementedException();
        }

        public virtual IEnumerable<IQlikSenseBaseOutput> GetExtensions(IEnumerable<ExtensionFilter> filters)
        {
            throw new NotImplementedException();
        }

        internal List<(string, SenseAppInfo)> GetAppsWithDirectories(string[] Filter, string rootDir,
            IEnumerable<SenseAppInfo> appsData, string appSubfolders)
        {
            IEnumerable<AppFilter> filters;
            // Each filter string becomes an AppFilter with id, name, owner and stream wildcards. A
            // null Filter array throws here.
            filters = Filter.Select(AppFilter.FromString);

            // AppFilter's companion list, AppSubfolders, is ';'-separated and resolved against
            // rootDir. Null means only rootDir is searched, and entries that do not exist are
            // dropped.
            List<string> subFolders = appSubfolders?.Split(';').ToList();

            subFolders = subFolders ?? new List<string>();
            var subFoldersWithRoot = subFolders.Select(x => Path.Combine(rootDir, x)).ToList();
            subFoldersWithRoot.Add(rootDir);

            subFoldersWithRoot = subFoldersWithRoot.Where(Directory.Exists).ToList();
            List<string> dirs = GetAllProjectDirs(subFoldersWithRoot, SerializationService);
            // Each folder is read twice: with flag true for the App file properties and with false
            // for the local reading. A folder whose reading returns null is left out of that set.
            var foundDownloadedAppsFull = dirs.Select(path => (path, QsFileAdapter.ReadApp(path, Logger, SerializationService, true))).Where(x=>x.Item2 is not null);
            var foundLocalAppsFull = dirs.Select(path => (path, QsFileAdapter.ReadApp(path, Logger, SerializationService, false))).Where(x => x.Item2 is not null);
            var foundDownloadedApps = foundDownloadedAppsFull.ToList();

            // The union pairs each folder with both readings, so a folder can be found for an app
            // by either its App id or its local id.
            var foundAppsFull = foundLocalAppsFull.Union(foundDownloadedApps).ToList();
            var result = new List<(string, SenseAppInfo)>();
            foreach (var filter in filters)
            {
                IEnumerable<SenseAppInfo> matchedApp;
                if (filter.IsOnlyId())
                {
                    // An id-only filter first looks for a project folder by its App file properties.
                    // If an App.local file exists, the server app is matched by the id stored in
                    // it. When nothing matches, the code falls back to the wildcard matching
                    // below.
                    var appPropId = foundDownloadedApps.FirstOrDefault(x => x.Item2.Id.Equals(filter.Id));
                    if (appPropId.Item2 != null && appPropId.Item1 != null)
                    {
                        SenseAppInfo senseAppInfo;
                        if (File.Exists(rootDir.Cd(appPropId.Item1).Cd("App.local" + FileExtension)))
                        {
                            var localProperties = QsFileAdapter.ReadApp(rootDir.Cd(appPropId.Item1), Logger,
                                SerializationService, false);
                            // When the local file exists, only its id is tried. If no server app
                            // has it, the filter falls through to wildcard matching without trying
                            // the App file id.
                            senseAppInfo = appsData.FirstOrDefault(x => x.Id.IsMatch(localProperties.Id, WildcardOptions.IgnoreCase));
                            if (senseAppInfo != null)
                            {
                                result.Add((appPropId.Item1, senseAppInfo));
                                continue;
                            }
                        }
                        else
                        {
                            senseAppInfo = appsData.FirstOrDefault(x => x.Id.IsMatch(appPropId.Item2.Id, WildcardOptions.IgnoreCase));
                            if (senseAppInfo != null)
                            {
                                result.Add((appPropId.Item1, senseAppInfo));
                                continue;
                            }
                        }
                    }

                }


                // All four criteria must match, case-insensitively, with the filter fields acting
                // as wildcard patterns against the server app's id, name, owner name and stream.
                matchedApp = appsData.Where(x => x.Id.IsMatch(filter.Id, WildcardOptions.IgnoreCase) &&
                                                 x.Name.IsMatch(filter.Name,WildcardOptions.IgnoreCase) &&
                                                 x.Owner.name.IsMatch(filter.Owner, WildcardOptions.IgnoreCase) &&
                                                 x.Stream.IsMatch(filter.Stream, WildcardOptions.IgnoreCase));
                foreach (SenseAppInfo app in matchedApp)
                {
                    if (app != null)
                    {
                        string appDir = null;
                        // Folders are found by exact, case-sensitive id equality, unlike the
                        // wildcard matching above.
                        var appDirs = foundAppsFull.Where(x => x.Item2.Id == app.Id).Select(x => x.path);
                        if (appDirs.Any())
                        {
                            // A folder directly under rootDir is preferred, so rootDir\Sales-prj
                            // wins over rootDir\sub\Sales-prj. Otherwise the first folder found is
                            // used.
                            appDir = appDirs.FirstOrDefault(x => Directory.GetParent(x).FullName == Path.GetFullPath(rootDir))
                                    ?? appDirs.FirstOrDefault();
                        }
                        else
                        {
                            // An app with no folder gets a new path from its trimmed name, so "
                            // Sales " becomes rootDir\Sales-prj. The folder is not created here.
                            appDir = Path.Combine(rootDir, app.Name.Trim() + "-prj");
                        }

                        // An app matched by several filters is added once per filter, so the
                        // result can hold duplicates.
                        result.Add((appDir, app));
                    }
                }
            }

            return result;
        }

        protected static string GetScriptForTechnicalReload(
            QSApp app,
            bool inplace,
            bool force,
            List<QSVariable> scriptVars = null)
        {
            string script;

            // The first part loads the app's one-and-only-one selections, or inline tables for all
            // its selections when none carries that flag.
            script = GetScriptWithSelections(app.Selections, true);

            if (inplace && scriptVars != null)
            {
                // Each script variable is written as a let with a quoted literal. The only
                // exception is when the project has a same-named variable marked as not a script
                // variable; a name absent from the project is included.
                foreach (var sVar in scriptVars)
                {
                    if (!(app.Variables
                            .FirstOrDefault(x => x.Name == sVar.Name)?
                            .IsScript == false))
                    {
                        // Quotes and dollar signs in the definition become chr() joins, so the
                        // value stays a literal without dollar expansion: it's $x becomes
                        // 'it'&chr(39)&'s '&chr(36)&'x'. Quotes are replaced first; the reverse
                        // order would rewrite the quotes inserted for '$'.
                        script =
                        script +=
                            "let " + sVar.Name + " = '" +
                            sVar.Definition.Replace("'", "'&chr(39)&'").Replace("$", "'&chr(36)&'") +
                            "';\n";
                    }
                }
            }

            //based on selections from bookmarks
            var bookmarkSelections = app.Bookmarks.Where(x => x.ShouldProcess).SelectMany(x => x.Selections);
            // Bookmark selections are always emitted as inline tables, one per selection, after
            // the app's own part. Bookmarks not marked to process are left out.
            script += GetScriptWithSelections(bookmarkSelections, false);

            return script;
        }
        /// <summary>
        /// generates a load script from selections
        /// </summary>
        /// <param name="selections"></param>
        /// <returns>load script</returns>
        private static string GetScriptWithSelections(IEnumerable<BaseSelection> selections, bool oneAndOnlyOne = true)
        {
            // No selections yield an empty string, which SetAppScript treats as nothing to reload
            // in inplace mode.
            if (!selections.Any())
            {
                return "";
            }

            var script = "";
            // When the flag is requested and any selection carries it, only flagged selections are
            // written; unflagged ones get no table in this branch.
            if (oneAndOnlyOne && selections.Any(x => x.OneAndOnlyOne == true))
            {
                // Fixed separators fix how loaded numbers are read. The empty Dummy_table comes
                // first, then the one-row OneAndOnlyOne table with one column per flagged field.
                script = 
                    "SET ThousandSep=',';\nSET DecimalSep = '.'; \n" +
                    "[Dummy_table]:\r\nLoad 1 as dummy_field\r\nAutoGenerate 0;" +
                    "[OneAndOnlyOne]:\nLOAD \n";

                // Each flagged field becomes one column holding its selection string. For example,
                // Year selected as 2021 yields '2021' as [Year].
                script += String.Join(",\n",
                    selections.Where(x => x.OneAndOnlyOne).Select(x => "'" + x.GetSelectionsString() + "' as [" + x.Field + "]")
                );

                script += "\nautogenerate(1);\r\n";
            }
            else
            {
                script = "SET ThousandSep=',';\nSET DecimalSep = '.'; \n";
                foreach (var selection in selections)
                {
                    // An expression selection whose first value starts with "=" loads two
                    // placeholder values, temp and temp1, instead of the expression text.
                    if (selection.IsExpression && selection.GetStringValues().First().StartsWith("="))
                    {
                        script += $"[{selection.Field}]:\r\n";
                        script += $"noconcatenate:\r\n";
                        script += $"LOAD * Inline\r\n";
                        script += $"[{selection.Field}\r\n";
                        script += $"    " + (string.Join("," + Environment.NewLine + "    ", new[] {"temp", "temp1"}.Select(x => "'" + x + "'"))); //1 field, 2 rows
                        script += "];\r\n";
                    }
                    else
                    {
                        // Other selections load their string values, one quoted row each, into a
                        // table named after the field. Noconcatenate keeps it from merging into an
                        // earlier table with the same columns.
                        script += $"[{selection.Field}]:\r\n";
                        script += $"noconcatenate:\r\n";
                        script += $"LOAD * Inline\r\n";
                        script += $"[{selection.Field}\r\n";
                        // Year selected as 2020 and 2021 gives the header line Year followed by
                        // '2020', and '2021' on separate indented lines.
                        script += $"    " + (string.Join("," + Environment.NewLine + "    ", selection.GetStringValues().Select(x => "'" + x + "'")));//1 field, many rows
                        script += "];\r\n";
                    }
                }
            }

            return script;
        }

        protected void CreateMasterObjects(IApp app, IEnumerable<MasterObjectObjectViewListContainer> masterObjectList, QsMasterObject masterObject, IGenericObject parent = null)
        {
            var identifierModel = app.GetAppIdentifier();
            var appId = identifierModel.AppId;
            // An existing object with the same id in the list read beforehand is destroyed first,
            // so the new object takes its place under that id.
            if (masterObjectList.Any(x => x.Info.Id == masterObject.Id))
            {
                app.DestroyGenericObject(masterObject.Id);
            }
            Logger.LogInformation("Creating master object: " + masterObject.Id + ". " + (parent == null ? "" : "Parent: " + parent.Layout.Info.Id));
            QopsMode mode = Config.Mode;
            // The app id and mode are passed to ToProperties, so the properties are built for this
            // app and platform.
            MasterObjectProperties properties = masterObject.ToProperties(appId, mode);
            Logger.LogDebug(masterObject.PropertiesJson);
            IGenericObject parentObject;
            if (parent == null)
            {
                parentObject = app.CreateGenericObject(properties).Return;
            }
            else
            {
                // Children are created under the parent and then fetched by id. That fetched
                // object becomes the parent for grandchildren.
                parent.CreateChild<MasterObject>(properties, null);
                parentObject = parent.GetChild(properties.Info.Id);
            }
            if (masterObject.ChildrenFull != null)
            {
                // Recursion walks the whole subtree, so each child's own children are created
                // beneath it in turn.
                foreach (QsMasterObject master in masterObject.ChildrenFull.Cast<QsMasterObject>())
                {
                    CreateMasterObjects(app, masterObjectList, master, parentObject);
                }
            }
        }

        protected void CreateGenericObjects(IApp app, IEnumerable<NxInfo> genericObjects, QsGenericObject genericObject, IGenericObject parent = null)
        {
            QopsMode mode = Config.Mode;
            GenericObjectProperties properties = genericObject.ToProperties(app, mode);
            IGenericObject parentObject;

            // For appprops objects, alternate states listed in the project are added to the app
            // first when missing. Existing states are not removed.
            if (properties.Info.Type == "appprops" && genericObject.StateNames is not null && genericObject.StateNames.Any())
            {
                //create state if not exists
                IEnumerable<string> applayoutStates = app.GetAppLayout().StateNames;
                foreach (string state in genericObject.StateNames)
                {
                    if (!applayoutStates.Contains(state))
                    {
                        app.AddAlternateState(state);
                    }
                }
            }

            // Creating an appprops object first destroys every appprops object in the list, not
            // only the one with the same id.
            if (properties.Info.Type == "appprops" && genericObjects.Any(x => x.Type == "appprops"))
            {
                foreach (var go in genericObjects.Where(x => x.Type == "appprops"))
                {
                    Logger.LogDebug("Deleting appprops: " + go.Id);
                    app.DestroyGenericObject(go.Id);
                }

            }
            else if (genericObjects.Where(x => x.Id == genericObject.Id).Count() > 0)
            {
                app.DestroyGenericObject(genericObject.Id);
            }

            Logger.LogInformation("Creating generic object: " + genericObject.Id + ". " + (parent == null ? "" : "Parent: " + parent.Layout.Info.Id));
            Logger.LogDebug(genericObject.PropertiesJson);
            if (parent == null)
            {
                parentObject = app.CreateGenericObject(properties).Return;
            }
            else
            {
                // Unlike master objects, the child returned by CreateChild is used directly as the
                // next parent.
                parentObject = parent.CreateChild<GenericObject>(properties, null);
            }

            if (genericObject.ChildrenFull != null)
            {
                foreach (QsGenericObject child in genericObject.ChildrenFull.Cast<QsGenericObject>())
                {
                    CreateGenericObjects(app, genericObjects, child, parentObject);
                }
            }
        }

        /// <summary>
        /// commits directory to git repo
        /// </summary>
        /// <param name="Folder"></param>
        /// <param name="Branch"></param>
        /// <param name="Message"></param>
        public void CommitFolder(string Folder, string Branch, string Message, string[] IgnoreList)
        {
            // A missing folder is only logged; no status reaches the caller, here or after git
            // runs.
            if (!Directory.Exists(Folder))
            {
                Logger.LogInformation($"Invalid path: {Folder}");

                return;
            }

            if (Folder.StartsWith("Microsoft.PowerShell.Core\\FileSystem::"))
            {
                Folder = Folder.Replace("Microsoft.PowerShell.Core\\FileSystem::", "");
            }
            var uri = new System.Uri(Folder);
            var isUnc = uri.IsUnc;

            var configurator = new QopsConfigurator(Cmdlet, Logger);
            // Each ignore entry is appended through the configurator before git runs. A null
            // IgnoreList throws here.
            foreach (string item in IgnoreList)
            {
                configurator.AppendLineToGitignore(item);
            }

                // One PowerShell command runs init, add, branch checkout and commit in that order.
                // Changes are staged before the checkout, so they are committed on the branch that
                // ends up checked out. git init on an existing repository keeps its history.
                var cmd = "cd " + QuoteShellArgument(Folder) + " ; git init; git add .; (git checkout -b " + QuoteShellArgument(Branch) + ") -or (git checkout " + QuoteShellArgument(Branch) + ") ; git commit -am " + QuoteShellArgument(Message) + " ";
                StartShell(cmd, Folder);
                Logger.LogInformation("Finished working with git");
        }

        public virtual IEnumerable<QopsActionResult> ExportQVF(string folderPath, string[] Filter, bool noData, string sortFilters)
        {
            throw new NotImplementedException();
        }

        public virtual IEnumerable<QopsActionResult> ImportQVF(string[] filePaths, bool noData)
        {
            throw new NotImplementedException();
        }

        public virtual IEnumerable<ExtensionResult> PrepareDataConnections(
            IEnumerable<QlikSensePrepareExtensionFilter> filters, string sortFilter,
            string rootDir)
        {
            throw new NotImplementedException();
        }

        public virtual IEnumerable<QopsActionResult> PrepareDocuments(bool includeBookmarks, string rootDir, bool maintainExtensions, string[] reduceList, bool allBookmarks, string[] filter, bool allSheets, bool allVariables, bool noData, bool skipCustomProperties, string sortFilters = null)
        {
            throw new NotImplementedException();
        }

        public virtual IEnumerable<ExtensionResult> PrepareExtensions(
            IEnumerable<ExtensionFilter> filters, string sortFilter,
            string rootDir, bool skipCustomProperties)
        {
            throw new NotImplementedException();
        }

        public virtual IEnumerable<QopsActionResult> PublishDocuments(string[] filters, string sortFilter, bool removeArtefacts = false)
        {
            throw new NotImplementedException();
        }

        public IEnumerable<QopsActionResult> Pull(string rootDir, string branch, string[] filter, string[] reduceList, string[] ignoreList, string remoteBranch, string url,
            Dictionary<string, string> placeholders, string sortfilter, bool nobuild = false)
        {
            // Returns null for a missing branch or remote branch, for each refusal below, and for
            // a failed clone. It also returns null after a successful pull with nobuild, so null
            // does not tell success from failure.
            if (branch == null || branch.Length == 0)
            {
                Logger.LogInformation("Branch param is missing");
                return null;
            }

            if (remoteBranch == null || remoteBranch.Length == 0)
            {
                Logger.LogInformation("RemoteBranch is missing");
                return null;
            }
            // git init makes rootDir a repository if it is not one yet, so the origin lookup has
            // something to query. This exit code is overwritten by the clone result later.
            var result = StartShellInWindows("git init", rootDir);
            var originUrl = GetCurrentGitUrl(rootDir);
            // With no origin, the url must answer git ls-remote and then becomes origin. With an
            // origin, a missing url or one failing ls-remote is replaced by the origin url; a
            // working url is used even when it differs from origin.
            if (originUrl == null)
            {
                if (!CheckRepo(rootDir, url ?? ""))
                {
                    Logger.LogInformation("Repo doesnt contain any origin and specified url is missing or invalid. Please, specify Url parameter.");
                    return null;
                }
                Logger.LogInformation("Setting repo url as " + url);
                StartShellInWindows("git remote add origin " + QuoteShellArgument(url), rootDir);
                // When origin has just been added, the local .gitignore and .qopsconfig (which the
                // cmdlet writes into a new folder) are removed before the branch is pulled, so the
                // branch's own files can take their place.
                if (File.Exists(Path.Combine(rootDir, ".gitignore")))
                {
                    File.Delete(Path.Combine(rootDir, ".gitignore"));
                }
                if (File.Exists(Path.Combine(rootDir, ".qopsconfig")))
                {
                    File.Delete(Path.Combine(rootDir, ".qopsconfig"));
                }
            }
            else if (!CheckRepo(rootDir, url ?? ""))
            {
                url = originUrl;
            }
            // Pulling into a differently named local branch is refused when that branch already
            // exists locally. show-ref --verify exits 0 only for an existing ref such as
            // refs/heads/feature.
            if (branch != remoteBranch)
            {
                var cmd = $"(git show-ref --verify {QuoteShellArgument("refs/heads/" + branch)})";
                var res = StartShellInWindows(cmd, rootDir);
                if (res == 0)
                {
                    Logger.LogInformation("Could not pull from another remote branch due to local branch with specified name already exists.");
                    return null;
                }
            }
            result = CloneBranch(rootDir, url, branch, remoteBranch);

            if (result == 0)
            {
                if (!nobuild)
                {
                    // Rebuilds the server apps from the pulled folders with bookmarks and all
                    // bookmarks. Reload, build diffs, local extensions, publishing and inplace
                    // writing are all off.
                    return BuildDocuments(false, false, true, true, rootDir, false, reduceList, false, false, filter, false, placeholders, false, false, false, sortfilter);
                }

                return null;
            }

            return null;
        }

        public IEnumerable<QopsActionResult> Push(string rootDir, string branch, string message, string[] filter,
            string[] reduce, string[] ignore, string remoteBranch, string url, string sortfilter,
            bool noprepare = false)
        {
            // The checks and url resolution follow Pull, except that a missing origin is not added
            // here; PushFolder sets origin from the url instead.
            if (branch == null || branch.Length == 0)
            {
                Logger.LogInformation("Branch param is missing");
                return null;
            }

            if (message == null || message.Length == 0)
            {
                Logger.LogInformation("Commit message is missing");
                return null;
            }

            if (remoteBranch == null || remoteBranch.Length == 0)
            {
                Logger.LogInformation("RemoteBranch is missing");
                return null;
            }

            var originUrl = GetCurrentGitUrl(rootDir);
            if (originUrl == null)
            {
                if (!CheckRepo(rootDir, url ?? ""))
                {
                    Logger.LogInformation(
                        "Repo doesnt contain any origin. Please, specify Url parameter: ");
                    return null;
                }
            }
            else if (!CheckRepo(rootDir, url ?? ""))
            {
                url = originUrl;
            }
            
            if (branch != remoteBranch)
            {
                // ls-remote --exit-code returns 0 only when the remote branch exists. So pushing a
                // differently named local branch onto an existing remote branch is refused, while
                // a new remote branch is allowed.
                var cmd = $"(git ls-remote --exit-code {QuoteShellArgument(url)} {QuoteShellArgument(remoteBranch)})";
                var res = StartShellInWindows(cmd, rootDir);
                if (res == 0)
                {
                    Logger.LogInformation("Could not push to another remote branch due to branch already exists.");
                    return null;
                }
            }

            IEnumerable<QopsActionResult> result = null;
            var status = false;
            if (!noprepare)
            {
                // Same export as Commit. The push happens only when no result failed, or when
                // noprepare skips the export.
                result = PrepareDocuments(true, rootDir, true, reduce, true, filter, true, true, false, false,
                    sortfilter
                );
                status = result != null && !result.Any(x => x.Status.ToLower() == "failed");
            }

            if (noprepare || status)
            {
                PushFolder(rootDir, branch, message, ignore, url, remoteBranch);
            }
            else
            {
                Logger.LogError("Error while processing qvw`s");
            }

            return result;
        }

        public void PushFolder(string Folder, string Branch, string Message, string[] IgnoreList, string GitUrl, string remote)
        {
            // A missing folder is only logged, and the outcome of the push is not reported either.
            if (!Directory.Exists(Folder))
            {
                Logger.LogInformation($"Invalid path: {Folder}");

                return;
            }

            if (Folder.StartsWith("Microsoft.PowerShell.Core\\FileSystem::"))
            {
                Folder = Folder.Replace("Microsoft.PowerShell.Core\\FileSystem::", "");
            }
            var configurator = new QopsConfigurator(Cmdlet, Logger);
            foreach (string item in IgnoreList)
            {
                configurator.AppendLineToGitignore(item);
            }

            // origin is removed and re-added with GitUrl on every push, so the url resolved by the
            // caller replaces any earlier origin. The trailing echo 0 makes this command end
            // successfully even when commit finds nothing to commit, so the push still runs.
            var cmd = "cd " + QuoteShellArgument(Folder) + " ; git init ; (git add .) ; (git remote rm origin); git remote add origin " + QuoteShellArgument(GitUrl) + " ; (git checkout -b " + QuoteShellArgument(Branch) + ")-or (git checkout " + QuoteShellArgument(Branch) + ") ; (git commit -am " + QuoteShellArgument(Message) + ") ; echo 0";
            // The refspec Branch:remote pushes the local branch to a possibly different remote
            // name, such as feature:main. It runs in its own process, and its output is not
            // captured.
            var pushCmd = "cd " + QuoteShellArgument(Folder) + " ; git push origin " + QuoteShellArgument(Branch + ":" + remote);
            if (StartShell(cmd, Folder) == 0)
            {
                StartShellInWindows(pushCmd, Folder);
            }
            Logger.LogInformation("Finished working with git");
        }

        public IEnumerable<QopsActionResult> Release(bool allSheets, bool allPublishedSheets, bool reload, string RootDir, string Branch, string[] Filter, bool skipCustomProperties,
            string[] ReduceList, string[] IgnoreList, string remoteBranch, string Url, string Target, Dictionary<string, string> placeholders, bool nopull, bool inplace, bool removeArtefacts = false, string sortFilter = null)
        {
            // With nopull, the repository steps are skipped and the project folders are released
            // as they are.
            if (!nopull)
            {
                if (Branch == null || Branch.Length == 0)
                {
                    Logger.LogInformation("Branch param is missing");
                    return null;
                }

                if (remoteBranch == null || remoteBranch.Length == 0)
                {
                    Logger.LogInformation("RemoteBranch is missing");
                    return null;
                }

                // Url resolution and the branch check follow Pull, but here git init and the
                // origin add run in one captured command.
                var originUrl = GetCurrentGitUrl(RootDir);
                if (originUrl == null)
                {
                    if (!CheckRepo(RootDir, Url ?? ""))
                    {
                        Logger.LogInformation(
                            "Repo doesnt contain any origin. Please, specify Url parameter.");
                        return null;
                    }
                    // As in Pull, the folder becomes a repository with Url as origin, and the
                    // .gitignore and .qopsconfig the cmdlet wrote make way for the branch's own.
                    StartShell("git init; git remote add origin " + QuoteShellArgument(Url), RootDir);
                    // File.Delete does not throw for a missing file, so these deletions run
                    // without the existence checks Pull uses.
                    File.Delete(Path.Combine(RootDir, ".gitignore"));
                    File.Delete(Path.Combine(RootDir, ".qopsconfig"));
                }
                else if (!CheckRepo(RootDir, Url ?? ""))
                {
                    Url = originUrl;
                }

                if (Branch != remoteBranch)
                {
                    var cmd = $"(git show-ref --verify {QuoteShellArgument("refs/heads/" + Branch)})";
                    var res = StartShell(cmd, RootDir);
                    if (res == 0)
                    {
                        Logger.LogInformation(
                            "Could not pull from another remote branch due to local branch with specified name already exists.");
                        return null;
                    }
                }

                // Any nonzero clone result, including -1 for a missing folder, stops the release
                // with null.
                if (CloneBranch(RootDir, Url, Branch, remoteBranch) != 0){
                    return null;
                }
            }

            // Forwards to the abstract overload, whose argument order differs: Target comes before
            // ReduceList and Filter.
            return Release(allSheets, allPublishedSheets, reload, RootDir, Target, ReduceList, Filter, skipCustomProperties, placeholders, inplace, removeArtefacts, sortFilter);

        }

        /// <summary>
        /// reloads the app
        /// </summary>
        /// <param name="app"></param>
        /// <returns></returns>
        public bool ReloadAfterBuild(IApp app)
        {
            try
            {
                Logger.LogInformation($"Reloading {app.GetAppIdentifier().AppName}");

                // Mode 0 with partial and debug off requests a full reload. The app is saved
                // whether or not the reload reports success, and false is returned afterwards for
                // a failed reload.
                bool reloadResult = app.DoReload(0, false, false);

                app.DoSave();
                if (!reloadResult)
                {
                    return false;
                }
            }
            catch (Exception e)
            {
                // Any exception, including one from the save, is logged at debug level only and
                // reported as false.
                Logger.LogDebug(e);
                return false;
            }

            return true;
        }

        public virtual IEnumerable<QopsActionResult> Reload(string rootDir, string Name, string ServiceUrl,
            bool detached, Dictionary<string, string> placeholders, bool wait, bool showLogs, int tail, string sortFilters = null)
        {
            throw new NotImplementedException();
        }

        public virtual IEnumerable<QopsActionResult> RemoveApps(string[] filters, string sortValue)
        {
            throw new NotImplementedException();
        }

        public virtual List<IAppInfo> ShowApps(string rootDir, string[] filters)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The setter is protected, so a subclass assigns it; every logging call in this class
        /// assumes it is set.
        /// </summary>
        protected Logger Logger { get; set; }

        private static string QuoteShellArgument(string value)
        {
            // Wraps the value in single quotes for PowerShell and doubles each straight or curly
            // single quote, since PowerShell treats those as quote marks too. Null becomes ''. For
            // example, O'Brien becomes 'O''Brien'.
            return "'" + Regex.Replace(value ?? "", "['\u2018\u2019\u201A\u201B]", "$0$0") + "'";
        }

        private bool CheckRepo(string path, string url)
        {
            // True only when git ls-remote against the url exits 0 from path. Output is not
            // captured and shows in the process console.
            var cmd = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = QopsConfigurator.PowershellPath,
                    Arguments = "-Command git ls-remote " + QuoteShellArgument(url),
                    WorkingDirectory = path,
                    CreateNoWindow = false,
                    UseShellExecute = false,
                }
            };
            cmd.Start();
            cmd.WaitForExit();
            var errorCode = cmd.ExitCode;
            cmd.Close();
            if (errorCode != 0)
            {
                return false;
            }
            return true;
        }

        private string GetCurrentGitUrl(string path)
        {
            var cmd = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = QopsConfigurator.PowershellPath,
                    Arguments = "-Command git remote get-url origin ",
                    WorkingDirectory = path,
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                    RedirectStandardInput = true,
                }
            };
            cmd.Start();
            string data = "";
            // Handlers are attached after Start, but reading only begins with BeginOutputReadLine,
            // so no output is lost. Lines are appended without separators and the final null line
            // adds nothing, so a one-line url comes back without a newline.
            cmd.OutputDataReceived += (s, e) => { lock (cmd) { data += e.Data; } };
            cmd.BeginOutputReadLine();
            cmd.ErrorDataReceived += (s, e) => { lock (cmd) { data += e.Data; } };
            cmd.BeginErrorReadLine();

            // Standard output and error are joined into one string, and that string is returned as
            // the url when the exit code is 0. The two handlers run on their own threads, so each
            // appends under the lock, and WaitForExit returns once both have had their last line.
            cmd.WaitForExit();
            var res = cmd.ExitCode;
            cmd.Close();
            if (res != 0)
            {
                return null;
            }

            return data;
        }

        public void SetAppProps(IApp app, QSApp qsApp)
        {
            NxAppProperties appProperties = app.GetAppProperties();
            // The thumbnail url is converted for the current mode, and "_self" is replaced by the
            // target app id. A missing url leaves Thumbnail.Url null.
            appProperties.Thumbnail.Url = qsApp.Properties.ThumbnailUrl?.ChangeThumbnail(Config.Mode)?.Replace("_self", app.GetAppIdentifier().AppId);
            appProperties.Set<string>("description", qsApp.Properties.Description);
            Logger.LogInformation("Writing app properties");
            // Thumbnail and description are written back in one call after both are set on the
            // fetched properties.
            app.SetAppProperties(appProperties);
        }

        public void SetLocalProperties(SenseAppInfo appInfo, QSAppProperties properties, QSAppProperties localProperties, string prjPath, bool publish)
        {
            // Identity, owner, publish state and stream come from the server app. Thumbnail,
            // description and custom properties come from the project's App properties.
            var appProperties = new QSAppProperties
            {
                Id = appInfo.Id,
                Name = appInfo.Name,
                Owner = appInfo.Owner,
                Published = appInfo.Published,
                ThumbnailUrl = properties.ThumbnailUrl,
                Description = properties.Description,
                Properties = properties.Properties
            };
            // Qlik Sense mode stores the location as Stream and every other mode as Space; both
            // take it from appInfo.Stream.
            if (Config.Mode == QopsMode.QlikSense)
            {
                appProperties.Stream = appInfo.Stream;
            }
            else
            {
                appProperties.Space = appInfo.Stream;
            }

            if (publish)
            {
                // When publishing, existing local properties are kept as they are and keep their
                // own id. Without a local file, the new properties take the App file id.
                appProperties = localProperties ?? appProperties;
                appProperties.Id = localProperties?.Id ?? properties?.Id;
            }

            localProperties = appProperties;

            // The chosen properties are written into prjPath through QsFileAdapter.
            QsFileAdapter.SaveLocalProperties(localProperties, prjPath, Logger, SerializationService);
        }

        /// <summary>
        /// extract sheets and widgets from app
        /// </summary>
        /// <param name="app"></param>
        /// <param name="allSheets"></param>
        /// <param name="isQlikSaasMode"></param>
        /// <returns></returns>
        public List<QSSheetAndWidgets> ExtractSheetsAndWidgets(IApp app, bool allSheets, bool isQlikSaasMode)
        {
            var result = new List<QSSheetAndWidgets>();
            var children = new Dictionary<ISheet, List<GenericObject>>();
            foreach (ISheet sheet in app.GetSheets())
            {
                // A sheet whose meta lacks "approved" counts as approved here, so it is exported
                // even without allSheets.
                if (sheet.Layout.Meta.Get("approved", true) || allSheets)
                {
                    // Children are fetched in parallel, and without AsOrdered PLINQ may return
                    // them in any order.
                    children.Add(sheet, sheet.GetChildInfos().AsParallel().Select(x => sheet.GetChild(x.Id)).ToList());
                }
            }

            foreach (KeyValuePair<ISheet, List<GenericObject>> pair in children)
            {
                Logger.LogInformation("Checking sheet '" + pair.Key.Properties.MetaDef.Title + "'");
                // SaaS mode keeps only the ownerId, as userId. Other modes read the whole owner
                // object from the sheet meta.
                var owner = isQlikSaasMode ?
                    new QrsOwner { userId = pair.Key.Layout.Meta?.Get<string>("ownerId") } :
                    pair.Key.Layout.Meta?.Get<QrsOwner>("owner");
                // Published and Approved default to false when the meta lacks them, unlike the
                // filter default above.
                QSSheet sheet = new QSSheet(pair.Key.Id) {
                    Title = pair.Key.Properties.MetaDef.Title,
                    Description = pair.Key.Properties.MetaDef.Description,
                    Published = pair.Key.Layout.Meta.Get("published", false),
                    Approved = pair.Key.Layout.Meta.Get("approved", false),
                    Owner = owner
                };
                // Children that QSWidget.Create turns into null are dropped, so the widget count
                // can be lower than the child count.
                var widgets = pair.Value.AsParallel().Select(x => QSWidget.Create(x, pair.Key, app)).Where(x => x != null).ToList();
                QsSheetProperties sheetProperties = QsSheetProperties.Create(pair.Key, app);
                result.Add(new QSSheetAndWidgets {
                    Sheet = sheet,
                    SheetProperties = sheetProperties,
                    Widgets = widgets
                });
                Logger.LogInformation($"Widgets on sheet '{pair.Key.Properties.MetaDef.Title}' - {widgets.Count}");
            }

            return result;
        }

        public void SetAppScript(IApp app, QSApp qsApp, bool inplace)
        {
            string script;
                if (inplace)
                {
                    // In place, the variables the current script created are read from the app, so
                    // the temporary script can recreate them with their present definitions.
                    IEnumerable<VariableObjectViewListContainer> items =
                        app.GetVariableList().Layout.VariableList.Items;
                    var list = new List<QSVariable>();
                    foreach (VariableObjectViewListContainer variable in items)
                    {
                        if (variable.IsScriptCreated)
                        {
                            GenericVariable appVar = app.GetVariableById(variable.Info.Id);
                            list.Add(new QSVariable(appVar));
                        }
                    }

                    Logger.LogInformation("Writing script");

                    script = GetScriptForTechnicalReload(qsApp, inplace, Cmdlet.Force, list);
                }
                else
                {
                    Logger.LogInformation("Writing script");
                    script = GetScriptForTechnicalReload(qsApp, inplace, Cmdlet.Force);
                }

                // A reload runs when the temporary script has content, and always outside inplace
                // mode, where an empty script becomes just the separator settings. Inplace with no
                // selections and no script variables therefore skips the reload.
                if (!string.IsNullOrEmpty(script) || !inplace)
                {
                    script = !string.IsNullOrEmpty(script) ? script : "SET ThousandSep=',';\nSET DecimalSep = '.'; \n";
                    Logger.LogDebug("reloading app with script:\n " + script);
                    app.SetScript(script);
                    // This reload uses only the temporary script, so the fields named in stored
                    // selections hold the values a later selection restore picks.
                    app.DoReload();
                }

                // The project's real script is set last without another reload, so the app keeps
                // the data from the temporary load until a later reload.
                app.SetScript(qsApp.Script);
        }

        public void SetDimensions(IApp app, QSApp qsApp)
        {
            Logger.LogInformation("Working with dimensions");
            // App dimensions whose id appears nowhere in the project are destroyed. Project
            // dimensions not marked to process stay as they are in the app.
            IEnumerable<DimensionObjectViewListContainer> dimensions = app.GetDimensionList().Layout.DimensionList.Items;
            foreach (var dimension in dimensions.Where(x => !qsApp.Dimensions.Any(y => x.Info.Id == y.Id)))
            {
                Logger.LogInformation("Deleting dimension " + dimension.Info.Id);
                app.DestroyGenericDimension(dimension.Info.Id);
            }
            // Each processed dimension is destroyed when present and recreated from project
            // properties, replacing edits made in the app.
            foreach (QsDimension dimension in qsApp.Dimensions?.Where(x => x.ShouldProcess))
            {
                if (dimensions.Any(x => x.Info.Id == dimension.Id))
                {
                    Logger.LogInformation("Deleting dimension " + dimension.Id);
                    app.DestroyGenericDimension(dimension.Id);
                }
                Logger.LogInformation("Creating dimension: " + dimension.Id);
                app.CreateGenericDimension(dimension.ToProperties());
            }
        }

        public void SetAppMeasures(IApp app, QSApp qsApp)
        {
            Logger.LogInformation("Working with measures");
            IEnumerable<MeasureObjectViewListContainer> measures = app.GetMeasureList().Layout.MeasureList.Items;
            // Measures follow the same rule as dimensions: app measures the project does not list
            // are destroyed, and the others stay unless marked to process.
            foreach (var measure in measures.Where(x => !qsApp.Measures.Any(y => x.Info.Id == y.Id)))
            {
                Logger.LogInformation("Deleting measure " + measure.Info.Id);
                app.DestroyGenericMeasure(measure.Info.Id);
            }
            // Each processed measure is destroyed when present, then recreated from its project
            // properties.
            foreach (QsMeasure measure in qsApp.Measures?.Where(x => x.ShouldProcess))
            {
                if (measures.Any(x => x.Info.Id == measure.Id))
                {
                    Logger.LogInformation("Deleting measure " + measure.Id);
                    app.DestroyGenericMeasure(measure.Id);
                }
                Logger.LogInformation("Creating measure: " + measure.Id);
                app.CreateGenericMeasure(measure.ToProperties());
            }
        }

        public void SetAppBookmarks(IApp app, QSApp qsApp, bool afterReload)
        {
            Logger.LogInformation("Working with bookmarks");
            // The infos are read once, and the query is lazy, so each lookup below fetches the
            // bookmark objects afresh from that list.
            var bookmarkList = app.GetAllInfos().Where(x => x.Type == "bookmark").Select(x => app.GetGenericBookmark(x.Id));
            // Bookmarks are handled in name order. Each restores its selections and then captures
            // them; RestoreFieldSelections clears all fields first, so one bookmark's selections
            // do not carry into the next.
            foreach (QopsModule.Dtos.QlikSense.QSBookmark bookmark in qsApp.Bookmarks?.Where(x => x.ShouldProcess).OrderBy(x => x.Name))
            {
                if (!afterReload)
                {
                    Logger.LogInformation("[Warning] Some selections in bookmarks may disappear. To prevent this, please use the -Reload flag");
                }
                // A bookmark with the same id or the same title is destroyed first, so neither an
                // id nor a title ends up duplicated.
                foreach (var item in bookmarkList.Where(x => x.Id == bookmark.Id || x.Properties.MetaDef.Get<string>("title") == bookmark.Name))
                {
                    Logger.LogInformation("Deleting bookmark " + bookmark.Id);
                    app.DestroyGenericBookmark(item.Id);
                }
                try
                {
                    var selectionFieldList = app.GetCurrentSelection().Where(x => x.OneAndOnlyOne)
                        .Select(x => app.GetField(x.Field))
                        .Select(y => (y, y.GetNxProperties())).ToList();
                    // Fields currently marked one-and-only-one have the flag switched off before
                    // selections are restored. This lets RestoreFieldSelections clear them. The
                    // list is read once and the flag is switched off on a fresh copy, so the
                    // property objects read first, flag included, are written back afterwards.
                    foreach ((Field, NxFieldProperties) tuple in selectionFieldList)
                    {
                        NxFieldProperties nxFieldProperties = tuple.Item1.GetNxProperties();
                        nxFieldProperties.OneAndOnlyOne = false;
                        tuple.Item1.SetNxProperties(nxFieldProperties);
                    }

                    RestoreFieldSelections(app, bookmark.Selections, afterReload);
                    foreach ((Field, NxFieldProperties) tuple in selectionFieldList)
                    {
                        tuple.Item1.SetNxProperties(tuple.Item2);
                    }
                }
                catch (Exception ex)
                {
                    // A failed selection restore skips only this bookmark; processing continues
                    // with the next one.
                    Logger.LogInformation(ex.Message);
                    Logger.LogInformation("Cannot create a bookmark(" + bookmark.Name + ")");
                    continue;
                }
                Logger.LogInformation("Creating bookmark: " + bookmark.Id + "  " + bookmark.Name);
                if (bookmark?.VariableItems != null && bookmark.VariableItems.Any())
                {
                    foreach (BookmarkVariableItem variable in bookmark.VariableItems)
                    {
                        try
                        {
                            GenericVariable appVariable = app.GetVariableByName(variable.Name);
                            if (variable.Value.IsNumeric == true)
                            {
                                FieldValue num = variable.Value;
                                // This is true only when the value has a Number, so a numeric
                                // value without one falls through to the text branch.
                                if ((num != null ? (num.Number != null ? 1 : 0) : 0) != 0)
                                {
                                    appVariable.SetNumValue(variable.Value.Number);
                                    continue;
                                }
                            }

                            // A null Text leaves the variable unchanged, and a failure here only
                            // warns, leaving the bookmark to be created.
                            var str = variable.Value?.Text;
                            if (str != null)
                            {
                                appVariable.SetStringValue(str);
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.LogDebug(ex);
                            Logger.LogInformation("[Warning] Cannot restore variable(" + variable.Name + ") state.");
                        }

                    }
                }
                if (bookmark?.Patches != null && bookmark.Patches.Any())
                {
                    try
                    {
                        // The serialize and deserialize round trip converts the project's patch
                        // objects into the engine's NxPatches type.
                        var patchesJson = JsonConvert.SerializeObject(bookmark.Patches);
                        var patches = JsonConvert.DeserializeObject<ICollection<NxPatches>>(patchesJson);
                        // Patches are applied as soft patches, captured with the bookmark by
                        // CreateBookmarkEx, then cleared so the sheets return to their stored
                        // state. On failure, the code falls through to a plain bookmark without
                        // patches.
                        ApplyPatches(patches, app);
                        app.CreateBookmarkEx(bookmark.ToProperties());
                        ClearPatches(patches, app);
                        continue;
                    }
                    catch (Exception ex)
                    {
                        Logger.LogDebug(ex);
                        Logger.LogInformation("[Warning] Cannot apply patches to this bookmark.");
                    }
                }
                app.CreateGenericBookmark(bookmark.ToProperties());
            }
        }

        public void ApplyPatches(IEnumerable<NxPatches> patches, IApp app, IGenericObject parentObj = null)
        {
            if (!patches.Any())
            {
                return;
            }
            foreach (NxPatches patch in patches)
            {
                // Top-level entries are sheets looked up by id; nested entries are children of the
                // object above them.
                IGenericObject genericObject = parentObj == null ? app.GetSheet(patch.Info.Id) : parentObj.GetChild(patch.Info.Id);
                if (patch.Patches.Any())
                {
                    // The second argument marks the patches as soft, so they are not persisted
                    // with the object and can be cleared later.
                    genericObject.ApplyPatches(patch.Patches, true);
                }
                // Children are visited even when the entry itself carries no patches.
                if (patch.Children.Any())
                {
                    ApplyPatches(patch.Children, app, genericObject);
                }
            }
        }

        public void ClearPatches(IEnumerable<NxPatches> patches, IApp app, IGenericObject parentObj = null)
        {
            if (!patches.Any())
            {
                return;
            }
            foreach (NxPatches patch in patches)
            {
                // Mirrors ApplyPatches: the same tree is walked, and only objects that received
                // patches have their soft patches cleared.
                IGenericObject genericObject = parentObj == null ? app.GetSheet(patch.Info.Id) : parentObj.GetChild(patch.Info.Id);
                if (patch.Patches.Any())
                {
                    genericObject.ClearSoftPatches();
                }
                if (patch.Children.Any())
                {
                    ClearPatches(patch.Children, app, genericObject);
                }
            }
        }

        public void SetAppMasterObjects(IApp app, QSApp qsApp)
        {
            Logger.LogInformation("Working with master objects");
            IEnumerable<MasterObjectObjectViewListContainer> masterObjectList = app.GetMasterObjectList().Layout.AppObjectList.Items;
            // Master objects whose id the project does not list are destroyed. Listed ones not
            // marked to process stay as they are.
            foreach (MasterObjectObjectViewListContainer masterObject in masterObjectList.Where(x => !qsApp.MasterObjects.Any(y => x.Info.Id == y.Id)))
            {
                Logger.LogInformation("Deleting  master object " + masterObject.Info.Id);
                app.DestroyGenericObject(masterObject.Info.Id);
            }

            // Each processed master object is destroyed and rebuilt, with its whole child tree,
            // through CreateMasterObjects.
            foreach (QsMasterObject masterObject in qsApp.MasterObjects?.Where(x => x.ShouldProcess))
            {
                if (masterObjectList.Any(x => x.Info.Id == masterObject.Id))
                {
                    Logger.LogInformation("Deleting  master object " + masterObject.Id);
                    app.DestroyGenericObject(masterObject.Id);
                }
                CreateMasterObjects(app, masterObjectList, masterObject);
            }
        }

        public void SetAppGenericObjects(IApp app, QSApp qsApp)
        {
            Logger.LogInformation("Working with generic objects");
            // Only ColorMap and appprops objects are managed here; every other generic object type
            // in the app is left untouched.
            IEnumerable<NxInfo> genericObjects = app.GetAllInfos().Where(x => x.Type == "ColorMap" || x.Type == "appprops");
            foreach (NxInfo item in genericObjects.Where(x => !qsApp.GenericObjects.Any(y => x.Id == y.Id)))
            {
                Logger.LogInformation("Deleting generic object " + item.Id);
                app.DestroyGenericObject(item.Id);
            }

            foreach (QsGenericObject genericObject in qsApp.GenericObjects?.Where(x => x.ShouldProcess))
            {
                if (genericObjects.Where(x => x.Id == genericObject.Id).Any())
                {
                    Logger.LogInformation("Deleting generic object " + genericObject.Id);
                    app.DestroyGenericObject(genericObject.Id);
                }
                Logger.LogInformation("Creating generic object: " + genericObject.Id);
                // The list read before changes is passed on, so CreateGenericObjects can find the
                // existing appprops and ids.
                CreateGenericObjects(app, genericObjects, genericObject);
            }
        }

        public void SetAppLibraryContent(IApp app, QSApp qsApp, IQopsHelper qrsHelper)
        {
            Logger.LogInformation("Writing library content");

            // Each library entry is uploaded by the helper under the target app id. Nothing here
            // removes content the project no longer lists.
            foreach (QsContentLibraryEntry libEntry in qsApp.LibraryContent.GetContentLibraryEntries())
            {
                var appId = app.GetAppIdentifier().AppId;
                Logger.LogInformation(appId + " " + libEntry.Location + " " + libEntry.Name);
                qrsHelper.UploadStaticContent(appId, libEntry);
            }
        }

        public void SetAppSnapshots(IApp app, QSApp qsApp)
        {
            Logger.LogInformation("Working with snapshots");
            IEnumerable<NxInfo> allInfos = app.GetAllInfos();
            // Snapshots are bookmarks of type snapshot, so they are destroyed and created through
            // the bookmark calls.
            IEnumerable<NxInfo> nxInfos = allInfos.Where(x => x.Type == "snapshot");
            foreach (var snapshot in nxInfos.Where(x => !qsApp.Snapshots.Any(y => x.Id == y.Id)))
            {
                Logger.LogInformation("Deleting snapshot " + snapshot.Id);
                app.DestroyGenericBookmark(snapshot.Id);
            }

            foreach (QsSnapshot snapshot in qsApp.Snapshots?.Where(x => x.ShouldProcess))
            {
                if (nxInfos.Where(x => x.Id == snapshot.Id).Any())
                {
                    Logger.LogInformation("Deleting snapshot " + snapshot.Id);
                    app.DestroyGenericBookmark(snapshot.Id);
                }

                Logger.LogInformation("Creating snapshot " + snapshot.Id);
                app.CreateGenericBookmark(snapshot.ToProperties());
                GenericBookmark bookmark = app.GetGenericBookmark(snapshot.Id);
            }
        }

        public void SetAppStories(IApp app, QSApp qsApp)
        {
            Logger.LogInformation("Working with stories");
            IEnumerable<NxInfo> infos = app.GetAllInfos();
            IEnumerable<NxInfo> nxInfos = infos.Where(x => x.Type == "story");
            // Stories whose id appears nowhere in the project are destroyed.
            foreach (var item in nxInfos.Where(x => qsApp.Stories.All(y => x?.Id != y.Id)))
            {
                Logger.LogInformation("Deleting story " + item.Id);
                app.DestroyGenericObject(item.Id);
            }
            foreach (QsStory story in qsApp.Stories?.Where(x => x.ShouldProcess))
            {
                if (nxInfos.Any(x => x?.Id == story.Id))
                {
                    Logger.LogInformation("Deleting story " + story.Id);
                    app.DestroyGenericObject(story.Id);
                }
                Logger.LogInformation("Creating story: " + story.Id);
                app.CreateGenericObject(story.ToProperties());
                GenericObject parentObject = app.GetGenericObject(story.Id);
                foreach (QsStorySlide slide in story.Slides)
                {
                    var slideProps = new GenericObjectProperties();
                    var json = JsonConvert.SerializeObject(slide.Properties);
                    // Slide and item properties are round-tripped through JSON into engine
                    // properties, keeping their ids, which the lookups by id that follow depend
                    // on.
                    slideProps.ReadJson(new JsonTextReader(new StringReader(json)), null);
                    parentObject.CreateChild<GenericObject>(slideProps, null);
                    // The slide is fetched from the app by the id in its properties, and it
                    // becomes the parent for its items.
                    GenericObject slideObject = app.GetGenericObject(slideProps.Info.Id);
                    foreach (QsStorySlideItem slideItem in slide.Items)
                    {
                        var slideItemProps = new GenericObjectProperties();
                        var slideItemJson = JsonConvert.SerializeObject(slideItem.Properties);
                        slideItemProps.ReadJson(new JsonTextReader(new StringReader(slideItemJson)), null);
                        slideObject.CreateChild<GenericObject>(slideItemProps, null);
                        // Snapshot items are linked to the snapshot whose id is stored under
                        // style.id, so that snapshot must exist in the app.
                        if (slideItemProps.Get<string>("visualization") == "snapshot")
                        {
                            GenericObject snapshotItem = slideObject.GetChild(slideItemProps.Info.Id);
                            string snapshotId = slideItemProps.Get<string>("style.id");
                            Logger.LogInformation("Creating snapshot story item: " + snapshotId);
                            snapshotItem.EmbedSnapshotObject(snapshotId);
                        }
                    }
                }
            }
        }

        public void SetAppVariables(IApp app, QSApp qsApp)
        {
            Logger.LogInformation("Working with variables");
            IEnumerable<GenericVariable> appVariables = QSVariable.GetVariablesFromApp(app, true);
            // App variables the project lacks are deleted, comparing the safe file name of the app
            // name with the project name. Script-created variables are kept even then.
            foreach (GenericVariable appVariable in appVariables.Where(x => !qsApp.Variables.Any(y => QsFileAdapter.GetSafeFilename(x.Properties.Name) == y.Name)))
            {
                if (!appVariable.Layout.IsScriptCreated)
                {
                    Logger.LogInformation("Deleting variable " + appVariable.Properties.Name);
                    app.DestroyVariableById(appVariable.Info.Id);
                }
            }
            foreach (QSVariable variable in qsApp.Variables?.Where(x => x.ShouldProcess))
            {
                // Setting the environment variable QopsNoScriptVars to exactly "true" skips script
                // variables.
                if (variable.IsScript && Environment.GetEnvironmentVariable("QopsNoScriptVars") == "true")
                {
                    continue;
                }
                // A same-named script-created app variable is left in place with a warning, and
                // the project variable is not written.
                if (appVariables.Where(x => x.Properties.Name == variable.Name).Any(x => x.IsScriptCreated))
                {
                    Logger.LogError("Warning: script variable with name " + variable.Name + " already exists. If you want to rewrite it use build without -inplace");
                    continue;
                }
                foreach (GenericVariable appVariable in appVariables.Where(x => x.Properties.Name == variable.Name))
                {
                    Logger.LogInformation("Deleting variable " + variable.Name);
                    app.DestroyVariableById(appVariable.Layout.Info.Id);
                }
                VariableProperties variableProperties = variable.GetVariableProperties();
                Logger.LogInformation("Creating variable " + variableProperties.Name);
                try
                {
                    // Only an error whose message starts with "Variable already exists" becomes a
                    // warning; any other is rethrown with its stack intact.
                    app.CreateVariableEx(variableProperties);
                }
                catch (Exception ex)
                {
                    if (ex.Message.StartsWith("Variable already exists"))
                    {
                        Logger.LogError("Warning: variable with name " + variable.Name + " already exists.");
                    }
                    else
                    {
                        throw;
                    }
                }
            }
        }

        public void RestoreSheetsState(IApp app, IEnumerable<QSSheetAndWidgets> sheetsAndWidgets, bool skipApprove = false)
        {
            //set published and approved state
            foreach (ISheet sheet in app.GetSheets())
            {
                // The flags are read from the app before any change. A null Approved or Published
                // in the project changes nothing.
                var wasPublished = sheet.Layout.Meta.Get<bool>("published", false);
                var wasApproved = sheet.Layout.Meta.Get<bool>("approved", false);
                QSSheetAndWidgets sheetAndWidgets = sheetsAndWidgets?.FirstOrDefault(x => x.Sheet.Id == sheet.Id);
                if (sheetAndWidgets != null)
                {
                    // The order is unapprove, unpublish, publish, approve: an approved sheet is
                    // unapproved before unpublishing, and a sheet is published before approval.
                    // skipApprove leaves approval untouched, and sheets missing from the list keep
                    // their state.
                    if (sheetAndWidgets.Sheet?.Approved == false && wasApproved && !skipApprove)
                    {
                        sheet.UnApprove();
                    }

                    if (sheetAndWidgets.Sheet?.Published == false && wasPublished)
                    {
                        sheet.UnPublish();
                    }

                    if (sheetAndWidgets.Sheet?.Published == true && !wasPublished)
                    {
                        sheet.Publish();
                    }

                    if (sheetAndWidgets.Sheet?.Approved == true && !wasApproved && !skipApprove)
                    {
                        sheet.Approve();
                    }
                }
            }
        }

        public void SetAppSheets(IApp app, IEnumerable<QSSheetAndWidgets> sheetsAndWidgets, bool useLocalExtensions, string rootDir, bool skipDeleting = false)
        {
            string appId = app.GetAppIdentifier().AppId;
            Logger.LogInformation("Writing sheets");

            // The sheet list is read once, so the lookups below see the sheets as they were before
            // deletions.
            IEnumerable<ISheet> sheets = app.GetSheets();
            //delete sheets that are not in the list
            if (!skipDeleting)
            {
                foreach (ISheet sheet in sheets.Where(x => sheetsAndWidgets.All(y => x.Id != y.Sheet.Id)))
                {
                    Logger.LogInformation("Deleting sheet " + sheet.Id);
                    app.RemoveSheet(sheet.Id);
                }
            }

            // Extensions are loaded from rootDir. With useLocalExtensions, a widget whose type
            // matches an extension's name is switched to that extension's local name.
            List<QSExtension> extensions = QsFileAdapter.Create(rootDir, Logger, SerializationService, Config.EOLStyle).LoadExtensions(false, Config.GetHost(), true);
            if (useLocalExtensions)
            {
                foreach (QSWidget widget in sheetsAndWidgets.SelectMany(saw => saw.Widgets))
                {
                    string localType = extensions.FirstOrDefault(x => x?.Properties?.Name == widget.Type)?.LocalProperties?.Name;
                    if (localType != null)
                    {
                        widget.ChangeType(localType);
                    }
                }
            }
            foreach (QSSheetAndWidgets sheetAndWidgets in sheetsAndWidgets?.Where(x => x.ShouldProcess))
            {
                ISheet currentSheet = sheets.FirstOrDefault(x => x.Id == sheetAndWidgets.Sheet.Id);
                if (currentSheet != null)
                {
                    bool sheetPublished = currentSheet.Layout.Meta.Get("published", false);
                    // With skipDeleting, a published sheet is unpublished before it is removed and
                    // recreated.
                    if (skipDeleting & sheetPublished)
                    {
                        currentSheet.UnPublish();
                    }
                    app.RemoveSheet(sheetAndWidgets.Sheet.Id);
                }
                SheetProperties sheetProperties = sheetAndWidgets.SheetProperties.ToProperties(app, Config.Mode);
                // Cells are emptied because the widgets are created separately afterwards through
                // QsWidgetCreator.
                sheetProperties.Cells = new SheetCell[0];

                if (sheetAndWidgets.Widgets.Any())
                {
                    Logger.LogInformation("Caclulating sheet size...");
                    // The grid grows to fit the widgets but never shrinks. Widgets at row 10
                    // height 6 and row 0 height 4, with stored Rows 12, give Rows 16.
                    sheetProperties.Rows = Math.Max(sheetAndWidgets.Widgets.Max(x => x.Row + x.Height),
                        sheetProperties.Rows);
                    sheetProperties.Columns = Math.Max(sheetAndWidgets.Widgets.Max(x => x.Column + x.Width),
                        sheetProperties.Columns);
                }
                else
                {
                    sheetProperties.Rows = sheetProperties.Rows;
                    sheetProperties.Columns = sheetProperties.Columns;
                }

                ISheet sheet = app.CreateSheet(sheetAndWidgets.Sheet.Id, sheetProperties);
                Logger.LogInformation("Creating sheet: " + sheetAndWidgets.Sheet.Title);
                // QsWidgetCreator's Logger is static and shared, so it is set before this sheet's
                // widgets are created.
                QsWidgetCreator.Logger = Logger;
                foreach (QSWidget widget in sheetAndWidgets.Widgets)
                {
                    Logger.LogInformation("Creating " + widget.Id);
                    QsWidgetCreator.CreateWidget(sheet, widget, appId, Config.Mode);
                }
                Logger.LogInformation("Done with sheet: " + sheetAndWidgets.Sheet.Title);
            }
        }

        /// <summary>
        /// this will restore all selections into an app.
        /// </summary>
        /// <param name="app"></param>
        /// <param name="selections"></param>
        public void RestoreFieldSelections(IApp app, IEnumerable<BaseSelection> selections, bool afterreload = false)
        {
            //Clears all current selections (removes default state selections for example)
            ICurrentSelection currentSelection = app.GetCurrentSelection();
            // The current selection is copied to a list before clearing, so clearing fields does
            // not alter what is being iterated.
            foreach (var field in currentSelection.ToList())
            {
                app.GetField(field.Field).Clear();
            }

            //then sets him
            if (selections.Any())
            {
                Logger.LogInformation("Restoring field selections");
                // Expression selections come first, since OrderByDescending puts true before
                // false.
                foreach (BaseSelection selection in selections.OrderByDescending(selection => selection.IsExpression))
                {
                    Logger.LogInformation("=> Restoring field: " + selection.Field);
                    try
                    {
                        Field field = app.GetField(selection.Field);
                        NxFieldProperties fieldProperties;
                        if (selection.OneAndOnlyOne || selection.IsExpression)
                        {
                            IEnumerable<string> selectionStrings = selection.GetStringValues();
                            if (!selectionStrings.Any())
                                continue; //skip empty selection
                            // Only the first string is used, as a search string selected with soft
                            // lock on and excluded values mode 0.
                            var str = selectionStrings.First();
                            // Before a reload, a temporary variable qops_Temp_Var set to 1 is
                            // created, and the expression gets a suffix: =Sales>100 becomes
                            // =Sales>100 or alt($qops_Temp_Var,0). The variable is destroyed
                            // before creation and again after the select.
                            if (str.StartsWith("=") && !afterreload)
                            {
                                var variableProperties = new VariableProperties
                                {
                                    Info = new NxInfo { Type = "variable" },
                                    Name = "qops_Temp_Var",
                                    Definition = "1"
                                };
                                app.DestroyVariableByName("qops_Temp_Var");
                                app.CreateVariableEx(variableProperties);
                                str += " or alt($qops_Temp_Var,0)";
                                field.Select(str, true, 0);
                                app.DestroyVariableByName("qops_Temp_Var");
                            }
                            else
                            {
                                field.Select(str, true, 0);
                            }
                        }
                        else
                        {
                            // Plain selections select their stored values, with toggle mode and
                            // soft lock both on.
                            field.SelectValues(selection.Selected.Select(x => x.ToFieldValue()), true, true);
                        }

                        // Afterwards the field's one-and-only-one flag is set to match the
                        // selection, which also turns it off for unflagged selections.
                        fieldProperties = field.GetNxProperties();
                        fieldProperties.OneAndOnlyOne = selection.OneAndOnlyOne;
                        field.SetNxProperties(fieldProperties);
                        Logger.LogInformation("=> Selected: " + selection.GetSelectionsString());
                    }
                    catch (Exception ex)
                    {
                        Logger.LogInformation(ex);
                        // The original exception is only logged. Callers receive a generic one,
                        // which SetAppBookmarks turns into skipping that bookmark.
                        throw new Exception("Failed to restore field selection.");
                    }
                }
            }
        }

        public void SaveApp(IApp app, bool inplace)
        {
            Logger.LogInformation("Saving...");
            // Inplace uses SaveObjects; otherwise DoSave saves the whole app.
            if (inplace)
            {
                app.SaveObjects();
            }
            else
            {
                app.DoSave();
            }
        }

        public virtual void ChangeSerializationType(string rootDir, bool isYaml)
        {
            var dirsList = new List<string>();
            if (!String.IsNullOrEmpty(Config.AppSubfolders))
            {
                // Subfolders resolve against the repository path from the cmdlet's configurator,
                // not against rootDir as in GetAppsWithDirectories.
                dirsList = Config.AppSubfolders.Split(';').Select(x => Path.Combine(Cmdlet.Configurator.RepositoryPath, x)).ToList();
            }

            dirsList.Add(rootDir);
            QsFileAdapter adapter = QsFileAdapter.Create(rootDir, Logger, SerializationService, Config.EOLStyle);
            // Repository-level artefacts under rootDir are converted first, then each project
            // folder.
            adapter.ChangeSerializationType<QlikSenseTag>(rootDir, "Tags", isYaml);
            adapter.ChangeSerializationType<QrsCustomProperty>(rootDir, "CustomProperties", isYaml);
            adapter.ChangeSerializationType<Dtos.QlikSense.ReloadTask>(rootDir, "ReloadTasks", isYaml);
            adapter.ChangeSerializationType<DataConnection>(rootDir, "DataConnections", isYaml);
            adapter.ChangeExtensionsSerializationType(rootDir, isYaml);

            List<string> dirs = GetAllProjectDirs(dirsList, SerializationService);
            foreach (var dir in dirs)
            {
                // Each app is loaded with a serializer for the old format (!isYaml) and saved with
                // one for the new. With isYaml true, it reads json, writes yaml, then deletes
                // App.json and App.local.json.
                QSApp qsApp = new AppLoader(dir, Logger, new SerializationService(!isYaml, true), Config, null, false, true, true, true, true).Load();
                new AppSaver(qsApp, dir, Logger, new SerializationService(isYaml), Config, false, true, true).Save();
                var ext = isYaml ? ".json" : ".yaml";
                string appOld = Path.Combine(dir, "App" + ext);
                string appOldLocal = Path.Combine(dir, "App.local" + ext);
                if (File.Exists(appOld)) File.Delete(appOld);
                if (File.Exists(appOldLocal)) File.Delete(appOldLocal);
            }
        }

        protected IEnumerable<QSAppProperties> GetFilteredAppProperties(string rootDir, string[] filter,
            string sortFilters)
        {
            var dirsList = new List<string>();
            if (!String.IsNullOrEmpty(Config.AppSubfolders))
            {
                dirsList = Config.AppSubfolders.Split(';').Select(x => Path.Combine(Cmdlet.Configurator.RepositoryPath, x)).ToList();
            }

            dirsList.Add(rootDir);
            List<string> dirs = GetAllProjectDirs(dirsList, SerializationService);

            IEnumerable<AppFilter> filters;
            filters = filter.Select(AppFilter.FromString);

            // Both readings are deferred queries, so the files are read again each time the result
            // is enumerated, up to whatever Sort does.
            IEnumerable<QSAppProperties> appsContainer = dirs.Select(x => QsFileAdapter.ReadApp(x, Logger, SerializationService, false)).Where(x=>x is not null);
            IEnumerable<QSAppProperties> appsContainerWithoutLocal = dirs.Select(x => QsFileAdapter.ReadApp(x, Logger, SerializationService, true)).Where(x => x is not null);
            // An app is selected when all four wildcard fields match some filter. An app is also
            // selected when its App file properties match a filter whose id is not "*".
            IEnumerable<QSAppProperties> allApps =
                appsContainer.Where(x => filters.Any(f => x.Id.IsMatch(f.Id, WildcardOptions.IgnoreCase) &&
                                                          x.Name.IsMatch(f.Name,WildcardOptions.IgnoreCase) &&
                                                          (x.Owner?.name ?? "").IsMatch(f.Owner,WildcardOptions.IgnoreCase) &&
                                                          (x.Stream ?? x.Space ?? "").IsMatch(f.Stream, WildcardOptions.IgnoreCase))
                ).Union(appsContainerWithoutLocal.Where(x => filters.Where(f => f.Id != "*").Any(f => x.Id.IsMatch(f.Id, WildcardOptions.IgnoreCase))));
            // Apps whose project path is gone are dropped and duplicates are removed. Where
            // several folders share an id, the one GetClosestAppProperty picks relative to rootDir
            // is kept before sorting.
            allApps = allApps.Where(x => Directory.Exists(x.prjPath)).Distinct();
            allApps = allApps.GroupBy(x => x.Id).Select(x => QSAppProperties.GetClosestAppProperty(x, rootDir));
            allApps = QSAppProperties.Sort(allApps, sortFilters);
            return allApps;
        }

        protected IAppIdentifier GetExistingAppId(IEnumerable<IAppIdentifier> appIdentifiers, bool publish, QSAppProperties properties, QSAppProperties localProperties)
        {
            IAppIdentifier docModel;
            // Publishing with a stream finds the server app by name and stream, logging an error
            // but taking the first when several match. Publishing without a stream, or building
            // without local properties, matches the App id; otherwise the local id is used. Null
            // means no match.
            if (publish)
            {
                if(properties.Stream != null)
                {
                    var apps = appIdentifiers.Select(x=>x.GetSenseAppInfo()).Where(x=>x.Name == properties.Name && x.Stream == properties.Stream);
                    if(apps.Count()>1)
                    {
                        Logger.LogError($"There are more than one app in stream {properties.Stream} with name {properties.Name}");
                    }
                    docModel = apps.FirstOrDefault()?.AppId; 
                }
                else
                {
                    docModel = appIdentifiers.FirstOrDefault(x => x.AppId == properties.Id);
                }
            }
            else if (localProperties == null)
            {
                docModel = appIdentifiers.FirstOrDefault(x => x.AppId == properties.Id);
            }
            else
            {
                docModel = appIdentifiers.FirstOrDefault(x => x.AppId == localProperties.Id);
            }

            return docModel;
        }

        private int StartShell(string args, string workingDir)
        {
            var cmd = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = QopsConfigurator.PowershellPath,
                    Arguments = $"-Command {args} ",
                    WorkingDirectory = workingDir,
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                }
            };


            cmd.Start();
            // Each output and error line is logged as it arrives; the final null line logs a
            // single space.
            cmd.OutputDataReceived += (s, e) => { Logger.LogInformation(e.Data + " "); };
            cmd.BeginOutputReadLine();
            cmd.ErrorDataReceived += (s, e) => { Logger.LogInformation(e.Data + " "); };
            cmd.BeginErrorReadLine();
            // WaitForExit without a timeout waits for the process and for the redirected streams
            // to be drained.
            cmd.WaitForExit();
            var errorCode = cmd.ExitCode;
            cmd.Close();

            return errorCode;
        }

        private int StartShellInWindows(string args, string workingDir)
        {
            // Like StartShell, but without redirection, so git output and any prompts go to the
            // process's own console; only the exit code comes back.
            var cmd = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = QopsConfigurator.PowershellPath,
                    Arguments = $"-Command {args} ",
                    WorkingDirectory = workingDir,
                    CreateNoWindow = false,
                    UseShellExecute = false,
                }
            };
            cmd.Start();
            cmd.WaitForExit();
            var errorCode = cmd.ExitCode;
            cmd.Close();
            return errorCode;
        }
    }
}
