/*
 * Drives the git job cmdlets end to end against the server that ServerHost runs and against bare
 * repositories made on disk. GitServerFixture starts that server once for the whole test class and
 * configures the module host for certificate login. It also offers helpers that make apps through
 * a job, read app state straight from the server's data folder, and seed a remote with prepared
 * apps. All tests share one server, so each uses its own app name prefix to keep its filters away
 * from apps the other tests made.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Qlik.Engine;
using QopsModule.Helpers;
using QopsModule.Helpers.Serialization;
using Xunit;

namespace QopsModule.Tests
{
    /// <summary>
    /// The stand-in server on the fixed on-premise ports and a module host configured for it, with
    /// the git job cmdlets behind their licence check.
    /// </summary>
    public sealed class GitServerFixture : IDisposable
    {
        public ServerHost Server { get; }
        public ModuleHost Host { get; }

        public GitServerFixture()
        {
            // The repository and proxy ports are passed to the server, and the same password later
            // unlocks the client.pfx certificate from its data folder.
            Server = new ServerHost(4747, $"--repository-port 4242 --proxy-port 4243 --client-password {SenseFixture.Password}");
            Host = new ModuleHost(typeof(InvokeSenseJobCmdlet), typeof(InvokeCommitJobCmdlet), typeof(InvokePullJobCmdlet), typeof(InvokeReleaseJobCmdlet));
            string certificate = Path.Combine(Server.DataFolder, "client.pfx");
            // Runs once per fixture, so every test of the class works with this certificate login.
            Host.Run($"QOps-SetConfig -Mode QlikSense -SenseAuthMode Certificate -SenseURL https://localhost -SenseUser 'TESTDIR\\tester' -SenseCertificate '{certificate}' -SenseCertificatePasswordValue (ConvertTo-SecureString '{SenseFixture.Password}' -AsPlainText -Force)");
        }

        /// <summary>
        /// Runs the script in the folder; returns what the cmdlets wrote to the console.
        /// </summary>
        public string Run(string folder, string script)
        {
            // The host's output writer keeps growing across runs; clearing it first makes the
            // returned text only this script's output.
            Host.Output.GetStringBuilder().Clear();
            Host.Run($"Set-Location '{folder}'; {script}");
            return Host.Output.ToString();
        }

        /// <summary>
        /// Runs a job with the configured actions and a connected repository helper, in the folder.
        /// </summary>
        public void Job(string folder, Action<QlikSenseActions, QrsHelper, InvokeSenseJobCmdlet> job)
        {
            // Job is a static hook, so it keeps the last delegate set here until the next call
            // replaces it. Invoke-SenseJob then runs it with the cmdlet and its loaded config.
            InvokeSenseJobCmdlet.Job = (cmdlet, config) =>
            {
                // The factory gets the configured mode, which is QlikSense here, so the cast to
                // QlikSenseActions holds.
                var actions = (QlikSenseActions)QlikActionsFactory.Create(config.Mode, config, cmdlet, cmdlet.Logger);
                // The repository helper is disposed only when the delegate returns, after the
                // caller's action has run.
                using var qrs = new QrsHelper(cmdlet.Logger, new SerializationService(config));
                qrs.Connect(config, cmdlet);
                job(actions, qrs, cmdlet);
            };
            Run(folder, "Invoke-SenseJob");
        }

        /// <summary>
        /// Makes the apps on the server, each with its own script.
        /// </summary>
        public void MakeApps(params string[] names)
        {
            // Runs in the host's work folder. Each app's script loads its own name, which the
            // tests later compare with the script read back.
            Job(Host.Work, (actions, qrs, cmdlet) =>
            {
                using ILocation location = actions.ConnectProtected();
                foreach (string name in names)
                {
                    string id = QlikSenseActions.CreateAppWithRetries(name, location).AppId;
                    using IApp app = location.App(id);
                    app.SetScript($"LOAD '{name}' as Name AutoGenerate 1;");
                    app.DoSave();
                }
            });
        }

        /// <summary>
        /// The server's apps of that name: (id, published, stream name) each.
        /// </summary>
        public (string Id, bool Published, string Stream)[] Apps(string name)
        {
            // Reads the server's app files directly. Published is true only when the JSON field is
            // literally true, and Stream is null for apps without a stream object.
            return Directory.GetFiles(Path.Combine(Server.DataFolder, "apps"), "*.json")
                .Select(x => JObject.Parse(File.ReadAllText(x)))
                .Where(x => (string)x["name"] == name)
                .Select(x => ((string)x["id"], x["published"]?.Value<bool>() == true, (x["stream"] as JObject)?["name"]?.ToString()))
                .ToArray();
        }

        /// <summary>
        /// The script of the server's app.
        /// </summary>
        public string Script(string id)
        {
            return (string)JObject.Parse(File.ReadAllText(Path.Combine(Server.DataFolder, "apps", id + ".json")))["script"];
        }

        /// <summary>
        /// Prepares the server's apps that match the filter into a new folder, pushes it to a new
        /// bare repository as the branch, and removes those apps from the server.
        /// </summary>
        public string RemoteWithPreparedApps(string name, string filter, string branch, Func<string, string> changeAppYaml = null)
        {
            // The name keeps these folders apart from those of other calls; for example, pull
            // gives pull-seed and pull.git under the host's home.
            string seed = Directory.CreateDirectory(Path.Combine(Host.Home, name + "-seed")).FullName;
            string remote = Path.Combine(Host.Home, name + ".git");
            GitTests.Git(Host.Home, $"init -q --bare \"{remote}\"");
            GitTests.Git(seed, $"init -q -b {branch}");
            Job(seed, (actions, qrs, cmdlet) =>
            {
                // The job is started in the seed folder. The App.yaml search below relies on the
                // prepared app folders landing there.
                var prepared = actions.PrepareDocuments(false, cmdlet.RootDir, false, new string[0], false,
                    QopsCmdlet.SplitBySemicolon(filter), false, false, false, false, "").ToList();
                foreach (var app in prepared)
                {
                    // With the prepared apps gone from the server, a later pull or release can
                    // only bring them back by building them from the repository.
                    qrs.RemoveApp(app.Id);
                }
            });
            foreach (string yaml in Directory.GetFiles(seed, "App.yaml", SearchOption.AllDirectories))
            {
                // With no change function, each App.yaml is written back unchanged.
                File.WriteAllText(yaml, (changeAppYaml ?? (x => x))(File.ReadAllText(yaml)));
            }
            GitTests.Git(seed, "add .");
            GitTests.Git(seed, "commit -q -m prepared");
            GitTests.Git(seed, $"push -q \"{remote}\" {branch}");
            return remote;
        }

        public void Dispose()
        {
            // The host goes first, while the server it talked to is still up.
            Host.Dispose();
            Server.Dispose();
        }
    }

    /// <summary>
    /// Commit with Prepare, Pull with Build and Release with its pull, against the stand-in server
    /// and a bare repository on disk.
    /// </summary>
    public class GitServerTests : IClassFixture<GitServerFixture>
    {
        private readonly GitServerFixture _fixture;

        public GitServerTests(GitServerFixture fixture)
        {
            _fixture = fixture;
        }

        private string NewFolder(string name)
        {
            return Directory.CreateDirectory(Path.Combine(_fixture.Host.Home, name)).FullName;
        }

        [Fact]
        public void CommitPreparesTheMatchedAppsAndCommitsThemOnTheBranch()
        {
            // Other App does not match Name=Commit*, so it must stay out of the commit.
            _fixture.MakeApps("Commit Sales", "Commit Budget", "Other App");
            string folder = NewFolder("commit");

            // The output becomes the message of the first assertion, so a failing job shows what
            // it wrote.
            string output = _fixture.Run(folder, "Invoke-CommitJob 'Name=Commit*' -Branch main -Message 'prepared apps'");

            Assert.True(Directory.Exists(Path.Combine(folder, ".git")), output);
            Assert.Equal("prepared apps", GitTests.Git(folder, "log -1 --format=%s main"));
            string[] committed = GitTests.Git(folder, "ls-tree -r --name-only main").Split('\n');
            // Each prepared app sits in a folder named after the app with -prj appended.
            Assert.Contains("Commit Sales-prj/Script.qvs", committed);
            Assert.Contains("Commit Budget-prj/App.yaml", committed);
            Assert.DoesNotContain(committed, x => x.StartsWith("Other App"));
            Assert.Equal("LOAD 'Commit Sales' as Name AutoGenerate 1;", GitTests.Git(folder, "show \"main:Commit Sales-prj/Script.qvs\""));
        }

        [Fact]
        public void PullBuildsThePulledAppsOnTheServer()
        {
            _fixture.MakeApps("Pull Sales", "Pull Budget");
            string remote = _fixture.RemoteWithPreparedApps("pull", "Name=Pull*", "release");
            // Confirms the seeding removed the app, so finding it after the pull proves the pull
            // built it.
            Assert.Empty(_fixture.Apps("Pull Sales"));
            string folder = NewFolder("pull");

            string output = _fixture.Run(folder, $"Invoke-PullJob -LocalBranch qa -RemoteBranch release -URL '{remote}'");

            Assert.True(File.Exists(Path.Combine(folder, "Pull Sales-prj", "App.yaml")), output);
            Assert.Equal("qa", GitTests.Git(folder, "branch --show-current"));
            // Single also proves the build made exactly one app of each name.
            var sales = Assert.Single(_fixture.Apps("Pull Sales"));
            var budget = Assert.Single(_fixture.Apps("Pull Budget"));
            Assert.Equal("LOAD 'Pull Sales' as Name AutoGenerate 1;", _fixture.Script(sales.Id));
            Assert.Equal("LOAD 'Pull Budget' as Name AutoGenerate 1;", _fixture.Script(budget.Id));
        }

        [Fact]
        public void ReleasePullsTheBranchThenBuildsAndPublishesItsApps()
        {
            _fixture.MakeApps("Rel Sales", "Rel Budget");
            // Adds a Stream line before QOpsVersion in each App.yaml, naming the stream the
            // release must publish into.
            string remote = _fixture.RemoteWithPreparedApps("release", "Name=Rel*", "release",
                yaml => yaml.Replace("QOpsVersion:", "Stream: Git Stream\nQOpsVersion:"));
            string folder = NewFolder("release");

            string output = _fixture.Run(folder, $"Invoke-ReleaseJob -LocalBranch prod -RemoteBranch release -URL '{remote}'");

            Assert.True(File.Exists(Path.Combine(folder, "Rel Budget-prj", "App.yaml")), output);
            // The local prod branch must point at the same commit as the remote's release branch.
            Assert.Equal(GitTests.Git(remote, "rev-parse release"), GitTests.Git(folder, "rev-parse prod"));
            Assert.Contains(_fixture.Apps("Rel Sales"), x => x.Published && x.Stream == "Git Stream");
            Assert.Contains(_fixture.Apps("Rel Budget"), x => x.Published && x.Stream == "Git Stream");
        }
    }
}
