using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management.Automation;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Qlik.Engine;
using QopsModule.Helpers;
using Xunit;

namespace QopsModule.Tests
{
    /// <summary>
    /// Makes the calls a cloud cmdlet makes after its licence check: the repository's configuration,
    /// the actions for its mode, then the test's job on them (the cmdlet's own call).
    /// </summary>
    [Cmdlet(VerbsLifecycle.Invoke, "CloudJob")]
    public class InvokeCloudJobCmdlet : QopsCmdlet
    {
        /// <summary>
        /// Static because PowerShell makes the cmdlet instance, so a test cannot hand it the
        /// delegate; Job&lt;T&gt; sets it just before each run. xUnit runs the tests of one class
        /// one after another, so the runs do not overwrite each other's job.
        /// </summary>
        internal static Func<InvokeCloudJobCmdlet, QopsConfig, IQopsActions, object> Job;

        protected override void ProcessRecord()
        {
            var config = Configurator.GetConfigOrConfigure(false);
            var actions = QlikActionsFactory.Create(config.Mode, config, this, Logger);
            // WriteObject without enumeration writes a returned list as one object, which is what
            // lets Job<T> take SingleOrDefault and cast the whole result.
            WriteObject(Job(this, config, actions));
        }
    }

    /// <summary>
    /// One tenant stand-in for the cloud tests: alice's key, bob and carol as further users.
    /// </summary>
    public sealed class TenantFixture : IDisposable
    {
        public const string Key = "key-alice";

        /// <summary>
        /// More records than one page of the tenant's lists holds.
        /// </summary>
        public const int PageSizePlus = 7;

        public TenantFixture()
        {
            TenantPort = ServerHost.FreePort();
            // Alice's key is the only one the tenant accepts; bob and carol exist so owners can be
            // set to them and looked up by email.
            Server = new ServerHost(0, $"--tenant-port {TenantPort} --api-key {Key}=alice@example.com --tenant-user bob@example.com --tenant-user carol@example.com");
        }

        public ServerHost Server { get; }
        public int TenantPort { get; }
        public string Url => $"https://localhost:{TenantPort}";

        /// <summary>
        /// A call of the tenant's REST API with alice's key; the answer's JSON, or null when empty.
        /// </summary>
        public JToken Rest(HttpMethod method, string path, string json = null, byte[] bytes = null)
        {
            // The callback accepts whatever certificate the local tenant presents, so no
            // certificate setup is needed.
            using var handler = new HttpClientHandler { ServerCertificateCustomValidationCallback = (m, c, ch, e) => true };
            using var client = new HttpClient(handler);
            using var request = new HttpRequestMessage(method, Url + path);
            request.Headers.Add("Authorization", "Bearer " + Key);
            if (json != null)
            {
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            }
            else if (bytes != null)
            {
                request.Content = new ByteArrayContent(bytes);
            }

            using HttpResponseMessage response = client.Send(request);
            // The body is read before the status check so a failing call shows the tenant's
            // message.
            string text = response.Content.ReadAsStringAsync().Result;
            Assert.True(response.IsSuccessStatusCode, $"{method} {path}: {(int)response.StatusCode} {text}");
            // Only answers that start with an object are parsed. Empty bodies, arrays and plain
            // text all give null, so callers index only into calls whose answer is a JSON object.
            return string.IsNullOrEmpty(text) || !text.TrimStart().StartsWith("{") ? null : JToken.Parse(text);
        }

        /// <summary>
        /// The tenant's apps as its REST API lists them, all pages.
        /// </summary>
        public List<JToken> Apps()
        {
            var apps = new List<JToken>();
            // The offset is counted here in steps of the limit; the tenant's links.next is checked
            // only for presence. With 100 per page, 130 apps take two calls, at offsets 0 and 100.
            for (int next = 0; ; next += 100)
            {
                JToken page = Rest(HttpMethod.Get, $"/api/v1/apps?limit=100&next={next}");
                // AddRange throws if an answer has no "data", so every page must carry it.
                apps.AddRange(page["data"]);
                if (page["links"]?["next"] == null)
                {
                    return apps;
                }
            }
        }

        public JToken App(string name)
        {
            // Single throws on no match or on two apps with the same name, which is why names are
            // unique across the class.
            return Apps().Single(x => (string)x["attributes"]["name"] == name)["attributes"];
        }

        public string UserId(string email)
        {
            // Only the first 100 users are searched, and the email must match exactly one.
            return (string)Rest(HttpMethod.Get, "/api/v1/users?limit=100")["data"].Single(x => (string)x["email"] == email)["id"];
        }

        public void Dispose()
        {
            Server.Dispose();
        }
    }

    /// <summary>
    /// One tenant server serves every test in the class, while each test gets its own ModuleHost.
    /// Apps and spaces pile up across tests, so each test uses its own name prefix and filters by
    /// it.
    /// </summary>
    public class CloudTests : IClassFixture<TenantFixture>, IDisposable
    {
        private readonly TenantFixture _tenant;
        private readonly ModuleHost _host;

        public CloudTests(TenantFixture tenant)
        {
            _tenant = tenant;
            _host = new ModuleHost();
            // Imported as a module, the test cmdlet finds LOGO.jpg beside its own dll, as the module's cmdlets do.
            _host.Run($"Import-Module '{typeof(InvokeCloudJobCmdlet).Assembly.Location}'");
            // -AsPlainText needs -Force to turn a literal into a SecureString. After this, the
            // cmdlet's configuration points at this tenant in SaaS mode.
            _host.Run($"QOps-SetConfig -Mode QlikSaaS -SenseURL {tenant.Url} -ApiKeyValue (ConvertTo-SecureString '{TenantFixture.Key}' -AsPlainText -Force)");
        }

        public void Dispose()
        {
            _host.Dispose();
        }

        private string Output => _host.Output.ToString();

        /// <summary>
        /// Runs the job in the test cmdlet; what it returned.
        /// </summary>
        private T Job<T>(Func<InvokeCloudJobCmdlet, QopsConfig, IQopsActions, object> job, string parameters = "")
        {
            InvokeCloudJobCmdlet.Job = job;
            // SingleOrDefault throws if the cmdlet writes more than one object and gives null if
            // it writes none. A null then cast to a value type such as int throws, so Job<int>
            // needs an object written.
            return (T)_host.Run("Invoke-CloudJob " + parameters).SingleOrDefault()?.BaseObject;
        }

        /// <summary>
        /// Makes an app on the tenant through the module's REST and engine calls, with a script and
        /// one sheet; returns its id.
        /// </summary>
        private string MakeApp(string name, string space = null)
        {
            return Job<string>((cmdlet, config, actions) =>
            {
                var helper = new QlikSaasHelper(config, cmdlet.Logger, cmdlet);
                var location = QcsLocation.FromUri(config.SenseUrl);
                location.AsApiKey(TenantFixture.Key);
                string id = helper.CreateAppWithName(name, location).AppId;
                using (IApp app = location.App(id))
                {
                    // The trailing comment holds the app's name so later tests can tell which app
                    // a script came from.
                    app.SetScript("LOAD 1 as X AutoGenerate 1; // " + name);
                    // Without DoSave the script is not kept on the tenant.
                    app.DoSave();
                }

                if (space != null)
                {
                    helper.SetAppSpace(id, space);
                }

                return id;
            });
        }

        private string MakeSpace(string name, string type)
        {
            // Name and type go into the JSON unescaped, so they must hold no quote or backslash.
            return (string)_tenant.Rest(HttpMethod.Post, "/api/v1/spaces", $"{{\"name\":\"{name}\",\"type\":\"{type}\"}}")["id"];
        }

        [Fact]
        public void AppsListsTheMatchingAppsWithOwnerAndSpaceSorted()
        {
            MakeSpace("Finance", "shared");
            MakeApp("List B", "Finance");
            MakeApp("List A");
            MakeApp("List C", "Finance");

            var apps = Job<IEnumerable<SenseAppInfo>>((cmdlet, config, actions) =>
                SenseAppInfo.Sort(actions.ShowApps(cmdlet.RootDir, new[] { "Name=List*" }).Cast<SenseAppInfo>(), "name=desc")).ToList();

            Assert.True(apps.Count == 3, Output);
            Assert.Equal(new[] { "List C", "List B", "List A" }, apps.Select(x => x.Name));
            // An app in no space shows an empty Stream.
            Assert.Equal(new[] { "Finance", "Finance", "" }, apps.Select(x => x.Stream));
            Assert.All(apps, x => Assert.Equal("alice@example.com", x.Owner.name));

            var inSpace = Job<List<IAppInfo>>((cmdlet, config, actions) => actions.ShowApps(cmdlet.RootDir, new[] { "Name=List*,Stream=Finance,Owner=alice*" }));
            // This call's order is not asserted, so the names are sorted here.
            Assert.Equal(new[] { "List B", "List C" }, inSpace.Cast<SenseAppInfo>().Select(x => x.Name).OrderBy(x => x));

            var none = Job<List<IAppInfo>>((cmdlet, config, actions) => actions.ShowApps(cmdlet.RootDir, new[] { "Name=List*,Owner=nobody" }));
            Assert.Empty(none);
            Assert.Contains("Nothing found.", Output);
        }

        private IEnumerable<QopsActionResult> Prepare(string filter)
        {
            return Job<IEnumerable<QopsActionResult>>((cmdlet, config, actions) => actions.PrepareDocuments(
                config.IncludeBookmarks, cmdlet.RootDir, false, SplitOrEmpty(config.Reduce), config.AllBookmarks,
                new[] { filter }, false, false, false, false, ""));
        }

        private IEnumerable<QopsActionResult> Build(string filter, bool useBuildDiffs = false, string setOwner = null, bool inplace = false)
        {
            return Job<IEnumerable<QopsActionResult>>((cmdlet, config, actions) => actions.BuildDocuments(allSheets: true,
                allPublishedSheets: true, includeBookmarks: config.IncludeBookmarks, allBookmarks: config.AllBookmarks,
                RootDir: cmdlet.RootDir, useLocalExtensions: false, ReduceList: SplitOrEmpty(config.Reduce), reload: false,
                useBuildDiffs: useBuildDiffs || config.UseBuildDiffs, Filter: new[] { filter }, skipCustomProperties: false,
                placeholders: new Dictionary<string, string>(), inplace: inplace, sortFilters: "", ownerToSet: setOwner));
        }

        private static string[] SplitOrEmpty(string value)
        {
            return QopsCmdlet.SplitBySemicolon(value);
        }

        private static string Files(string folder)
        {
            return string.Join("\n", Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Select(x => Path.GetRelativePath(folder, x)).OrderBy(x => x));
        }

        private string Script(string appId)
        {
            return Job<string>((cmdlet, config, actions) =>
            {
                var location = QcsLocation.FromUri(config.SenseUrl);
                location.AsApiKey(TenantFixture.Key);
                using IApp app = location.App(appId);
                return app.GetScript();
            });
        }

        private void Git(string arguments)
        {
            // The identity is passed per call so commits work on machines with no git user set.
            // Output is read to the end before waiting so a full pipe cannot stall the process.
            // The exit code is not checked.
            var start = new System.Diagnostics.ProcessStartInfo("git", "-c user.name=tester -c user.email=tester@example.com " + arguments) { WorkingDirectory = _host.Work, RedirectStandardOutput = true };
            using var git = System.Diagnostics.Process.Start(start);
            git.StandardOutput.ReadToEnd();
            git.WaitForExit();
        }

        [Fact]
        public void PrepareWritesTheAppsAndTheirMediaFilesAndBuildMakesThemAgainWithTheOwnerAsked()
        {
            string a = MakeApp("Prep A");
            string b = MakeApp("Prep B");
            _tenant.Rest(HttpMethod.Put, $"/api/v1/apps/{a}/media/files/pic.png", bytes: new byte[] { 1, 2, 3 });

            var prepared = Prepare("Name=Prep*").ToList();

            Assert.True(prepared.Count == 2, Output);
            Assert.All(prepared, x => Assert.Equal("Done", x.Status));
            // Prepare writes an app's media files under LibraryContent/_self/appcontent in its
            // folder.
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(_host.Work, "Prep A-prj/LibraryContent/_self/appcontent/pic.png")));
            Assert.Contains("// Prep B", File.ReadAllText(Path.Combine(_host.Work, "Prep B-prj/Script.qvs")));
            // Prepare may return null when nothing matches, and the test accepts null as well as
            // empty.
            Assert.Empty(Prepare("Name=No such app") ?? new List<QopsActionResult>());

            // The local script is changed, the tenant's media file is dropped and B is deleted, so
            // Build must update A in place, restore its media from the folder and make B anew with
            // a new id.
            File.WriteAllText(Path.Combine(_host.Work, "Prep A-prj/Script.qvs"), "LOAD 2 as Y AutoGenerate 1;");
            _tenant.Rest(HttpMethod.Delete, $"/api/v1/apps/{a}/media/files/pic.png");
            _tenant.Rest(HttpMethod.Delete, $"/api/v1/apps/{b}");
            string bob = _tenant.UserId("bob@example.com");

            var built = Build("Name=Prep*", setOwner: bob).ToList();

            Assert.True(built.Count == 2 && built.All(x => x.Status == "Done"), Output);
            Assert.Equal(a, _tenant.App("Prep A")["id"]);
            Assert.Equal("LOAD 2 as Y AutoGenerate 1;", Script(a));
            Assert.Equal(new byte[] { 1, 2, 3 }, Fetch($"/api/v1/apps/{a}/media/files/pic.png"));
            string newB = (string)_tenant.App("Prep B")["id"];
            Assert.NotEqual(b, newB);
            Assert.Contains("// Prep B", Script(newB));
            // Both apps, the rebuilt and the newly made one, end up owned by the owner that was
            // asked for.
            Assert.Equal(new[] { bob, bob }, new[] { a, newB }.Select(Owner));

            // The owner goes back to alice so the failed change to an unknown user can be seen:
            // the build still reports Done and the owner stays.
            _tenant.Rest(HttpMethod.Put, $"/api/v1/apps/{newB}/owner", $"{{\"ownerId\":\"{_tenant.UserId("alice@example.com")}\"}}");
            Assert.Equal("Done", Build("Name=Prep B", setOwner: "no-such-user").Single().Status);
            Assert.Contains("Can`t change app owner", Output);
            Assert.Equal(_tenant.UserId("alice@example.com"), Owner(newB));

            // The custom properties the folder keeps for other hosts stay when it is prepared again.
            string yaml = Path.Combine(_host.Work, "Prep A-prj/App.yaml");
            // The edit depends on App.yaml having a "QOpsVersion:" line; the Properties block is
            // put in before it.
            File.WriteAllText(yaml, File.ReadAllText(yaml).Replace("QOpsVersion:", "Properties:\n- server: elsewhere\n  customProperties:\n  - name: Zone\n    values:\n    - Red\nQOpsVersion:"));
            Assert.Equal("Done", Prepare("Name=Prep A").Single().Status);
            Assert.Contains("server: elsewhere", File.ReadAllText(yaml));
        }

        [Fact]
        public void BuildWritesTheAppHashIntoTheLogoFilesAndBuildDiffsBuildOnlyWhatChanged()
        {
            string id = MakeApp("Diff A");
            Prepare("Name=Diff A");
            Git("init -q");
            Git("add -A");
            Git("commit -qm prepared");
            // HEAD holds a line such as "ref: refs/heads/main"; Substring(5) drops "ref: " and the
            // rest names the file under .git that holds the commit id. This works only while that
            // ref is a loose file, as it is after the first commit of a fresh repository.
            string commit = File.ReadAllText(Path.Combine(_host.Work, ".git", File.ReadAllText(Path.Combine(_host.Work, ".git/HEAD")).Substring(5).Trim())).Trim();

            Assert.Equal("Done", Build("Name=Diff A").Single().Status);
            string hash = Job<string>((cmdlet, config, actions) => new QlikSaasHelper(config, cmdlet.Logger, cmdlet).GetAppHashFromQlik(id));
            Assert.Equal(commit, (string)JObject.Parse(hash)["Hash"]);
            byte[] logo = Fetch($"/api/v1/apps/{id}/media/files/LOGO0.jpg");
            // The logo file carries the commit id as ASCII text within its bytes.
            Assert.Contains(commit, Encoding.ASCII.GetString(logo));

            // The tenant-side change stays after a build with diffs because the folder has not
            // changed since the commit the logo hash records.
            SetScript(id, "changed on the tenant");
            Assert.Equal("Done", Build("Name=Diff A", useBuildDiffs: true).Single().Status);
            Assert.Equal("changed on the tenant", Script(id));

            // This working-tree change is not committed, yet it counts as a difference and the app
            // is rebuilt.
            File.WriteAllText(Path.Combine(_host.Work, "Diff A-prj/Script.qvs"), "LOAD 3 as Z AutoGenerate 1;");
            Assert.Equal("Done", Build("Name=Diff A", useBuildDiffs: true).Single().Status);
            Assert.Equal("LOAD 3 as Z AutoGenerate 1;", Script(id));
        }

        [Fact]
        public void BuildInplaceStaysInplaceForTheAppsAfterOneThatIsMadeAnew()
        {
            string a = MakeApp("Inplace A");
            string b = MakeApp("Inplace B");
            Prepare("Name=Inplace*");
            _tenant.Rest(HttpMethod.Delete, $"/api/v1/apps/{a}");

            var built = Build("Name=Inplace*", inplace: true).ToList();

            Assert.True(built.Count == 2 && built.All(x => x.Status == "Done"), Output);
            // A was deleted, so it is made anew with a new id. B, matched after it, is still built
            // over its existing id.
            Assert.NotEqual(a, built[0].Id);
            Assert.Equal(b, built[1].Id);
            // Built in place, the existing app keeps its data: no technical reload runs on it.
            Assert.Equal(string.Empty, (string)_tenant.App("Inplace B")["lastReloadTime"]);
            Assert.NotEqual(string.Empty, (string)_tenant.App("Inplace A")["lastReloadTime"]);
        }

        private void SetScript(string appId, string script)
        {
            Job<object>((cmdlet, config, actions) =>
            {
                var location = QcsLocation.FromUri(config.SenseUrl);
                location.AsApiKey(TenantFixture.Key);
                using IApp app = location.App(appId);
                app.SetScript(script);
                app.DoSave();
                return null;
            });
        }

        private byte[] Fetch(string path)
        {
            using var handler = new HttpClientHandler { ServerCertificateCustomValidationCallback = (m, c, ch, e) => true };
            using var client = new HttpClient(handler);
            client.DefaultRequestHeaders.Add("Authorization", "Bearer " + TenantFixture.Key);
            using HttpResponseMessage response = client.GetAsync(_tenant.Url + path).Result;
            Assert.True(response.IsSuccessStatusCode, path + ": " + (int)response.StatusCode);
            return response.Content.ReadAsByteArrayAsync().Result;
        }

        private string Owner(string appId)
        {
            return (string)_tenant.Rest(HttpMethod.Get, "/api/v1/apps/" + appId)["attributes"]["ownerId"];
        }

        /// <summary>
        /// leaveOpen keeps the stream usable once the archive is disposed. Disposing the archive
        /// writes the zip directory, so ToArray runs after the using block.
        /// </summary>
        private static byte[] ExtensionZip(string name)
        {
            var zip = new MemoryStream();
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            {
                using (var writer = new StreamWriter(archive.CreateEntry(name + ".qext").Open()))
                {
                    writer.Write($"{{\"name\":\"{name}\",\"type\":\"visualization\",\"version\":\"1.0.0\"}}");
                }

                using (var writer = new StreamWriter(archive.CreateEntry(name + ".js").Open()))
                {
                    writer.Write("define([], function () { return {}; });");
                }
            }

            return zip.ToArray();
        }

        [Fact]
        public void ConfigureForTheCloudNeedsNoConnectionTestAndSetAppOwnerRunsOnIt()
        {
            string a = MakeApp("Conf A");
            string b = MakeApp("Conf B");
            using var host = new ModuleHost();

            // The answers are fed to the configuration prompts in this order.
            string answers = ConfigTests.Configure(host, "cloud", "qlikcloud", TenantFixture.Key, _tenant.Url, "C", "alice", "*", "*", "L", "", "apps", "f", "f", "Y", "J", "C");
            host.Run("QOps-SetAppOwner -Filter 'Name=Conf*' -Owner carol@example.com");

            // "rror" matches both "Error" and "error".
            Assert.DoesNotContain("rror", answers);
            string carol = _tenant.UserId("carol@example.com");
            Assert.True(Owner(a) == carol && Owner(b) == carol, answers + host.Output);
        }

        [Fact]
        public void SetAppOwnerFindsTheUserByEmailOrSubjectAndStopsOnAnUnknownOne()
        {
            string a = MakeApp("Owner A");
            string b = MakeApp("Owner B");
            string bob = _tenant.UserId("bob@example.com");
            string carol = _tenant.UserId("carol@example.com");

            _host.Run("QOps-SetAppOwner -Filter 'Name=Owner*' -Owner bob@example.com");
            Assert.True(Owner(a) == bob && Owner(b) == bob, Output);

            // Quoted so PowerShell does not read the "|" as a pipe.
            _host.Run("QOps-SetAppOwner -Filter 'Name=Owner A' -Owner 'idp|carol'");
            Assert.Equal((carol, bob), (Owner(a), Owner(b)));

            // The unknown user is looked up before any app changes, so neither owner moves.
            _host.Run("QOps-SetAppOwner -Filter 'Name=Owner*' -Owner nobody@example.com");
            Assert.Contains("Sequence contains no matching element", Output);
            Assert.Equal((carol, bob), (Owner(a), Owner(b)));
        }

        [Fact]
        public void RemoveAppsRemovesWithForceOnlyAndGoesOnAfterAFailedRemoval()
        {
            string a = MakeApp("Remove A");
            string b = MakeApp("Remove B");
            string c = MakeApp("Remove C");
            // Bob owns B, so removing it with alice's key fails, and C must still be removed after
            // that failure.
            _tenant.Rest(HttpMethod.Put, $"/api/v1/apps/{b}/owner", $"{{\"ownerId\":\"{_tenant.UserId("bob@example.com")}\"}}");
            string[] filters = { a, b, c, "Id=no-such-app" };

            // Without -Force the matched apps are only listed, nothing is removed and no results
            // come back.
            var kept = Job<IEnumerable<QopsActionResult>>((cmdlet, config, actions) => actions.RemoveApps(filters, ""));
            Assert.Empty(kept);
            Assert.Contains("Founded applications by mention ids: ", Output);
            Assert.All(new[] { "Remove A", "Remove B", "Remove C" }, x => Assert.Contains(x, Output));
            Assert.Equal(3, _tenant.Apps().Count(x => ((string)x["attributes"]["name"]).StartsWith("Remove")));

            var removed = Job<IEnumerable<QopsActionResult>>((cmdlet, config, actions) => actions.RemoveApps(filters, "id=asc"), "-Force").ToList();

            // Results come back sorted by id ascending, so the expected tuples are ordered by id
            // as well.
            var expected = new[] { (a, "Done"), (b, "Failed"), (c, "Done") }.OrderBy(x => x.Item1);
            Assert.Equal(expected, removed.Select(x => (x.Id, x.Status)));
            Assert.Contains($"Can`t remove app {b}. Check if you have rights to remove it.", Output);
            Assert.Equal(new[] { "Remove B" }, _tenant.Apps().Select(x => (string)x["attributes"]["name"]).Where(x => x.StartsWith("Remove")));
        }

        [Fact]
        public void ShowExtensionsAndShowDataConnectionsListWhatMatchesSorted()
        {
            _tenant.Rest(HttpMethod.Post, "/api/v1/extensions", bytes: ExtensionZip("show-ext-b"));
            _tenant.Rest(HttpMethod.Post, "/api/v1/extensions", bytes: ExtensionZip("show-ext-a"));
            _tenant.Rest(HttpMethod.Post, "/api/v1/data-connections", "{\"qName\":\"Show DC B\",\"qConnectStatement\":\"CUSTOM CONNECT TO x\",\"qType\":\"folder\"}");
            string dcA = (string)_tenant.Rest(HttpMethod.Post, "/api/v1/data-connections", "{\"qName\":\"Show DC A\",\"qConnectStatement\":\"CUSTOM CONNECT TO y\",\"qType\":\"folder\"}")["id"];

            List<IQlikSenseBaseOutput> Extensions(string filter) => Job<IEnumerable<IQlikSenseBaseOutput>>((cmdlet, config, actions) =>
                QlikSenseBaseOutput.Sort(actions.GetExtensions(new[] { ExtensionFilter.FromString(filter) }), "name=desc", cmdlet.Logger)).ToList();
            List<IQlikSenseBaseOutput> Connections(string filter) => Job<IEnumerable<IQlikSenseBaseOutput>>((cmdlet, config, actions) =>
                QlikSenseBaseOutput.Sort(actions.GetDataconnections(new[] { QlikSensePrepareExtensionFilter.FromString(filter) }), "", cmdlet.Logger)).ToList();

            Assert.Equal(new[] { "show-ext-b", "show-ext-a" }, Extensions("Name=show-ext*").Select(x => x.Name));
            Assert.Empty(Extensions("Name=no-such*"));
            // B's id is not kept from its POST, so only A's id is compared.
            Assert.Equal(new[] { ("Show DC A", dcA), ("Show DC B", null) }, Connections("Name=Show DC*").Select(x => (x.Name, x.Name == "Show DC A" ? x.Id : null)));
            Assert.Empty(Connections("Name=no-such*"));
        }

        [Fact]
        public void ReloadReloadsTheMatchingAppsThroughTheEngine()
        {
            string a = MakeApp("Reload A");
            string b = MakeApp("Reload B");

            var reloaded = Job<IEnumerable<QopsActionResult>>((cmdlet, config, actions) =>
                actions.Reload(cmdlet.RootDir, "Name=Reload*", null, false, new Dictionary<string, string>(), false, false, 0, "")).ToList();

            Assert.True(reloaded.Count == 2, Output);
            Assert.Equal(new[] { (a, "Done"), (b, "Done") }, reloaded.Select(x => (x.Id, x.Status)));
            Assert.All(new[] { a, b }, x => Assert.False(string.IsNullOrEmpty((string)_tenant.Rest(HttpMethod.Get, "/api/v1/apps/" + x)["attributes"]["lastReloadTime"])));
            // A space that does not exist matches no app, so nothing is reloaded.
            Assert.Empty(Job<IEnumerable<QopsActionResult>>((cmdlet, config, actions) =>
                actions.Reload(cmdlet.RootDir, "Name=Reload*,Stream=NoSuchSpace", null, false, new Dictionary<string, string>(), false, false, 0, "")));
        }

        [Fact]
        public void PublishCopiesTheAppsIntoAManagedSpaceAndReplacesOnlyWithForce()
        {
            string a = MakeApp("Publish A");
            string b = MakeApp("Publish B");

            IEnumerable<QopsActionResult> Publish(string[] filters, bool removeArtefacts, string parameters = "") =>
                Job<IEnumerable<QopsActionResult>>((cmdlet, config, actions) => actions.PublishDocuments(filters, "", removeArtefacts), parameters);

            // Published first without removing artefacts, then with, so each mode is seen once.
            var first = Publish(new[] { $"Id={b},Name=Publish B,Stream=Publish Space" }, false).Single();
            var second = Publish(new[] { $"Id={a},Name=Publish A,Stream=Publish Space" }, true).Single();

            var space = _tenant.Rest(HttpMethod.Get, "/api/v1/spaces?limit=100")["data"].Single(x => (string)x["name"] == "Publish Space");
            Assert.Equal("managed", (string)space["type"]);
            var published = _tenant.Apps().Select(x => x["attributes"]).Where(x => (string)x["spaceId"] == (string)space["id"]).ToDictionary(x => (string)x["name"]);
            Assert.True(published.Count == 2, Output);
            Assert.Equal(("Done", (string)published["Publish B"]["id"]), (first.Status, first.Id));
            Assert.Equal(("Done", (string)published["Publish A"]["id"]), (second.Status, second.Id));
            Assert.Equal((b, a), ((string)published["Publish B"]["originAppId"], (string)published["Publish A"]["originAppId"]));
            Assert.True((bool)published["Publish A"]["published"]);
            Assert.Contains("// Publish A", Script(second.Id));
            // A was published with artefacts removed, so only B is left outside any space, where
            // spaceId is empty.
            Assert.Equal(new[] { b }, _tenant.Apps().Select(x => x["attributes"]).Where(x => (string)x["spaceId"] == "" && ((string)x["name"]).StartsWith("Publish")).Select(x => (string)x["id"]));

            SetScript(b, "LOAD 9 as N AutoGenerate 1;");
            // B's script changed after publishing, so replacing the copy without -Force fails.
            Assert.Equal("Failed", Publish(new[] { $"Id={b},Name=Publish B,Stream=Publish Space" }, false).Single().Status);
            Assert.Contains("Use flag -Force", Output);
            Assert.Equal("Failed", Publish(new[] { $"Id={b},Name=Publish B,Stream=Publish Space,Owner=bob" }, false).Single().Status);
            Assert.Equal(_tenant.UserId("alice@example.com"), Owner(b));
            // With -Force but an unknown owner the publish fails and the earlier copy is left as
            // it was.
            Assert.Equal("Failed", Publish(new[] { $"Id={b},Name=Publish B,Stream=Publish Space,Owner=nobody" }, false, "-Force").Single().Status);
            Assert.DoesNotContain("LOAD 9", Script(first.Id));

            // With -Force the published copy is replaced in place and keeps its id.
            var replaced = Publish(new[] { $"Id={b},Name=Publish B,Stream=Publish Space" }, false, "-Force").Single();
            Assert.Equal(("Done", first.Id), (replaced.Status, replaced.Id));
            Assert.Equal("LOAD 9 as N AutoGenerate 1;", Script(first.Id));

            // A filter that names no space is refused, and no space "*" is made.
            Assert.Empty(Publish(new[] { $"Id={b},Name=Publish B" }, false));
            Assert.Contains("Please fill empty values in this filter:", Output);
            Assert.DoesNotContain(_tenant.Rest(HttpMethod.Get, "/api/v1/spaces?limit=100")["data"], x => (string)x["name"] == "*");

            // The tenant refuses to remove bob's app after publishing it: the app is reported failed.
            string c = MakeApp("Publish C");
            _tenant.Rest(HttpMethod.Put, $"/api/v1/apps/{c}/owner", $"{{\"ownerId\":\"{_tenant.UserId("bob@example.com")}\"}}");
            Assert.Equal(("Failed", c), Publish(new[] { $"Id={c},Name=Publish C,Stream=Publish Space" }, true).Select(x => (x.Status, x.Id)).Single());
        }

        [Fact]
        public void ReleasePutsAppsIntoSharedAndManagedSpacesInplaceAndRemovesArtefacts()
        {
            MakeSpace("Release Team", "shared");
            MakeApp("Release Shared");
            MakeApp("Release Managed");
            Prepare("Name=Release*");
            string shared = Path.Combine(_host.Work, "Release Shared-prj");
            string managed = Path.Combine(_host.Work, "Release Managed-prj");
            // Both edits depend on App.yaml holding "Published: false". Release Prod does not
            // exist yet, so Release has to make it as a managed space.
            File.WriteAllText(Path.Combine(shared, "App.yaml"), File.ReadAllText(Path.Combine(shared, "App.yaml")).Replace("Published: false", "Published: false\nSpace: Release Team"));
            File.WriteAllText(Path.Combine(managed, "App.yaml"), File.ReadAllText(Path.Combine(managed, "App.yaml")).Replace("Published: false", "Published: true\nSpace: Release Prod"));

            IEnumerable<QopsActionResult> Release(string filter, bool inplace, bool removeArtefacts) =>
                Job<IEnumerable<QopsActionResult>>((cmdlet, config, actions) => ((QopsActions)actions).Release(false, false, false, cmdlet.RootDir, null,
                    filter.Split(';'), false, SplitOrEmpty(config.Reduce), SplitOrEmpty(config.Ignore), null, null, null,
                    new Dictionary<string, string>(), true, inplace, removeArtefacts, ""));
            Dictionary<string, JToken> InSpace(string name)
            {
                string spaceId = (string)_tenant.Rest(HttpMethod.Get, "/api/v1/spaces?limit=100")["data"].Single(x => (string)x["name"] == name)["id"];
                return _tenant.Apps().Select(x => x["attributes"]).Where(x => (string)x["spaceId"] == spaceId).ToDictionary(x => (string)x["name"]);
            }

            var first = Release("Space=Release*", false, false).ToList();

            Assert.True(first.Count == 2 && first.All(x => x.Status == "Done"), Output);
            JToken inTeam = InSpace("Release Team")["Release Shared"];
            JToken inProd = InSpace("Release Prod")["Release Managed"];
            Assert.Equal(string.Empty, (string)inTeam["publishTime"]);
            Assert.True((bool)inProd["published"]);
            // Ordering by "is the team app" puts the managed app's id first, so the ids are
            // compared as a pair whatever order Release returned them in.
            Assert.Equal(new[] { (string)inProd["id"], (string)inTeam["id"] }, first.Select(x => x.Id).OrderBy(x => x == (string)inTeam["id"]));
            // Two apps named Release Managed: the source app, which stays since artefacts were not
            // removed, and its published copy.
            Assert.Equal(2, _tenant.Apps().Count(x => (string)x["attributes"]["name"] == "Release Managed"));

            File.WriteAllText(Path.Combine(managed, "Script.qvs"), "LOAD 5 as R AutoGenerate 1;");
            _tenant.Rest(HttpMethod.Put, $"/api/v1/apps/{inProd["id"]}/media/files/kept.png", bytes: new byte[] { 7 });
            // In place with artefact removal: the copy keeps its id and its media, the managed
            // folder goes, and the shared one stays.
            var again = Release("Name=Release Managed", true, true).Single();

            Assert.True(again.Status == "Done", Output);
            Assert.Equal((string)inProd["id"], again.Id);
            Assert.Equal("LOAD 5 as R AutoGenerate 1;", Script(again.Id));
            Assert.Equal(new byte[] { 7 }, Fetch($"/api/v1/apps/{again.Id}/media/files/kept.png"));
            Assert.Single(InSpace("Release Prod"));
            Assert.Equal(2, _tenant.Apps().Count(x => (string)x["attributes"]["name"] == "Release Managed"));
            Assert.False(Directory.Exists(managed));
            Assert.True(Directory.Exists(shared));
            Assert.Empty(Release("Name=No such app", false, false) ?? new List<QopsActionResult>());
        }

        [Fact]
        public void ListsAreReadPageByPageAndATrailingSlashIsFollowed()
        {
            // More apps than one page holds, so every helper list must follow at least one next
            // page.
            for (int i = 0; i < TenantFixture.PageSizePlus; i++)
            {
                _tenant.Rest(HttpMethod.Post, "/api/v1/apps", $"{{\"attributes\":{{\"name\":\"Paged {i}\"}}}}");
            }

            string media = MakeApp("Redirected media");
            _tenant.Rest(HttpMethod.Put, $"/api/v1/apps/{media}/media/files/pic.png", bytes: new byte[] { 4, 5, 6 });

            int all = _tenant.Apps().Count;
            var read = Job<Tuple<List<string>, List<string>, int>>((cmdlet, config, actions) =>
            {
                var helper = new QlikSaasHelper(config, cmdlet.Logger, cmdlet);
                return Tuple.Create(
                    helper.GetAppIdentifiers().Select(x => x.AppName).ToList(),
                    helper.GetApps().Select(x => x.attributes.name).ToList(),
                    helper.GetItems().Count());
            });
            byte[] content = Job<byte[]>((cmdlet, config, actions) =>
                ((MemoryStream)new QlikSaasHelper(config, cmdlet.Logger, cmdlet).GetStaticContentFromUrl($"/api/v1/apps/{media}/media/files/pic.png/")).ToArray());

            // read is null if the job wrote nothing; Output then shows why.
            Assert.True(read != null && all > TenantFixture.PageSizePlus, Output);
            Assert.Equal(all, read.Item1.Count);
            Assert.Equal(read.Item1, read.Item2);
            Assert.Equal(all, read.Item3);
            // The paged apps must come back in the order they were made, across the page boundary.
            Assert.Equal(Enumerable.Range(0, TenantFixture.PageSizePlus).Select(x => $"Paged {x}"), read.Item1.Where(x => x.StartsWith("Paged ")));
            Assert.Equal(new byte[] { 4, 5, 6 }, content);
        }

        [Fact]
        public void SpacesAreFoundByNameAndTypeAndTheCurrentUserByTheMeRedirect()
        {
            string team = MakeSpace("Lookup Team", "shared");
            string prod = MakeSpace("Lookup Prod", "managed");

            var read = Job<Dictionary<string, object>>((cmdlet, config, actions) =>
            {
                var helper = new QlikSaasHelper(config, cmdlet.Logger, cmdlet);
                // Made with no type given, the new space is expected among the managed ones.
                helper.CreateSpace("Lookup New");
                return new Dictionary<string, object>
                {
                    ["team"] = helper.GetSpaceId("Lookup Team"),
                    ["unknown"] = helper.GetSpaceId("Lookup Nothing"),
                    ["managed"] = helper.GetManagedSpaces().Select(x => x.name).Where(x => x.StartsWith("Lookup")).OrderBy(x => x).ToList(),
                    ["shared"] = helper.GetSharedSpaces().Select(x => x.name).Where(x => x.StartsWith("Lookup")).ToList(),
                    ["byId"] = helper.GetSpace(prod).name,
                    ["me"] = helper.GetCurrentUserId()
                };
            });

            Assert.True(read != null, Output);
            Assert.Equal(team, read["team"]);
            // An unknown space name gives null, not an error.
            Assert.Null(read["unknown"]);
            Assert.Equal(new List<string> { "Lookup New", "Lookup Prod" }, read["managed"]);
            Assert.Equal(new List<string> { "Lookup Team" }, read["shared"]);
            Assert.Equal("Lookup Prod", read["byId"]);
            Assert.Equal(_tenant.UserId("alice@example.com"), read["me"]);
        }

        [Fact]
        public void ALongAppHashIsSplitOverSeveralLogoFilesAndReadBackWhole()
        {
            string id = MakeApp("Hash A");
            // Each path is 39 characters, about 42 with quotes and comma, so 5000 of them make
            // roughly 210,000 characters. That is more than 2 × 64512, so the hash cannot fit in
            // LOGO0 and LOGO1 and LOGO2.jpg must exist.
            var hash = new QopsModule.Dtos.AppHash { Hash = "abc123", UntrackedFiles = Enumerable.Range(0, 5000).Select(x => $"Hash A-prj/Sheets/sheet-{x:D5}/file.yaml").ToList() };

            string read = Job<string>((cmdlet, config, actions) =>
            {
                var helper = new QlikSaasHelper(config, cmdlet.Logger, cmdlet);
                foreach (var entry in helper.GetAppHashContentEntries(hash))
                {
                    helper.UploadStaticContent(id, entry);
                }

                return helper.GetAppHashFromQlik(id);
            });

            string json = Newtonsoft.Json.JsonConvert.SerializeObject(hash);
            Assert.True(json.Length > 2 * 64512, "the hash fits in fewer than three files");
            Assert.Equal(json, read);
            Fetch($"/api/v1/apps/{id}/media/files/LOGO2.jpg");
            string none = MakeApp("Hash B");
            // An app that never had hash files reads back as an empty string, not null or an
            // error.
            Assert.Equal(0, Job<int>((cmdlet, config, actions) => new QlikSaasHelper(config, cmdlet.Logger, cmdlet).GetAppHashFromQlik(none).Length));
        }
    }
}
