using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;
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
        internal static Action<InvokeSenseJobCmdlet, QopsConfig> Job;

        /// <summary>
        /// The placeholders a cmdlet passes on when none are given: the configuration's.
        /// </summary>
        public static Dictionary<string, string> Placeholders(QopsConfig config)
        {
            return ConvertHashtable(config.Placeholders, null);
        }

        protected override void ProcessRecord()
        {
            try
            {
                var config = Configurator.GetConfigOrConfigure(false);
                Job(this, config);
            }
            catch (Exception e)
            {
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
            Server = new ServerHost(4747, $"--repository-port 4242 --proxy-port 4243 --client-password {Password}");
            Host = new ModuleHost(typeof(InvokeSenseJobCmdlet));
            string certificate = Path.Combine(Server.DataFolder, "client.pfx");
            Host.Run($"QOps-SetConfig -Mode QlikSense -SenseAuthMode Certificate -SenseURL https://localhost -SenseUser 'TESTDIR\\tester' -SenseCertificate '{certificate}' -SenseCertificatePasswordValue (ConvertTo-SecureString '{Password}' -AsPlainText -Force)");
        }

        /// <summary>
        /// Runs a job behind the licence check; returns the cmdlet's output objects and its console text.
        /// </summary>
        public (List<PSObject> Objects, string Output) Run(Action<InvokeSenseJobCmdlet, QopsConfig> job, string arguments = "")
        {
            Host.Output.GetStringBuilder().Clear();
            InvokeSenseJobCmdlet.Job = job;
            List<PSObject> objects = Host.Run("Invoke-SenseJob " + arguments).ToList();
            return (objects, Host.Output.ToString());
        }

        public void Dispose()
        {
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
            return (QlikSenseActions)QlikActionsFactory.Create(config.Mode, config, cmdlet, cmdlet.Logger);
        }

        /// <summary>
        /// Makes apps on the server through the engine as the configured user.
        /// </summary>
        private void MakeApps(params string[] names)
        {
            _fixture.Run((cmdlet, config) =>
            {
                using ILocation location = Actions(cmdlet, config).ConnectProtected();
                foreach (string name in names)
                {
                    QlikSenseActions.CreateAppWithRetries(name, location);
                }
            });
        }

        /// <summary>
        /// Makes an app with a script and a variable; publishes it when a stream is given (the
        /// stream is made when missing). Returns its id.
        /// </summary>
        private string MakeApp(string name, string script, string stream = null)
        {
            string id = null;
            _fixture.Run((cmdlet, config) =>
            {
                QlikSenseActions actions = Actions(cmdlet, config);
                using ILocation location = actions.ConnectProtected();
                id = QlikSenseActions.CreateAppWithRetries(name, location).AppId;
                using IApp app = location.App(id);
                app.SetScript(script);
                app.CreateVariableEx(new QSVariable { Name = "vRegion", Definition = "'North'" }.GetVariableProperties());
                app.DoSave();
                if (stream != null)
                {
                    using var qrs = new QrsHelper(cmdlet.Logger, new QopsModule.Helpers.Serialization.SerializationService(config));
                    qrs.Connect(config, cmdlet);
                    if (!qrs.GetStreamList().Any(x => x.Name == stream))
                    {
                        qrs.CreateStream(stream);
                    }

                    app.Publish(qrs.GetStreamList().First(x => x.Name == stream).Id, name);
                }
            });
            Assert.True(id != null, _fixture.Host.Output.ToString());
            return id;
        }

        [Fact]
        public void PrepareWritesTheMatchedAppsWithTheirRepositoryProperties()
        {
            MakeApp("Prep Sales", "SET vMax = 10;\nLOAD 1 as X AutoGenerate 1;");
            MakeApp("Prep Finance", "LOAD 2 as Y AutoGenerate 1;", "Prep Stream");

            // QOps-Prepare -Filter 'Name=Prep*' after its check.
            var run = _fixture.Run((cmdlet, config) =>
            {
                var result = Actions(cmdlet, config).PrepareDocuments(false, cmdlet.RootDir, false, new string[0], false,
                    QopsCmdlet.SplitBySemicolon("Name=Prep*"), false, false, false, false, "");
                cmdlet.WriteObject(result, true);
            });

            Assert.True(run.Objects.Count == 2, run.Output);
            string finance = File.ReadAllText(Path.Combine(_fixture.Host.Work, "Prep Finance-prj", "App.yaml"));
            Assert.Contains("Stream: Prep Stream", finance);
            Assert.Contains("Published: true", finance);
            Assert.Contains("name: tester", finance);
            Assert.Contains("userDirectory: TESTDIR", finance);
            Assert.Equal("SET vMax = 10;\nLOAD 1 as X AutoGenerate 1;", File.ReadAllText(Path.Combine(_fixture.Host.Work, "Prep Sales-prj", "Script.qvs")));
            Assert.Contains("Definition: \"'North'\"", File.ReadAllText(Path.Combine(_fixture.Host.Work, "Prep Sales-prj", "Variables", "vRegion.yaml")));
        }

        private static IEnumerable<QopsActionResult> Prepare(InvokeSenseJobCmdlet cmdlet, QopsConfig config, string filter)
        {
            return Actions(cmdlet, config).PrepareDocuments(false, cmdlet.RootDir, false, new string[0], false,
                QopsCmdlet.SplitBySemicolon(filter), false, false, false, false, "");
        }

        /// <summary>
        /// QOps-Build -Filter filter [-Inplace] after its check.
        /// </summary>
        private static IEnumerable<QopsActionResult> Build(InvokeSenseJobCmdlet cmdlet, QopsConfig config, string filter, bool inplace = false)
        {
            return Actions(cmdlet, config).BuildDocuments(true, true, config.IncludeBookmarks, config.AllBookmarks, cmdlet.RootDir, false,
                QopsCmdlet.SplitBySemicolon(config.Reduce), false, config.UseBuildDiffs, QopsCmdlet.SplitBySemicolon(filter), false,
                InvokeSenseJobCmdlet.Placeholders(config), inplace, sortFilters: "", ownerToSet: null);
        }

        /// <summary>
        /// The app's document as the server keeps it.
        /// </summary>
        private Newtonsoft.Json.Linq.JObject Document(string id)
        {
            return Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(Path.Combine(_fixture.Server.DataFolder, "apps", id + ".json")));
        }

        private QrsAppFull ServerApp(string name, bool published = false)
        {
            QrsAppFull found = null;
            _fixture.Run((cmdlet, config) =>
            {
                using var qrs = new QrsHelper(cmdlet.Logger, new QopsModule.Helpers.Serialization.SerializationService(config));
                qrs.Connect(config, cmdlet);
                string id = qrs.GetAppNames().SingleOrDefault(x => x.name == name && x.published == published)?.id;
                found = id == null ? null : qrs.GetAppFullById(id);
            });
            return found;
        }

        [Fact]
        public void BuildCreatesTheAppFromTheFolderWithItsPropertiesAndRebuildsItInPlace()
        {
            File.WriteAllText(Path.Combine(_fixture.Server.DataFolder, "tag.json"), "[{\"id\":\"" + Guid.NewGuid() + "\",\"name\":\"Finance\"}]");
            File.WriteAllText(Path.Combine(_fixture.Server.DataFolder, "CustomPropertyDefinition.json"),
                "[{\"id\":\"" + Guid.NewGuid() + "\",\"name\":\"Region\",\"valueType\":\"Text\",\"choiceValues\":[\"North\",\"South\"]}]");
            string sourceId = MakeApp("Build Me", "LOAD 1 as X AutoGenerate 1;");
            _fixture.Run((cmdlet, config) => Prepare(cmdlet, config, "Name=Build Me"));
            string folder = Path.Combine(_fixture.Host.Work, "Build Me-prj");
            File.WriteAllText(Path.Combine(folder, "Script.qvs"), "LOAD 2 as Y AutoGenerate 1;");
            string yaml = File.ReadAllText(Path.Combine(folder, "App.yaml")).Replace("QOpsVersion:",
                "Description: Built from the folder\nProperties:\n- server: localhost\n  customProperties:\n  - name: Region\n    values:\n    - North\n  tags:\n  - Finance\nQOpsVersion:");
            File.WriteAllText(Path.Combine(folder, "App.yaml"), yaml);
            _fixture.Run((cmdlet, config) =>
            {
                using var qrs = new QrsHelper(cmdlet.Logger, new QopsModule.Helpers.Serialization.SerializationService(config));
                qrs.Connect(config, cmdlet);
                qrs.RemoveApp(sourceId);
            });

            var built = _fixture.Run((cmdlet, config) => cmdlet.WriteObject(Build(cmdlet, config, "Name=Build Me"), true));

            QrsAppFull app = ServerApp("Build Me");
            Assert.True(app != null, built.Output);
            Assert.Equal("Done", Assert.Single(built.Objects.Select(x => ((QopsActionResult)x.BaseObject).Status)));
            Assert.Equal("Built from the folder", app.description);
            Assert.Equal(new[] { "Finance" }, app.tags.Select(x => x.Name));
            Assert.Equal(new[] { ("Region", "North") }, app.customProperties.Select(x => (x.name, x.value)));

            File.WriteAllText(Path.Combine(folder, "Script.qvs"), "LOAD 3 as Z AutoGenerate 1;");
            var rebuilt = _fixture.Run((cmdlet, config) => cmdlet.WriteObject(Build(cmdlet, config, "Name=Build Me", true), true));

            Assert.True(ServerApp("Build Me")?.id == app.id, rebuilt.Output);
            Assert.Equal("LOAD 3 as Z AutoGenerate 1;", (string)Document(app.id)["script"]);
        }

        /// <summary>
        /// Runs a job with a connected repository helper.
        /// </summary>
        private (List<PSObject> Objects, string Output) WithQrs(Action<InvokeSenseJobCmdlet, QopsConfig, QrsHelper> job)
        {
            return _fixture.Run((cmdlet, config) =>
            {
                using var qrs = new QrsHelper(cmdlet.Logger, new QopsModule.Helpers.Serialization.SerializationService(config));
                qrs.Connect(config, cmdlet);
                job(cmdlet, config, qrs);
            });
        }

        private static string[] Statuses(IEnumerable<PSObject> objects)
        {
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
            var second = _fixture.Run((cmdlet, config) => cmdlet.WriteObject(Actions(cmdlet, config).PublishDocuments(
                QopsCmdlet.SplitBySemicolon($"Id={moved},Name=Pub Move,Stream=Pub Stream"), "", true), true));

            Assert.True(Statuses(first.Objects).SequenceEqual(new[] { "Done" }), first.Output);
            Assert.True(Statuses(second.Objects).SequenceEqual(new[] { "Done" }), second.Output);
            QrsAppFull copy = ServerApp("Pub Copy", true);
            Assert.NotEqual(copied, copy.id);
            Assert.False(Document(copied)["published"].Value<bool>());
            Assert.Equal("Pub Stream", (string)Document(copy.id)["stream"]["name"]);
            Assert.True(Document(moved)["published"].Value<bool>());
            Assert.Equal("Pub Stream", (string)Document(moved)["stream"]["name"]);
        }

        [Fact]
        public void ReleaseWithoutPullBuildsPublishesToTheFoldersStreamAndReloads()
        {
            string sourceId = MakeApp("Rel App", "SET vRel = 5;\nLOAD 1 as X AutoGenerate 1;");
            _fixture.Run((cmdlet, config) => Prepare(cmdlet, config, "Name=Rel App"));
            string folder = Path.Combine(_fixture.Host.Work, "Rel App-prj");
            File.WriteAllText(Path.Combine(folder, "App.yaml"), File.ReadAllText(Path.Combine(folder, "App.yaml")).Replace("QOpsVersion:", "Stream: Rel Stream\nQOpsVersion:"));

            // QOps-Release -NoPull -Reload -Filter 'Name=Rel App' after its check.
            var run = _fixture.Run((cmdlet, config) => cmdlet.WriteObject(Actions(cmdlet, config).Release(false, false, true, cmdlet.RootDir, null,
                "Name=Rel App".Split(';'), false, (config.Reduce ?? "").Split(';'), (config.Ignore ?? "").Split(';'), null, null, null,
                InvokeSenseJobCmdlet.Placeholders(config), true, false, false, ""), true));

            Assert.True(Statuses(run.Objects).SequenceEqual(new[] { "Done" }), run.Output);
            string releasedId = ((QopsActionResult)run.Objects.Single().BaseObject).Id;
            Assert.NotEqual(sourceId, releasedId);
            var released = Document(releasedId);
            Assert.Equal("Rel Stream", (string)released["stream"]["name"]);
            Assert.True(released["published"].Value<bool>());
            Assert.NotNull((string)released["lastReloadTime"]);
        }

        [Fact]
        public void RemoveAppsRemovesTheGivenAppsOnlyWithForce()
        {
            string first = MakeApp("Rm One", "LOAD 1 as X AutoGenerate 1;");
            string second = MakeApp("Rm Two", "LOAD 1 as X AutoGenerate 1;");

            // QOps-RemoveApps -Filter 'Id=..;Id=..' [-Force] after its check.
            var unforced = _fixture.Run((cmdlet, config) => cmdlet.WriteObject(Actions(cmdlet, config).RemoveApps(QopsCmdlet.SplitBySemicolon($"Id={first};Id={second}"), ""), true));
            Assert.True(File.Exists(Path.Combine(_fixture.Server.DataFolder, "apps", first + ".json")), unforced.Output);
            Assert.Contains("To remove application use force key", unforced.Output);

            var forced = _fixture.Run((cmdlet, config) => cmdlet.WriteObject(Actions(cmdlet, config).RemoveApps(QopsCmdlet.SplitBySemicolon($"Id={first};Id={second}"), ""), true), "-Force");

            Assert.True(Statuses(forced.Objects).SequenceEqual(new[] { "Done", "Done" }), forced.Output);
            Assert.Null(ServerApp("Rm One"));
            Assert.Null(ServerApp("Rm Two"));
        }

        [Fact]
        public void SetAppOwnerGivesTheMatchedAppsTheNamedUser()
        {
            MakeApp("Own One", "LOAD 1 as X AutoGenerate 1;");
            MakeApp("Own Two", "LOAD 1 as X AutoGenerate 1;");
            // The other user is known to the server once it has signed in.
            _fixture.Run((cmdlet, config) =>
            {
                config.SenseUser = "TESTDIR\\other";
                using var qrs = new QrsHelper(cmdlet.Logger, new QopsModule.Helpers.Serialization.SerializationService(config));
                qrs.Connect(config, cmdlet);
            });

            _fixture.Host.Output.GetStringBuilder().Clear();
            _fixture.Host.Run("QOps-SetAppOwner -Filter 'Name=Own*' -Owner 'testdir\\OTHER'");

            Assert.True(ServerApp("Own One").owner.userId == "other", _fixture.Host.Output.ToString());
            Assert.Equal("other", ServerApp("Own Two").owner.userId);
        }

        [Fact]
        public void ExportQvfWritesAFilePerAppAndImportQvfMakesAServerAppOfIt()
        {
            MakeApp("Qvf One", "SET vQ = 1;\nLOAD 1 as X AutoGenerate 1;");
            MakeApp("Qvf Two", "LOAD 1 as X AutoGenerate 1;");
            string folder = Path.Combine(_fixture.Host.Home, "exports");

            // QOps-ExportQVF -Filter 'Name=Qvf*' -Path folder [-NoData] after its check.
            var exported = _fixture.Run((cmdlet, config) => cmdlet.WriteObject(Actions(cmdlet, config).ExportQVF(folder, QopsCmdlet.SplitBySemicolon("Name=Qvf*"), true, ""), true));

            Assert.True(Statuses(exported.Objects).SequenceEqual(new[] { "Done", "Done" }), exported.Output);
            Assert.Equal(new[] { "Qvf One.qvf", "Qvf Two.qvf" }, Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(x => x));
            string renamed = Path.Combine(folder, "Qvf Imported.qvf");
            File.Move(Path.Combine(folder, "Qvf One.qvf"), renamed);

            // QOps-ImportQVF -Path file after its check.
            var imported = _fixture.Run((cmdlet, config) => cmdlet.WriteObject(Actions(cmdlet, config).ImportQVF(renamed.Split(';'), false), true));

            Assert.True(Statuses(imported.Objects).SequenceEqual(new[] { "Done" }), imported.Output);
            QrsAppFull app = ServerApp("Qvf Imported");
            Assert.Equal("tester", app.owner.userId);
            Assert.Equal("SET vQ = 1;\nLOAD 1 as X AutoGenerate 1;", (string)Document(app.id)["script"]);
        }

        [Fact]
        public void CleanSessionsEndsTheSessionsOfTheConfiguredUserOnly()
        {
            string mine = ProxySession("TESTDIR", "tester");
            string theirs = ProxySession("TESTDIR", "someone");

            // QOps-CleanSessions after its check.
            var run = _fixture.Run((cmdlet, config) =>
            {
                var sense = QlikActionsFactory.Create(config.Mode, config, cmdlet, cmdlet.Logger) as QlikSenseActions;
                using (sense.ConnectProtected(false))
                {
                    var helper = new QrsHelper(cmdlet.Logger, new QopsModule.Helpers.Serialization.SerializationService(config));
                    helper.Connect(config, cmdlet);
                    helper.CleanSessions();
                }
            });

            string sessions = File.ReadAllText(Path.Combine(_fixture.Server.DataFolder, "sessions.json"));
            Assert.True(!sessions.Contains(mine), run.Output);
            Assert.Contains(theirs, sessions);
            Assert.DoesNotContain("\"tester\"", sessions);
        }

        /// <summary>
        /// Opens a proxy session for a user with the server's client certificate; returns its id.
        /// </summary>
        private string ProxySession(string userDirectory, string userId)
        {
            var handler = new System.Net.Http.HttpClientHandler { ServerCertificateCustomValidationCallback = (m, c, ch, e) => true };
            handler.ClientCertificates.Add(System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadPkcs12FromFile(
                Path.Combine(_fixture.Server.DataFolder, "client.pfx"), SenseFixture.Password));
            using var client = new System.Net.Http.HttpClient(handler);
            string id = Guid.NewGuid().ToString();
            var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, "https://localhost:4243/qps/session?xrfkey=0123456789abcdef")
            {
                Content = new System.Net.Http.StringContent($"{{\"UserDirectory\":\"{userDirectory}\",\"UserId\":\"{userId}\",\"SessionId\":\"{id}\"}}", System.Text.Encoding.UTF8, "application/json")
            };
            request.Headers.Add("X-Qlik-Xrfkey", "0123456789abcdef");
            client.Send(request).EnsureSuccessStatusCode();
            return id;
        }

        [Fact]
        public void AppsListsTheServersAppsThatMatchTheFilter()
        {
            MakeApps("List Alpha", "List Beta", "Other Gamma");

            // QOps-Apps -Filter 'Name=List*' -Sort name=desc after its check: ShowApps, then SenseAppInfo.Sort.
            var run = _fixture.Run((cmdlet, config) =>
            {
                var apps = Actions(cmdlet, config).ShowApps(cmdlet.RootDir, QopsCmdlet.SplitBySemicolon("Name=List*"));
                cmdlet.WriteObject(SenseAppInfo.Sort(apps.Select(x => (SenseAppInfo)x), "name=desc"), true);
            });

            Assert.True(run.Objects.Count == 2, run.Output);
            Assert.Equal(new[] { "List Beta", "List Alpha" }, run.Objects.Select(x => ((SenseAppInfo)x.BaseObject).Name).ToArray());
            Assert.All(run.Objects, x => Assert.Equal("tester", ((SenseAppInfo)x.BaseObject).Owner.name));
        }
    }
}
