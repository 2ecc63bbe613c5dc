/*
 * Runs Qlik Sense operations for the cmdlets. ConnectProtected opens an engine location by
 * certificate, by JWT session cookie, or through a token-authenticated proxy, and QrsHelper opens
 * a repository connection. Together they move apps, extensions and data connections between the
 * server and project folders on disk. BuildDocuments loads each project folder, creates or reuses
 * a server app, writes every object kind into it, and can then publish, reassign owners and
 * reload; PrepareDocuments goes the other way and saves server apps into folders. Most batch
 * methods filter server items with case-insensitive wildcard patterns and sort them. Then, for
 * each item, they fire the before-loop hook, act, record a Done or Failed result and fire the
 * after-loop hook. Config is shared mutable state: connecting stores the session cookie and tokens
 * in it and saves it through QopsConfigurator.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Net;
using System.Threading;
using System.Security.Cryptography.X509Certificates;
using System.Diagnostics;
using System.Management.Automation;
using System.Collections;
using System.Collections.Generic;
using QopsModule.Helpers;
using QopsModule.Dtos.QlikSense;
using Qlik.Engine;
using Qlik.Sense.JsonRpc;
using Qlik.Sense.Client;
using Newtonsoft.Json.Linq;
using YamlDotNet.RepresentationModel;
using System.Management.Automation.Language;
using Extensions = Newtonsoft.Json.Linq.Extensions;
using ILocation = Qlik.Engine.ILocation;

namespace QopsModule
{
    /// <summary>
    /// Every method reads the Config, Cmdlet and Logger set by the constructor, so an instance
    /// works with the cmdlet and configuration it was built with.
    /// </summary>
    public class QlikSenseActions : QopsActions
    {
        /// <summary>
        /// Decrypts the stored certificate password in GetSenseClientByCertificate, the only place
        /// in this class that uses it.
        /// </summary>
        readonly ISecureStringEncryptionHelper _encryptionHelper = new SecureStringEncryptionHelper();

        /// <summary>
        /// Passes config to the base class and also assigns Config, Cmdlet and Logger directly,
        /// because later methods read all three through these properties.
        /// </summary>
        public QlikSenseActions(QopsCmdlet cmdlet, QopsConfig config, Logger logger) : base(config)
        {
            Config = config;
            Cmdlet = cmdlet;
            Logger = logger;
        }

        /// <summary>
        /// Puts a freshly built app where its release belongs. If the project properties name a
        /// stream, it finds or creates that stream. It then either overwrites the app of the same
        /// name already in that stream through ReplaceApp and reports that app's id in baseApp, or
        /// publishes the built app and stores its id as ReleaseId. Without a stream, it overwrites
        /// the app named by Properties.Id, or failing that ReleaseId. If neither exists on the
        /// server, it only records the built app as the new ReleaseId.
        /// </summary>
        public void PublishApp(QSApp qsApp, ILocation location, QrsHelper qrsHelper, IApp app,
            string prjPath, QlikSenseBaseOutput baseApp)
        {
            try
            {
                var identifier = app.GetAppIdentifier();

                 if (!string.IsNullOrEmpty(qsApp.Properties.Stream))
                {
                    var streams = qrsHelper.GetStreamList();
                    // Streams are matched by exact, case-sensitive name, and the first match wins
                    // when several streams share a name.
                    var destStream = streams.FirstOrDefault(x => x.Name == qsApp.Properties.Stream);

                    if (destStream == null)
                    {
                        Logger.LogInformation(
                            $"Cannot publish app '{qsApp.Properties.Name}' to stream '{qsApp.Properties.Stream}': stream not found. Creating stream...");
                        // After creating the stream, the list is fetched again because the new
                        // stream's id is only known from the repository listing; if the stream is
                        // still missing, the method throws.
                        qrsHelper.CreateStream(qsApp.Properties.Stream);
                        Logger.LogInformation("Stream creating...");
                        streams = qrsHelper.GetStreamList();
                        destStream = streams.FirstOrDefault(x => x.Name == qsApp.Properties.Stream);

                        if (destStream == null)
                        {
                            throw new Exception(
                                $"Cannot publish app '{qsApp.Properties.Name}' to stream '{qsApp.Properties.Stream}': Cannot create stream. Please, check if you have rights to create streams.");
                        }

                        Logger.LogInformation("Stream created...");
                    }

                    // Looks for an app with the same name already sitting in the target stream;
                    // each identifier with a matching name costs one repository lookup through
                    // GetSenseAppInfo.
                    var senseApp = location.GetAppIdentifiers()
                        .Where(x => x.AppName == qsApp.Properties.Name)
                        .Select(x => x.GetSenseAppInfo(qrsHelper))
                        .FirstOrDefault(x => x.Stream == qsApp.Properties.Stream);

                    if (senseApp != null)
                    {
                        Logger.LogInformation("Replacing app " + senseApp.Id);
                        // Copies the built app's content over the published one, which keeps its
                        // id. The third argument is false; this is the flag PublishDocuments fills
                        // from removeSource.
                        qrsHelper.ReplaceApp(identifier.AppId, senseApp.Id, false);
                        // From here baseApp.Id differs from the built app's id, and BuildDocuments
                        // checks this to decide which app receives sheet state and ownership.
                        baseApp.Id = senseApp.Id;

                    }
                    else
                    {
                        Logger.LogInformation("Publishing into " + destStream.Id + "...");
                        // The name is URL-encoded before it is passed to Publish.
                        app.Publish(destStream.Id, WebUtility.UrlEncode(qsApp.Properties.Name));
                        // Remembers the published app's id so a later build can find it through
                        // LocalProperties.ReleaseId.
                        qsApp.LocalProperties.ReleaseId = identifier.AppId;
                        // Writes the updated local properties into the project folder straight
                        // away, before any later build step runs.
                        QsFileAdapter.SaveLocalProperties(qsApp?.LocalProperties, prjPath, Logger, SerializationService);
                    }
                }
                else
                {
                    string appForUpdate = null;
                    // Prefers the id from the shared project properties; ReleaseId from the local
                    // properties is the fallback and is checked only when it is non-empty.
                    if (location.HasAppWithId(qsApp.Properties.Id))
                    {
                        appForUpdate = qsApp.Properties.Id;
                    }
                    else if (!string.IsNullOrEmpty(qsApp.LocalProperties.ReleaseId) && location.HasAppWithId(qsApp.LocalProperties.ReleaseId))
                    {
                        appForUpdate = qsApp.LocalProperties.ReleaseId;
                    }

                    if (appForUpdate != null)
                    {
                        Logger.LogInformation($"Replacing local app: {identifier.AppId}->{appForUpdate}");
                        baseApp.Id = appForUpdate;
                        // Overwrites the found app with the built one, passing false for the same
                        // flag PublishDocuments fills from removeSource.
                        qrsHelper.ReplaceApp(identifier.AppId, appForUpdate, false);
                    }
                    else
                    {
                        // No target was found, so the built app becomes the release target and its
                        // id is saved for the next run.
                        qsApp.LocalProperties.ReleaseId = identifier.AppId;
                        QsFileAdapter.SaveLocalProperties(qsApp?.LocalProperties, prjPath, Logger, SerializationService);
                    }
                }
            }
            catch (Exception e)
            {
                // Logs the full exception at debug level and a short message at error level, then
                // rethrows; BuildDocuments' outer handler then records the app as Failed and stops
                // the batch.
                Logger.LogDebug(e.ToString());
                Logger.LogError("Cannot publish app '" + qsApp.Properties.Name + "' to stream '" + qsApp.Properties.Stream + "'");
                throw;
            }
        }

        /// <summary>
        /// Chooses at most one owner to apply. When publishing, and the recorded current owner
        /// differs from the project's owner, the owner is built from the project owner's
        /// userDirectory and name joined by the literal separator. When not publishing, ownerToSet
        /// is used if it is given. Publishing with an unchanged owner, or building without
        /// ownerToSet, leaves the owner as it is.
        /// </summary>
        public void SetAppOwner(QSApp qsApp, bool publish, QrsHelper qrsHelper, string id, QopsOwner currentOwner, string ownerToSet)
        {
            string owner = null;
            if (!(currentOwner == qsApp.Properties.Owner) & publish)
            {
                owner = qsApp.Properties.Owner.userDirectory + @"\\" + qsApp.Properties.Owner.name;
            }
            else
            {
                if (ownerToSet != null && !publish)
                {
                    owner = ownerToSet;
                }
            }
            if (owner != null)
            {
                qrsHelper.ChangeAppOwner(id, owner);
            }
        }

        /// <summary>
        /// Creates an app, retrying only the engine error whose message is exactly the [1006] 'app
        /// not found' text. It makes up to 10 attempts with a 2000 ms pause after each such
        /// failure, so the worst case waits 20 seconds before throwing that same message. Any other
        /// MethodInvocationException is rethrown at once, and other exception types are not caught.
        /// </summary>
        public static IAppIdentifier CreateAppWithRetries(string name, ILocation location)
        {
            for (var i = 0; i < 10; i++)
            {
                try
                {
                    return location.CreateAppWithName(name);
                }
                catch (Qlik.Engine.MethodInvocationException e)
                {
                    if (e.Message == "Application could not be created [1006]:app not found()")
                    {
                        Thread.Sleep(2000);
                        continue;
                    }
                    throw e;
                }
            }
            throw new Exception("Application could not be created [1006]:app not found()");
        }

        /// <summary>
        /// Picks the app a build writes into, setting createdNewApp only when a brand-new app is
        /// made. When publishing with inplace and an existing match, the existing app is copied
        /// under its own name and the copy is used; createdNewApp is left unchanged. Otherwise,
        /// when publishing, a new app named after the properties is created. When not publishing,
        /// an existing app is reused only if it is unpublished and owned by currentOwner; otherwise
        /// a new app is created, named after the existing one if there is one.
        /// </summary>
        public Qlik.Engine.IAppIdentifier GetCurrentAppId(QrsHelper qrsHelper, ILocation location, IEnumerable<IAppIdentifier> appIds, QSAppProperties properties, QSAppProperties localProperties, bool inplace, bool publish, string currentOwner, ref bool createdNewApp)
        {
            var existingAppId = GetExistingAppId(appIds, publish, properties, localProperties);
            // Null when GetExistingAppId finds no app, which sends every branch below towards
            // creating a new app.
            var existingSenseApp = existingAppId?.GetSenseAppInfo(qrsHelper);
            IAppIdentifier appId;
            if (publish)
            {
                if (inplace && existingSenseApp != null)
                {
                    // The copy, not the original, receives the build steps, so the existing app
                    // itself is not written to here.
                    var newId = qrsHelper.CopyApp(existingSenseApp.Id, existingSenseApp.Name);
                    appId = location.AppWithId(newId);
                    Logger.LogInformation($"Created new app: {appId.AppName}({appId.AppId})");
                }
                else
                {
                    appId = CreateAppWithRetries(properties.Name, location);
                    Logger.LogInformation($"Created new app: {appId.AppName}({appId.AppId})");
                    createdNewApp = true;
                }
            }
            else
            {
                if (existingSenseApp == null)
                {
                    appId = CreateAppWithRetries(properties.Name, location);
                    Logger.LogInformation($"Created new app: {appId.AppName}({appId.AppId})");
                    createdNewApp = true;
                }
                else
                {
                    // Only the owner's name field is compared, not its userDirectory. A published
                    // app, or one owned by someone else, gets a new sibling with the same name
                    // instead of being modified.
                    if (!existingSenseApp.Published && existingSenseApp.Owner.name == currentOwner)
                    {
                        appId = location.AppWithId(existingSenseApp.Id);
                        Logger.LogInformation($"Found existing app:  {appId.AppName}({appId.AppId})");
                    }
                    else
                    {
                        appId = CreateAppWithRetries(existingSenseApp.Name, location);
                        Logger.LogInformation($"Created new app: {appId.AppName}({appId.AppId})");
                        createdNewApp = true;
                    }
                }
            }
            return appId;
        }


        /// <summary>
        /// Builds server apps from the project folders under rootDir. For each filtered project it
        /// loads properties, picks or creates the target app, writes every object kind, saves, can
        /// publish and reload, and records one result. An InvalidPrjStructureException or an
        /// unexpected exception ends the whole batch early with the results gathered so far. Other
        /// load errors only skip the current app. Returns null when the user declines the
        /// more-than-ten confirmation.
        /// </summary>
        public override IEnumerable<QopsActionResult> BuildDocuments(bool allSheets, bool allPublishedSheets, bool includeBookmarks, bool allBookmarks, string rootDir, bool useLocalExtensions,
            string[] reduceList, bool reload, bool useBuildDiffs, string[] Filter, bool skipCustomProperties,
            Dictionary<string, string> placeholders, bool inplace, bool publish = false,
            bool removeArtefacts = false, string sortFilters = null, string ownerToSet = null)
        {
            // Converts backslashes to forward slashes, so C:\repo\apps becomes C:/repo/apps before
            // the directory is used for filtering and registration.
            rootDir = rootDir.Replace("\\", "/");
            List<QopsActionResult> res = new List<QopsActionResult>();

            // The engine connection and the repository connection both stay open for the whole
            // batch and are disposed together when it ends.
            using (var location = ConnectProtected())
            {
                // Project folders matching Filter, in sortFilters order; ToList fixes the set
                // before it is counted for the confirmation.
                var properties = GetFilteredAppProperties(rootDir, Filter, sortFilters).ToList();

                // Returns null rather than an empty list when the user declines to process more
                // than ten apps.
                if (!ConfirmIfMoreThanTen(properties.Count)) return null;

                using (var qrsHelper = new QrsHelper(Logger, SerializationService))
                {
                    qrsHelper.Connect(Config, Cmdlet);
                    var repositoryHelper = new RepositoryInfoHelper(Logger);
                    repositoryHelper.RegisterProject(rootDir);

                    foreach (var appProperty in properties)
                    {
                        var reportElement = new QlikSenseBaseOutput()
                        {
                            Name = appProperty.Name,
                            Id = appProperty.Id
                        };

                        try
                        {
                            Logger.LogInformation("Reading app: " + appProperty.prjPath);
                            var appLoader = new AppLoader(appProperty.prjPath, Logger, SerializationService, Config,
                                placeholders, skipCustomProperties, includeBookmarks, allBookmarks, allSheets, allPublishedSheets);
                            var props = appLoader.LoadProperties();
                            var localProps = appLoader.LoadLocalProperties();
                            try
                            {
                                // The before-loop hook first receives parameters built from the
                                // properties alone, before any server work; a malformed project
                                // aborts the batch here.
                                Cmdlet.HookHelper.StartBeforeScriptInLoop(QSApp.GetSenseParameters(props, localProps));
                            }
                            catch (InvalidPrjStructureException e)
                            {
                                Logger.LogException(e);
                                res.Add(reportElement.GetActionResult("Failed"));
                                Cmdlet.HookHelper.StartAfterScriptInLoop(reportElement.GetDictionary(null, "Failed", null));
                                return res;
                            }

                            // The connected user's owner name, which GetCurrentAppId uses to
                            // decide whether an existing unpublished app may be reused.
                            var currentOwner = qrsHelper.GetCurrentOwner();

                            var createdNewApp = false;
                            // A fresh list of server apps is taken for each project, so apps
                            // created by earlier iterations are visible.
                            var identifiers = location.GetAppIdentifiers().ToList();
                            var identifier =
                                GetCurrentAppId(qrsHelper, location, identifiers, props, localProps, inplace, publish, currentOwner, ref createdNewApp);
                            // In-place handling applies only when an existing app was reused or
                            // copied; a brand-new app is always treated as not in place for the
                            // script and save steps.
                            var appInplace = inplace && !createdNewApp;
                            var senseApp = identifier.GetSenseAppInfo(qrsHelper);
                            // The report now names the server app actually being written, which
                            // can differ from the folder's recorded name and id.
                            reportElement.Name = identifier.AppName;
                            reportElement.Id = identifier.AppId;

                            var gitHelper = new GitHelper(Cmdlet.SessionState, Cmdlet.Configurator.RepositoryPath,
                                appProperty.prjPath, qrsHelper);
                            QSApp newApp;
                            using (var app = location.App(identifier))
                            {
                                // "*" means load every project file; it is narrowed to the
                                // changed-files list only for diff builds on an existing app.
                                var filesToChange = new string[] {"*"};


                                if (!createdNewApp & useBuildDiffs)
                                {
                                    filesToChange = gitHelper.LoadChangedFiles(identifier.AppId).ToArray();
                                }

                                // In a diff build where nothing changed, the app is reported Done
                                // without being touched; a newly created app is never skipped this
                                // way.
                                if (!filesToChange.Any() & useBuildDiffs && !createdNewApp)
                                {
                                    res.Add(reportElement.GetActionResult("Done"));
                                    Cmdlet.HookHelper.StartAfterScriptInLoop(reportElement.GetDictionary(null, "Done", null));
                                    continue;
                                }

                                SetLocalProperties(senseApp, props, localProps, appProperty.prjPath, publish);

                                Logger.LogInformation("Reading app: " + appProperty.prjPath);

                                try
                                {
                                    // Loads only the files in filesToChange, then fires the
                                    // before-loop hook a second time, now with parameters from the
                                    // fully loaded app.
                                    newApp = appLoader.Load(filesToChange);
                                    Cmdlet.HookHelper.StartBeforeScriptInLoop(newApp.GetSenseParameters());
                                }
                                catch (InvalidPrjStructureException e)
                                {
                                    Logger.LogException(e);
                                    res.Add(reportElement.GetActionResult("Failed"));
                                    Cmdlet.HookHelper.StartAfterScriptInLoop(reportElement.GetDictionary(null, "Failed", null));
                                    return res;
                                }
                                catch (Exception e)
                                {
                                    // Unlike the structure error above, any other load error skips
                                    // only this app and moves on to the next project.
                                    Logger.LogError("The structure of the repository appears to be corrupted or incompatible.");
                                    Logger.LogError(e.Message);
                                    Logger.LogDebug(e);
                                    res.Add(reportElement.GetActionResult("Failed"));
                                    Cmdlet.HookHelper.StartAfterScriptInLoop(reportElement.GetDictionary(null, "Failed", null));
                                    continue;
                                }

                                // Extensions bundled with the project are uploaded before the app
                                // objects are written.
                                if (newApp?.Extensions?.Any() == true)
                                {
                                    Logger.LogInformation("Uploading extensions");

                                    // Each extension must be a QrsExtensionFull at runtime,
                                    // because the cast is explicit; it is then converted using the
                                    // project path and the configured host.
                                    var qsExtensions =
                                        newApp.Extensions.Select(x => (QrsExtensionFull) x)
                                            .Select(x => x.ToQSExtension(appProperty.prjPath, Config.GetHost()));

                                    qrsHelper.CreateExtensions(qsExtensions, appProperty.prjPath, false, publish);
                                }

                                // Objects are written in a fixed order: properties, then
                                // dimensions, measures, master objects and generic objects, then
                                // library content, snapshots, stories, script and variables, and
                                // sheets last.
                                SetAppProps(app, newApp);
                                SetDimensions(app, newApp);
                                SetAppMeasures(app, newApp);
                                SetAppMasterObjects(app, newApp);
                                SetAppGenericObjects(app, newApp);
                                SetAppLibraryContent(app, newApp, qrsHelper);
                                SetAppSnapshots(app, newApp);
                                SetAppStories(app, newApp);
                                SetAppScript(app, newApp, appInplace);
                                SetAppVariables(app, newApp);
                                SetAppSheets(app, newApp.SheetAndWidgets, useLocalExtensions, rootDir);
                                // Without a reload, bookmarks and field selections are applied
                                // now; with a reload, they are applied further below, after the
                                // data has been loaded.
                                if (!reload)
                                {
                                    SetAppBookmarks(app, newApp, false);
                                    RestoreFieldSelections(app, newApp.Selections);
                                }

                                // Saves before publishing, so the app that gets published or used
                                // as a replacement carries the built content.
                                SaveApp(app, appInplace);
                                if (publish)
                                {
                                    PublishApp(newApp, location, qrsHelper, app, appProperty.prjPath, reportElement);
                                    // If PublishApp published the built app itself,
                                    // reportElement.Id still equals its id, and sheet state and
                                    // owners are applied to the app that is still open. If it
                                    // replaced another app, that target is opened further below
                                    // instead.
                                    if (reportElement.Id == identifier.AppId)
                                    {
                                        RestoreSheetsState(app, newApp.SheetAndWidgets);
                                        SetAppOwner(newApp, publish, qrsHelper, reportElement.Id, senseApp.Owner, ownerToSet);
                                        RestoreSheetsOwnership(qrsHelper, app, newApp);
                                    }
                                }
                            }
                            
                            // Runs after the built app's session is closed, because the replaced
                            // target is a different app and is opened here on its own.
                            if (publish)
                            {
                                if (reportElement.Id != identifier.AppId)
                                {
                                    var publishedAppIdentifier = location.AppWithId(reportElement.Id);
                                    using (var app = location.App(publishedAppIdentifier))
                                    {
                                        RestoreSheetsState(app, newApp.SheetAndWidgets);
                                        SetAppOwner(newApp, publish, qrsHelper, reportElement.Id, senseApp.Owner, ownerToSet);
                                        RestoreSheetsOwnership(qrsHelper, app, newApp);
                                    }
                                }
                            }
                            else
                            {
                                // Without publishing, the owner can change only through
                                // ownerToSet.
                                SetAppOwner(newApp, publish, qrsHelper, reportElement.Id, senseApp.Owner, ownerToSet);
                            }

                            // PutApp receives the whole custom-property list, and is called only
                            // when at least one entry's server equals the configured host.
                            if (newApp.Properties.Properties.Any(x => x.server == Config.GetHost()))
                            {
                                qrsHelper.PutApp(reportElement.Id, newApp.Properties.Properties);
                            }

                            // Records the hash under reportElement.Id, which is the app that ended
                            // up holding the build.
                            gitHelper.SaveAppHash(reportElement.Id);

                            if (reload)
                            {
                                // Reopens the final app without data, reloads it, applies the
                                // bookmarks and selections, and saves it once more.
                                using (var app = location.App(location.AppWithId(reportElement.Id), noData: true))
                                {
                                    var reloadResult = ReloadAfterBuild(app);

                                    // A failed reload is reported as 'Reloading Failed' and the
                                    // loop moves on; the content built and saved earlier stays in
                                    // the app.
                                    if (!reloadResult)
                                    {
                                        res.Add(reportElement.GetActionResult("Reloading Failed"));
                                        Cmdlet.HookHelper.StartAfterScriptInLoop(reportElement.GetDictionary(null, "Reloading Failed", null));
                                        continue;
                                    }

                                    SetAppBookmarks(app, newApp, true);

                                    if (publish)
                                    {
                                        // Only bookmarks flagged Published in the project are
                                        // published on the server, and only when publish is set.
                                        foreach (var bookmark in newApp?.Bookmarks?.Where(x => x.Published))
                                            app.GetGenericBookmark(bookmark.Id).Publish();
                                    }

                                    RestoreFieldSelections(app, newApp.Selections);
                                    SaveApp(app, true);
                                }
                            }

                            // Deletes the whole project folder recursively, once every step for
                            // this app has succeeded.
                            if (removeArtefacts)
                                Directory.Delete(appProperty.prjPath, true);

                            res.Add(reportElement.GetActionResult("Done"));
                            Cmdlet.HookHelper.StartAfterScriptInLoop(reportElement.GetDictionary(null, "Done", null));
                        }
                        catch (System.Exception e)
                        {
                            Logger.LogError(e.Message);
                            Logger.LogDebug(e);
                            res.Add(reportElement.GetActionResult("Failed"));
                            Cmdlet.HookHelper.StartAfterScriptInLoop(reportElement.GetDictionary(null, "Failed", null));
                            return res;
                        }
                    }
                }
            }

            return res;
        }

        /// <summary>
        /// Gives each sheet in the open app the owner recorded for it in the project. Owners are
        /// matched against the repository's user list on both userId and userDirectory. A sheet is
        /// skipped if it has no project counterpart, no recorded owner, or no repository object. An
        /// unknown user only produces a console message. ChangeSheetOwner is called only when the
        /// repository owner differs.
        /// </summary>
        public void RestoreSheetsOwnership(QrsHelper qrsHelper, IApp app, QSApp qsApp)
        {
            var owners = qrsHelper.GetAllUsers();
            // Repository objects of type sheet for this app; they are matched to engine sheets
            // through EngineObjectId.
            var senseObjects = qrsHelper.GetAppObjectsById(app.GetAppIdentifier().AppId, "sheet");
            foreach (var sheet in app.GetSheets())
            {
                var localSheet = qsApp.SheetAndWidgets?.FirstOrDefault(x => x.Sheet.Id == sheet.Id);
                if (localSheet != null)
                {
                    if (localSheet?.Sheet?.Owner != null)
                    {
                        var newOwner = owners.FirstOrDefault(x => x.userId == localSheet.Sheet.Owner.userId
                                    && x.userDirectory == localSheet.Sheet.Owner.userDirectory);
                        if (newOwner == null)
                        {
                            Console.WriteLine($"Cannot set owner for sheet '{sheet.Id}'. User '{localSheet.Sheet.Owner}' does not exist or the current user may not have permission to access this user.");
                        }
                        else
                        {
                            var senseObject = senseObjects.FirstOrDefault(x => x.EngineObjectId == localSheet.Sheet.Id);
                            if (senseObject != null)
                            {
                                if (senseObject.Owner != newOwner)
                                {
                                    qrsHelper.ChangeSheetOwner(newOwner, senseObject.Id);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Opens an engine location using the configured auth mode and checks that it is alive. A
        /// dead connection is retried once through a recursive call with retry set to true. On the
        /// second failure it calls GetAppIdentifiers before throwing, so any error from that call
        /// surfaces instead of the generic message. On success it tags requests with the cmdlet's
        /// type name, stores the session cookie in Config and saves the config; the caller owns the
        /// returned location and must dispose it.
        /// </summary>
        public ILocation ConnectProtected(bool retry = false)
        {
            // RpcConnection.Timeout is static, so this value applies to every connection opened
            // afterwards in the process.
            RpcConnection.Timeout = 3600000;
            ILocation location = null;
            try
            {
                switch (Config.QlikSenseAuthMode)
                {
                    case QlikSenseAuthMode.Certificate:
                        location = GetSenseClientByCertificate();
                        break;

                    case QlikSenseAuthMode.QopsProxyViaAzureAD:
                        location= GetSenseClientWithProxyViaAzure();
                        break;

                    case QlikSenseAuthMode.JWT:
                        location= GetSenseClientWithJWT();
                        break;
                }
            }
            catch (Exception e)
            {
                // Any location built before the failure is disposed, and the error is wrapped with
                // a connection message whose inner exception keeps the details.
                if (location != null) location.Dispose();
                throw new Exception("Error while connecting to QlikSense.", e);
            }

            if (!location.IsAlive())
            {
                if (!retry)
                {
                    Logger.LogInformation("QlikSense connection is not alive. Reconnecting..");
                    return ConnectProtected(true);
                }

                location.GetAppIdentifiers();

                throw new Exception("QlikSense connection is not alive. Please, try again");
            }
            else
            {
                // Every request from this location carries an X-Qops-Command header holding the
                // running cmdlet's class name.
                location.CustomUserHeaders.Add("X-Qops-Command", Cmdlet.GetType().Name);
                Config.SenseSessionCookie = location.SessionCookie;
                var configurator = new QopsConfigurator(Cmdlet, Logger);
                configurator.SaveConfig(Config);
                return location;
            }
        }
        /// <summary>
        /// Exports matching server apps as QVF files into folderPath, and returns null after
        /// logging if either connection fails. An app matches when any one filter matches all four
        /// of its id, name, owner name and stream as case-insensitive wildcards. Matches are sorted
        /// by sortFilters and mapped back to their engine identifiers before QrsHelper downloads
        /// and saves them.
        /// </summary>
        public override IEnumerable<QopsActionResult> ExportQVF(string folderPath, string[] Filter, bool noData, string sortFilters)
        {
            folderPath = folderPath.Replace("\\", "/");

            ILocation location;
            try
            {
                location = ConnectProtected();
            }
            catch (Exception e)
            {
                Logger.LogException(e);
                return null;
            }

            using (location)
            {
                using (var qrsHelper = new QrsHelper(Logger, SerializationService))
                {
                    try
                    {
                        qrsHelper.Connect(Config, Cmdlet);
                    }
                    catch (Exception e)
                    {
                        Logger.LogError("Cant connect to QRSApi");
                        Logger.LogException(e);
                        return null;
                    }


                    IEnumerable<AppFilter> filters = Filter.Select(x => AppFilter.FromString(x));

                    var appIds = location.GetAppIdentifiers();
                    var response =
                        appIds.Select(x => x.GetSenseAppInfo(qrsHelper))
                            .Where(
                                x =>
                                    filters.Any(
                                        f =>
                                            x.Id.IsMatch(f.Id, WildcardOptions.IgnoreCase) &&
                                            x.Name.IsMatch(f.Name, WildcardOptions.IgnoreCase) &&
                                            x.Owner.name.IsMatch(f.Owner, WildcardOptions.IgnoreCase) &&
                                            x.Stream.IsMatch(f.Stream, WildcardOptions.IgnoreCase)));
                    response = SenseAppInfo.Sort(response, sortFilters)
                        .Select(x => x);
                    // Maps the sorted app infos back to identifiers by id, so the export follows
                    // the sort order.
                    var sortedIdentifiers = response.Select(x => appIds.FirstOrDefault(y => x.Id == y.AppId));
                    return qrsHelper.GetAndSaveQVFFile(sortedIdentifiers, noData, folderPath);
                }
            }
        }

        /// <summary>
        /// Lists the repository data connections whose id and name both match the wildcards of at
        /// least one filter.
        /// </summary>
        public override IEnumerable<IQlikSenseBaseOutput> GetDataconnections(IEnumerable<QlikSensePrepareExtensionFilter> filters)
        {
            using (var qrsHelper = new QrsHelper(Logger, SerializationService))
            {
                qrsHelper.Connect(Config, Cmdlet);

                var dcsInfo = qrsHelper.GetDataConnectionsWithId();
                dcsInfo = dcsInfo.Where(x => filters.Any(f => x.Id.IsMatch(f.Id, WildcardOptions.IgnoreCase) &&
                                                               x.Name.IsMatch(f.Name, WildcardOptions.IgnoreCase)));

                return dcsInfo;
            }
        }

        /// <summary>
        /// Adds the local-extension file pattern built from FileExtension to .gitignore, then
        /// returns the server extensions whose name matches any filter.
        /// </summary>
        public override IEnumerable<IQlikSenseBaseOutput> GetExtensions(IEnumerable<ExtensionFilter> filters)
        {
            var configurator = new QopsConfigurator(Cmdlet, Logger);
            configurator.AppendLineToGitignore(@"Extensions/*.local" + FileExtension);

            using (var qrsHelper = new QrsHelper(Logger, SerializationService))
            {
                qrsHelper.Connect(Config, Cmdlet);
                var extensions = qrsHelper.GetExtensionsInfo();

                extensions = extensions.Where(
                    x => filters.Any(f => x.Name.IsMatch(f.Name, WildcardOptions.IgnoreCase)));

                return extensions;
            }
        }

        /// <summary>
        /// Uploads each QVF file as a new app named after the file. A file that cannot be read or
        /// uploaded yields a Failed result and the loop continues; only a repository connection
        /// failure returns null.
        /// </summary>
        public override IEnumerable<QopsActionResult> ImportQVF(string[] filePaths, bool noData)
        {
            using (var qrsHelper = new QrsHelper(Logger, SerializationService))
            {
                try
                {
                    qrsHelper.Connect(Config, Cmdlet);
                }
                catch (Exception e)
                {
                    Logger.LogError("Cant connect to QRSApi");
                    Logger.LogException(e);
                    return null;
                }

                var res = new List<QopsActionResult>();
                foreach (string filePath in filePaths)
                {
                    string name = filePath;
                    // The name is the file name up to its first dot, with both slash kinds treated
                    // as separators; for example 'C:/apps/Sales.v2.qvf' gives 'Sales'.
                    name = filePath.Split('/', '\\').Last().Split('.').First();

                    // The same dictionary is passed to both hooks, and Status is added to it only
                    // after the work finishes.
                    var reportElement = new Dictionary<string, object>() {{"Path", filePath}};
                    Cmdlet.HookHelper.StartBeforeScriptInLoop(reportElement);
                    try
                    {
                        var file = File.ReadAllBytes(filePath);

                        Logger.LogInformation("Uploading " + name);
                        res.Add(qrsHelper.UploadQVF(file, name, noData));
                        reportElement.Add("Status", "Done");
                        Cmdlet.HookHelper.StartAfterScriptInLoop(reportElement);

                    }
                    catch (Exception e)
                    {
                        Logger.LogError(e.Message);
                        Logger.LogDebug(e);
                        res.Add(new QopsActionResult()
                        {
                            Name = name,
                            Status = "Failed"
                        });
                        reportElement.Add("Status", "Failed");
                        Cmdlet.HookHelper.StartAfterScriptInLoop(reportElement);
                    }
                }
                return res;
            }
        }

        /// <summary>
        /// Requests a license key from the proxy administration endpoint. ConnectProtected runs
        /// first; in the QopsProxyViaAzureAD mode it refreshes QlikSenseOAuthAccessToken, which is
        /// then sent as X-Qops-Authorization. The JSON reply must have success set to true,
        /// otherwise its message becomes the exception text. An HTTP error is rethrown with its
        /// status and response body.
        /// </summary>
        public string LeaseLicense()
        {
            ConnectProtected();
            var url = Path.Combine(Config.SenseUrl, "api/proxy-administration/lease-licence");

            HttpWebRequest request = (HttpWebRequest) WebRequest.Create(url);
            request.Method = "POST";

            request.Headers.Add("X-Qops-Authorization", Config.QlikSenseOAuthAccessToken);
            request.ContentLength = 0;

            try
            {
                HttpWebResponse response = (HttpWebResponse) request.GetResponse();
                string result;
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    result = reader.ReadToEnd();
                }

                JToken jToken = JToken.Parse(result);
                if (!jToken["success"].Value<bool>())
                {
                    throw new Exception(jToken["message"].ToString());
                }

                return jToken["licenseKey"].Value<string>();
            }
            catch (WebException e)
            {
                Logger.LogException(e);
                var streamReader = new StreamReader(e.Response.GetResponseStream());
                throw new Exception($"Status: {e.Status}. Response: {streamReader.ReadToEnd()}");
            }
        }

        /// <summary>
        /// Saves matching data connections into rootDir. The names of connections whose id and name
        /// match a filter are passed with sortFilter to GetDataConnectionsInfo. The file adapter
        /// then writes the returned definitions for the configured host and fires the hooks.
        /// </summary>
        public override IEnumerable<ExtensionResult> PrepareDataConnections(IEnumerable<QlikSensePrepareExtensionFilter> filters, string sortFilter, string rootDir)
        {
            using (var qrsHelper = new QrsHelper(Logger, SerializationService))
            {
                qrsHelper.Connect(Config, Cmdlet);

                var dcsInfo = qrsHelper.GetDataConnectionsNames();
                var validDcs = dcsInfo.Where(
                    x => filters.Any(f => x.Id.IsMatch(f.Id, WildcardOptions.IgnoreCase) &&
                                          x.Name.IsMatch(f.Name, WildcardOptions.IgnoreCase)));

                var dcs = qrsHelper.GetDataConnectionsInfo(sortFilter, validDcs.Select(x => x.Name).ToArray());

                var extAdapter =
                    QsFileAdapter.Create(rootDir, Logger, SerializationService, Config.EOLStyle, false);

                return extAdapter.SaveDataConnections(dcs, Config.GetHost(), Cmdlet.HookHelper);
            }
        }


        /// <summary>
        /// Keeps the extensions whose shared or local name matches any filter, and disposes the
        /// content streams of every reference belonging to the extensions it drops. Example: with
        /// the filter 'my*', an extension named 'myChart' in its properties is kept whatever its
        /// local name is.
        /// </summary>
        private static List<QSExtension> FilterAndDispose(ICollection<QSExtension> extensions, IEnumerable<ExtensionFilter> filters)
        {

            var validExtensions = extensions.Where(x => 
                filters.Any(f => x.Properties.Name.IsMatch(f.Name, WildcardOptions.IgnoreCase) 
                                 || (x?.LocalProperties != null && x.LocalProperties.Name.IsMatch(f.Name, WildcardOptions.IgnoreCase)))).ToList();

            foreach (var invalidExtension in extensions.Except(validExtensions))
            {
                foreach (var reference in invalidExtension.References)
                {
                    reference.Content.DisposeAllStreams();
                }
            }

            return validExtensions;
        }
        /// <summary>
        /// Loads the data-connection definitions saved under rootDir, keeps those whose name
        /// matches any filter, and passes them with sortFilter to CreateDataConnections.
        /// </summary>
        public override IEnumerable<ExtensionResult> BuildDataConnections(IEnumerable<ExtensionFilter> filters, string sortFilter, string rootDir)
        {
            using (var qrsHelper = new QrsHelper(Logger, SerializationService))
            {
                qrsHelper.Connect(Config, Cmdlet);

                var qsAdapter =
                    QsFileAdapter.Create(rootDir, Logger, SerializationService, Config.EOLStyle, false);
                IEnumerable<QrsDataConnectionFull> dataConnections =
                    qsAdapter.LoadDataConnections().Where(x => filters.Any(f => x.Name.IsMatch(f.Name, WildcardOptions.IgnoreCase)));

                return qrsHelper.CreateDataConnections(dataConnections, sortFilter);
            }
        }

        /// <summary>
        /// Uploads extensions from rootDir. Both local-file patterns, JSON and YAML, are added to
        /// .gitignore first. The loaded extensions are counted at debug level, filtered by name
        /// with the dropped ones' streams released, then created on the server.
        /// </summary>
        public override IEnumerable<ExtensionResult> BuildExtensions(IEnumerable<ExtensionFilter> filters, string sortFilter, string rootDir, bool skipCustomProperties, bool publish)
        {
            var configurator = new QopsConfigurator(Cmdlet, Logger);
            configurator.AppendLineToGitignore(@"Extensions/*.local.json");
            configurator.AppendLineToGitignore(@"Extensions/*.local.yaml");

            using (var qrsHelper = new QrsHelper(Logger, SerializationService))
            {
                qrsHelper.Connect(Config, Cmdlet);

                var qsAdapter =
                    QsFileAdapter.Create(rootDir, Logger, SerializationService, Config.EOLStyle, false);
                var loadedExtensions = qsAdapter.LoadExtensions(false, Config.GetHost());
                Logger.LogDebug($"Loaded {loadedExtensions.Count()} extensions ");

                var extensions = FilterAndDispose(loadedExtensions, filters);

                return qrsHelper.CreateExtensions(extensions, rootDir, skipCustomProperties, publish, sortFilter);
            }
        }

        /// <summary>
        /// Saves server apps into project folders under rootDir, the reverse of BuildDocuments. It
        /// resolves each filtered server app to a folder and refuses duplicate names unless Force
        /// is set. If the folder already holds a project whose local id points to an existing
        /// server app, it exports that app instead. Server properties are merged with the folder's
        /// own, every object kind is read from the engine, and AppSaver writes the result. Any
        /// exception stops the batch and returns the results so far; a declined confirmation or a
        /// repository connection failure returns null.
        /// </summary>
        public override IEnumerable<QopsActionResult> PrepareDocuments(bool includeBookmarks, string rootDir,
            bool maintainExtensions, string[] reduceList, bool allBookmarks, string[] filter, bool allSheets, bool allVariables,
            bool noData, bool skipCustomProperties, string sortFilters)
        {
            rootDir = rootDir.Replace("\\", "/");

            using (var location = ConnectProtected())
            {
                using (var qrsHelper = new QrsHelper(Logger, SerializationService))
                {
                    try
                    {
                        qrsHelper.Connect(Config, Cmdlet);
                    }
                    catch (Exception e)
                    {
                        Logger.LogError("Cant connect to QRSApi");
                        Logger.LogException(e);
                        return null;
                    }

                    var repositoryHelper = new RepositoryInfoHelper(Logger);
                    repositoryHelper.RegisterProject(rootDir);

                    var identifiers = location.GetAppIdentifiers().ToList();
                    var senseInfo = identifiers.Select(x => x.GetSenseAppInfo(qrsHelper)).ToList();
                    var prjInfo = GetAppsWithDirectories(filter, rootDir, senseInfo, Config.AppSubfolders);
                    var filteredSenseInfo = prjInfo.Select(x => x.Item2).ToList();

                    // Example: two matching apps both named 'Sales' make it log a warning and
                    // return null without Force; with Force, only the first 'Sales' is kept.
                    var duplicateFilteredNames = filteredSenseInfo
                        .GroupBy(x => x.Name)
                        .Any(g => g.Count() > 1);

                    if (duplicateFilteredNames && !Cmdlet.Force)
                    {
                        Logger.LogError("Warning: there are some duplicate names. Please, specify filter options");
                        return null;
                    }

                    if (Cmdlet.Force)
                    {
                        filteredSenseInfo = filteredSenseInfo.GroupBy(x => x.Name).Select(y => y.First()).ToList();
                    }

                    filteredSenseInfo = SenseAppInfo.Sort(filteredSenseInfo, sortFilters).Select(x => x).ToList();

                    if (!ConfirmIfMoreThanTen(filteredSenseInfo.Count)) return null;

                    List<QopsActionResult> res = new List<QopsActionResult>();
                    foreach (var senseApp in filteredSenseInfo)
                    {
                        var prjDir = "";
                        var baseApp = new QlikSenseBaseOutput()
                        {
                            Id = senseApp.Id,
                            Name = senseApp.Name
                        };

                        try
                        {
                            var identifier = identifiers.FirstOrDefault((x => senseApp.Id == x.AppId));
                            // Item1 of the matching tuple is this app's project directory.
                            prjDir = prjInfo.FirstOrDefault(x => x.Item2.Id == senseApp.Id).Item1;
                            QSApp sourceApp = null;

                            if (Directory.Exists(prjDir))
                            {
                                sourceApp = QsFileAdapter.Create(prjDir, Logger, SerializationService,
                                        Config.EOLStyle, true)
                                    .Load(skipCustomProperties, null, includeBookmarks,
                                        allBookmarks,
                                        Config.GetHost());
                                Logger.LogInformation("Working with app: " + sourceApp.Properties.Name + "(" + sourceApp.Properties.Id + ") ");

                                // A local id recorded in the folder redirects the export to that
                                // server app, while the output still goes into the same folder.
                                var sourceId = sourceApp?.LocalProperties?.Id;
                                if (sourceId != null)
                                {
                                    var sourceIdentifier = location.GetAppIdentifiers().FirstOrDefault(x => x.AppId == sourceId);
                                    if (sourceIdentifier != null)
                                    {
                                        identifier = sourceIdentifier;
                                        Logger.LogInformation("Found app in Work: " + identifier.AppName + "(" + identifier.AppId + ")");
                                    }
                                }
                            }
                            else
                            {
                                Logger.LogInformation("Working with app: " + identifier.AppName + "(" + identifier.AppId + ") ");
                            }

                            Cmdlet.HookHelper.StartBeforeScriptInLoop(baseApp.GetDictionary(prjDir, null, sourceApp?.Properties?.Id));

                            var info = identifier.GetSenseAppInfo(qrsHelper);
                            using (var app = location.App(identifier, noData: noData))
                            {
                                QrsAppFull qrsApp = qrsHelper.GetAppFullById(identifier.AppId);
                                var appProperties = app.GetAppProperties();
                                // Server-side properties; the thumbnail URL has the app id
                                // replaced by _self, and tags and custom properties are converted
                                // for the configured host.
                                var props = new QSAppProperties()
                                {
                                    Id = identifier.AppId,
                                    Name = identifier.AppName,
                                    ThumbnailUrl = appProperties.Thumbnail.Url?.Replace(identifier.AppId, "_self"),
                                    Description = appProperties.Get<string>("description"),
                                    Owner = info.Owner,
                                    Published = info.Published,
                                    Stream = info.Stream,
                                    Properties =
                                        QrsExtensionFull.ToProperties(
                                            qrsApp.tags.Select(x => x.ToTag(Config.GetHost())), qrsApp.customProperties,
                                            Config.GetHost()).ToList()
                                };

                                QSAppProperties localProps = null;
                                // Runs when the folder holds a project with local or shared
                                // properties. The project's properties for other hosts are added
                                // to the server-derived list, and localProps takes a copy of the
                                // server view. props then becomes the project's own properties,
                                // with only Properties, ThumbnailUrl and Description taken from
                                // the server.
                                if (sourceApp != null && sourceApp.LocalProperties!=null || sourceApp!=null && sourceApp.Properties!=null)
                                {
                                    if (sourceApp.Properties.Properties.Any())
                                    {
                                        props.Properties.AddRange(sourceApp.Properties.Properties.Where(x =>
                                            x.server != Config.GetHost()));
                                    }
                                    localProps = new QSAppProperties
                                    {
                                        Id = identifier.AppId,
                                        Name = identifier.AppName,
                                        ThumbnailUrl = appProperties.Thumbnail.Url?.Replace(identifier.AppId, "_self"),
                                        Description = appProperties.Get<string>("description"),
                                        Owner = info.Owner,
                                        Published = info.Published,
                                        Stream = info.Stream,
                                        Properties = props.Properties
                                    };
                                    props = sourceApp.Properties;
                                    props.Properties = localProps.Properties;
                                    props.ThumbnailUrl = localProps.ThumbnailUrl;
                                    props.Description = localProps.Description;
                                }

                                var script = app.GetScript();
                                var vars = QSVariable.GetQSVariablesFromApp(app, allVariables);
                                var entries = app.GetAllInfos().ToList();

                                // Dimensions, measures and master objects are fetched in parallel
                                // from the same app session; ToList makes every request finish
                                // before the app is disposed.
                                var dims = app.GetDimensionList().Layout.DimensionList.Items
                                    .AsParallel().Select(x => app.GetGenericDimension(x.Info.Id)).Select(ax => QsDimension.Create(ax)).ToList();
                                var measures = app.GetMeasureList().Layout.MeasureList.Items
                                    .AsParallel().Select(x => app.GetGenericMeasure(x.Info.Id)).Select(ax => QsMeasure.Create(ax)).ToList();
                                var masterObjects = app.GetMasterObjectList().Layout.AppObjectList.Items
                                    .AsParallel().Select(x => app.GetGenericObject(x.Info.Id)).Select(ax => QsMasterObject.Create(ax, app)).ToList();
                                // Only generic objects of type ColorMap and appprops are exported
                                // here.
                                var genericObjects = app.GetAllInfos().Where(x => x.Type == "ColorMap" || x.Type == "appprops")
                                    .Select(x => app.GetGenericObject(x.Id)).Select(x => QsGenericObject.Create(x, app)).ToList();

                                var stories = entries.Where(x => x.Type == "story").AsParallel().Select(x =>
                                    QsStory.Create(app.GetGenericObject(x.Id))).ToList();
                                var snapshots = entries.Where(x => x.Type == "snapshot").AsParallel().Select(x =>
                                    QsSnapshot.Create(app.GetGenericBookmark(x.Id))).ToList();


                                var selections = OneAndOnlyOneSelections.GetCurrentSelections(app);
                                var bookmarks = QopsModule.Dtos.QlikSense.QSBookmark.GetAppBookmarks(app, includeBookmarks, allBookmarks);

                                var libContentHelper = new QsLibraryContentServerHelper(app, qrsHelper);
                                // The second argument is true for an unpublished app, or whenever
                                // allSheets is set.
                                var sheets = ExtractSheetsAndWidgets(app, !info.Published || allSheets, false);

                                var localExtensions =
                                    QsFileAdapter.Create(rootDir, Logger, SerializationService, Config.EOLStyle, false)
                                        .LoadExtensions(false, Config.GetHost(), true);

                                // Unless maintainExtensions is set, a widget type equal to a local
                                // extension's LocalProperties.Name is renamed to that extension's
                                // Properties.Name; for example, with a local extension mapping
                                // chart-dev to chart, a widget of type 'chart-dev' becomes
                                // 'chart'.
                                if (!maintainExtensions)
                                {
                                    foreach (var widget in sheets.SelectMany(saw => saw.Widgets))
                                    {
                                        var type = localExtensions.FirstOrDefault(x => x?.LocalProperties?.Name == widget.Type)?.Properties?.Name;
                                        if (type != null)
                                        {
                                            widget.ChangeType(type);
                                        }
                                    }
                                }

                                IEnumerable<QopsExtension> extensions = new List<QopsExtension>();
                                // Extension definitions are fetched for the widget types as
                                // renamed above; when Config.SkipExtensions is set, the list stays
                                // empty.
                                if (!Config.SkipExtensions)
                                {
                                    extensions = qrsHelper.GetExtensions(null, skipCustomProperties, sheets.SelectMany(s => s.Widgets).Select(x => x.Type)
                                        .ToArray());
                                }

                                var qsApp = new QSApp()
                                {
                                    Script = script,
                                    Properties = props,
                                    LocalProperties = localProps,
                                    Variables = vars,
                                    SheetAndWidgets = sheets,
                                    Dimensions = dims,
                                    Measures = measures,
                                    MasterObjects = masterObjects,
                                    GenericObjects = genericObjects,
                                    Extensions = extensions,
                                    Stories = stories,
                                    Snapshots = snapshots,
                                    LibraryContent = libContentHelper,
                                    Selections = selections,
                                    Bookmarks =  bookmarks
                                };

                                new AppSaver(qsApp, prjDir, Logger, SerializationService, Config,
                                    !info.Published, includeBookmarks, allBookmarks).Save();

                            }
                            res.Add(baseApp.GetActionResult("Done"));
                            Cmdlet.HookHelper.StartAfterScriptInLoop(baseApp.GetDictionary(prjDir, "Done", sourceApp?.Properties?.Id));
                        }
                        catch (Exception e)
                        {
                            Logger.LogError(e.Message);
                            Logger.LogDebug(e);
                            res.Add(baseApp.GetActionResult("Failed"));
                            Cmdlet.HookHelper.StartAfterScriptInLoop(baseApp.GetDictionary(prjDir, "Failed", null));
                            return res;
                        }
                    }

                    return res;
                }
            }
        }

        /// <summary>
        /// Saves matching server extensions into rootDir. For each server extension whose name
        /// matches a filter, the fetch name is the LocalProperties.Name of a local extension whose
        /// Properties.Name equals it. If no such local extension exists, the server name is used.
        /// The fetched extensions are saved through the file adapter, which fires the hooks.
        /// </summary>
        public override IEnumerable<ExtensionResult> PrepareExtensions(IEnumerable<ExtensionFilter> filters, string sortFilter,
            string rootDir, bool skipCustomProperties)
        {
            var configurator = new QopsConfigurator(Cmdlet, Logger);
            configurator.AppendLineToGitignore(@"Extensions/*.local" + FileExtension);

            using (var qrsHelper = new QrsHelper(Logger, SerializationService))
            {
                qrsHelper.Connect(Config, Cmdlet);

                var extensionsInfo = qrsHelper.GetExtensionsInfo();
                var extensions = extensionsInfo.Where(
                    x => filters.Any(f => x.Name.IsMatch(f.Name, WildcardOptions.IgnoreCase)));

                var qsFileAdapter =
                    QsFileAdapter.Create(rootDir, Logger, SerializationService, Config.EOLStyle, false);
                var localExtensions = qsFileAdapter.LoadExtensions(false, Config.GetHost(), true);


                var names = extensions.Select(f => localExtensions
                                                    .FirstOrDefault(x => x.Properties.Name == f.Name)?.LocalProperties?.Name
                                                    ?? f.Name);
                var qrsExtensions = qrsHelper.GetExtensions(sortFilter, skipCustomProperties, names.ToArray());

                return qsFileAdapter.SaveExtensions(qrsExtensions, false, Config.GetHost(), Cmdlet.HookHelper);

            }
        }

        /// <summary>
        /// Publishes server apps to the streams named in the filters. Filters whose id pattern
        /// matches no server app are dropped, and filters with '*' in the id, name or stream are
        /// rejected. For each remaining filter, an app already in a stream is refused unless Force
        /// is set, and the source is copied when needed. The target stream is created if missing,
        /// then an app of the same name in that stream is replaced (with Force) or the app is
        /// published. Last, the filter's owner is applied unless it is '*'. Exceptions in the
        /// publishing step are logged without adding a result.
        /// </summary>
        public override IEnumerable<QopsActionResult> PublishDocuments(string[] filters, string sortFilter, bool  removeArtefacts=false)
        {
            IEnumerable<AppFilter> appFilters = filters.Select(AppFilter.FromString);
            using (var qrsHelper = new QrsHelper(Logger, SerializationService))
            {
                qrsHelper.Connect(Config, Cmdlet);

                using (var location = ConnectProtected())
                {
                    List<IAppIdentifier> appIds = location.GetAppIdentifiers().ToList();

                    // A filter is kept if its id pattern matches at least one app id; for example
                    // 'abc*' is kept when any app id starts with abc, ignoring case.
                    appFilters = appFilters.Where(x => appIds.Any(f => x.Id.IsMatch(f.AppId, WildcardOptions.IgnoreCase)));
                    appFilters = AppFilter.Sort(appFilters, sortFilter, Logger);

                    var res = new List<QopsActionResult>();
                    foreach (var filter in appFilters)
                    {
                        // Publishing needs a concrete id, name and stream, so '*' in any of them
                        // skips the filter with an error and no result.
                        if (filter.Id == "*" || filter.Name == "*" || filter.Stream == "*")
                        {
                            Logger.LogError("Please fill empty values in this filter:");
                            Logger.LogError("Id: " + filter.Id + "  Name: " + filter.Name + "  Stream: " + filter.Stream);
                            continue;
                        }

                        var qlikSenseBaseOutput = new QlikSenseBaseOutput()
                        {
                            Id = filter.Id,
                            Name = filter.Name
                        };

                        Cmdlet.HookHelper.StartBeforeScriptInLoop(qlikSenseBaseOutput.GetDictionary());

                        Logger.LogInformation("Getting app info");
                        var senseApp = location.AppWithId(filter.Id).GetSenseAppInfo(qrsHelper);
                        // With Force, an app that is already in a stream can still go ahead,
                        // because published sources are always copied below.
                        if (!string.IsNullOrEmpty(senseApp.Stream) && !(bool) Cmdlet.Force)
                        {
                            Logger.LogError("App " + filter.Name + " has already been published in stream:" + senseApp.Stream +
                                            ". Use flag -Force to publish copy of this app.");
                            res.Add(qlikSenseBaseOutput.GetActionResult("Failed"));
                            Cmdlet.HookHelper.StartAfterScriptInLoop(qlikSenseBaseOutput.GetDictionary(null, "Failed", null));
                            continue;
                        }

                        // This check applies even with Force, since the app is already where the
                        // filter points.
                        if (senseApp.Stream == filter.Stream && senseApp.Name == filter.Name)
                        {
                            Logger.LogError("App " + filter.Name + " has already been published in stream:" +
                                            senseApp.Stream);
                            res.Add(qlikSenseBaseOutput.GetActionResult("Failed"));
                            Cmdlet.HookHelper.StartAfterScriptInLoop(qlikSenseBaseOutput.GetDictionary(null, "Failed", null));
                            continue;
                        }

                        // Searches the target stream for an app with the target name; this is the
                        // app that Force would replace.
                        var existingApp = appIds.Where(x => x.AppName == filter.Name).Select(x => x.GetSenseAppInfo(qrsHelper)).FirstOrDefault(x => x.Stream == filter.Stream);

                        var removeSource = removeArtefacts;
                        IAppIdentifier requiredApp;
                        // A published source is always copied, and removeSource becomes true. An
                        // unpublished source is copied only when no same-named app is in the
                        // stream and removeArtefacts is false; removeSource then stays false. In
                        // every other case the source app itself is used and removeSource equals
                        // removeArtefacts. For example, an unpublished source with no existing app
                        // and removeArtefacts false gets a copy published, and the original is
                        // left as it was.
                        if ((existingApp == null && !removeArtefacts) || senseApp.Published)
                        {
                            removeSource = senseApp.Published;
                            var id = qrsHelper.CopyApp(senseApp.Id, senseApp.Name);
                            requiredApp = location.AppWithId(id);
                        }
                        else
                        {
                            requiredApp = location.AppWithId(filter.Id);
                        }

                        qlikSenseBaseOutput.Id = requiredApp.AppId;
                        qlikSenseBaseOutput.Name = requiredApp.AppName;
                        Logger.LogInformation("App is opened: " + requiredApp.AppName + "(" + requiredApp.AppId + ")");

                        try
                        {
                            using (var app = location.App(requiredApp, noData: true))
                            {
                                var streams = qrsHelper.GetStreamList();
                                var destStream = streams.FirstOrDefault(x => x.Name == filter.Stream);

                                if (destStream == null)
                                {
                                    Logger.LogInformation(
                                        $"Cannot publish app '{filter.Name}' to stream '{filter.Stream}': stream not found. Creating stream...");
                                    qrsHelper.CreateStream(filter.Stream);
                                    Logger.LogInformation("Stream creating...");
                                    streams = qrsHelper.GetStreamList();
                                    destStream = streams.FirstOrDefault(x => x.Name == filter.Stream);

                                    if (destStream == null)
                                    {
                                        Logger.LogInformation(
                                            $"Cannot publish app '{filter.Name}' to stream '{filter.Stream}': Cannot create stream. Please, check if you have rights to create streams.");
                                        res.Add(qlikSenseBaseOutput.GetActionResult("Failed"));
                                        Cmdlet.HookHelper.StartAfterScriptInLoop(qlikSenseBaseOutput.GetDictionary(null, "Failed", null));
                                        // continue inside the using block disposes the opened app
                                        // before the next filter is handled.
                                        continue;
                                    }

                                    Logger.LogInformation("Stream created...");
                                }

                                if (existingApp != null && (bool) Cmdlet.Force)
                                {
                                    Logger.LogInformation("Replacing app " + existingApp.Id);
                                    // Replaces the existing stream app's content with requiredApp,
                                    // passing removeSource on; the report switches to the existing
                                    // app's id and name.
                                    qrsHelper.ReplaceApp(requiredApp.AppId, existingApp.Id, removeSource);
                                    qlikSenseBaseOutput.Id = existingApp.Id;
                                    qlikSenseBaseOutput.Name = existingApp.Name;

                                    res.Add(qlikSenseBaseOutput.GetActionResult("Done"));
                                    Cmdlet.HookHelper.StartAfterScriptInLoop(qlikSenseBaseOutput.GetDictionary(null, "Done", null));
                                }
                                else if (existingApp != null && !(bool)Cmdlet.Force)
                                {
                                    Logger.LogError("App with name "+ existingApp.Name+" already exists. Use flag -Force to replace existing app in stream. Add -RemoveArtefacts flag to delete source app.");
                                    res.Add(qlikSenseBaseOutput.GetActionResult("Failed"));
                                    Cmdlet.HookHelper.StartAfterScriptInLoop(qlikSenseBaseOutput.GetDictionary(null, "Failed", null));
                                }
                                else
                                {
                                    Logger.LogInformation("Publishing into " + destStream.Id + "...");
                                    app.Publish(destStream.Id, WebUtility.UrlEncode(filter.Name));
                                    qlikSenseBaseOutput.Name = filter.Name;

                                    res.Add(qlikSenseBaseOutput.GetActionResult("Done"));
                                    Cmdlet.HookHelper.StartAfterScriptInLoop(qlikSenseBaseOutput.GetDictionary(null, "Done", null));
                                }

                                // Runs after every branch above, using whatever
                                // qlikSenseBaseOutput.Id holds at that point.
                                if (filter.Owner != "*")
                                {
                                    qrsHelper.ChangeAppOwner(qlikSenseBaseOutput.Id, filter.Owner);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Logger.LogError(e);
                        }
                    }
                    return res;
                }
            }
        }

        /// <summary>
        /// Runs BuildDocuments as a publishing build, with includeBookmarks and allBookmarks forced
        /// to true, useLocalExtensions and useBuildDiffs false, and publish true; the other
        /// arguments are passed through.
        /// </summary>
        public override IEnumerable<QopsActionResult> Release(bool allSheets, bool allPublishedSheets, bool reload, string rootDir, string target,
            string[] reduceList, string[] filter, bool skipCustomProperties,
            Dictionary<string, string> placeholders, bool inplace, bool removeArtefacts = false,
            string sortFilter = null)
        {
            return BuildDocuments(allSheets, allPublishedSheets, true, true,
                rootDir, false, reduceList, reload, false, filter, skipCustomProperties,
                placeholders, inplace, true, removeArtefacts, sortFilter);
        }

        /// <summary>
        /// Starts a repository reload for each app, then asks QrsHelper for the task status of
        /// those apps. Each app is matched by id, with name and stream left as '*'. wait is passed
        /// through unchanged.
        /// </summary>
        private IEnumerable<QopsActionResult> ReloadDetached(ICollection<SenseAppInfo> apps, QrsHelper qrsHelper, bool wait,
            bool showLogs, int tail)
        {
            foreach (var app in apps)
            {
                qrsHelper.ReloadApp(app.Id);
            }

            var filters = apps.Select(x => new QlikSenseTaskAppFilter() {Id = x.Id, Name = "*", Stream = "*"});
            return qrsHelper.GetTasksWithStatus(filters, wait, true);
        }

        /// <summary>
        /// Reloads each app through the engine in this process, and saves it only when DoReload
        /// reports success. Without Verbose, it prints a live status line per app, rewritten in
        /// place with a carriage return, and prints the collected table at the end. Every app gets
        /// exactly one result; an exception while opening or reloading counts as Failed and the
        /// loop continues.
        /// </summary>
        private IEnumerable<QopsActionResult> ReloadAttached(ICollection<SenseAppInfo> apps, QrsHelper qrsHelper,
            bool wait, bool showLogs, int tail, ILocation location)
        {
            List<QopsActionResult> res = new List<QopsActionResult>();

            // With nothing to reload, it returns before touching the console.
            if (!apps.Any()) return res;

            try
            {
                // Widens the console to fit a 130-character rule line; setting WindowWidth throws
                // where there is no resizable console, and that error is ignored.
                if (Console.WindowWidth < 130)
                {
                    Console.WindowWidth = 130;
                }
            }
            catch
            {
            }

            var sb = new StringBuilder();
            sb.Append("\r\n").Append("".PadRight(130, '-')).Append("\r\n");
            // Header column widths: 'Id' plus 34 spaces makes 36 characters, 'Name' plus 26 makes
            // 30, 'Owner' plus 19 makes 24, 'Stream' plus 18 makes 24 and 'Status' plus 16 makes
            // 22, separated by '| '.
            sb.Append("Id")
                .Append("".PadLeft(34))
                .Append("| ")
                .Append("Name")
                .Append("".PadLeft(26))
                .Append("| ")
                .Append("Owner")
                .Append("".PadLeft(19))
                .Append("| ")
                .Append("Stream")
                .Append("".PadLeft(18))
                .Append("| ")
                .Append("Status")
                .Append("".PadLeft(16))
                .Append("\r\n");
            sb.Append("".PadLeft(130, '-')).Append("\r\n");

            foreach (var app in apps)
            {

                var reportElement = new QlikSenseBaseOutput()
                {
                    Name = app.Name,
                    Id = app.Id
                };

                Cmdlet.HookHelper.StartBeforeScriptInLoop(reportElement.GetDictionary());

                string logLine = CreateTableLine(app.Id, app.Name, app.Owner.name, app.Stream);
                string reloadLogLine = CreateReloadLine(app.Id, app.Name, app.Owner.name, app.Stream);
                try
                {
                    if (!Cmdlet.Verbose)
                    {
                        // Written without a newline, so the later '\r' returns to the start of the
                        // line; 'Reloading', 'Failed   ' and 'Done     ' are each nine characters,
                        // so the result fully covers the earlier text.
                        Console.Write(reloadLogLine + "Reloading");
                    }

                    using (var sApp = location.App(app.Id, noData: true))
                    {
                        Logger.LogDebug("Reloading " + app.Name + "(" + app.Id + ")");

                        // Reloads with the arguments 0, false, false; a false result leaves the
                        // app unsaved and marks it Failed.
                        var reloadResult = sApp.DoReload(0, false, false);

                        if (!reloadResult)
                        {
                            sb.Append(logLine + "Failed   \n");

                            if (!Cmdlet.Verbose)
                            {
                                Console.Write("\r" + reloadLogLine + "Failed   \n");
                            }

                            res.Add(reportElement.GetActionResult("Failed"));
                            Cmdlet.HookHelper.StartAfterScriptInLoop(reportElement.GetDictionary(null, "Failed", null));
                            continue;
                        }

                        // Saved only after a successful reload.
                        sApp.DoSave();
                        sb.Append(logLine + "Done\n");

                        if (!Cmdlet.Verbose)
                        {
                            Console.Write("\r" + reloadLogLine + "Done     \n");
                        }

                        res.Add(reportElement.GetActionResult("Done"));
                        Cmdlet.HookHelper.StartAfterScriptInLoop(reportElement.GetDictionary(null, "Done", null));
                    }
                }
                catch
                {
                    sb.Append(logLine + "Failed   \n");

                    if (!Cmdlet.Verbose)
                    {
                        Console.Write("\r" + reloadLogLine + "Failed   \n");
                    }

                    res.Add(reportElement.GetActionResult("Failed"));
                    Cmdlet.HookHelper.StartAfterScriptInLoop(reportElement.GetDictionary(null, "Failed", null));
                }
            }

            if (!Cmdlet.Verbose)
            {
                Console.Write(sb.ToString());
            }

            sb.Clear();

            return res;
        }

        /// <summary>
        /// Reloads the built app and saves it even when the reload reports failure, then returns
        /// that status; an exception in either step is logged at debug level and returns false.
        /// </summary>
        private bool ReloadAfterBuild(IApp app)
        {
            try
            {
                Logger.LogInformation("Reloading " + app.GetAppIdentifier().AppId);
                var status = app.DoReload(0, false, false);
                app.DoSave();

                if (!status) return false;
            }
            catch (Exception e)
            {
                Logger.LogDebug(e);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reloads the apps selected by name, a semicolon-separated list of app filters; an app
        /// must match the id, name, owner name and stream of one filter as case-insensitive
        /// wildcards. If detached is set the reloads go to the repository, otherwise they run
        /// through this engine connection. Returns null if the repository connection fails.
        /// </summary>
        public override IEnumerable<QopsActionResult> Reload(string rootDir, string name, string serviceUrl, bool detached,
            Dictionary<string, string> placeholders, bool wait, bool showLogs, int tail,
            string sortFilters = null)
        {
            using (var location = ConnectProtected())
            {
                using (var qrsHelper = new QrsHelper(Logger, SerializationService))
                {
                    try
                    {
                        qrsHelper.Connect(Config, Cmdlet);
                    }
                    catch (Exception e)
                    {
                        Logger.LogError("Cant connect to QRSApi");
                        Logger.LogException(e);
                        return null; 
                    }

                    var appIds = location.GetAppIdentifiers();

                    // For example, 'a;b' gives two filters, and an app is reloaded if it matches
                    // either one.
                    IEnumerable<AppFilter> filters = QopsCmdlet.SplitBySemicolon(name).Select(x => AppFilter.FromString(x));
                    
                    var response =
                        appIds.Select(x => x.GetSenseAppInfo(qrsHelper))
                            .Where(
                                x =>
                                    filters.Any(
                                        f =>
                                            x.Id.IsMatch(f.Id, WildcardOptions.IgnoreCase) &&
                                            x.Name.IsMatch(f.Name, WildcardOptions.IgnoreCase) &&
                                            x.Owner.name.IsMatch(f.Owner, WildcardOptions.IgnoreCase) &&
                                            x.Stream.IsMatch(f.Stream, WildcardOptions.IgnoreCase))).ToList();

                    response = SenseAppInfo.Sort(response, sortFilters)
                        .Select(x => x).ToList();

                    return detached ? ReloadDetached(response, qrsHelper, wait, showLogs, tail) : ReloadAttached(response, qrsHelper, wait, showLogs, tail, location);
                }
            }
        }

        /// <summary>
        /// Deletes the apps whose ids match the filters, but only with Force; without it, the
        /// matched names are collected and printed as a hint. Filters are first kept only if their
        /// id pattern matches some app, and are then sorted.
        /// </summary>
        public override IEnumerable<QopsActionResult> RemoveApps(string[] filters, string sortValue)
        {
            IEnumerable<QlikSenseRemoveAppFilter> removeAppFilters = filters.Select(x => QlikSenseRemoveAppFilter.FromString(x));
            using (var location = ConnectProtected())
            {
                using (var qrsHelper = new QrsHelper(Logger, SerializationService))
                {
                    qrsHelper.Connect(Config, Cmdlet);
                    var mentions = "";
                    var appIds = location.GetAppIdentifiers().ToList();

                    removeAppFilters = removeAppFilters.Where(x => appIds.Any(f => x.Id.IsMatch(f.AppId, WildcardOptions.IgnoreCase)));

                    removeAppFilters = QlikSenseRemoveAppFilter.Sort(removeAppFilters, sortValue, Logger);

                    var res = new List<QopsActionResult>();
                    foreach (var filter in removeAppFilters)
                    {
                        // Lookup is by exact id, so a filter kept above by a wildcard such as
                        // 'abc*' finds no app here and is reported Failed.
                        var requiredApp = appIds.FirstOrDefault(x => x.AppId == filter.Id);
                        var baseOutput = new QlikSenseBaseOutput()
                        {
                            Id = requiredApp?.AppId,
                            Name = requiredApp?.AppName
                        };

                        Cmdlet.HookHelper.StartBeforeScriptInLoop(baseOutput.GetDictionary());

                        if (requiredApp != null && (bool) Cmdlet.Force)
                        {
                            Logger.LogInformation("Removing " + requiredApp.AppName);
                            qrsHelper.RemoveApp(filter.Id);
                            res.Add(baseOutput.GetActionResult("Done"));
                            Cmdlet.HookHelper.StartAfterScriptInLoop(baseOutput.GetDictionary(null, "Done", null));
                        }
                        else if (requiredApp != null && !(bool) Cmdlet.Force)
                        {
                            mentions += $"{requiredApp.AppName}, ";
                        }
                        else
                        {
                            Logger.LogInformation("Can`t find app with id " + filter.Id);
                            res.Add(baseOutput.GetActionResult("Failed"));
                            Cmdlet.HookHelper.StartAfterScriptInLoop(baseOutput.GetDictionary(null, "Failed", null));
                        }
                            
                    }

                    // mentions always ends with ', ', so a length over 2 means at least one name;
                    // for example 'Sales, Budget, ' is printed as 'Sales, Budget'.
                    if (!(bool) Cmdlet.Force && mentions.Length > 2)
                    {
                        Logger.LogInformation($"Founded applications by mention ids: {mentions.Substring(0, mentions.Length - 2)}.To remove application use force key");
                    }

                    return res;
                }
            }
        }

        /// <summary>
        /// Lists the apps matching the filters, logs a table and remembers the filter for later
        /// commands. Filtering runs twice: first on the info from GetSenseAppInfo, then on the
        /// owner after it has been replaced with GetAppOwner's result. An app must therefore match
        /// the owner pattern both times. When nothing matches, the saved filter is cleared in both
        /// Config and QopsGetApps.SavedApps.
        /// </summary>
        public override List<IAppInfo> ShowApps(string RootDir, string[] filters)
        {
            ILocation location = ConnectProtected();
            using (location)
            {
                using (var qrsHelper = new QrsHelper(Logger, SerializationService))
                {
                    qrsHelper.Connect(Config, Cmdlet);

                    Logger.LogInformation("Searching for apps: ");
                    List<IAppIdentifier> appIds = location.GetAppIdentifiers().ToList();

                    Logger.LogDebug("AppIds count: " + appIds.Count());
                    var appInfos = appIds.Select(x => x.GetSenseAppInfo(qrsHelper)).ToArray();


                    Logger.LogDebug("Getting filters");
                    List<AppFilter> senseFilters = filters.Select(AppFilter.FromString).ToList();

                    Logger.LogInformation("Applied filters: ");
                    foreach (var filter in senseFilters)
                    {
                        Logger.LogInformation(filter);
                    }

                    Logger.LogInformation();

                    List<SenseAppInfo> res = (appInfos.Where(x =>
                        senseFilters.Any(f => x.Id.IsMatch(f.Id, WildcardOptions.IgnoreCase) 
                            && x.Name.IsMatch(f.Name, WildcardOptions.IgnoreCase)
                            && x.Owner.name.IsMatch(f.Owner, WildcardOptions.IgnoreCase)
                            && x.Stream.IsMatch(f.Stream, WildcardOptions.IgnoreCase))).Select(x =>
                    {
                        // Each app that passes the first filter costs one more repository call to
                        // fetch its owner.
                        x.Owner = qrsHelper.GetAppOwner(x.Id);
                        return x;
                    })
                        .Where(x => senseFilters.Any(f => new WildcardPattern(f.Owner, WildcardOptions.IgnoreCase).IsMatch(x.Owner.name))))
                        .ToList();

                    if (!res.Any())
                    {
                        Logger.LogInformation("Nothing found.");
                        QopsModuleCommands.QopsGetApps.SavedApps = Config.Filter = "";
                        return new List<IAppInfo>();

                    }
                    var maxName = res.Max(x => x.Name.Length);
                    var maxOwner = res.Max(x => x.Owner.name.Length);
                    Logger.LogInformation($"Available applications: {res.Count()}");
                    // Columns are padded to the longest name and owner; for example, with maxName
                    // 12, a 5-character name gets 12 - 5 + 7 = 14 spaces.
                    Logger.LogDebug("AppId" + Spaces(34) + "| AppName" + Spaces(maxName) + "| Owner" + Spaces(maxOwner) + "| Published |Stream ");
                    foreach (var info in res)
                    {
                        Logger.LogDebug($"{info.Id}   | {info.Name}{Spaces(maxName - info.Name.Length + 7)}| {info.Owner}{Spaces(maxOwner - info.Owner.name.Length + 4)} | {info.Published}{Spaces(9 - info.Published.ToString().Length)} | {info.Stream}");
                    }

                    var configurator = new QopsConfigurator(Cmdlet, Logger);
                    var config = configurator.GetConfigOrConfigure(true, false);
                    // Saves '*' when every filter is empty; otherwise it saves the filters' string
                    // forms joined with ';', on the freshly loaded config.
                    config.Filter = 
                        senseFilters.All(x => x.IsEmpty) ? "*" : string.Join(@";", senseFilters);
                    QopsModuleCommands.QopsGetApps.SavedApps = config.Filter;
                    QopsModuleCommands.QopsGetApps.SavedAppsCount = res.Count();
                    return res.Cast<IAppInfo>().ToList();
                }
            }
        }

        /// <summary>
        /// Sets an app's owner through a short-lived repository connection, passing owner on
        /// unchanged.
        /// </summary>
        public override void SetAppOwner(string appId, string owner)
        {
            using (var qrsHelper = new QrsHelper(Logger, SerializationService))
            {
                qrsHelper.Connect(Config, Cmdlet);

                qrsHelper.ChangeAppOwner(appId, owner);
            }
        }


        /// <summary>
        /// Returns count spaces; PadRight throws ArgumentOutOfRangeException for a negative count.
        /// </summary>
        private static string Spaces(int count)
        {
            return "".PadRight(count);
        }
        /// <summary>
        /// For example, ('a1', 'Sales', 'owner1', 'Dev') gives 'Name: Sales, Id: a1, Owner:owner1,
        /// Stream: Dev, Status: '; an empty stream drops the Stream part.
        /// </summary>
        private static string CreateReloadLine(string id, string name, string owner, string stream)
        {
            stream = string.IsNullOrEmpty(stream) ? "" : $" Stream: {stream},";
            return $"Name: {name}, Id: {id}, Owner:{owner},{stream} Status: ";
        }

        /// <summary>
        /// Returns the cached Config.QopsProxyOauthUrl when it is set. Otherwise it calls the
        /// proxy's login-link endpoint without authentication and reads the URL from the message
        /// field of a successful reply. An unsuccessful reply throws with its message, and an HTTP
        /// error is rethrown with its status and body, using an empty body when there is no
        /// response.
        /// </summary>
        private Uri GetProxyOauthUrl()
        {
            if (Config.QopsProxyOauthUrl != null 
                && !string.IsNullOrEmpty(Config.QopsProxyOauthUrl.ToString()))
            {
                return Config.QopsProxyOauthUrl;
            }

            Logger.LogInformation("Getting oauth url from proxy...");
            var url = Path.Combine(Config.SenseUrl, "api/proxy-administration/login-link");
            
            HttpWebRequest request = (HttpWebRequest) WebRequest.Create(url);
            request.Method = "GET";

            try
            {
                HttpWebResponse response = (HttpWebResponse) request.GetResponse();
                string result;
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    result = reader.ReadToEnd();
                }

                JToken jToken = JToken.Parse(result);
                if (!jToken["success"].Value<bool>())
                {
                    throw new Exception(jToken["message"].ToString());
                }

                return new Uri(jToken["message"].Value<string>());
            }
            catch (WebException e)
            {
                var streamReader = new StreamReader(e.Response?.GetResponseStream() ?? Stream.Null);
                throw new Exception($"Status: {e.Status}. Response: {streamReader.ReadToEnd()}");
            }
        }

        /// <summary>
        /// Asks the proxy which user the token belongs to and returns userId and userDirectory. On
        /// an HTTP error it logs the error and falls back to Config.SenseUser split on the
        /// backslash, using the first part as userId and the second as userDirectory.
        /// </summary>
        private (string userId, string userDirectory) GetProxyUser(string token)
        {
            Logger.LogInformation("Getting qlik user url from proxy...");

            var url = Path.Combine(Config.SenseUrl, "api/proxy-administration/username");

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET";

            request.Headers.Add("X-Qops-Authorization", token);

            try
            {
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();
                string result;
                using (StreamReader reader = new StreamReader(response.GetResponseStream()))
                {
                    result = reader.ReadToEnd();
                }

                JToken jToken = JToken.Parse(result);
                if (!jToken["success"].Value<bool>())
                {
                    throw new Exception(jToken["message"].ToString());
                }

                return (jToken["userId"].Value<string>(), jToken["userDirectory"].Value<string>());
            }
            catch (WebException e)
            {
                Logger.LogError(e);
                var userSplit = Config.SenseUser.Split('\\');
                return (userSplit[0], userSplit[1]);
            }
        }


        /// <summary>
        /// Builds a direct engine connection with a client certificate file. The file must exist,
        /// its password is decrypted from Config.SensePassword, and the key goes into the user key
        /// store. SenseUser must contain a backslash: the part before it is passed first and the
        /// part after it second, and any further parts are ignored.
        /// </summary>
        private ILocation GetSenseClientByCertificate()
        {
            ILocation senseLocation = Qlik.Engine.Location.FromUri(Config.SenseUrl);
            Logger.LogInformation("Connection via certificate");

            if (!File.Exists(Config.SenseCertificate))
            {
                throw new ArgumentException("Certificate file doesnt exist");
            }

            var decryptedPassword = _encryptionHelper.DecryptEncryptedString(Config.SensePassword);
            X509Certificate2 cert = new X509Certificate2(Config.SenseCertificate, decryptedPassword, System.Security.Cryptography.X509Certificates.X509KeyStorageFlags.UserKeySet);

            string[] credentials = Config.SenseUser.Split('\\');
            if (credentials.Length == 1)
            {
                // Some error handling for format
                throw new ArgumentException("Invalid username format. Username must be formatted Domain\\User");
            }

            senseLocation.AsDirectConnection(credentials[0], credentials[1],
                new X509Certificate2Collection(cert), false);

            return senseLocation;
        }

        /// <summary>
        /// Connects through a virtual proxy by reusing a repository session. QrsHelper supplies a
        /// cookie string, which is split on '=' so that 'name=value' gives the value 'value' and
        /// the name 'name'. The port is removed from SenseUrl, and Config.Prefix becomes the
        /// virtual proxy path.
        /// </summary>
        private ILocation GetSenseClientWithJWT()
        {
            string token;

            using (var qrsHelper = new QrsHelper(Logger, SerializationService))
            {
                qrsHelper.Connect(Config, Cmdlet);
                
                token = qrsHelper.GetSessionCookie();
            }

            // Drop the port from the Sense URL
            UriBuilder uriBuilder = new UriBuilder(Config.SenseUrl) { Port = -1 };
            var urlUri = uriBuilder.Uri.ToString();

            var stopwatch = new Stopwatch();
            
            stopwatch.Start();
            ILocation location = Qlik.Engine.Location.FromUri(urlUri);
            stopwatch.Stop();
            Logger.LogDebug("Time: " + stopwatch.ElapsedMilliseconds);
            
            // The stopwatch is started again without a reset, so the second logged time includes
            // the first interval.
            stopwatch.Start();
            location.VirtualProxyPath = Config.Prefix;
            var tokenSplitted = token.Split('=');
            location.AsExistingSessionViaProxy(tokenSplitted[1], tokenSplitted[0], false);
            stopwatch.Stop();
            Logger.LogDebug("Time1: " + stopwatch.ElapsedMilliseconds);

            return location;
        }

        /// <summary>
        /// Gets the OAuth URL, then tries the stored refresh token. If there is no refresh token,
        /// or refreshing throws (the error is logged), it runs the full token flow. Both tokens and
        /// the OAuth URL are written to Config, which is saved only when saveConfig is true; the
        /// async helpers are waited on synchronously.
        /// </summary>
        internal void RefreshTokens(bool saveConfig)
        {
            var proxyOauthUrl = GetProxyOauthUrl();
            Logger.LogDebug(proxyOauthUrl);

            var helper = new AzureOauthHelper(proxyOauthUrl, Logger);
            TokenPair tokenPair = null;

            if (!string.IsNullOrEmpty(Config.QlikSenseOAuthRefreshToken))
            {
                try
                {
                    tokenPair = helper.RefreshToken(Config.QlikSenseOAuthRefreshToken).GetAwaiter().GetResult();
                }
                catch (Exception e)
                {
                    Logger.LogException(e);
                }
            }

            if (tokenPair == null)
            {
                Logger.LogInformation("Getting new tokens...");
                tokenPair = helper.GetTokenPairAsync().GetAwaiter().GetResult();
            }

            Config.QlikSenseOAuthAccessToken = tokenPair.AccessToken;
            Config.QlikSenseOAuthRefreshToken = tokenPair.RefreshToken;
            Config.QopsProxyOauthUrl = proxyOauthUrl;

            if (saveConfig)
            {
                var configurator = new QopsConfigurator(Cmdlet, Logger);
                configurator.SaveConfig(Config);
            }
        }

        /// <summary>
        /// Connects to the engine path under SenseUrl through the token proxy. Tokens are refreshed
        /// first without saving, and the access token is sent in the X-Qops-Authorization header;
        /// ConnectProtected saves the config once the connection is alive.
        /// </summary>
        private ILocation GetSenseClientWithProxyViaAzure()
        {
            var senseUrl = Path.Combine(Config.SenseUrl, "engine");
            ILocation senseLocation = Qlik.Engine.Location.FromUri(senseUrl);
            Logger.LogInformation("Connecting as Azure user via Qops proxy");

            Logger.LogInformation("Refreshing tokens...");
            RefreshTokens(false);

            senseLocation.AsStaticHeaderUserViaProxy(Config.QlikSenseOAuthAccessToken, "X-Qops-Authorization");

            return senseLocation;
        }
    }
}
