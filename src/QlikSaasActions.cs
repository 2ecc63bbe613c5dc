/*
 * Implements the cloud side of the QopsActions operations: listing apps, building apps from
 * project folders (and optionally publishing them), exporting apps into folders, publishing,
 * removing and reloading apps, and moving data connections and extensions. Each operation that
 * talks to the engine first opens a QcsLocation through ConnectProtected and builds its own
 * QlikSaasHelper from Config, Logger and Cmdlet. Per-app loops call the cmdlet's before and after
 * hook scripts around each item and collect QopsActionResult entries. BuildDocuments calls
 * GetCurrentAppId to pick or create the target app, writes every app part through base-class
 * setters, and when publishing then calls PublishApp, SetAppOwner and RestoreSheetsOwnership in
 * that order. ShowApps also stores the matched filter text in Config.Filter and in static fields
 * of QopsModuleCommands.QopsGetApps, so that value outlives the call.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Qlik.Engine;
using Qlik.Sense.Client;
using Qlik.Sense.JsonRpc;
using QopsModule.Dtos.QlikSense;
using QopsModule.Helpers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;

namespace QopsModule
{
    /// <summary>
    /// Keeps no connection or helper between calls. Every operation creates a fresh QlikSaasHelper
    /// from the Config, Logger and Cmdlet members that the constructor assigns.
    /// </summary>
    class QlikSaasActions : QopsActions
    {
        /// <summary>
        /// Used only by ConnectProtected, to turn the stored Config.ApiKey back into the plain key
        /// before authenticating.
        /// </summary>
        private readonly ISecureStringEncryptionHelper _encryptionHelper = new SecureStringEncryptionHelper();

        /// <summary>
        /// Config is passed to the base class and is also assigned here. Cmdlet and Logger must be
        /// set before any operation runs, because every method reads them, including the hook
        /// helper reached through Cmdlet.
        /// </summary>
        public QlikSaasActions(QopsCmdlet cmdlet, QopsConfig config, Logger logger) : base(config)
        {
            Config = config;
            Cmdlet = cmdlet;
            Logger = logger;
        }

        /// <summary>
        /// Returns the apps that match at least one filter string. An app matches a filter only
        /// when its id, name, owner name and space each pass IsMatch against that filter's fields.
        /// When the connection fails, the error is logged and an empty list is returned instead of
        /// an exception being thrown.
        /// </summary>
        public override List<IAppInfo> ShowApps(string rootDir, string[] filters)
        {
            QcsLocation qlikLocation;
            try
            {
                // ConnectProtected throws with a wrapped message on authentication errors. The
                // catch here turns that into an empty result.
                qlikLocation = ConnectProtected();
            }
            catch (Exception e)
            {
                Logger.LogException(e);
                return new List<IAppInfo>();
            }

            var helper = new QlikSaasHelper(Config, Logger, Cmdlet);
            Logger.LogInformation("Searching for apps: ");            
            // Gets every app visible to the key. Filtering happens locally afterwards, not on the
            // server.
            var apps = helper.GetAllSenseAppsInfo(qlikLocation);
            
            Logger.LogDebug("Getting filters");
            // Each string is parsed once by AppFilter.FromString. The same list is used for
            // logging, for matching and for building the saved filter text.
            var senseFilters = filters.Select(AppFilter.FromString).ToList();
            Logger.LogInformation("Applied filters: ");
            foreach (var senseFilter in senseFilters)
            {
                Logger.LogInformation(senseFilter.ToStringSaas());
            }

            Logger.LogInformation("");

            // The filters are combined with Any and the fields inside one filter with &&. For
            // example, with filters "A" and "B", an app that fully matches only "B" is still kept.
            var result = apps.Where(x => senseFilters.Any(f =>
                x.Id.IsMatch(f.Id)
                && x.Name.IsMatch(f.Name)
                && x.Owner.name.IsMatch(f.Owner)
                && x.Stream.IsMatch(f.Stream)))
                .ToList();
            // When nothing matches, both SavedApps and Config.Filter are reset to an empty string.
            // SavedAppsCount keeps whatever value it had from an earlier call.
            if (!result.Any())
            {
                Logger.LogInformation("Nothing found.");
                QopsModuleCommands.QopsGetApps.SavedApps = Config.Filter = "";
                return new List<IAppInfo>();
            }
            else
            {
                Logger.LogInformation($"Available applications: {result.Count}");
                foreach (var r in result)
                {
                    Logger.LogDebug($"{r.Id}   | {r.Name}  |  {r.Stream}   |  {r.Owner.name}");
                }

                // When every parsed filter is empty, the saved filter becomes "*". Otherwise the
                // filters are joined with ";" through their ToString, so two filters f1 and f2
                // give "f1;f2".
                Config.Filter = senseFilters.All(x => x.IsEmpty) ? "*" : string.Join(";", senseFilters);

                QopsModuleCommands.QopsGetApps.SavedApps = Config.Filter;
                QopsModuleCommands.QopsGetApps.SavedAppsCount = result.Count;
                // Each matched app is cast to IAppInfo, so callers only see the interface.
                return result.Select(x => (IAppInfo)x).ToList();
            }
        }

        /// <summary>
        /// Resolves the owner text to a user id by comparing it with each user's email or subject.
        /// First throws when no user matches, so an unknown owner stops the call before
        /// ChangeAppOwner is reached. The current user's id is sent along with the new owner.
        /// </summary>
        public override void SetAppOwner(string appId, string owner)
        {
            var helper = new QlikSaasHelper(Config, Logger, Cmdlet);
            var currentUserId = helper.GetCurrentUserId();
            var users = helper.GetUsers().ToList();
            // GetUsers is materialised with ToList before the lookup, so the user list is read
            // only once.
            var userId = users.First(s => s.email == owner || s.subject == owner).id;
            helper.ChangeAppOwner(appId, userId, currentUserId);
        }


        /// <summary>
        /// Picks the owner to apply after a build. When publishing and the current user is not the
        /// owner recorded in the app's properties, the recorded owner is restored. When not
        /// publishing and ownerToSet is given, ownerToSet is used as given, without the lookup the
        /// other overload does. In every other case nothing is changed. Example: publish is true,
        /// the current user is u1 and the recorded owner is u2, so ChangeAppOwner(appId, u2, u1) is
        /// called.
        /// </summary>
        public void SetAppOwner(QSApp qsApp, bool publish, string appId, QlikSaasHelper qlikHelper, string ownerToSet)
        {
            string ownerIdToSet = null;
            var currentUserId = qlikHelper.GetCurrentUserId();
            // When publish is true, ownerToSet is never consulted, even if the recorded owner
            // equals the current user.
            if (currentUserId != qsApp.Properties.Owner.ownerId && publish)
            {
                ownerIdToSet = qsApp.Properties.Owner.ownerId;
            }
            else if (ownerToSet != null && !publish)
            {
                ownerIdToSet = ownerToSet;
            }

            if (ownerIdToSet != null)
            {
                qlikHelper.ChangeAppOwner(appId, ownerIdToSet, currentUserId);
            }
        }

        /// <summary>
        /// Reads the data connection definitions stored under rootDir. It keeps those whose name
        /// matches any filter's name and passes them, with sortFilter, to the helper that creates
        /// them on the server.
        /// </summary>
        public override IEnumerable<ExtensionResult> BuildDataConnections(IEnumerable<ExtensionFilter> filters, string sortFilter, string rootDir)
        {
            var helper = new QlikSaasHelper(Config, Logger, Cmdlet);
            var dataConnections = QlikCloudFileAdapter.Create(rootDir, Logger, Config).LoadDataConnections();
            // Count() enumerates the loaded sequence once just for this log line, before the name
            // filter is applied.
            Logger.LogDebug($"Loaded {dataConnections.Count()} data connections ");

            dataConnections = dataConnections.Where(x => filters.Any(f => x.Name.IsMatch(f.Name)));

            return helper.CreateDataConnections(dataConnections, sortFilter);
        }


        /// <summary>
        /// Loads the extensions saved under rootDir for the configured host and keeps only those
        /// whose name matches a filter name. The survivors are uploaded through CreateExtensions,
        /// whose results are returned directly.
        /// </summary>
        public override IEnumerable<ExtensionResult> BuildExtensions(IEnumerable<ExtensionFilter> filters, string sortFilter, string rootDir, bool skipCustomProperties, bool publish)
        {
            var helper = new QlikSaasHelper(Config, Logger, Cmdlet);
            var extensions = QlikCloudFileAdapter.Create(rootDir, Logger, Config).LoadExtensions(false, Config.GetHost());
            Logger.LogDebug($"Loaded {extensions.Count()} extensions ");

            extensions = extensions.Where(x => filters.Any(f => x.Name.IsMatch(f.Name)));

            return helper.CreateExtensions(extensions);
        }

        /// <summary>
        /// Runs in two stages. First it looks up the existing app: by name and space when
        /// publishing an app marked published in a space; by properties.Id for other publishes or
        /// when there are no local properties; otherwise by localProperties.Id. Then it decides the
        /// target. A publish always works on a new app, either a copy of the existing one or a
        /// freshly created one. A plain build reuses the existing app only when it exists, is
        /// unpublished and is owned by currentOwner. createdNewApp is set only when an app is
        /// created from scratch, never for a copy.
        /// </summary>
        private IAppIdentifier GetCurrentAppId(QlikSaasHelper qlikHelper, QcsLocation location, QSAppProperties properties, QSAppProperties localProperties, bool inplace, bool publish, string currentOwner, ref bool createdNewApp)
        {
            IAppIdentifier appId;
            if (publish)
            {
                // A published app in a space is found by name and space rather than by id, because
                // properties.Id may refer to a different app than the one now in the space.
                if (properties.Space != null && properties.Published)
                {
                    var depls = qlikHelper.GetAllSenseAppsInfo(location).Where(x => x.Name == properties.Name && x.Stream == properties.Space);
                    // Duplicate names in one space are only logged. The first app returned is
                    // still used.
                    if (depls.Count() > 1)
                    {
                        Logger.LogError($"There are more than one app in space {properties.Space} with name {properties.Name}");
                    }
                    // appId stays null when no app with that name exists in the space. Later that
                    // leads to a fresh app being created.
                    appId = depls.FirstOrDefault()?.AppId;
                }
                else
                {
                    appId = location.GetAppIdentifiers(qlikHelper).Where(x => x.AppId == properties.Id).FirstOrDefault();
                }
            }
            else if (localProperties == null)
            {
                appId = location.GetAppIdentifiers(qlikHelper).Where(x => x.AppId == properties.Id).FirstOrDefault();
            }
            else
            {
                appId = location.GetAppIdentifiers(qlikHelper).Where(x => x.AppId == localProperties.Id).FirstOrDefault();
            }

            // App info is fetched only when an app was found. A null here sends both the publish
            // and build branches toward creating an app by name.
            var currentAppInfo = (appId == null) ? null : appId.GetSenseAppInfo(qlikHelper);
            IAppIdentifier updatedAppId = null;
            // The identifier list is read once here. It is used only by the branch that reuses an
            // existing unpublished app.
            var all = location.GetAppIdentifiers(qlikHelper);
            if (publish)
            {
                // An in-place publish works on a copy of the current app so the app in the space
                // stays untouched until PublishWithReplace swaps it in. The list is read again to
                // find the copy.
                if (inplace && currentAppInfo != null)
                {
                    var newAppId = qlikHelper.CopyApp(currentAppInfo.Id);
                    // The copy's id comes back from CopyApp, and the list is reread so the copy
                    // can be matched with IsMatch against that id.
                    updatedAppId = location.GetAppIdentifiers(qlikHelper).FirstOrDefault(x => x.AppId.IsMatch(newAppId));
                    Logger.LogInformation("Created new app: " + updatedAppId.AppName + "(" + updatedAppId.AppId + ")");
                }
                else
                {
                    // Reached when publishing without inplace, or when no existing app was found.
                    // The new app takes the project's name.
                    updatedAppId = qlikHelper.CreateAppWithName(properties.Name, location);
                    Logger.LogInformation("Created new app: " + updatedAppId.AppName + "(" + updatedAppId.AppId + ")");
                    createdNewApp = true;
                }
            }
            else
            {
                if (currentAppInfo == null)
                {
                    updatedAppId = qlikHelper.CreateAppWithName(properties.Name, location);
                    Logger.LogInformation("Created new app: " + updatedAppId.AppName + "(" + updatedAppId.AppId + ")");
                    createdNewApp = true;
                }
                else if (currentAppInfo.Published == true)
                {
                    updatedAppId = qlikHelper.CreateAppWithName(currentAppInfo.Name, location);
                    Logger.LogInformation("Created new app: " + updatedAppId.AppName + "(" + updatedAppId.AppId + ")");
                    createdNewApp = true;
                }
                else if (currentAppInfo.Owner.ownerId != currentOwner)
                {
                    updatedAppId = qlikHelper.CreateAppWithName(currentAppInfo.Name, location);
                    Logger.LogInformation("Created new app: " + updatedAppId.AppName + "(" + updatedAppId.AppId + ")");
                    createdNewApp = true;
                }
                else
                {
                    // The only path that reuses an app as it is. It exists, is unpublished and is
                    // owned by the current user.
                    updatedAppId = all.FirstOrDefault(x => x.AppId.IsMatch(currentAppInfo.Id));
                    Logger.LogInformation("Found existing app:  " + updatedAppId.AppName + "(" + updatedAppId.AppId + ")");
                }
            }

            return updatedAppId;
        }

        /// <summary>
        /// Gives each sheet of the open app back the owner recorded for it in the project. A sheet
        /// is handled only when the project has a sheet with the same id and that sheet has an
        /// owner. The owner must appear in GetUsers; otherwise a message is written to the console
        /// and the sheet is skipped. ChangeSheetOwner is called only when the sheet's meta ownerId
        /// differs from the recorded user id.
        /// </summary>
        public void RestoreSheetsOwnership(QlikSaasHelper qlikSaasHelper, IApp app, QSApp qsApp)
        {
            // When GetUsers returns null an empty list is used instead. Every sheet with a
            // recorded owner then hits the "Cannot set owner" message.
            var users = qlikSaasHelper.GetUsers() ?? new List<QlikSaasUser>();
            foreach (var s in app.GetSheets())
            {
                var localSheet = qsApp.SheetAndWidgets?.FirstOrDefault(x => x.Sheet.Id == s.Id);

                if (localSheet != null)
                {
                    if (localSheet?.Sheet?.Owner != null)
                    {
                        var user = users.FirstOrDefault(x => x.id == localSheet.Sheet.Owner.userId);
                        if (user == null)
                        {
                            Console.WriteLine($"Cannot set owner for sheet '{s.Id}'. User '{localSheet.Sheet.Owner.userId}' does not exist or the current user may not have permission to access this user.");
                            continue;
                        }

                        // This comparison avoids calls for sheets that already have the right
                        // owner. A sheet with no meta compares as null and is always reassigned.
                        if (s.Layout.Meta?.Get<string>("ownerId") != localSheet.Sheet.Owner?.userId)
                        {
                            qlikSaasHelper.ChangeSheetOwner(user.id, app.GetAppIdentifier().AppId, s.Id);
                        }
                    }


                }
            }
        }

        /// <summary>
        /// Builds one app per project folder chosen by GetFilteredAppProperties. For each folder
        /// it: loads properties, runs the before hook, picks the target app, optionally skips
        /// unchanged apps using git diffs, loads and writes every app part, saves, optionally
        /// publishes, sets owners, stores the git hash, optionally reloads, and optionally deletes
        /// the folder. An InvalidPrjStructureException or any other unexpected exception ends the
        /// whole run and returns the results gathered so far. Other errors during the project load
        /// only mark that app as failed.
        /// </summary>
        public override IEnumerable<QopsActionResult> BuildDocuments(
            bool allSheets,
            bool allPublishedSheets,
            bool includeBookmarks,
            bool allBookmarks,
            string RootDir, 
            bool useLocalExtensions,
            string[] ReduceList,
            bool reload,
            bool useBuildDiffs, 
            string[] Filter,
            bool skipCustomProperties,
            Dictionary<string, string> placeholders,
            bool inplace,
            bool publish = false,
            bool removeArtefacts = false,
            string sortFilters = null,
            string ownerToSet = null)
        {
            // Backslashes become forward slashes, so RegisterProject and the sheet setters all get
            // one path form.
            RootDir = RootDir.Replace("\\", "/");
            QcsLocation qlikenginelocation;
            try
            {
                qlikenginelocation = ConnectProtected();
            }
            catch (Exception e)
            {
                Logger.LogException(e);
                // Unlike ShowApps, a connection failure here returns null, not an empty list.
                return null;
            }

            var qlikSaasHelper = new QlikSaasHelper(Config, Logger, Cmdlet);
            var qsAppProperties = GetFilteredAppProperties(RootDir, Filter, sortFilters);

            // ConfirmIfMoreThanTen can stop the build before anything is touched when many apps are selected.
            if (!ConfirmIfMoreThanTen(qsAppProperties.Count()))
                return null;

            var repHelper = new RepositoryInfoHelper(Logger);
            // The project root is registered once, before the loop, for all apps built in this
            // run.
            repHelper.RegisterProject(RootDir);
            var results = new List<QopsActionResult>();
            foreach (var item in qsAppProperties)
            {
                // baseApp starts with the project's name and id. After GetCurrentAppId it is
                // switched to the target app, and after a publish to the app in the space, so
                // hooks and results report the app that was actually written.
                var baseApp = new QlikSenseBaseOutput()
                {
                    Name = item.Name,
                    Id = item.Id
                };
                try
                {
                    
                    Logger.LogInformation("Reading app: " + item.prjPath);
                    // One loader per project folder. It reads properties first and the full
                    // project later through Load, so the before hook can run before the heavy
                    // load.
                    var loader = new AppLoader(
                        item.prjPath,
                        Logger,
                        SerializationService, 
                        Config, 
                        placeholders, 
                        skipCustomProperties, 
                        includeBookmarks,
                        allBookmarks,
                        allSheets, 
                        allPublishedSheets);
                    
                    var properties = loader.LoadProperties();
                    var localProperties = loader.LoadLocalProperties();
                    // The first before-hook call gets parameters built from the properties only. A
                    // structure error at this point ends the entire build, not just this app.
                    try
                    {
                        Cmdlet.HookHelper.StartBeforeScriptInLoop(QSApp.GetSenseParameters(properties, localProperties));
                    }
                    catch (InvalidPrjStructureException e)
                    {
                        Logger.LogException(e);
                        results.Add(baseApp.GetActionResult("Failed"));
                        Cmdlet.HookHelper.StartAfterScriptInLoop(baseApp.GetDictionary(null, "Failed"));
                        return results;
                    }

                    // The current user id is fetched per app. GetCurrentAppId uses it to decide
                    // whether an existing app may be reused.
                    var currentOwner = qlikSaasHelper.GetCurrentUserId();
                    var createdNewApp = false;
                    var appId = GetCurrentAppId(qlikSaasHelper, qlikenginelocation, properties, localProperties, inplace, publish, currentOwner, ref createdNewApp);
                    // appInplace is true only when inplace was requested and no app was created
                    // from scratch, so a publish copy still counts as in place. Example: inplace
                    // with an existing app gives a copy, createdNewApp stays false and appInplace
                    // is true. Inplace with no existing app creates a new app and makes appInplace
                    // false.
                    var appInplace = inplace && !createdNewApp;
                    var currentAppInfo = appId.GetSenseAppInfo(qlikSaasHelper);
                    baseApp.Name = appId.AppName;
                    baseApp.Id = appId.AppId;


                    // The git helper is bound to this project path. It reads changed files for a
                    // target id and later stores a hash under baseApp.Id.
                    var gitHelper = new GitHelper(Cmdlet.SessionState, Cmdlet.Configurator.RepositoryPath, item.prjPath,
                        qlikSaasHelper);

                    QSApp qsApp;
                    using (var app = qlikenginelocation.App(appId.AppId, null, true))
                    {
                        // "*" means the whole project is loaded. The list is narrowed only for an
                        // existing app when useBuildDiffs is set; the single & still evaluates
                        // both sides, with the same result as &&.
                        var changedFiles = new[] { "*" };
                        if (!createdNewApp & useBuildDiffs)
                        {
                            changedFiles = gitHelper.LoadChangedFiles(appId.AppId).ToArray();
                        }
                        // An existing app with no changed files is reported as Done without being
                        // opened for writing. Because of the continue, its hash is not saved again
                        // and the folder is not removed.
                        if (!changedFiles.Any() & useBuildDiffs && !createdNewApp)
                        {
                            results.Add(baseApp.GetActionResult("Done"));
                            Cmdlet.HookHelper.StartAfterScriptInLoop(baseApp.GetDictionary(null, "Done"));
                            continue;
                        }
                        // Runs after the skip check, so an app skipped as unchanged never gets its
                        // local properties set.
                        SetLocalProperties(currentAppInfo, properties, localProperties, item.prjPath, publish);
                        Logger.LogInformation("Reading app: " + item.prjPath);
                        try
                        {
                            // Load receives the changed file list. The before hook then runs a
                            // second time for this app, now with parameters taken from the fully
                            // loaded project.
                            qsApp = loader.Load(changedFiles);

                            Cmdlet.HookHelper.StartBeforeScriptInLoop(qsApp.GetSenseParameters());
                        }
                        catch (InvalidPrjStructureException e)
                        {
                            Logger.LogException(e);
                            results.Add(baseApp.GetActionResult("Failed"));
                            Cmdlet.HookHelper.StartAfterScriptInLoop(baseApp.GetDictionary(null, "Failed"));
                            return results;
                        }
                        catch (Exception e)
                        {
                            Logger.LogError("The structure of the repository appears to be corrupted or incompatible.");
                            Logger.LogError(e.Message);
                            Logger.LogDebug(e);
                            results.Add(baseApp.GetActionResult("Failed"));
                            Cmdlet.HookHelper.StartAfterScriptInLoop(baseApp.GetDictionary(null, "Failed"));
                            continue;
                        }

                        // Extensions carried in the project are uploaded before any app part is
                        // written.
                        if (qsApp?.Extensions?.Any() == true)
                        {
                            Logger.LogInformation("Uploading extensions");
                            qlikSaasHelper.CreateExtensions(qsApp.Extensions);
                        }

                        // App parts are written in a fixed order: properties, master items,
                        // objects, library content, snapshots, stories, variables, sheets and then
                        // the script.
                        SetAppProps(app, qsApp);
                        SetDimensions(app, qsApp);
                        SetAppMeasures(app, qsApp);
                        SetAppMasterObjects(app, qsApp);
                        SetAppGenericObjects(app, qsApp);
                        SetAppLibraryContent(app, qsApp, qlikSaasHelper);
                        SetAppSnapshots(app, qsApp);
                        SetAppStories(app, qsApp);
                        SetAppVariables(app, qsApp);
                        SetAppSheets(app, 
                            qsApp.SheetAndWidgets.Where(x => x.Sheet.Approved || !qsApp.Properties.Published || !publish),
                            useLocalExtensions, RootDir);
                        // SetAppScript receives appInplace, so a copy made for an in-place publish
                        // is treated like an existing app.
                        SetAppScript(app, qsApp, appInplace);

                        // Without a reload, bookmarks and selections are restored now. With a
                        // reload they are restored after it, passing true and false instead.
                        if (!reload)
                        {
                            SetAppBookmarks(app, qsApp, false);
                            RestoreFieldSelections(app, qsApp.Selections);
                        }

                        // The app is saved before any publish step, so the space operations work
                        // on the saved state.
                        SaveApp(app, appInplace);
                        if (publish)
                        {
                            // The app belongs in a space but is not marked published. It is only
                            // moved into that space with SetAppSpace, then it gets its sheet
                            // state, owner and sheet ownership.
                            if (!string.IsNullOrEmpty(qsApp.Properties.Space) && !qsApp.Properties.Published)
                            {
                                qlikSaasHelper.SetAppSpace(appId.AppId, qsApp.Properties.Space);
                                RestoreSheetsState(app, qsApp.SheetAndWidgets, true);
                                SetAppOwner(qsApp, publish, baseApp.Id, qlikSaasHelper, ownerToSet);
                                RestoreSheetsOwnership(qlikSaasHelper, app, qsApp);

                            }
                            else
                            {
                                // Every sheet is published first. PublishApp then publishes the
                                // app itself, but only when a space is set and the app is marked
                                // published; otherwise that call does nothing.
                                foreach (var sheet in app.GetSheets())
                                {
                                    sheet.Publish();
                                }
                                PublishApp(qsApp, qlikenginelocation, qlikSaasHelper, appId, item.prjPath, baseApp);
                            }

                            // PublishApp replaces baseApp.Id with the id of the app in the space,
                            // replaced or newly published. When nothing was published the ids
                            // still match, so unapproved sheets go into the app that is open now.
                            if (baseApp.Id == appId.AppId && qsApp.Properties.Published)
                            {
                              
                                SetAppSheets(
                                    app,
                                    qsApp.SheetAndWidgets.Where(x => x.Sheet.Approved == false),
                                    useLocalExtensions,
                                    RootDir,
                                   true);

                                // Only the unapproved sheets get their state restored here. The
                                // approved ones were handled before publishing.
                                RestoreSheetsState(app, qsApp.SheetAndWidgets.Where(x => x.Sheet.Approved == false), true);
                                SetAppOwner(qsApp, publish, baseApp.Id, qlikSaasHelper, ownerToSet);
                                RestoreSheetsOwnership(qlikSaasHelper, app, qsApp);

                            }

                        }
                    }
                    // After a publish, baseApp.Id points at the app in the space, so that
                    // app is opened separately to receive the unapproved sheets, their state and
                    // the ownership.
                    if (publish && baseApp.Id != appId.AppId && qsApp.Properties.Published)
                    {
                        using (var app = qlikenginelocation.App(baseApp.Id, null, true))
                        {
                            SetAppSheets(
                                app,
                                qsApp.SheetAndWidgets.Where(x => x.Sheet.Approved == false),
                                useLocalExtensions,
                                RootDir,
                                true);
                            RestoreSheetsState(app, qsApp.SheetAndWidgets.Where(x => x.Sheet.Approved == false), true);
                            SetAppOwner(qsApp, publish, baseApp.Id, qlikSaasHelper, ownerToSet);
                            RestoreSheetsOwnership(qlikSaasHelper, app, qsApp);
                        }
                    }

                    // Without publishing, ownership is applied once here. This is the only path
                    // where ownerToSet takes effect.
                    if (!publish)
                    {
                        SetAppOwner(qsApp, publish, baseApp.Id, qlikSaasHelper, ownerToSet);
                    }

                    // The hash is stored under baseApp.Id, which after a publish is the id of the
                    // app in the space rather than the build copy.
                    gitHelper.SaveAppHash(baseApp.Id);

                    // The reload opens baseApp.Id in a new session. A failed reload reports
                    // "Reloading Failed" and moves on, skipping folder removal for that app.
                    if (reload)
                    {
                        using (var app = qlikenginelocation.App(baseApp.Id, null, true))
                        {
                            var reloadSuccess = ReloadAfterBuild(app);
                            if (!reloadSuccess)
                            {
                                results.Add(baseApp.GetActionResult("Reloading Failed"));
                                Cmdlet.HookHelper.StartAfterScriptInLoop(baseApp.GetDictionary(null, "Reloading Failed"));

                                continue;
                            }

                            SetAppBookmarks(app, qsApp, true);
                            // After the reload, every bookmark marked published in the project is
                            // published again by id.
                            foreach (var bkm in qsApp?.Bookmarks?.Where(x => x.Published))
                            {
                                app.GetGenericBookmark(bkm.Id).Publish();
                            }

                            RestoreFieldSelections(app, qsApp.Selections, false);
                            // Saved with true whether or not the build itself was in place.
                            SaveApp(app, true);
                        }
                    }

                    // The project folder is deleted recursively only after every earlier step for
                    // this app has succeeded.
                    if (removeArtefacts)
                    {
                        Directory.Delete(item.prjPath, true);
                    }

                    results.Add(baseApp.GetActionResult("Done"));
                    Cmdlet.HookHelper.StartAfterScriptInLoop(baseApp.GetDictionary(null, "Done"));

                }
                catch (System.Exception e)
                {
                    Logger.LogError(e.Message);
                    Logger.LogDebug(e);
                    results.Add(baseApp.GetActionResult("Failed"));
                    Cmdlet.HookHelper.StartAfterScriptInLoop(baseApp.GetDictionary(null, "Failed"));
                    return results;
                }
            }

            return results;
        }

        /// <summary>
        /// Acts only when the project names a space and is marked published. The space is looked up
        /// by name among the managed spaces and is created when missing; an exception is thrown if
        /// it still cannot be found. It then either replaces an app of the same name in that space
        /// or publishes the build app as a new one, and updates baseApp.Id to the resulting id.
        /// </summary>
        private void PublishApp(QSApp qsApp, QcsLocation location, QlikSaasHelper qlikHelper, IAppIdentifier appId, string prjPath, QlikSenseBaseOutput baseApp)
        {
            if (!string.IsNullOrEmpty(qsApp.Properties.Space) && qsApp.Properties.Published)
            {
                var spaces = qlikHelper.GetManagedSpaces();
                var space = spaces.FirstOrDefault(x => x.name == qsApp.Properties.Space);
                if (space == null)
                {
                    Logger.LogInformation($"Cannot publish app '{qsApp.Properties.Name}' to space '{qsApp.Properties.Space}': space not found. Creating space...");
                    // After CreateSpace the space list is read again. Only finding the space by
                    // name confirms that creation worked.
                    qlikHelper.CreateSpace(qsApp.Properties.Space);
                    Logger.LogInformation($"Space creating...");
                    spaces = qlikHelper.GetManagedSpaces();
                    space = spaces.FirstOrDefault(x => x.name == qsApp.Properties.Space);

                    if (space == null)
                    {
                        throw new Exception($"Cannot publish app '{qsApp.Properties.Name}' to space '{qsApp.Properties.Space}': Cannot create space. Please, check if you have rights to create spaces.");
                    }

                    Logger.LogInformation($"Space created...");
                }

                Logger.LogInformation($"Publishing into {space.id}...");
                // An app of the same name already in the target space is replaced and its id is
                // kept. Otherwise a new publish is done, and the published app's id is kept and
                // saved as ReleaseId in the local properties.
                var senseApp = location.GetAppIdentifiers(qlikHelper).Where(x => x.AppName == qsApp.Properties.Name).Select(x => x.GetSenseAppInfo(qlikHelper)).Where(x => x.Stream == qsApp.Properties.Space).FirstOrDefault();
                if (senseApp != null)
                {
                    Logger.LogInformation($"Replacing app {senseApp.Id}");
                    qlikHelper.PublishWithReplace(appId.AppId, appId.AppName, true, senseApp.Id);
                    baseApp.Id = senseApp.Id;

                }
                else
                {
                    // Publish receives the space name, not the id found above. The returned id
                    // becomes baseApp.Id and is stored as ReleaseId in the project's local
                    // properties file.
                    baseApp.Id = qlikHelper.Publish(appId.AppId, qsApp.Properties.Space, appId.AppName, true);
                    qsApp.LocalProperties.ReleaseId = baseApp.Id;
                    QsFileAdapter.SaveLocalProperties(qsApp?.LocalProperties, prjPath, Logger, SerializationService);
                }
            }
        }

        /// <summary>
        /// Lists server data connections whose id and name both match at least one filter, and
        /// returns them as plain id and name outputs.
        /// </summary>
        public override IEnumerable<IQlikSenseBaseOutput> GetDataconnections(IEnumerable<QlikSensePrepareExtensionFilter> filters)
        {
            var helper = new QlikSaasHelper(Config, Logger, Cmdlet);
            var datacons = helper.GetDataConnectionsNames();
            datacons = datacons.Where(x => filters.Any(f => x.Id.IsMatch(f.Id) && x.Name.IsMatch(f.Name)));
            return datacons.Select(x => new QlikSenseBaseOutput { Id = x.Id, Name = x.Name }).ToList();
        }

        /// <summary>
        /// Lists server extension names that match any filter's name. The filtered sequence is
        /// returned without being copied into a list.
        /// </summary>
        public override IEnumerable<IQlikSenseBaseOutput> GetExtensions(IEnumerable<ExtensionFilter> filters)
        {
            var helper = new QlikSaasHelper(Config, Logger, Cmdlet);
            var extensions = helper.GetExtensionsNames();
            extensions = extensions.Where(x => filters.Any(f => x.Name.IsMatch(f.Name)));
            return extensions;
        }

        /// <summary>
        /// Publishes existing apps named by filters. Only filters whose id matches an existing app
        /// id are kept, and they are sorted by sortFilter. Each filter must give an explicit id,
        /// name and space. An owner other than "*" must resolve to a user by name or the app fails.
        /// An app that already has a publish time fails. The space is found or created. An app with
        /// the same name already in the space is replaced only with -Force. After a publish or
        /// replace, the app's owner is changed.
        /// </summary>
        public override IEnumerable<QopsActionResult> PublishDocuments(string[] filters, string sortFilter, bool removeArtefacts = false)
        {
            var qlikSenseFilters = filters.Select(x => AppFilter.FromString(x));
            QcsLocation qlikenginelocation;
            try
            {
                qlikenginelocation = ConnectProtected();
            }
            catch (Exception e)
            {
                Logger.LogException(e);
                return null;
            }

            var qlikHelper = new QlikSaasHelper(Config, Logger, Cmdlet);

            var appIds = qlikenginelocation.GetAppIdentifiers(qlikHelper);
            // Filters that match no existing app id are dropped here without a result entry or
            // hook call.
            qlikSenseFilters = qlikSenseFilters.Where(x => appIds.Any(f => x.Id.IsMatch(f.AppId)));

            qlikSenseFilters = AppFilter.Sort(qlikSenseFilters, sortFilter, Logger);

            var users = qlikHelper.GetUsers();
            var currentUserId = qlikHelper.GetCurrentUserId();           
            var results = new List<QopsActionResult>();
            foreach (var filter in qlikSenseFilters)
            {

                // Publishing needs an explicit id, name and space in each filter. An incomplete
                // filter (a field empty or left at "*") is logged and skipped without running any hook.
                if (string.IsNullOrEmpty(filter.Id) || string.IsNullOrEmpty(filter.Name) ||
                    string.IsNullOrEmpty(filter.Stream) || filter.Id == "*" || filter.Name == "*" || filter.Stream == "*")
                {
                    Logger.LogError("Please fill empty values in this filter:");
                    Logger.LogError("Id: " + filter.Id + "  Name: " + filter.Name + "  Space: " + filter.Stream);
                    continue;
                }
                var baseApp = new QlikSenseBaseOutput
                {
                    Id = filter.Id,
                    Name =  filter.Name
                };
                // The before hook runs only for filters that passed the completeness check.
                Cmdlet.HookHelper.StartBeforeScriptInLoop(baseApp.GetDictionary(null,null));
                string ownerId = null;

                // When GetUsers returns null, the owner check is skipped and ownerId stays null,
                // just as with the "*" owner.
                if (filter.Owner != "*" && users != null)
                {
                    ownerId = users.FirstOrDefault(x => x.name == filter.Owner)?.id;
                    if (ownerId == null)
                    {
                        results.Add(baseApp.GetActionResult("Failed"));
                        Cmdlet.HookHelper.StartAfterScriptInLoop(baseApp.GetDictionary(null, "Failed"));
                        continue;
                    }
                }

                Logger.LogInformation($"App is opened: {filter.Id}");
                try
                {
                    using (var app = qlikenginelocation.App(filter.Id))
                    {
                        Logger.LogInformation($"Getting app info");
                        var senseApp = qlikHelper.GetAppById(filter.Id);
                        // A non-empty publishTime marks the source app as already published, so it
                        // is not published again.
                        if (!string.IsNullOrEmpty(senseApp.attributes.publishTime))
                        {
                            Logger.LogError($"App {filter.Name} has already been published in space:" + senseApp.attributes.spaceId);
                            results.Add(baseApp.GetActionResult("Failed"));
                            Cmdlet.HookHelper.StartAfterScriptInLoop(baseApp.GetDictionary(null, "Failed"));
                            continue;
                        }

                        var spaces = qlikHelper.GetManagedSpaces();
                        var space = spaces.FirstOrDefault(x => x.name == filter.Stream);
                        if (space == null)
                        {
                            Logger.LogInformation($"Cannot publish app '{filter.Name}' to space '{filter.Stream}': space not found. Creating space...");
                            qlikHelper.CreateSpace(filter.Stream);
                            Logger.LogInformation($"Space creating...");
                            spaces = qlikHelper.GetManagedSpaces();
                            space = spaces.FirstOrDefault(x => x.name == filter.Stream);

                            if (space == null)
                            {
                                // Unlike PublishApp, failing to create the space here marks only
                                // this app Failed and continues with the next filter.
                                Logger.LogInformation($"Cannot publish app '{filter.Name}' to space '{filter.Stream}': Cannot create space. Please, check if you have rights to create spaces.");
                                results.Add(baseApp.GetActionResult("Failed"));
                                Cmdlet.HookHelper.StartAfterScriptInLoop(baseApp.GetDictionary(null, "Failed"));
                                continue;
                            }

                            Logger.LogInformation($"Space created...");
                        }

                        // Same lookup as PublishApp: by name across all apps, then by space. The
                        // first match decides whether a replace is needed.
                        var depls = qlikenginelocation.GetAppIdentifiers(qlikHelper).Where(x => x.AppName == filter.Name).Select(x => x.GetSenseAppInfo(qlikHelper)).Where(x => x.Stream == filter.Stream);
                        var senseDepl = depls.FirstOrDefault();
                        if (senseDepl != null && Cmdlet.Force)
                        {
                            Logger.LogInformation($"Replacing app {senseDepl.Id}");
                            // removeArtefacts is passed straight to the replace and publish calls,
                            // so the server side decides whether the source app is removed.
                            qlikHelper.PublishWithReplace(filter.Id, filter.Name, removeArtefacts, senseDepl.Id);
                            baseApp.Id = senseDepl.Id;
                            baseApp.Name = senseDepl.Name;
                            results.Add(baseApp.GetActionResult("Done"));
                            Cmdlet.HookHelper.StartAfterScriptInLoop(baseApp.GetDictionary(null, "Done"));
                        }
                        else if (senseDepl != null && !Cmdlet.Force)
                        {
                            Logger.LogError($"App with name {senseDepl.Name} already exists. Use flag -Force to replace existing app in space. Add -RemoveArtefacts flag to delete source app.");

                            results.Add(baseApp.GetActionResult("Failed"));
                            Cmdlet.HookHelper.StartAfterScriptInLoop(baseApp.GetDictionary(null, "Failed"));
                            continue;
                        }
                        else
                        {
                            Logger.LogInformation($"Publishing into {space.name}...");
                            baseApp.Id = qlikHelper.Publish(filter.Id, space.name, filter.Name, removeArtefacts);
                            baseApp.Name = filter.Name;
                            results.Add(baseApp.GetActionResult("Done"));
                            Cmdlet.HookHelper.StartAfterScriptInLoop(baseApp.GetDictionary(null, "Done"));
                        }
                        // This runs only after a publish or replace. With the owner filter "*",
                        // ownerId is null and no change is sent.
                        qlikHelper.ChangeAppOwner(baseApp.Id, ownerId, currentUserId);
                        
                    }

                }
                catch (Exception e)
                {
                    Logger.LogError(e);
                    results.Add(baseApp.GetActionResult("Failed"));
                    Cmdlet.HookHelper.StartAfterScriptInLoop(baseApp.GetDictionary(null, "Failed"));
                    continue;
                }
            }

            return results;
        }

        /// <summary>
        /// Sets the static RpcConnection timeout to 30 × 1000 = 30000 ms. That static setting
        /// affects later connections too. It then decrypts the API key, builds a location from
        /// Config.SenseUrl and authenticates with the key. Errors from AsApiKey are rethrown with
        /// an "Error while connecting:" prefix and the original as inner exception. Callers catch
        /// this and log it.
        /// </summary>
        private QcsLocation ConnectProtected()
        {
            RpcConnection.Timeout = 30 * 1000;
            var decryptedApiKey = _encryptionHelper.DecryptEncryptedString(Config.ApiKey);
            var location = QcsLocation.FromUri(Config.SenseUrl);
            try
            {
                location.AsApiKey(decryptedApiKey);
            }
            catch (Exception e)
            {
                throw new Exception("Error while connecting: " + e.Message, e);
            }

            return location;
        }

        /// <summary>
        /// Keeps the server data connections whose id and name match a filter. Their names go to
        /// GetDataConnectionsInfo together with sortFilter.
        /// </summary>
        public override IEnumerable<ExtensionResult> PrepareDataConnections(
            IEnumerable<QlikSensePrepareExtensionFilter> filters, string sortFilter, string rootDir)
        {
            var qlikSaasHelper = new QlikSaasHelper(Config, Logger, Cmdlet);

            var allDatacons = qlikSaasHelper.GetDataConnectionsNames();

            var filteredDatacons = allDatacons.Where(
                x => filters.Any(f => x.Id.IsMatch(f.Id) && x.Name.IsMatch(f.Name)));

            qlikSaasHelper.GetDataConnectionsInfo(sortFilter, filteredDatacons.Select(x => x.Name).ToArray());

           return null;
        }

        /// <summary>
        /// Reads all server extensions, keeps those whose name matches a filter, fetches their
        /// details and saves them under rootDir for the current host. The adapter's results are
        /// returned, and it is handed the hook helper.
        /// </summary>
        public override IEnumerable<ExtensionResult> PrepareExtensions(IEnumerable<ExtensionFilter> filters,
            string sortFilter, string rootDir, bool skipCustomProperties)
        {
            var qlikSaasHelper = new QlikSaasHelper(Config, Logger, Cmdlet);

            var allExtensions = qlikSaasHelper.GetExtensions();

            var filteredExtensions = allExtensions.Where(x => filters.Any(f => x.Name.IsMatch(f.Name)));

            var extensions = qlikSaasHelper.GetExtensionsInfo(filteredExtensions.Select(x => x.Name).ToArray());

            var adapter = QlikCloudFileAdapter.Create(rootDir, Logger, Config);
            return adapter.SaveExtensions(extensions, false, Config.GetHost(), Cmdlet.HookHelper);
        }

        /// <summary>
        /// Exports server apps into project folders. Apps are mapped to folders by
        /// GetAppsWithDirectories using Config.AppSubfolders. Duplicate names stop the run unless
        /// -Force is set, in which case the first app of each name is kept. For every app it
        /// collects script, variables, master items, objects, stories, snapshots, library content,
        /// sheets, selections, bookmarks and extensions, then writes them through AppSaver. An
        /// exception ends the run with the results so far, without calling the after hook.
        /// </summary>
        public override IEnumerable<QopsActionResult> PrepareDocuments(bool includeBookmarks, string RootDir,
            bool maintainExtensions, string[] ReduceList, bool allBookmarks, string[] Filter, bool allSheets,
            bool allVariables, bool noData, bool skipCustomProperties, string sortFilters)
        {
            RootDir = RootDir.Replace("\\", "/");
            QcsLocation location;
            try
            {
                location = ConnectProtected();
            }
            catch (Exception e)
            {
                Logger.LogException(e);
                return null;
            }

            var helper = new QlikSaasHelper(Config, Logger, Cmdlet);

            var repInfoHelper = new RepositoryInfoHelper(Logger);
            repInfoHelper.RegisterProject(RootDir);

            // The identifier list is read once and reused both to find each app and to follow a
            // folder's LocalProperties.Id to another app.
            var all = location.GetAppIdentifiers(helper).ToList();

            var deployments = helper.GetAllSenseAppsInfo(location);

            var newdeployments = GetAppsWithDirectories(Filter, RootDir, deployments, Config.AppSubfolders);
            var applications = newdeployments.Select(x => x.Item2).ToList();

            // Example: two apps named "Sales" in different spaces make areDuplicates true, so the
            // run stops unless -Force is set.
            var areDuplicates = applications.GroupBy(x => x.Name)
                .Any(g => g.Count() > 1);

            if (areDuplicates && !Cmdlet.Force)
            {
                Logger.LogError("Warning: there are some duplicate names. Please, specify filter options");
                return null;
            }

            if (Cmdlet.Force)
            {
                // With -Force, only the first app of each name in mapping order is kept, because
                // both would use the same folder name.
                applications = applications.GroupBy(x => x.Name).Select(y => y.First()).ToList();
            }
            applications = SenseAppInfo.Sort(applications, sortFilters).ToList();
            if (!ConfirmIfMoreThanTen(applications.Count()))
                return null;

            var results = new List<QopsActionResult>();
            foreach (var application in applications)
            {
                var path = "";
                var baseApp = new QlikSenseBaseOutput
                {
                    Id = application.Id,
                    Name = application.Name
                };
                try
                {
                    var appIdentifier = all.FirstOrDefault(x => application.Id == x.AppId);

                    // Item1 of the matching tuple is the folder path paired with this app.
                    path = newdeployments.FirstOrDefault(x => x.Item2.Id == application.Id).Item1;
                    QSApp appFromFolder = null;
                    // With no folder yet, the export is based on the server app alone.
                    // appFromFolder stays null and no local properties are written.
                    if (!Directory.Exists(path))
                    {
                        Logger.LogInformation($"Working with app: {appIdentifier.AppName}({appIdentifier.AppId}) ");
                    }
                    else
                    {
                        appFromFolder = QsFileAdapter.Create(path, Logger, SerializationService, Config.EOLStyle, true, null).Load(skipCustomProperties, null, includeBookmarks, allBookmarks, Config.GetHost(), false, true);

                        Logger.LogInformation($"Working with app: {appFromFolder.Properties.Name}({appFromFolder.Properties.Id}) ");
                        // When the folder records a different app id in its local properties and
                        // that app exists, the export reads from that app instead.
                        var sourceId = appFromFolder?.LocalProperties?.Id;
                        if (sourceId != null)
                        {
                            var localApp = all.FirstOrDefault(x => x.AppId == sourceId);
                            if (localApp != null)
                            {
                                appIdentifier = localApp;
                                Logger.LogInformation($"Found app in Work: {appIdentifier.AppName}({appIdentifier.AppId})");
                            }
                        }
                    }

                    Cmdlet.HookHelper.StartBeforeScriptInLoop(baseApp.GetDictionary(path, null));

                    var senseApp = appIdentifier.GetSenseAppInfo(helper);

                    using (var app = location.App(appIdentifier.AppId, null, true))
                    {
                        var appProperties = app.GetAppProperties();
                        // The app's own id inside the thumbnail URL is replaced with "_self".
                        // Example: ".../abc/img.png" becomes ".../_self/img.png", so the stored
                        // path does not carry the id.
                        var thumbnailPath = appProperties.Thumbnail.Url?.Replace(appIdentifier.AppId, "_self");
                        var qsProp = new QSAppProperties
                        {
                            Id = appIdentifier.AppId,
                            Name = appIdentifier.AppName,
                            ThumbnailUrl = thumbnailPath,
                            Description = appProperties.Get<string>("description"),
                            Owner = senseApp.Owner,
                            Published = senseApp.Published,
                            Space = senseApp.Stream
                        };

                        QSAppProperties localQSApp = null;

                        // Merges the folder's properties with the server's. Custom property
                        // entries from the folder are kept only when their server differs from the
                        // current host. localQSApp records the server's id, name, owner, publish
                        // state and space. The folder's Properties object is then reused, with its
                        // property list, thumbnail and description taken from the merged server
                        // view.
                        if (appFromFolder?.LocalProperties != null || appFromFolder?.Properties != null)
                        {
                            if (appFromFolder.Properties.Properties.Any())
                            {
                                qsProp.Properties.AddRange(appFromFolder.Properties.Properties.Where(x => x.server != Config.GetHost()));
                            }
                            localQSApp = new QSAppProperties
                            {
                                Id = appIdentifier.AppId,
                                Name = appIdentifier.AppName,
                                ThumbnailUrl = thumbnailPath,
                                Description = appProperties.Get<string>("description"),
                                Owner = senseApp.Owner,
                                Published = senseApp.Published,
                                Space = senseApp.Stream,
                                Properties = qsProp.Properties
                            };

                            qsProp = appFromFolder.Properties;
                            qsProp.Properties = localQSApp.Properties;
                            qsProp.ThumbnailUrl = localQSApp.ThumbnailUrl;
                            qsProp.Description = localQSApp.Description;
                        }


                        var script = app.GetScript();

                        var variables = QSVariable.GetQSVariablesFromApp(app, allVariables);

                        var allInfos = app.GetAllInfos().ToList();

                        // These queries are deferred, so the engine calls run when they are
                        // enumerated. That must happen before the using block closes the app,
                        // which is why saving happens inside it.
                        var dimensions = app.GetDimensionList().Items.AsParallel()
                            .Select(x => app.GetGenericDimension(x.Info.Id)).Select(QsDimension.Create);
                        var measures = app.GetMeasureList().Items.AsParallel()
                            .Select(x => app.GetMeasure(x.Info.Id)).Select(QsMeasure.Create);
                        var masterObjects = app.GetMasterObjectList().Items.AsParallel().Select(x =>
                            app.GetMasterObject(x.Info.Id)).Select(x => QsMasterObject.Create(x, app));

                        // ColorMap and appprops objects are stored together as the app's generic
                        // objects.
                        var colors = app.GetAllInfos().Where(x => x.Type == "ColorMap" || x.Type == "appprops").Select(x => app.GetGenericObject(x.Id))
                            .Select(x => QsGenericObject.Create(x, app));

                        var stories = allInfos.Where(x => x.Type == "story").AsParallel().Select(x => QsStory.Create(app.GetGenericObject(x.Id)));
                        var snapshots = allInfos.Where(x => x.Type == "snapshot").AsParallel().Select(x => app.GetGenericBookmark(x.Id)).Select(QsSnapshot.Create);
                        var libraryContent = new QSaasLibraryContentServerHelper(app, helper);
                        // All sheets are taken when the app is unpublished or allSheets is set.
                        // Otherwise the narrower selection inside ExtractSheetsAndWidgets applies.
                        var sheets = ExtractSheetsAndWidgets(app, !senseApp.Published | allSheets, true);                        
                        var selections = OneAndOnlyOneSelections.GetCurrentSelections(app);
                        var bookmarks = QSBookmark.GetAppBookmarks(app, includeBookmarks, allBookmarks);

                        IEnumerable<QopsExtension> extensions = new List<QopsExtension>();
                        if (!Config.SkipExtensions)
                        {
                            // Extension details are requested for the widget types used on the
                            // exported sheets, unless Config.SkipExtensions is set.
                            extensions = helper.GetExtensionsInfo(sheets.SelectMany(s => s.Widgets).Select(x => x.Type).ToArray());
                        }

                        var appToSave = new QSApp
                        {
                            Script = script,
                            Properties = qsProp,
                            LocalProperties = localQSApp,
                            Variables = variables,
                            SheetAndWidgets = sheets,
                            Dimensions = dimensions,
                            Measures = measures,
                            MasterObjects = masterObjects,
                            GenericObjects = colors,
                            Extensions = extensions,
                            Stories = stories,
                            Snapshots = snapshots,
                            LibraryContent = libraryContent,
                            Selections = selections,
                            Bookmarks = bookmarks
                        };

                        // The saver gets the negated published flag, so published and unpublished
                        // apps are written with different options.
                        var saver = new AppSaver(appToSave, path, Logger, SerializationService, Config, !senseApp.Published, includeBookmarks, allBookmarks);
                        saver.Save();

                        results.Add(baseApp.GetActionResult("Done"));

                        Cmdlet.HookHelper.StartAfterScriptInLoop(baseApp.GetDictionary(path, "Done"));
                    }


                }
                catch (System.Exception e)
                {
                    Logger.LogError(e.Message);
                    Logger.LogDebug(e);
                    results.Add(baseApp.GetActionResult("Failed"));
                    return results;
                }
            }

            return results;
        }

        /// <summary>
        /// Removes apps by id. Filters are first limited to those matching some existing id through
        /// IsMatch and then sorted. The app info is then found by exact id equality, so a filter
        /// that only IsMatch-es an id ends up as "Can`t find" and Failed. Without -Force nothing is
        /// removed; the found names are collected and reported once at the end.
        /// </summary>
        public override IEnumerable<QopsActionResult> RemoveApps(string[] filters, string sortValue)
        {
            var qlikSenseFilters = filters.Select(x => QlikSenseRemoveAppFilter.FromString(x));
            QcsLocation qlikenginelocation;
            try
            {
                qlikenginelocation = ConnectProtected();
            }
            catch (Exception e)
            {
                Logger.LogException(e);
                return null;
            }
            var qlikHelper = new QlikSaasHelper(Config, Logger, Cmdlet);
            var notRemoved = "";
            var appIds = qlikenginelocation.GetAppIdentifiers(qlikHelper);
            qlikSenseFilters = qlikSenseFilters.Where(x => appIds.Any(f => x.Id.IsMatch(f.AppId)));
            qlikSenseFilters = QlikSenseRemoveAppFilter.Sort(qlikSenseFilters, sortValue, Logger);
            var results = new List<QopsActionResult>();
            foreach (var filter in qlikSenseFilters)
            {
                var info = appIds.Where(x => x.AppId == filter.Id).FirstOrDefault();
                var baseApp = new QlikSenseBaseOutput
                {
                    Id = info?.AppId ?? filter.Id,
                    Name = info?.AppName
                };
                // The before hook runs for every filter. In the non-Force branch no after hook
                // follows and no result is added.
                Cmdlet.HookHelper.StartBeforeScriptInLoop(baseApp.GetDictionary(null,null));
                if (info != null && Cmdlet.Force)
                {
                    Logger.LogInformation($"Removing {info.AppName}");
                    try
                    {
                        qlikHelper.RemoveApp(filter.Id);
                    }
                    catch (Exception e)
                    {
                        Logger.LogError(e.Message);
                        Logger.LogDebug(e);
                        results.Add(baseApp.GetActionResult("Failed"));
                        Cmdlet.HookHelper.StartAfterScriptInLoop(baseApp.GetDictionary(null, "Failed"));
                        continue;
                    }
                    results.Add(baseApp.GetActionResult("Done"));
                    Cmdlet.HookHelper.StartAfterScriptInLoop(baseApp.GetDictionary(null, "Done"));
                }
                else if (info != null && !Cmdlet.Force)
                {
                    // Each name is appended with ", " so the report at the end can trim the last
                    // separator.
                    notRemoved = notRemoved + info.AppName + ", ";
                    continue;
                }
                else
                {
                    Logger.LogInformation($"Can`t find app with id {filter.Id}");
                    results.Add(baseApp.GetActionResult("Failed"));
                    Cmdlet.HookHelper.StartAfterScriptInLoop(baseApp.GetDictionary(null, "Failed"));
                }
            }

            // Length above 2 means at least one name was collected. Example: "A, B, " is trimmed
            // to "A, B".
            if (!Cmdlet.Force && notRemoved.Length > 2)
            {
                Logger.LogInformation(
                    $"Founded applications by mention ids: {(notRemoved.Substring(0, notRemoved.Length - 2))}" +
                    ".To remove application use force key");
            }

            return results;
        }

        /// <summary>
        /// Runs BuildDocuments as a publish. Bookmarks and all bookmarks are included, local
        /// extensions and build diffs are off, and no owner override is given.
        /// </summary>
        public override IEnumerable<QopsActionResult> Release(bool allSheets, bool allPublishedSheets,
            bool reload, string rootDir, string target, string[] reduceList, string[] filter,
            bool skipCustomProperties,
            Dictionary<string, string> placeholders, bool inplace, bool removeArtefacts = false,
            string sortFilter = null)
        {
            return BuildDocuments(
                allSheets,
                allPublishedSheets,
                true,
                true,
                rootDir, 
                false,
                reduceList,
                reload,
                false,
                filter,
                skipCustomProperties,
                placeholders,
                inplace,
                publish: true,
                removeArtefacts,
                sortFilters: sortFilter, null);
        }

        /// <summary>
        /// Calls ReloadApp for each app in the given order. No engine session is opened here.
        /// </summary>
        private IEnumerable<QopsActionResult> ReloadDetached(IEnumerable<SenseAppInfo> apps, QlikSaasHelper qlikHelper,
            bool wait, bool showLogs, int tail)
        {
            foreach (var app in apps)
            {
                qlikHelper.ReloadApp(app.Id);
            }

            return null;
        }

        /// <summary>
        /// Reloads each app in its own engine session and saves it only after a successful
        /// DoReload. Any exception marks that app Failed and moves on to the next. Without Verbose,
        /// a progress line per app is rewritten in place with "\r", and a table built in sb is
        /// printed after all apps.
        /// </summary>
        private IEnumerable<QopsActionResult> ReloadAttached(IEnumerable<SenseAppInfo> apps, QlikSaasHelper qlikHelper,
            bool wait, bool showLogs, int tail, QcsLocation location)
        {
            var results = new List<QopsActionResult>();
            if (!apps.Any()) return results;

            try
            {
                // Setting WindowWidth throws when there is no resizable console, for example when
                // output is redirected. The empty catch lets the reload go on.
                if (Console.WindowWidth < 130)
                {
                    Console.WindowWidth = 130;
                }
            }
            catch
            {
                // ignored
            }

            var sb = new StringBuilder();
            sb.Append("\r\n").Append(new string('-', 130)).Append("\r\n");
            // Header labels are padded to 36, 30, 24, 23 and 22 characters, each column followed
            // by "| ".
            sb.Append("Id").Append(new string(' ', 34)).Append("| ").Append("Name").Append(new string(' ', 26))
                .Append("| ").Append("Owner").Append(new string(' ', 19)).Append("| ").Append("Space")
                .Append(new string(' ', 18)).Append("| ").Append("Status").Append(new string(' ', 16)).Append("\r\n");

            sb.Append(new string('-', 130)).Append("\r\n");

            foreach (var a in apps)
            {
                var baseApp = new QlikSenseBaseOutput
                {
                    Name = a.Name,
                    Id = a.Id
                };
                Cmdlet.HookHelper.StartBeforeScriptInLoop(baseApp.GetDictionary(null,null));
                var line = CreateTableLine(a.Id, a.Name, a.Owner.name, a.Stream);
                var line2 = $"Id: {a.Id}, Name: {a.Name}, Owner: {a.Owner.name}, Space: {a.Stream}, Status: ";
                try
                {
                    if (!Cmdlet.Verbose)
                    {
                        Console.Write(line2 + "Reloading");
                    }

                    using (var app = location.App(a.Id))
                    {
                        Logger.LogDebug($"Reloading {a.Name}({a.Id})");
                        // Passes mode 0 with partial and debug both off, as the engine's DoReload
                        // arguments. A false result counts as a failed reload.
                        var reloaded = app.DoReload(0, false, false);
                        if (!reloaded)
                        {
                            sb.Append(line + "Failed   \n");

                            if (!Cmdlet.Verbose)
                            {
                                Console.Write("\r" + line2 + "Failed   \n");
                            }

                            results.Add(baseApp.GetActionResult("Failed"));
                            Cmdlet.HookHelper.StartAfterScriptInLoop(baseApp.GetDictionary(null, "Failed"));
                            continue;
                        }


                        // Save happens only after a successful reload, so a failed reload leaves
                        // the stored app unchanged.
                        app.DoSave();

                        sb.Append(line + "Done" + "\n");

                        if (!Cmdlet.Verbose)
                        {
                            Console.Write("\r" + line2 + "Done     \n");
                        }

                        results.Add(baseApp.GetActionResult("Done"));
                        Cmdlet.HookHelper.StartAfterScriptInLoop(baseApp.GetDictionary(null,"Done"));
                    }
                }
                catch
                {
                    sb.Append(line + "Failed   \n");

                    if (!Cmdlet.Verbose)
                    {
                        Console.Write("\r" + line2 + "Failed   \n");
                    }

                    results.Add(baseApp.GetActionResult("Failed"));
                    Cmdlet.HookHelper.StartAfterScriptInLoop(baseApp.GetDictionary(null, "Failed"));
                }
            }

            if (!Cmdlet.Verbose)
            {
                Console.Write(sb.ToString());
            }

            sb.Clear();

            return results;
        }

        /// <summary>
        /// Splits Name on semicolons into app filters and matches apps on id, name, owner name and
        /// space, the same way ShowApps does. The matches are sorted by sortFilters, then reloaded
        /// either through the helper (detached) or through engine sessions with console progress
        /// (attached).
        /// </summary>
        public override IEnumerable<QopsActionResult> Reload(string rootDir, string Name, string ServiceUrl,
            bool detached, Dictionary<string, string> placeholders,
            bool wait, bool showLogs, int tail, string sortFilters = null)
        {
            QcsLocation qlikenginelocation;
            try
            {
                qlikenginelocation = ConnectProtected();
            }
            catch (Exception e)
            {
                Logger.LogException(e);
                return null;
            }
            var qlikSaasHelper = new QlikSaasHelper(Config, Logger, Cmdlet);

            var filters = QopsCmdlet.SplitBySemicolon(Name).Select(x => AppFilter.FromString(x));
            var apps = qlikSaasHelper.GetAllSenseAppsInfo(qlikenginelocation).Where(x => filters.Any(f =>
                    x.Id.IsMatch(f.Id)
                    && x.Name.IsMatch(f.Name)
                    && x.Owner.name.IsMatch(f.Owner)
                    && x.Stream.IsMatch(f.Stream)))
                .ToList();

            apps = SenseAppInfo.Sort(apps, sortFilters).ToList();

            if (detached)
            {
                return ReloadDetached(apps, qlikSaasHelper, wait, showLogs, tail);
            }
            else
            {
                return ReloadAttached(apps, qlikSaasHelper, wait, showLogs, tail, qlikenginelocation);

            }
        }
    }
}
