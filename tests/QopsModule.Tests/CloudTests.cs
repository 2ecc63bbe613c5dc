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
        internal static Func<InvokeCloudJobCmdlet, QopsConfig, IQopsActions, object> Job;

        protected override void ProcessRecord()
        {
            var config = Configurator.GetConfigOrConfigure(false);
            var actions = QlikActionsFactory.Create(config.Mode, config, this, Logger);
            WriteObject(Job(this, config, actions));
        }
    }

    /// <summary>
    /// One tenant stand-in for the cloud tests: alice's key, bob and carol as further users.
    /// </summary>
    public sealed class TenantFixture : IDisposable
    {
        public const string Key = "key-alice";

        public TenantFixture()
        {
            TenantPort = ServerHost.FreePort();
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
            string text = response.Content.ReadAsStringAsync().Result;
            Assert.True(response.IsSuccessStatusCode, $"{method} {path}: {(int)response.StatusCode} {text}");
            return string.IsNullOrEmpty(text) || !text.TrimStart().StartsWith("{") ? null : JToken.Parse(text);
        }

        /// <summary>
        /// The tenant's apps as its REST API lists them, all pages.
        /// </summary>
        public List<JToken> Apps()
        {
            var apps = new List<JToken>();
            for (int next = 0; ; next += 100)
            {
                JToken page = Rest(HttpMethod.Get, $"/api/v1/apps?limit=100&next={next}");
                apps.AddRange(page["data"]);
                if (page["links"]?["next"] == null)
                {
                    return apps;
                }
            }
        }

        public JToken App(string name)
        {
            return Apps().Single(x => (string)x["attributes"]["name"] == name)["attributes"];
        }

        public string UserId(string email)
        {
            return (string)Rest(HttpMethod.Get, "/api/v1/users?limit=100")["data"].Single(x => (string)x["email"] == email)["id"];
        }

        public void Dispose()
        {
            Server.Dispose();
        }
    }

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
                    app.SetScript("LOAD 1 as X AutoGenerate 1; // " + name);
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
            Assert.Equal(new[] { "Finance", "Finance", "" }, apps.Select(x => x.Stream));
            Assert.All(apps, x => Assert.Equal("alice@example.com", x.Owner.name));

            var inSpace = Job<List<IAppInfo>>((cmdlet, config, actions) => actions.ShowApps(cmdlet.RootDir, new[] { "Name=List*,Stream=Finance,Owner=alice*" }));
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
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(_host.Work, "Prep A-prj/LibraryContent/_self/appcontent/pic.png")));
            Assert.Contains("// Prep B", File.ReadAllText(Path.Combine(_host.Work, "Prep B-prj/Script.qvs")));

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
            Assert.Equal(new[] { bob, bob }, new[] { a, newB }.Select(x => (string)_tenant.Rest(HttpMethod.Get, "/api/v1/apps/" + x)["attributes"]["ownerId"]));
        }

        [Fact]
        public void BuildWritesTheAppHashIntoTheLogoFilesAndBuildDiffsBuildOnlyWhatChanged()
        {
            string id = MakeApp("Diff A");
            Prepare("Name=Diff A");
            Git("init -q");
            Git("add -A");
            Git("commit -qm prepared");
            string commit = File.ReadAllText(Path.Combine(_host.Work, ".git", File.ReadAllText(Path.Combine(_host.Work, ".git/HEAD")).Substring(5).Trim())).Trim();

            Assert.Equal("Done", Build("Name=Diff A").Single().Status);
            string hash = Job<string>((cmdlet, config, actions) => new QlikSaasHelper(config, cmdlet.Logger, cmdlet).GetAppHashFromQlik(id));
            Assert.Equal(commit, (string)JObject.Parse(hash)["Hash"]);
            byte[] logo = Fetch($"/api/v1/apps/{id}/media/files/LOGO0.jpg");
            Assert.Contains(commit, Encoding.ASCII.GetString(logo));

            SetScript(id, "changed on the tenant");
            Assert.Equal("Done", Build("Name=Diff A", useBuildDiffs: true).Single().Status);
            Assert.Equal("changed on the tenant", Script(id));

            File.WriteAllText(Path.Combine(_host.Work, "Diff A-prj/Script.qvs"), "LOAD 3 as Z AutoGenerate 1;");
            Assert.Equal("Done", Build("Name=Diff A", useBuildDiffs: true).Single().Status);
            Assert.Equal("LOAD 3 as Z AutoGenerate 1;", Script(id));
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
    }
}
