/*
 * Drives the module's on-premise app operations against the server ServerHost runs on ports 4747,
 * 4242 and 4243, using a certificate login. SenseFixture registers InvokeSenseJobCmdlet in a
 * ModuleHost. Its Run stores a job delegate in the static Job field, clears Output, invokes
 * Invoke-SenseJob and returns the objects the job wrote along with the console text. Inside the
 * job, tests call the same action types a real cmdlet uses, such as QlikSenseActions and
 * QrsHelper. All tests in SenseAppTests share one fixture, so server state builds up and each test
 * works on its own app names. Outcomes are read straight from the server's data folder as well as
 * from results.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Qlik.Engine;
using QopsModule.Helpers;
using Xunit;

namespace QopsModule.Tests
{
    /// <summary>
    /// Makes the calls an on-premise app cmdlet makes after its licence check: reads the
    /// repository's configuration and runs the test's job with the cmdlet and the configuration,
    /// the job making the same calls as the cmdlet it stands for.
    /// </summary>
    [Cmdlet(VerbsLifecycle.Invoke, "SenseJob")]
    public class InvokeSenseJobCmdlet : FilteredQopsCmdlet
    {
        /// <summary>
        /// Set before every Invoke-SenseJob run. It is static because PowerShell creates the cmdlet
        /// instance itself, so the delegate cannot be passed in. A run that leaves it unset fails
        /// with an exception caught in ProcessRecord.
        /// </summary>
        internal static Action<InvokeSenseJobCmdlet, QopsConfig> Job;

        /// <summary>
        /// The placeholders a cmdlet passes on when none are given: the configuration's.
        /// </summary>
        public static Dictionary<string, string> Placeholders(QopsConfig config)
        {
            // Used by the Build, Release and Reload helpers so that they receive the same
            // placeholder map the real cmdlets would.
            return ConvertHashtable(config.Placeholders, null);
        }

        protected override void ProcessRecord()
        {
            try
            {
                // Fetched on every run before the job, so the job sees the configuration the
                // fixture constructor wrote with QOps-SetConfig.
                var config = Configurator.GetConfigOrConfigure(false);
                Job(this, config);
            }
            catch (Exception e)
            {
                // Any exception from the job, including a failed Assert inside it, goes to
                // ShowError instead of escaping. Tests therefore capture values in the job and
                // assert afterwards, passing the console text as the failure message.
                ShowError(e);
            }
        }
    }

    /// <summary>
    /// The stand-in server on the fixed on-premise ports and a module host whose repository is
    /// configured for the certificate login the server's client certificate allows.
    /// </summary>
    public sealed class SenseFixture : IDisposable
    {
        public const string Password = "client-secret";

        public ServerHost Server { get; }
        public ModuleHost Host { get; }

        public SenseFixture()
        {
            // The repository, proxy and engine ports are the fixed on-premise ones the configured
            // SenseURL is reached on. The client certificate the server writes is protected by
            // Password.
            Server = new ServerHost(4747, $"--repository-port 4242 --proxy-port 4243 --client-password {Password}");
            Host = new ModuleHost(typeof(InvokeSenseJobCmdlet));
            // The client certificate lives in the server's data folder; the module logs in with it
            // and ProxySession uses it too.
            string certificate = Path.Combine(Server.DataFolder, "client.pfx");
            // Configures the working folder once for the whole class: QlikSense mode, certificate
            // login, and user TESTDIR\tester, who owns every app MakeApp creates.
            Host.Run($"QOps-SetConfig -Mode QlikSense -SenseAuthMode Certificate -SenseURL https://localhost -SenseUser 'TESTDIR\\tester' -SenseCertificate '{certificate}' -SenseCertificatePasswordValue (ConvertTo-SecureString '{Password}' -AsPlainText -Force)");
        }

        /// <summary>
        /// Runs a job behind the licence check; returns the cmdlet's output objects and its console text.
        /// </summary>
        public (List<PSObject> Objects, string Output) Run(Action<InvokeSenseJobCmdlet, QopsConfig> job, string arguments = "")
        {
            // Clearing first makes the returned text hold only this run's console lines, not those
            // of earlier runs in the shared host.
            Host.Output.GetStringBuilder().Clear();
            InvokeSenseJobCmdlet.Job = job;
            // Extra arguments such as "-Force" are bound to the cmdlet's parameters, so the action
            // code reads them through the cmdlet object it is given.
            List<PSObject> objects = Host.Run("Invoke-SenseJob " + arguments).ToList();
            return (objects, Host.Output.ToString());
        }

        public void Dispose()
        {
            // The host goes before the server so that the session is closed while the server still
            // answers.
            Host.Dispose();
            Server.Dispose();
        }
    }

    public class SenseAppTests : IClassFixture<SenseFixture>
    {
        private readonly SenseFixture _fixture;

        public SenseAppTests(SenseFixture fixture)
        {
            _fixture = fixture;
        }

        private static QlikSenseActions Actions(InvokeSenseJobCmdlet cmdlet, QopsConfig config)
        {
            // The factory picks the implementation from config.Mode. The fixture sets QlikSense
            // mode, so the cast holds here and would throw for any other mode.
            return (QlikSenseActions)QlikActionsFactory.Create(config.Mode, config, cmdlet, cmdlet.Logger);
        }

        /// <summary>
        /// Makes an app with a script and a variable; publishes it when a stream is given (the
        /// stream is made when missing). Returns its id.
        /// </summary>
        private string MakeApp(string name, string script, string stream = null)
        {
            // Filled inside the job. It stays null if any step throws, and the check after the run
            // then shows the console text with the error.
            string id = null;
            _fixture.Run((cmdlet, config) =>
            {
                QlikSenseActions actions = Actions(cmdlet, config);
                using ILocation location = actions.ConnectProtected();
                // Creating the app gives its id; the app is then opened by that id to set its
                // content.
                id = QlikSenseActions.CreateAppWithRetries(name, location).AppId;
                using IApp app = location.App(id);
                app.SetScript(script);
                // The variable's definition 'North' is what the JSON Prepare test expects to find
                // in Variables/vRegion.json.
                app.CreateVariableEx(new QSVariable { Name = "vRegion", Definition = "'North'" }.GetVariableProperties());
                // Saved before publishing so that the script and variable are stored in the app
                // the stream receives.
                app.DoSave();
                if (stream != null)
                {
                    using var qrs = new QrsHelper(cmdlet.Logger, new QopsModule.Helpers.Serialization.SerializationService(config));
                    qrs.Connect(config, cmdlet);
                    // A stream is created only when no stream has that name. Two MakeApp calls
                    // with "Flt Stream" therefore publish into one stream.
                    if (!qrs.GetStreamList().Any(x => x.Name == stream))
                    {
                        qrs.CreateStream(stream);
                    }

                    // The stream list is read again after a possible create to get the stream's
                    // id. The app is published under its own name.
                    app.Publish(qrs.GetStreamList().First(x => x.Name == stream).Id, name);
                }
            });
            Assert.True(id != null, _fixture.Host.Output.ToString());
            return id;
        }

        private static System.Dynamic.ExpandoObject Json(string json)
        {
            // ExpandoObjectConverter turns nested JSON objects into ExpandoObjects as well. The
            // property trees handed to the DTOs are then dynamic objects all the way down.
            return JsonConvert.DeserializeObject<System.Dynamic.ExpandoObject>(json, new Newtonsoft.Json.Converters.ExpandoObjectConverter());
        }

        /// <summary>
        /// Adds sheet s1 ("Overview") with bar chart w1 ("Revenue") to an open app.
        /// </summary>
        private static void AddSheet(QlikSenseActions actions, IApp app, string rootDir)
        {
            // The ids s1 and w1 reappear in other tests: the Sheets/s1 paths after Prepare, the
            // sheet link in the Build test and the sheet owner in the Release test.
            actions.SetAppSheets(app, new List<QSSheetAndWidgets>
            {
                new QSSheetAndWidgets
                {
                    Sheet = new QSSheet("s1") { Title = "Overview" },
                    SheetProperties = new QsSheetProperties { Properties = Json("{\"qInfo\":{\"qId\":\"s1\",\"qType\":\"sheet\"},\"qMetaDef\":{\"title\":\"Overview\"},\"columns\":24,\"rows\":12}") },
                    Widgets = new List<QSWidget>
                    {
                        new QSWidget
                        {
                            // Places the chart at the top left of the sheet's 24-column, 12-row
                            // grid, 12 columns wide and 6 rows high. It has no child widgets.
                            Id = "w1", Type = "barchart", Row = 0, Column = 0, Width = 12, Height = 6, ChildrenFull = new List<QSWidget>(),
                            Properties = Json("{\"qInfo\":{\"qId\":\"w1\",\"qType\":\"barchart\"},\"title\":\"Revenue\"}")
                        }
                    }
                }
            }, false, rootDir);
        }

        /// <summary>
        /// Makes a user known to the server: it signs in once.
        /// </summary>
        private void SignIn(string user)
        {
            _fixture.Run((cmdlet, config) =>
            {
                // Only this job's configuration object gets the new user, and the Connect below
                // logs in as that user. SetAppOwner and Release depend on the server knowing such
                // a user.
                config.SenseUser = user;
                using var qrs = new QrsHelper(cmdlet.Logger, new QopsModule.Helpers.Serialization.SerializationService(config));
                qrs.Connect(config, cmdlet);
            });
        }

        [Fact]
        public void PrepareWritesTheMatchedAppsWithTheirRepositoryPropertiesAsTheConfigSays()
        {
            // This app stays a draft and gets the sheet, dimension, bookmark and description
            // below.
            MakeApp("Prep Sales", "SET vMax = 10;\nLOAD 1 as X AutoGenerate 1;");
            // Publishing this app to "Prep Stream" gives App.json the Stream, Published and Owner
            // values checked further down.
            string finance = MakeApp("Prep Finance", "LOAD 2 as Y AutoGenerate 1;", "Prep Stream");
            // A sheet with a widget, a master dimension, a bookmark and a description in the sales app.
            _fixture.Run((cmdlet, config) =>
            {
                QlikSenseActions actions = Actions(cmdlet, config);
                using ILocation location = actions.ConnectProtected();
                using IApp app = location.App(location.GetAppIdentifiers().Single(x => x.AppName == "Prep Sales"));
                AddSheet(actions, app, cmdlet.RootDir);
                // Master dimension d1 is defined over field X of the app's script. Prepare is
                // expected to write it as Dimensions/d1/dimension.json.
                app.CreateGenericDimension(new QsDimension { Properties = Json("{\"qInfo\":{\"qId\":\"d1\",\"qType\":\"dimension\"},\"qDim\":{\"qFieldDefs\":[\"X\"]},\"qMetaDef\":{\"title\":\"Region\"}}") }.ToProperties());
                app.CreateGenericBookmark(new QopsModule.Dtos.QlikSense.QSBookmark { Properties = Json("{\"qInfo\":{\"qId\":\"b1\",\"qType\":\"bookmark\"},\"qMetaDef\":{\"title\":\"My view\"}}") }.ToProperties());
                var properties = app.GetAppProperties();
                // The description is an app property. Prepare writes it as Description in
                // App.json.
                properties.Set("description", "Sales of the year");
                app.SetAppProperties(properties);
                app.DoSave();
            });

            // QOps-Prepare -Filter 'Name=Prep*' -IncludeBookmarks after its check, in a repository
            // whose configuration asks for JSON files.
            var (objects, output) = _fixture.Run((cmdlet, config) =>
            {
                // Changed only on this run's configuration object, so Prepare writes .json files
                // instead of .yaml.
                config.SerializationType = SerializationType.Json;
                try
                {
                    // "Name=Prep*" is one filter that matches both apps made above. Bookmarks
                    // follow config.AllBookmarks.
                    var result = Actions(cmdlet, config).PrepareDocuments(true, cmdlet.RootDir, false, new string[0], config.AllBookmarks,
                        QopsCmdlet.SplitBySemicolon("Name=Prep*"), false, false, false, false, "");
                    // With enumerate set, each result becomes its own pipeline object, so the
                    // count below is one per matched app.
                    cmdlet.WriteObject(result, true);
                }
                finally
                {
                    // The connection saves the configuration; the other tests keep YAML.
                    config.SerializationType = SerializationType.Yaml;
                    // Saving the restored YAML setting is what the other tests depend on, since
                    // they read App.yaml and sheet.yaml files.
                    cmdlet.Configurator.SaveConfig(config);
                }
            });

            // Two objects, one for Prep Sales and one for Prep Finance.
            Assert.True(objects.Count == 2, output);
            // Each app is written to "<app name>-prj" under the working folder, e.g. "Prep
            // Finance-prj/App.json".
            JObject financeApp = JObject.Parse(File.ReadAllText(Path.Combine(_fixture.Host.Work, "Prep Finance-prj", "App.json")));
            // Owner is split into name and directory: TESTDIR\tester becomes name "tester" and
            // userDirectory "TESTDIR".
            Assert.Equal((finance, "Prep Stream", true, "tester", "TESTDIR"),
                ((string)financeApp["Id"], (string)financeApp["Stream"], (bool)financeApp["Published"], (string)financeApp["Owner"]["name"], (string)financeApp["Owner"]["userDirectory"]));
            string sales = Path.Combine(_fixture.Host.Work, "Prep Sales-prj");
            Assert.Equal("Sales of the year", (string)JObject.Parse(File.ReadAllText(Path.Combine(sales, "App.json")))["Description"]);
            // The script file must match the app's script character for character, line break
            // included.
            Assert.Equal("SET vMax = 10;\nLOAD 1 as X AutoGenerate 1;", File.ReadAllText(Path.Combine(sales, "Script.qvs")));
            Assert.Contains("\"Definition\": \"'North'\"", File.ReadAllText(Path.Combine(sales, "Variables", "vRegion.json")));
            // Paths are made relative and use forward slashes, so "Sheets\s1\sheet.json" and
            // "Sheets/s1/sheet.json" compare alike on every platform.
            string[] files = Directory.GetFiles(sales, "*.json", SearchOption.AllDirectories).Select(x => Path.GetRelativePath(sales, x).Replace('\\', '/')).ToArray();
            Assert.Contains("Sheets/s1/sheet.json", files);
            Assert.Contains("Sheets/s1/Widgets/w1/widget.json", files);
            Assert.Contains("Dimensions/d1/dimension.json", files);
            Assert.Contains("Bookmarks/b1/bookmark.json", files);
            // The widget's title only has to appear somewhere under Sheets, whichever file holds
            // it.
            Assert.Contains("Revenue", string.Join("\n", Directory.GetFiles(Path.Combine(sales, "Sheets"), "*", SearchOption.AllDirectories).Select(File.ReadAllText)));
        }

        [Fact]
        public void PrepareReadsTheBookmarksAndGivesBackTheAlwaysOneSelectedFlag()
        {
            // This app's script loads one row, so field X has the single value 1.
            string id = MakeApp("Bm Flag", "LOAD 1 as X AutoGenerate 1;");
            (int Count, bool Flag) read = default;

            // The bookmark reading of QOps-Prepare -IncludeBookmarks after its check, on an app
            // whose field X has its one value always selected.
            var run = _fixture.Run((cmdlet, config) =>
            {
                using ILocation location = Actions(cmdlet, config).ConnectProtected();
                using IApp app = location.App(id);
                // The field's properties are read, changed and written back. Setting OneAndOnlyOne
                // makes the field always keep one selected value.
                var properties = app.GetField("X").GetNxProperties();
                properties.OneAndOnlyOne = true;
                app.GetField("X").SetNxProperties(properties);
                // Value "1" is selected before the bookmark is made, so the bookmark holds that
                // selection.
                app.GetField("X").Select("1", false, 0);
                app.CreateGenericBookmark(new QopsModule.Dtos.QlikSense.QSBookmark { Properties = Json("{\"qInfo\":{\"qId\":\"b1\",\"qType\":\"bookmark\"},\"qMetaDef\":{\"title\":\"My view\"}}") }.ToProperties());
                // Records both how many bookmarks were read and whether the field still has the
                // flag after reading. Asserting after the run keeps a failure from being hidden in
                // ShowError.
                read = (QopsModule.Dtos.QlikSense.QSBookmark.GetAppBookmarks(app, true, false).Count(), app.GetField("X").GetNxProperties().OneAndOnlyOne);
            });

            // Expects one bookmark, and the flag still set once the bookmarks have been read.
            Assert.True(read == (1, true), run.Output);
        }

        private static IEnumerable<QopsActionResult> Prepare(InvokeSenseJobCmdlet cmdlet, QopsConfig config, string filter)
        {
            // Unlike the JSON Prepare call, this one passes false first and asks for no bookmarks.
            // Callers pass one filter string, split on semicolons.
            return Actions(cmdlet, config).PrepareDocuments(false, cmdlet.RootDir, false, new string[0], false,
                QopsCmdlet.SplitBySemicolon(filter), false, false, false, false, "");
        }

        [Fact]
        public void PrepareKeepsTheCommentsOfAYamlAppFileItRewrites()
        {
            // The apostrophe in the name makes the Name line one the YAML writer has to handle
            // carefully when comments sit on it.
            string id = MakeApp("Cmt Ann's", "LOAD 1 as X AutoGenerate 1;");
            // Sets the app's description and saves it. The test uses this to change the app
            // between two Prepare runs.
            Action<string> describe = text => _fixture.Run((cmdlet, config) =>
            {
                using ILocation location = Actions(cmdlet, config).ConnectProtected();
                using IApp app = location.App(id);
                var properties = app.GetAppProperties();
                properties.Set("description", text);
                app.SetAppProperties(properties);
                app.DoSave();
            });
            // The trailing line break gives a multi-line description value in App.yaml.
            describe("Sales figures\n");
            _fixture.Run((cmdlet, config) => Prepare(cmdlet, config, "Name=Cmt Ann*"));
            string file = Path.Combine(_fixture.Host.Work, "Cmt Ann's-prj", "App.yaml");
            // Comments on the key right after the description, a block scalar, and after a value with an apostrophe.
            File.WriteAllText(file, File.ReadAllText(file).Replace("Id: " + id, "Id: " + id + " # the work copy").Replace("Name: Cmt Ann's", "Name: Cmt Ann's # shown name"));
            // A new description forces the second Prepare to rewrite App.yaml instead of leaving
            // it as it is.
            describe("Sales numbers\n");

            var prepared = _fixture.Run((cmdlet, config) => Prepare(cmdlet, config, "Name=Cmt Ann*"));

            string yaml = File.ReadAllText(file);
            // The new description shows the file was rewritten. The two checks after it show the
            // comments survived that rewrite.
            Assert.True(yaml.Contains("numbers"), prepared.Output + yaml);
            Assert.Contains("Id: " + id + " # the work copy", yaml);
            Assert.Contains("Name: Cmt Ann's # shown name", yaml);
        }

        /// <summary>
        /// QOps-Build -Filter filter [-Inplace] [-UseBuildDiffs] after its check.
        /// </summary>
        private static IEnumerable<QopsActionResult> Build(InvokeSenseJobCmdlet cmdlet, QopsConfig config, string filter, bool inplace = false, bool useBuildDiffs = false)
        {
            // Takes bookmarks, reduce and build-diff settings from the configuration as the cmdlet
            // would. UseBuildDiffs is on when either the argument or config.UseBuildDiffs is set.
            return Actions(cmdlet, config).BuildDocuments(true, true, config.IncludeBookmarks, config.AllBookmarks, cmdlet.RootDir, false,
                QopsCmdlet.SplitBySemicolon(config.Reduce), false, useBuildDiffs || config.UseBuildDiffs, QopsCmdlet.SplitBySemicolon(filter), false,
                InvokeSenseJobCmdlet.Placeholders(config), inplace, sortFilters: "", ownerToSet: null);
        }

        /// <summary>
        /// The app's document as the server keeps it.
        /// </summary>
        private Newtonsoft.Json.Linq.JObject Document(string id)
        {
            // The server keeps each app as apps/<id>.json in its data folder. Reading that file
            // shows what the server holds, independent of the module's own calls.
            return Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(Path.Combine(_fixture.Server.DataFolder, "apps", id + ".json")));
        }

        private QrsAppFull ServerApp(string name, bool published = false)
        {
            QrsAppFull found = null;
            _fixture.Run((cmdlet, config) =>
            {
                using var qrs = new QrsHelper(cmdlet.Logger, new QopsModule.Helpers.Serialization.SerializationService(config));
                qrs.Connect(config, cmdlet);
                // Matches on both the name and the published flag, so a draft and its published
                // copy are told apart. Two matches make SingleOrDefault throw; none gives null.
                string id = qrs.GetAppNames().SingleOrDefault(x => x.name == name && x.published == published)?.id;
                found = id == null ? null : qrs.GetAppFullById(id);
            });
            return found;
        }

        [Fact]
        public void BuildCreatesTheAppFromTheFolderWithItsPropertiesAndRebuildsItInPlace()
        {
            // The tag and custom property definition are written to the server before the build,
            // so the Finance and Region names in App.yaml can be resolved. Their ids are random.
            File.WriteAllText(Path.Combine(_fixture.Server.DataFolder, "tag.json"), "[{\"id\":\"" + Guid.NewGuid() + "\",\"name\":\"Finance\"}]");
            File.WriteAllText(Path.Combine(_fixture.Server.DataFolder, "CustomPropertyDefinition.json"),
                "[{\"id\":\"" + Guid.NewGuid() + "\",\"name\":\"Region\",\"valueType\":\"Text\",\"choiceValues\":[\"North\",\"South\"]}]");
            string sourceId = MakeApp("Build Me", "LOAD 1 as X AutoGenerate 1;");
            // Prepare writes the folder that the build later reads.
            _fixture.Run((cmdlet, config) => Prepare(cmdlet, config, "Name=Build Me"));
            string folder = Path.Combine(_fixture.Host.Work, "Build Me-prj");
            File.WriteAllText(Path.Combine(folder, "Script.qvs"), "LOAD 2 as Y AutoGenerate 1;");
            // Puts Description and a Properties block with the Region value and Finance tag in
            // front of the QOpsVersion key. This relies on App.yaml having that key.
            string yaml = File.ReadAllText(Path.Combine(folder, "App.yaml")).Replace("QOpsVersion:",
                "Description: Built from the folder\nProperties:\n- server: localhost\n  customProperties:\n  - name: Region\n    values:\n    - North\n  tags:\n  - Finance\nQOpsVersion:");
            // A folder written by hand may name no owner.
            yaml = System.Text.RegularExpressions.Regex.Replace(yaml, "^Owner:.*\n(  .*\n)*", "", System.Text.RegularExpressions.RegexOptions.Multiline);
            // The multiline regex above removed the Owner line and every following line indented
            // by two spaces. For "Owner:\n  name: tester\n  userDirectory: TESTDIR\n", all three
            // lines are gone.
            File.WriteAllText(Path.Combine(folder, "App.yaml"), yaml);
            // A master object whose text links to a sheet of the app itself.
            Directory.CreateDirectory(Path.Combine(folder, "MasterObjects", "m1"));
            // The text object's link names the app as _self; the build is expected to replace that
            // with the new app's id.
            File.WriteAllText(Path.Combine(folder, "MasterObjects", "m1", "masterObject.yaml"),
                "Id: m1\nName: Note\nProperties:\n  markdown: '[go](#/app/_self/sheet/s1)'\n  qInfo:\n    qId: m1\n    qType: masterobject\n  visualization: text\n");
            _fixture.Run((cmdlet, config) =>
            {
                using var qrs = new QrsHelper(cmdlet.Logger, new QopsModule.Helpers.Serialization.SerializationService(config));
                qrs.Connect(config, cmdlet);
                // Removing the source app makes the build create a new app from the folder instead
                // of finding the old one.
                qrs.RemoveApp(sourceId);
            });

            var built = _fixture.Run((cmdlet, config) => cmdlet.WriteObject(Build(cmdlet, config, "Name=Build Me"), true));

            QrsAppFull app = ServerApp("Build Me");
            Assert.True(app != null, built.Output);
            // Exactly one result comes back, with status Done.
            Assert.Equal("Done", Assert.Single(built.Objects.Select(x => ((QopsActionResult)x.BaseObject).Status)));
            Assert.Equal("Built from the folder", app.description);
            Assert.Equal(new[] { "Finance" }, app.tags.Select(x => x.Name));
            Assert.Equal(new[] { ("Region", "North") }, app.customProperties.Select(x => (x.name, x.value)));
            // The built link holds the new id with each hyphen escaped by a backslash. An id "a-b"
            // gives "[go](#/app/a\-b/sheet/s1)".
            Assert.Equal("[go](#/app/" + app.id.Replace("-", "\\-") + "/sheet/s1)",
                (string)Document(app.id)["objects"].Single(x => (string)x["qProperty"]["qInfo"]["qId"] == "m1")["qProperty"]["markdown"]);

            File.WriteAllText(Path.Combine(folder, "Script.qvs"), "LOAD 3 as Z AutoGenerate 1;");
            // The final true selects an in-place build.
            var rebuilt = _fixture.Run((cmdlet, config) => cmdlet.WriteObject(Build(cmdlet, config, "Name=Build Me", true), true));

            // The in-place build keeps the id the first build made. The null-conditional turns a
            // missing app into a failure message rather than a null reference.
            Assert.True(ServerApp("Build Me")?.id == app.id, rebuilt.Output);
            // The script the server keeps is the one changed in the folder just before the
            // rebuild.
            Assert.Equal("LOAD 3 as Z AutoGenerate 1;", (string)Document(app.id)["script"]);
        }

        [Fact]
        public void BuildInPlaceKeepsTheAppsAfterOneItMadeNewInPlace()
        {
            // Inp A is removed from the server after Prepare, so the in-place build has to create
            // it anew.
            string gone = MakeApp("Inp A", "LOAD 1 as X AutoGenerate 1;");
            string kept = MakeApp("Inp B", "SET vB = 2;\nLOAD 1 as X AutoGenerate 1;");
            _fixture.Run((cmdlet, config) => Prepare(cmdlet, config, "Name=Inp*"));
            _fixture.Run((cmdlet, config) =>
            {
                using (ILocation location = Actions(cmdlet, config).ConnectProtected())
                using (IApp app = location.App(kept))
                {
                    // Reloading Inp B runs its script, so the script-created variable vB exists on
                    // the server before the build.
                    app.DoReload();
                    app.DoSave();
                }

                using var qrs = new QrsHelper(cmdlet.Logger, new QopsModule.Helpers.Serialization.SerializationService(config));
                qrs.Connect(config, cmdlet);
                qrs.RemoveApp(gone);
            });

            // QOps-Build -Filter 'Name=Inp*' -Inplace after its check: Inp A is made new, Inp B is
            // rebuilt in place and keeps the variable its script made.
            var built = _fixture.Run((cmdlet, config) => cmdlet.WriteObject(Build(cmdlet, config, "Name=Inp*", true), true));

            // Both apps report Done: Inp A made new, then Inp B rebuilt in place.
            Assert.True(Statuses(built.Objects).SequenceEqual(new[] { "Done", "Done" }), built.Output);
            // vB is still among the variables after the in-place build of Inp B.
            Assert.Contains("vB", Document(kept)["variables"].Select(x => (string)x["qProperty"]["qName"]));
        }

        [Fact]
        public void BuildUploadsTheFoldersMediaAndTheAppHashThatBuildDiffsReadsBack()
        {
            string id = MakeApp("Hash App", "LOAD 1 as X AutoGenerate 1;");
            _fixture.Run((cmdlet, config) => Prepare(cmdlet, config, "Name=Hash App"));
            string folder = Path.Combine(_fixture.Host.Work, "Hash App-prj");
            // Files under LibraryContent/_self/appcontent are the app's own media; the build is to
            // upload them to that app.
            Directory.CreateDirectory(Path.Combine(folder, "LibraryContent", "_self", "appcontent"));
            File.WriteAllBytes(Path.Combine(folder, "LibraryContent", "_self", "appcontent", "logo.png"), new byte[] { 1, 2, 3 });
            // Makes the working folder a git repository so the build can record the commit the
            // folder was built from.
            GitTests.Git(_fixture.Host.Work, "init -q");
            try
            {
                GitTests.Git(_fixture.Host.Work, "add -A");
                GitTests.Git(_fixture.Host.Work, "commit -qm prepared");
                // The HEAD commit is the hash that AppHash.txt on the server is expected to hold.
                string commit = GitTests.Git(_fixture.Host.Work, "rev-parse HEAD");

                var built = _fixture.Run((cmdlet, config) => cmdlet.WriteObject(Build(cmdlet, config, "Name=Hash App"), true));

                Assert.True(Statuses(built.Objects).SequenceEqual(new[] { "Done" }), built.Output);
                // The server keeps uploaded content in appcontent/<app id> in its data folder.
                string content = Path.Combine(_fixture.Server.DataFolder, "appcontent", id);
                Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(content, "logo.png")));
                Assert.Equal(commit, (string)JObject.Parse(File.ReadAllText(Path.Combine(content, "AppHash.txt")))["Hash"]);

                // Nothing changed since the hash: -UseBuildDiffs leaves the server's script alone.
                _fixture.Run((cmdlet, config) =>
                {
                    using ILocation location = Actions(cmdlet, config).ConnectProtected();
                    using IApp app = location.App(id);
                    // Only the server's copy changes here; the folder still matches the recorded
                    // commit.
                    app.SetScript("changed on the server");
                    app.DoSave();
                });
                // The same build with useBuildDiffs set finds nothing changed since the recorded
                // hash. It reports Done but leaves the server's script as it was.
                var rebuilt = _fixture.Run((cmdlet, config) => cmdlet.WriteObject(Build(cmdlet, config, "Name=Hash App", useBuildDiffs: true), true));
                Assert.True(Statuses(rebuilt.Objects).SequenceEqual(new[] { "Done" }), rebuilt.Output);
                Assert.Equal("changed on the server", (string)Document(id)["script"]);
            }
            finally
            {
                // The other tests run outside a git repository.
                Directory.Delete(Path.Combine(_fixture.Host.Work, ".git"), true);
            }
        }

        private static string[] Statuses(IEnumerable<PSObject> objects)
        {
            // Each object must wrap a QopsActionResult; any other object makes the cast throw.
            return objects.Select(x => ((QopsActionResult)x.BaseObject).Status).ToArray();
        }

        [Fact]
        public void PublishPublishesACopyOrWithRemoveArtefactsTheAppItself()
        {
            string copied = MakeApp("Pub Copy", "LOAD 1 as X AutoGenerate 1;");
            string moved = MakeApp("Pub Move", "LOAD 1 as X AutoGenerate 1;");

            // QOps-Publish -Filter 'Id=..,Name=..,Stream=..' [-RemoveArtefacts] after its check.
            var first = _fixture.Run((cmdlet, config) => cmdlet.WriteObject(Actions(cmdlet, config).PublishDocuments(
                QopsCmdlet.SplitBySemicolon($"Id={copied},Name=Pub Copy,Stream=Pub Stream"), "", false), true));
            // The final argument differs between the two calls: false for the first app, true
            // (RemoveArtefacts) for the second.
            var second = _fixture.Run((cmdlet, config) => cmdlet.WriteObject(Actions(cmdlet, config).PublishDocuments(
                QopsCmdlet.SplitBySemicolon($"Id={moved},Name=Pub Move,Stream=Pub Stream"), "", true), true));

            Assert.True(Statuses(first.Objects).SequenceEqual(new[] { "Done" }), first.Output);
            Assert.True(Statuses(second.Objects).SequenceEqual(new[] { "Done" }), second.Output);
            QrsAppFull copy = ServerApp("Pub Copy", true);
            // Without RemoveArtefacts a published copy with a new id is made, and the original
            // stays an unpublished draft.
            Assert.NotEqual(copied, copy.id);
            Assert.False(Document(copied)["published"].Value<bool>());
            Assert.Equal("Pub Stream", (string)Document(copy.id)["stream"]["name"]);
            // With RemoveArtefacts the app itself is published, keeping its id.
            Assert.True(Document(moved)["published"].Value<bool>());
            Assert.Equal("Pub Stream", (string)Document(moved)["stream"]["name"]);
        }

        [Fact]
        public void PublishWithForceCopiesAPublishedAppAndStillCopiesTheDraftAfterIt()
        {
            string published = MakeApp("Pub Again", "LOAD 1 as X AutoGenerate 1;", "Pub Old Stream");
            string draft = MakeApp("Pub Later", "LOAD 1 as X AutoGenerate 1;");

            // QOps-Publish -Filter 'Id=..,Name=..,Stream=..;Id=..,Name=..,Stream=..' -Force after its check.
            var run = _fixture.Run((cmdlet, config) => cmdlet.WriteObject(Actions(cmdlet, config).PublishDocuments(
                QopsCmdlet.SplitBySemicolon($"Id={published},Name=Pub Again,Stream=Pub Force Stream;Id={draft},Name=Pub Later,Stream=Pub Force Stream"), "", false), true), "-Force");

            // Both filters give Done, so the published app does not stop the draft after it from
            // being handled.
            Assert.True(Statuses(run.Objects).SequenceEqual(new[] { "Done", "Done" }), run.Output);
            // The already published app stays in its old stream.
            Assert.Equal("Pub Old Stream", (string)Document(published)["stream"]["name"]);
            Assert.False(Document(draft)["published"].Value<bool>());
            // The draft stays a draft, and its published copy sits in the stream the filter named.
            Assert.Equal("Pub Force Stream", (string)Document(ServerApp("Pub Later", true).id)["stream"]["name"]);
        }

        [Fact]
        public void ReleaseWithoutPullBuildsPublishesToTheFoldersStreamAndReloads()
        {
            // The script's SET gives the released app a script-created variable once it is
            // reloaded.
            string sourceId = MakeApp("Rel App", "SET vRel = 5;\nLOAD 1 as X AutoGenerate 1;");
            _fixture.Run((cmdlet, config) =>
            {
                QlikSenseActions actions = Actions(cmdlet, config);
                using ILocation location = actions.ConnectProtected();
                using IApp app = location.App(sourceId);
                AddSheet(actions, app, cmdlet.RootDir);
                app.DoSave();
            });
            // The server must know releaser before the release can make that user the sheet's
            // owner.
            SignIn("TESTDIR\\releaser");
            _fixture.Run((cmdlet, config) => Prepare(cmdlet, config, "Name=Rel App"));
            string folder = Path.Combine(_fixture.Host.Work, "Rel App-prj");
            // The release makes the stream, whose name has an apostrophe.
            File.WriteAllText(Path.Combine(folder, "App.yaml"), File.ReadAllText(Path.Combine(folder, "App.yaml")).Replace("QOpsVersion:", "Stream: Rel's Stream\nQOpsVersion:"));
            // The sheet is to belong to another user on the server.
            string sheet = Path.Combine(folder, "Sheets", "s1", "sheet.yaml");
            // Confirms Prepare wrote the sheet owner as tester, so the Replace below changes the
            // owner instead of doing nothing.
            Assert.Contains("userId: tester", File.ReadAllText(sheet));
            File.WriteAllText(sheet, File.ReadAllText(sheet).Replace("userId: tester", "userId: releaser"));

            // QOps-Release -NoPull -Reload -Filter 'Name=Rel App' after its check.
            Action<InvokeSenseJobCmdlet, QopsConfig> release = (cmdlet, config) => cmdlet.WriteObject(Actions(cmdlet, config).Release(false, false, true, cmdlet.RootDir, null,
                "Name=Rel App".Split(';'), false, (config.Reduce ?? "").Split(';'), (config.Ignore ?? "").Split(';'), null, null, null,
                InvokeSenseJobCmdlet.Placeholders(config), true, false, false, ""), true);
            // Reduce and Ignore are passed through (value ?? "").Split(';'), so an unset value
            // becomes one empty entry instead of a null array.
            var run = _fixture.Run(release);

            Assert.True(Statuses(run.Objects).SequenceEqual(new[] { "Done" }), run.Output);
            string releasedId = ((QopsActionResult)run.Objects.Single().BaseObject).Id;
            // Releasing from the folder makes a new app; the source app is not reused.
            Assert.NotEqual(sourceId, releasedId);
            var released = Document(releasedId);
            Assert.Equal("Rel's Stream", (string)released["stream"]["name"]);
            Assert.True(released["published"].Value<bool>());
            // A reload time shows the release reloaded the app.
            Assert.NotNull((string)released["lastReloadTime"]);
            JToken releasedSheet = released["objects"].Single(x => (string)x["qProperty"]["qInfo"]["qId"] == "s1");
            // The sheet belongs to the user named in sheet.yaml, not to the user who ran the
            // release.
            Assert.Equal("releaser", (string)releasedSheet["qMeta"]["owner"]["userId"]);
            Assert.True((bool)releasedSheet["qMeta"]["published"]);

            // A second release replaces the app in the stream, which keeps one app of that name.
            File.WriteAllText(Path.Combine(folder, "Script.qvs"), "SET vRel = 6;\nLOAD 2 as X AutoGenerate 1;");
            // Same release, same folder; only the script has changed.
            var again = _fixture.Run(release);

            Assert.True(Statuses(again.Objects).SequenceEqual(new[] { "Done" }), again.Output);
            // The second release gives back the id of the first released app, so the app is
            // replaced in place rather than created again.
            Assert.Equal(releasedId, ((QopsActionResult)again.Objects.Single().BaseObject).Id);
            Assert.Equal("SET vRel = 6;\nLOAD 2 as X AutoGenerate 1;", (string)Document(releasedId)["script"]);
            // Scans every app file for apps named "Rel App" in "Rel's Stream". Only the released
            // id may be found; the draft source app has no stream.
            string[] inStream = Directory.GetFiles(Path.Combine(_fixture.Server.DataFolder, "apps"), "*.json").Select(x => JObject.Parse(File.ReadAllText(x)))
                .Where(x => (string)x["name"] == "Rel App" && x["stream"] is JObject stream && (string)stream["name"] == "Rel's Stream").Select(x => (string)x["id"]).ToArray();
            Assert.Equal(new[] { releasedId }, inStream);
        }

        [Fact]
        public void RemoveAppsRemovesTheGivenAppsOnlyWithForce()
        {
            string first = MakeApp("Rm One", "LOAD 1 as X AutoGenerate 1;");
            string second = MakeApp("Rm Two", "LOAD 1 as X AutoGenerate 1;");

            // QOps-RemoveApps -Filter 'Id=..;Id=..' [-Force] after its check.
            var unforced = _fixture.Run((cmdlet, config) => cmdlet.WriteObject(Actions(cmdlet, config).RemoveApps(QopsCmdlet.SplitBySemicolon($"Id={first};Id={second}"), ""), true));
            // Without -Force, the first app's file is still on the server and the console names
            // the missing switch.
            Assert.True(File.Exists(Path.Combine(_fixture.Server.DataFolder, "apps", first + ".json")), unforced.Output);
            Assert.Contains("To remove application use force key", unforced.Output);

            // The same call with "-Force" bound on the cmdlet removes both apps.
            var forced = _fixture.Run((cmdlet, config) => cmdlet.WriteObject(Actions(cmdlet, config).RemoveApps(QopsCmdlet.SplitBySemicolon($"Id={first};Id={second}"), ""), true), "-Force");

            Assert.True(Statuses(forced.Objects).SequenceEqual(new[] { "Done", "Done" }), forced.Output);
            // ServerApp returns null once no draft of that name is left.
            Assert.Null(ServerApp("Rm One"));
            Assert.Null(ServerApp("Rm Two"));
        }

        [Fact]
        public void SetAppOwnerGivesTheMatchedAppsTheNamedUser()
        {
            MakeApp("Own One", "LOAD 1 as X AutoGenerate 1;");
            MakeApp("Own Two", "LOAD 1 as X AutoGenerate 1;");
            SignIn("TESTDIR\\other");

            // Cleared here because this test runs the real cmdlet through Host.Run, not through
            // the fixture's Run.
            _fixture.Host.Output.GetStringBuilder().Clear();
            // The owner is given as 'testdir\OTHER' but matches the signed-in user TESTDIR\other,
            // so the user match does not depend on letter case.
            _fixture.Host.Run("QOps-SetAppOwner -Filter 'Name=Own*' -Owner 'testdir\\OTHER'");

            Assert.True(ServerApp("Own One").owner.userId == "other", _fixture.Host.Output.ToString());
            Assert.Equal("other", ServerApp("Own Two").owner.userId);
        }

        [Fact]
        public void ExportQvfWritesAFilePerAppAndImportQvfMakesAServerAppOfIt()
        {
            MakeApp("Qvf One", "SET vQ = 1;\nLOAD 1 as X AutoGenerate 1;");
            MakeApp("Qvf Two", "LOAD 1 as X AutoGenerate 1;");
            // The exports folder is under HOME, outside the working folder that Prepare and Build
            // read.
            string folder = Path.Combine(_fixture.Host.Home, "exports");
            // A larger file left by an earlier export is written over whole.
            Directory.CreateDirectory(folder);
            // A 100000-character file has the name the export will write for Qvf One.
            File.WriteAllText(Path.Combine(folder, "Qvf One.qvf"), new string('x', 100000));

            // QOps-ExportQVF -Filter 'Name=Qvf*' -Path folder [-NoData] after its check.
            var exported = _fixture.Run((cmdlet, config) => cmdlet.WriteObject(Actions(cmdlet, config).ExportQVF(folder, QopsCmdlet.SplitBySemicolon("Name=Qvf*"), true, ""), true));

            // One Done per matched app.
            Assert.True(Statuses(exported.Objects).SequenceEqual(new[] { "Done", "Done" }), exported.Output);
            // Exactly the two exported files are in the folder, sorted by name.
            Assert.Equal(new[] { "Qvf One.qvf", "Qvf Two.qvf" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(x => x));
            string renamed = Path.Combine(folder, "Qvf Imported.qvf");
            // Renaming the file makes the imported app show up under a name no other app has.
            File.Move(Path.Combine(folder, "Qvf One.qvf"), renamed);

            // QOps-ImportQVF -Path file after its check.
            var imported = _fixture.Run((cmdlet, config) => cmdlet.WriteObject(Actions(cmdlet, config).ImportQVF(renamed.Split(';'), false), true));

            // The import reports one Done result.
            Assert.True(Statuses(imported.Objects).SequenceEqual(new[] { "Done" }), imported.Output);
            QrsAppFull app = ServerApp("Qvf Imported");
            Assert.Equal("tester", app.owner.userId);
            // The import's owner is the configured user. The script of Qvf One shows the file
            // holds that exported app.
            Assert.Equal("SET vQ = 1;\nLOAD 1 as X AutoGenerate 1;", (string)Document(app.id)["script"]);
        }

        [Fact]
        public void CleanSessionsEndsTheSessionsOfTheConfiguredUserOnly()
        {
            // Two sessions on the server, one for the configured user and one for another user.
            string mine = ProxySession("TESTDIR", "tester");
            string theirs = ProxySession("TESTDIR", "someone");

            // QOps-CleanSessions after its check.
            var run = _fixture.Run((cmdlet, config) =>
            {
                var sense = QlikActionsFactory.Create(config.Mode, config, cmdlet, cmdlet.Logger) as QlikSenseActions;
                // The Repository connection for CleanSessions is made while the engine connection
                // from ConnectProtected(false) is open.
                using (sense.ConnectProtected(false))
                {
                    using var helper = new QrsHelper(cmdlet.Logger, new QopsModule.Helpers.Serialization.SerializationService(config));
                    helper.Connect(config, cmdlet);
                    helper.CleanSessions();
                }
            });

            // The server lists its open sessions in sessions.json in its data folder.
            string sessions = File.ReadAllText(Path.Combine(_fixture.Server.DataFolder, "sessions.json"));
            Assert.True(!sessions.Contains(mine), run.Output);
            Assert.Contains(theirs, sessions);
            // No session of any kind is left for user tester, not only the one opened above.
            Assert.DoesNotContain("\"tester\"", sessions);
        }

        /// <summary>
        /// Opens a proxy session for a user with the server's client certificate; returns its id.
        /// </summary>
        private string ProxySession(string userDirectory, string userId)
        {
            var handler = new System.Net.Http.HttpClientHandler { ServerCertificateCustomValidationCallback = (m, c, ch, e) => true };
            // Logs in to the proxy with the same client certificate and password the module is
            // configured with.
            handler.ClientCertificates.Add(System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadPkcs12FromFile(
                Path.Combine(_fixture.Server.DataFolder, "client.pfx"), SenseFixture.Password));
            using var client = new System.Net.Http.HttpClient(handler);
            string id = Guid.NewGuid().ToString();
            // Port 4243 is the proxy port given to the server. The new session id is a fresh GUID,
            // so it can be found again in sessions.json.
            var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, "https://localhost:4243/qps/session?xrfkey=0123456789abcdef")
            {
                Content = new System.Net.Http.StringContent($"{{\"UserDirectory\":\"{userDirectory}\",\"UserId\":\"{userId}\",\"SessionId\":\"{id}\"}}", System.Text.Encoding.UTF8, "application/json")
            };
            // The header repeats the xrfkey value from the query string.
            request.Headers.Add("X-Qlik-Xrfkey", "0123456789abcdef");
            // Any status outside the success range throws here, so a refused session fails the
            // test before it asks for CleanSessions.
            client.Send(request).EnsureSuccessStatusCode();
            return id;
        }

        /// <summary>
        /// QOps-Reload -Filter filter [-Detached] -Wait -ShowLogs tail after its check, with the
        /// cmdlet's reading of the script logs.
        /// </summary>
        private static List<ReloadResult> Reload(InvokeSenseJobCmdlet cmdlet, QopsConfig config, string filter, bool detached, int tail)
        {
            // The filter goes in as a single string, and showing logs is on whenever tail is not
            // 0.
            var apps = Actions(cmdlet, config).Reload(cmdlet.RootDir, filter, null, detached, InvokeSenseJobCmdlet.Placeholders(config), true, tail != 0, tail, "");
            var results = new List<ReloadResult>();
            using (var helper = new QrsHelper(cmdlet.Logger, new QopsModule.Helpers.Serialization.SerializationService(config)))
            {
                helper.Connect(config, cmdlet);
                foreach (var app in apps)
                {
                    // Attached runs return app ids, so the task is looked up from the app.
                    // Detached results already carry the task id.
                    var taskId = !detached ? helper.GetTaskId(app.Id) : app.Id;
                    // Failing status only counts for detached runs, and then only for Failed,
                    // FinishedFail or Error. A detached FinishedSuccess gives false.
                    bool isFailBySenseTaskStatus = detached && (app.Status == "Failed" || app.Status == "FinishedFail" || app.Status == "Error");
                    // Each app's result is built from its task log; tail gives how many log lines
                    // are read.
                    results.Add(app.GetReloadResult(helper.GetTaskLog(taskId, tail, isFailBySenseTaskStatus)));
                }
            }

            return results;
        }

        [Fact]
        public void ReloadAttachedReloadsEachMatchedAppInTheEngineAndReportsAFailedScript()
        {
            string first = MakeApp("Rla One", "SET vA = 1;\nLOAD 1 as X AutoGenerate 1;");
            string second = MakeApp("Rla Two", "SET vB = 2;\nLOAD 1 as X AutoGenerate 1;");
            // The unclosed bracket makes this script fail when it is reloaded.
            string broken = MakeApp("Rla Zero", "SET vC = (3;");
            List<ReloadResult> results = null;

            // Attached reload with no log tail.
            var run = _fixture.Run((cmdlet, config) => results = Reload(cmdlet, config, "Name=Rla*", false, 0));

            // Results come in name order: Rla One Done, Rla Two Done, Rla Zero Failed. A null
            // result list fails with the console text.
            Assert.True(results?.Select(x => x.Status).SequenceEqual(new[] { "Done", "Done", "Failed" }) == true, run.Output);
            Assert.NotNull((string)Document(first)["lastReloadTime"]);
            // vB is among the variables and marked as created by the script, which shows Rla Two
            // was really reloaded.
            Assert.Contains(Document(second)["variables"], x => (string)x["qProperty"]["qName"] == "vB" && (bool)x["qIsScriptCreated"]);
            // The failed reload leaves the broken app without a reload time.
            Assert.Null((string)Document(broken)["lastReloadTime"]);
        }

        [Fact]
        public void ReloadDetachedRunsTheAppsTasksAndStatusAndLogsFollowHowTheyEnded()
        {
            string good = MakeApp("Rld Good", "SET vGood = 1;\nLOAD 1 as X AutoGenerate 1;");
            string bad = MakeApp("Rld Bad", "LOAD 'unclosed as X AutoGenerate 1;");
            List<ReloadResult> results = null;

            // Detached reload with a tail of 5 log lines per task.
            var run = _fixture.Run((cmdlet, config) => results = Reload(cmdlet, config, "Name=Rld*", true, 5));

            // Each app got its manually triggered task; the bad script's reload failed and only
            // its log is printed.
            Assert.True(results?.Count == 2, run.Output);
            // Detached results are named after the task the server made for each app, e.g.
            // "Manually triggered reload of Rld Good".
            ReloadResult goodResult = results.Single(x => x.Name == "Manually triggered reload of Rld Good");
            ReloadResult badResult = results.Single(x => x.Name == "Manually triggered reload of Rld Bad");
            Assert.Equal("FinishedSuccess", goodResult.Status);
            Assert.Equal("FinishedFail", badResult.Status);
            Assert.Contains("Execution finished.", goodResult.Log);
            Assert.Contains("Syntax error: unclosed '", badResult.Log);
            // The console shows the log of the failed task only.
            Assert.Contains("Logs for task " + badResult.Id, run.Output);
            Assert.DoesNotContain("Logs for task " + goodResult.Id, run.Output);
            Assert.NotNull((string)Document(good)["lastReloadTime"]);
            Assert.Null((string)Document(bad)["lastReloadTime"]);

            // A second manually triggered task of the good app that never ran.
            string tasksFile = Path.Combine(_fixture.Server.DataFolder, "reloadtasks.json");
            // The server keeps its reload tasks in reloadtasks.json; the test edits that file
            // directly.
            JArray tasks = JArray.Parse(File.ReadAllText(tasksFile));
            JObject idle = (JObject)tasks.First(x => (string)x["id"] == goodResult.Id).DeepClone();
            idle["id"] = Guid.NewGuid().ToString();
            // A copy of the good task with a new id and last status 0. The status check below
            // expects to see it as NeverStarted.
            idle["operational"]["lastExecutionResult"]["status"] = 0;
            tasks.Add(idle);
            // Writing the file back makes the server list three tasks for the Rld apps.
            File.WriteAllText(tasksFile, tasks.ToString());

            // QOps-Reload -Status -Wait -Filter 'Name=Rld*' after its check: the task that never
            // ran is not waited for.
            var status = _fixture.Run((cmdlet, config) =>
            {
                using var helper = new QrsHelper(cmdlet.Logger, new QopsModule.Helpers.Serialization.SerializationService(config));
                helper.Connect(config, cmdlet);
                // The task status query that QOps-Reload -Status -Wait makes, with the name filter
                // turned into task filters.
                cmdlet.WriteObject(helper.GetTasksWithStatus(QopsCmdlet.SplitBySemicolon("Name=Rld*").Select(QlikSenseTaskAppFilter.FromString), true, true), true);
            });

            // All three tasks come back, including the one that never ran.
            Assert.True(status.Objects.Count == 3, status.Output);
            // Sorted by status text: FinishedFail, then FinishedSuccess, then NeverStarted.
            Assert.Equal(new[] { (badResult.Id, "FinishedFail"), (goodResult.Id, "FinishedSuccess"), ((string)idle["id"], "NeverStarted") },
                status.Objects.Select(x => (QopsActionResult)x.BaseObject).Select(x => (x.Id, x.Status)).OrderBy(x => x.Status));
        }

        /// <summary>
        /// QOps-Apps -Filter filter -Sort sort after its check: ShowApps, then SenseAppInfo.Sort.
        /// </summary>
        private (List<PSObject> Objects, string Output) Apps(string filter, string sort = "")
        {
            return _fixture.Run((cmdlet, config) =>
            {
                // ShowApps gives general app objects; each is cast to SenseAppInfo for sorting, as
                // in the cmdlet.
                var apps = Actions(cmdlet, config).ShowApps(cmdlet.RootDir, QopsCmdlet.SplitBySemicolon(filter));
                cmdlet.WriteObject(SenseAppInfo.Sort(apps.Select(x => (SenseAppInfo)x), sort), true);
            });
        }

        private static string[] Names(IEnumerable<PSObject> objects)
        {
            // Every written object must wrap a SenseAppInfo for the cast to hold.
            return objects.Select(x => ((SenseAppInfo)x.BaseObject).Name).ToArray();
        }

        [Fact]
        public void AppsListsTheAppsMatchedByNameStreamAndOwnerSortedAndSaysWhenNothingMatches()
        {
            MakeApp("Flt North", "LOAD 1 as X AutoGenerate 1;", "Flt Stream");
            MakeApp("Flt South", "LOAD 1 as X AutoGenerate 1;", "Flt Stream");
            MakeApp("Flt Draft", "LOAD 1 as X AutoGenerate 1;");

            // Commas join conditions within one filter. Name=Flt* with Stream=flt stream keeps the
            // two published apps; the lower-case stream name still matches "Flt Stream".
            Assert.Equal(new[] { "Flt North", "Flt South" }, Names(Apps("Name=Flt*,Stream=flt stream", "name=asc").Objects));
            // Semicolons give alternative filters. Flt Draft matches the first and Flt North
            // matches "*north" in the second; each is listed once, in ascending order.
            Assert.Equal(new[] { "Flt Draft", "Flt North" }, Names(Apps("Name=Flt Draft;Name=*north", "name=asc").Objects));
            // The owner pattern TEST* matches all three apps, listed in descending name order.
            Assert.Equal(new[] { "Flt South", "Flt North", "Flt Draft" }, Names(Apps("Name=Flt*,Owner=TEST*", "name=desc").Objects));
            var none = Apps("Name=Flt*,Owner=nobody");
            Assert.Empty(none.Objects);
            // When no app matches, nothing is written and the console says "Nothing found.".
            Assert.Contains("Nothing found.", none.Output);
        }

        [Fact]
        public void SetAppOwnerLeavesTheOwnerForAnUnknownUserOrAUserWithoutDirectory()
        {
            MakeApp("Keep Owner", "LOAD 1 as X AutoGenerate 1;");

            _fixture.Host.Output.GetStringBuilder().Clear();
            // Two runs in one script: an unknown user in a known directory, then a name without a
            // directory.
            _fixture.Host.Run("QOps-SetAppOwner -Filter 'Name=Keep Owner' -Owner 'TESTDIR\\ghost'; QOps-SetAppOwner -Filter 'Name=Keep Owner' -Owner 'ghost'");

            string output = _fixture.Host.Output.ToString();
            // The backtick is part of the message text as written.
            Assert.Contains("Can`t find user TESTDIR\\ghost", output);
            Assert.Contains("Warning: Incorrect format of user", output);
            // After both attempts the app still belongs to tester.
            Assert.Equal("tester", ServerApp("Keep Owner").owner.userId);
        }

        [Fact]
        public void PublishRefusesAnAppAlreadyInAStreamAndAFilterWithoutStream()
        {
            string published = MakeApp("Pub Done", "LOAD 1 as X AutoGenerate 1;", "Pub Done Stream");
            string draft = MakeApp("Pub Half", "LOAD 1 as X AutoGenerate 1;");

            // The first filter names a published app with another stream; the second filter has no
            // Stream.
            var run = _fixture.Run((cmdlet, config) => cmdlet.WriteObject(Actions(cmdlet, config).PublishDocuments(
                QopsCmdlet.SplitBySemicolon($"Id={published},Name=Pub Done,Stream=Other Stream;Id={draft},Name=Pub Half"), "", false), true));

            // Only one result object comes back for the two filters, and it has status Failed.
            Assert.True(Statuses(run.Objects).SequenceEqual(new[] { "Failed" }), run.Output);
            Assert.Contains("has already been published in stream:Pub Done Stream", run.Output);
            // The filter without a stream is refused with this message.
            Assert.Contains("Please fill empty values in this filter", run.Output);
            Assert.Equal("Pub Done Stream", (string)Document(published)["stream"]["name"]);
            // Neither app was changed: the published one stays in its stream, and the draft stays
            // a draft.
            Assert.False(Document(draft)["published"].Value<bool>());
        }
    }

    public class SenseConfigureTests
    {
        [Fact]
        public void ConfigureInServerModeAsksAgainForAWrongPasswordAndItsConnectionTestPasses()
        {
            // Runs its own server and host without the shared fixture, so the configuration
            // dialogue starts from an unconfigured working folder.
            using var server = new ServerHost(4747, $"--repository-port 4242 --proxy-port 4243 --client-password {SenseFixture.Password}");
            using var host = new ModuleHost();
            string certificate = Path.Combine(server.DataFolder, "client.pfx");

            // ConfigTests.Configure feeds these answers in order to the configuration prompts. The
            // wrong password comes before the right one, so the password prompt has to be asked
            // again.
            var output = ConfigTests.Configure(host, "onprem", "qliksense", "1", certificate, "wrong", certificate, SenseFixture.Password,
                "https://localhost", "L", "TESTDIR\\tester", "*", "", "L", "", "", "f", "t", "Y", "Y", "L");

            // The first answer makes the password or path prompt repeat, and the following
            // connection test then passes.
            Assert.Contains("Incorrect password or certificate path", output);
            Assert.Contains("QlikSense connection validated successfully", output);
            Assert.DoesNotContain("validation failed", output);
            // The configuration is saved in the working folder's .qopsconfig under the chosen
            // profile name.
            string local = File.ReadAllText(Path.Combine(host.Work, ".qopsconfig"));
            Assert.Contains("Profile: onprem", local);
        }
    }

    public class SenseRepositoryDownTests
    {
        [Fact]
        public void AppsWithTheRepositoryServiceDownShowTheConnectionFailure()
        {
            // The proxy answers on its port; nothing listens on the repository service's.
            using var server = new ServerHost(4747, $"--repository-port {ServerHost.FreePort()} --proxy-port 4243 --client-password {SenseFixture.Password}");
            // A separate server and host, because the repository port here is one where nothing
            // listens.
            using var host = new ModuleHost(typeof(InvokeSenseJobCmdlet));
            string certificate = Path.Combine(server.DataFolder, "client.pfx");
            // Same certificate configuration as the shared fixture, but pointing at this test's
            // server.
            host.Run($"QOps-SetConfig -Mode QlikSense -SenseAuthMode Certificate -SenseURL https://localhost -SenseUser 'TESTDIR\\tester' -SenseCertificate '{certificate}' -SenseCertificatePasswordValue (ConvertTo-SecureString '{SenseFixture.Password}' -AsPlainText -Force)");

            // QOps-Apps after its check.
            InvokeSenseJobCmdlet.Job = (cmdlet, config) => cmdlet.WriteObject(QlikActionsFactory.Create(config.Mode, config, cmdlet, cmdlet.Logger).ShowApps(cmdlet.RootDir, new[] { "*" }), true);
            // The Job field is set directly before this run to list every app with filter "*". The
            // console must show the request's failure text, "Error happened:" followed by a status
            // line.
            host.Run("Invoke-SenseJob");

            // The request's own failure, not a null reference in its handling.
            Assert.True(host.Output.ToString().Contains("Error happened: \nStatus: "), host.Output.ToString());
        }
    }
}
