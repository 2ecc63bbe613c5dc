/*
 * Five test cmdlets each repeat what a QOps desktop cmdlet does after its licence check: read the
 * config, build the actions for the configured mode, and run one action. This lets DesktopTests
 * drive listing, reload, the management-service runner, release and prepare/build without a serial
 * number. The tests register these cmdlets in a ModuleHost whose repository Desktop has switched
 * to QlikView mode and filled with files whose content is their own relative path. A
 * ManagementServer fixture shared by the class starts a ServerHost with its management service on
 * a free port. Reload and runner tests call its Url, drop documents into its userdocuments folder,
 * and read its qms.json back through State.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Text.Json.Nodes;
using QMS;
using QmsApi;
using QopsModule.Helpers;
using Xunit;

namespace QopsModule.Tests
{
    /// <summary>
    /// Makes the calls QOps-Apps makes after its licence check.
    /// </summary>
    [Cmdlet(VerbsLifecycle.Invoke, "DesktopApps")]
    public class InvokeDesktopAppsCmdlet : FilteredQopsCmdlet
    {
        /// <summary>
        /// A filter bound by the caller (positionally in the tests) wins; otherwise the config
        /// filter is used, and the empty default lists every document. The actions' result is cast
        /// to ViewAppInfo, sorted with an empty sort key, and written enumerated, so each app
        /// becomes its own pipeline object; the tests see it ordered by name.
        /// </summary>
        protected override void ProcessRecord()
        {
            var localConfig = Configurator.GetConfigOrConfigure(false);
            Filter ??= localConfig.Filter;
            var actions = QlikActionsFactory.Create(localConfig.Mode, localConfig, this, Logger);
            var apps = actions.ShowApps(RootDir, SplitBySemicolon(Filter));
            WriteObject(ViewAppInfo.Sort(apps.Select(x => (ViewAppInfo)x), ""), true);
        }
    }

    /// <summary>
    /// Makes the calls QOps-Reload makes after its licence check (no -Status, no -Detached).
    /// </summary>
    [Cmdlet(VerbsLifecycle.Invoke, "DesktopReload")]
    public class InvokeDesktopReloadCmdlet : FilteredQopsCmdlet
    {
        [Parameter]
        public string ServiceUrl;

        [Parameter]
        public SwitchParameter Wait;

        [Parameter]
        public int ShowLogs;

        /// <summary>
        /// Unlike Apps, no config filter is used as a fallback: Filter goes to Reload as given,
        /// with the config placeholders converted. ShowLogs serves as both the switch (non-zero
        /// turns logs on) and the tail length, so -ShowLogs 10 asks for the last 10 lines.
        /// Exceptions, such as a refused connection, are logged instead of thrown, so the tests
        /// read them from the output.
        /// </summary>
        protected override void ProcessRecord()
        {
            var localConfig = Configurator.GetConfigOrConfigure(false);
            var actions = QlikActionsFactory.Create(localConfig.Mode, localConfig, this, Logger);
            try
            {
                var apps = actions.Reload(RootDir, Filter, ServiceUrl: ServiceUrl, detached: false,
                    placeholders: ConvertHashtable(localConfig.Placeholders, null), wait: Wait,
                    showLogs: ShowLogs != 0, tail: ShowLogs, sortFilters: "");
                WriteObject(apps);
            }
            catch (Exception e)
            {
                Logger.LogException(e);
            }
        }
    }

    /// <summary>
    /// Makes the calls QOps-StartQmcRunner makes after its licence check.
    /// </summary>
    [Cmdlet(VerbsLifecycle.Invoke, "DesktopQmcRunner")]
    public class InvokeDesktopQmcRunnerCmdlet : QopsCmdlet
    {
        [Parameter]
        [Alias("Host")]
        public string ServiceHost = "http://localhost:4799/QMS/Service";

        /// <summary>
        /// Gets a time-limited key from the management service and installs it with SetServiceKey
        /// before GetServicesAsync is called. It then logs the key and the ID of the first
        /// QlikViewServer service, or an empty ID when the list is empty.
        /// </summary>
        protected override void ProcessRecord()
        {
            Configurator.GetConfigOrConfigure(false);
            try
            {
                var client = QMSHelper.GetClient(this.ServiceHost);
                var key = client.GetTimeLimitedServiceKeyAsync().Result;
                Logger.LogInformation($"ServiceKey: {key}");
                client.SetServiceKey(key);
                var qvservice = client.GetServicesAsync(ServiceTypes.QlikViewServer).Result.FirstOrDefault();
                Logger.LogInformation($"QvsID: {qvservice?.ID}");
            }
            catch (Exception e)
            {
                Logger.LogException(e);
            }
        }
    }

    /// <summary>
    /// Makes the calls QOps-Release makes after its licence check (no pull).
    /// </summary>
    [Cmdlet(VerbsLifecycle.Invoke, "DesktopRelease")]
    public class InvokeDesktopReleaseCmdlet : FilteredQopsCmdlet
    {
        [Parameter]
        public string FinalPath;

        /// <summary>
        /// The filter falls back to the config one and is split on ';', as are the config's Reduce
        /// and Ignore lists. Release then runs with nopull set and no reload.
        /// </summary>
        protected override void ProcessRecord()
        {
            var localConfig = Configurator.GetConfigOrConfigure(false);
            var actions = QlikActionsFactory.Create(localConfig.Mode, localConfig, this, Logger);
            Filter ??= localConfig.Filter;
            // Strips double quotes, so a path that arrives with quote characters inside the string
            // still names the folder.
            FinalPath = FinalPath?.Replace("\"", "");
            var res = actions.Release(allSheets: false, allPublishedSheets: false, reload: false,
                RootDir: RootDir, null, Filter.Split(';'), skipCustomProperties: false,
                ReduceList: localConfig.Reduce.Split(';'), localConfig.Ignore.Split(';'), null, null, FinalPath,
                placeholders: ConvertHashtable(localConfig.Placeholders, null), nopull: true,
                inplace: false, removeArtefacts: false, sortFilter: "");
            WriteObject(res);
        }
    }

    /// <summary>
    /// Makes the calls QOps-Prepare or, with -Build, QOps-Build makes after its licence check.
    /// </summary>
    [Cmdlet(VerbsLifecycle.Invoke, "DesktopPrepareOrBuild")]
    public class InvokeDesktopPrepareOrBuildCmdlet : FilteredQopsCmdlet
    {
        [Parameter]
        public SwitchParameter Build;

        /// <summary>
        /// -Build calls BuildDocuments with all sheets and all published sheets and no reload;
        /// without it, PrepareDocuments runs. Both get the same semicolon-split filters and reduce
        /// list. Errors go to ShowError, which is how the "Value cannot be null" of a desktop
        /// program that cannot start reaches the output.
        /// </summary>
        protected override void ProcessRecord()
        {
            var localConfig = Configurator.GetConfigOrConfigure(false);
            var actions = QlikActionsFactory.Create(localConfig.Mode, localConfig, this, Logger);
            Filter ??= localConfig.Filter;
            var reduces = SplitBySemicolon(localConfig.Reduce);
            var filters = SplitBySemicolon(Filter);
            try
            {
                WriteObject(Build
                    ? actions.BuildDocuments(allSheets: true, allPublishedSheets: true, includeBookmarks: false, allBookmarks: false,
                        RootDir: RootDir, useLocalExtensions: false, ReduceList: reduces, reload: false, useBuildDiffs: false,
                        Filter: filters, skipCustomProperties: false, placeholders: ConvertHashtable(localConfig.Placeholders, null),
                        inplace: false, sortFilters: "", ownerToSet: null)
                    : actions.PrepareDocuments(false, RootDir, false, reduces, allBookmarks: false, filters, allSheets: false,
                        allVariables: false, noData: false, skipCustomProperties: false, sortFilters: ""));
            }
            catch (Exception e)
            {
                ShowError(e);
            }
        }
    }

    /// <summary>
    /// The stand-in server of the desktop tests, with the management service on a free port.
    /// </summary>
    public sealed class ManagementServer : IDisposable
    {
        /// <summary>
        /// Property initializers run before the constructor body, so Port is already chosen when
        /// the constructor passes it to ServerHost, and Url uses the same value.
        /// </summary>
        public int Port { get; } = ServerHost.FreePort();
        public ServerHost Host { get; }
        public string Url => $"http://localhost:{Port}/QMS/Service";
        /// <summary>
        /// Creates userdocuments under the data folder on each read if needed and returns its full
        /// path, so tests can drop documents there without setup.
        /// </summary>
        public string Documents => Directory.CreateDirectory(Path.Combine(Host.DataFolder, "userdocuments")).FullName;

        public ManagementServer()
        {
            Host = new ServerHost(0, $"--management-port {Port}");
        }

        /// <summary>
        /// Parsed from qms.json on every read, so each access sees what the server last wrote
        /// rather than a cached copy.
        /// </summary>
        public JsonNode State => JsonNode.Parse(File.ReadAllText(Path.Combine(Host.DataFolder, "qms.json")));

        public void Dispose()
        {
            Host.Dispose();
        }
    }

    /// <summary>
    /// IClassFixture shares one ManagementServer across all tests here, so its Tasks list
    /// accumulates. Reload tests therefore filter tasks by start time or document name instead of
    /// expecting an empty list.
    /// </summary>
    public class DesktopTests : IClassFixture<ManagementServer>
    {
        /// <summary>
        /// Registered in every ModuleHost that Desktop creates, so the Invoke-Desktop* names can be
        /// run there.
        /// </summary>
        private static readonly Type[] Cmdlets =
        {
            typeof(InvokeDesktopAppsCmdlet), typeof(InvokeDesktopReloadCmdlet), typeof(InvokeDesktopQmcRunnerCmdlet),
            typeof(InvokeDesktopReleaseCmdlet), typeof(InvokeDesktopPrepareOrBuildCmdlet)
        };

        private readonly ManagementServer _server;

        public DesktopTests(ManagementServer server)
        {
            _server = server;
        }

        /// <summary>
        /// A module host whose repository is set to the desktop mode, with the given files in it.
        /// </summary>
        private static ModuleHost Desktop(params string[] files)
        {
            var host = new ModuleHost(Cmdlets);
            // Sets the mode before any file is laid down, so every cmdlet run afterwards picks the
            // desktop actions.
            host.Run("QOps-SetConfig -Mode QlikView");
            foreach (string file in files)
            {
                string path = Path.Combine(host.Work, file);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Each file's content is its own relative path, which lets the release test
                // identify a copied file by its text.
                File.WriteAllText(path, file);
            }

            return host;
        }

        /// <summary>
        /// Unwraps each PSObject to the ViewAppInfo the Apps cmdlet wrote.
        /// </summary>
        private static string[] Names(System.Collections.ObjectModel.Collection<PSObject> apps)
        {
            return apps.Select(x => ((ViewAppInfo)x.BaseObject).Name).ToArray();
        }

        /// <summary>
        /// Patterns match document names, not folders. 'Transformer *.qvw' also finds the file
        /// under Reports, 'Name=sales*' matches Sales regardless of case, and 'Reports*' matches
        /// nothing because Reports is only a folder. Only the .qvw files are listed, not the xml or
        /// the -prj text file.
        /// </summary>
        [Fact]
        public void AppsListsTheDocumentsWhoseFileNameTheFilterMatches()
        {
            using var host = Desktop("Transformer First.qvw", "Reports/Transformer Second.qvw", "Sales.qvw", "Sales_variables/Sales_vX.xml", "Budget-prj/LoadScript.txt");

            // The filter SetConfig writes by default ("") lists every document.
            Assert.Equal(new[] { "Sales", "Transformer First", "Transformer Second" }, Names(host.Run("Invoke-DesktopApps")));
            var apps = host.Run("Invoke-DesktopApps 'Transformer *.qvw'");
            Assert.Equal(new[] { "Transformer First", "Transformer Second" }, Names(apps));
            // Path is the document's full path under Work, subfolder included.
            Assert.Equal(Path.Combine(host.Work, "Reports", "Transformer Second.qvw"), ((ViewAppInfo)apps[1].BaseObject).Path);
            Assert.Equal(new[] { "Sales" }, Names(host.Run("Invoke-DesktopApps 'Name=sales*'")));
            Assert.Empty(Names(host.Run("Invoke-DesktopApps 'Reports*'")));
        }

        /// <summary>
        /// Three documents in the server folder get an old write time. The filter
        /// 'Sales.qvw;Budget*' names two of them, and after the waited reload those two have a
        /// newer write time and a Completed task in the server state, while Other.qvw keeps its old
        /// time.
        /// </summary>
        [Fact]
        public void ReloadRunsTheTaskOfEachMatchedDocumentToItsEndAndTheDocumentTimeChanges()
        {
            DateTime old = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            foreach (string document in new[] { "Sales.qvw", "Finance/Budget.qvw", "Finance/Other.qvw" })
            {
                string path = Path.Combine(_server.Documents, document);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, document);
                File.SetLastWriteTimeUtc(path, old);
            }

            using var host = Desktop();
            // One second earlier, so a write time or task start stamped within the same second
            // still counts as after.
            DateTime started = DateTime.UtcNow.AddSeconds(-1);
            host.Run($"Invoke-DesktopReload 'Sales.qvw;Budget*' -ServiceUrl '{_server.Url}' -Wait -ShowLogs 10");

            string output = host.Output.ToString();
            Assert.Contains("Sales.qvw: Completed", output);
            Assert.Contains("Budget.qvw: Completed", output);
            Assert.Contains("Checking the task...", output);
            Assert.True(File.GetLastWriteTimeUtc(Path.Combine(_server.Documents, "Sales.qvw")) > started, output);
            Assert.True(File.GetLastWriteTimeUtc(Path.Combine(_server.Documents, "Finance/Budget.qvw")) > started, output);
            Assert.Equal(old, File.GetLastWriteTimeUtc(Path.Combine(_server.Documents, "Finance/Other.qvw")));
            // Tasks from earlier tests stay in the shared state, so only those started after this
            // run are compared.
            var tasks = _server.State["Tasks"].AsArray().Where(x => (DateTime)x["Started"] > started).ToList();
            Assert.Equal(new[] { ("Finance/Budget.qvw", "Completed"), ("Sales.qvw", "Completed") },
                tasks.Select(x => ((string)x["Document"], (string)x["Status"])).OrderBy(x => x.Item1));
        }

        [Fact]
        public void ReloadWithAFilterThatMatchesNothingRunsNoTaskAndADeadServiceUrlIsReported()
        {
            File.WriteAllText(Path.Combine(_server.Documents, "Kept.qvw"), "kept");
            using var host = Desktop();

            // 'Nothing*' matches no document, so no task is started and the task-checking message
            // never appears.
            host.Run($"Invoke-DesktopReload 'Nothing*' -ServiceUrl '{_server.Url}'");
            Assert.DoesNotContain(_server.State["Tasks"].AsArray(), x => (string)x["Document"] == "Kept.qvw");
            Assert.DoesNotContain("Checking the task...", host.Output.ToString());

            // A free port that nothing listens on: the refused connection is logged and no task
            // for Kept.qvw is recorded.
            host.Run($"Invoke-DesktopReload 'Kept.qvw' -ServiceUrl 'http://localhost:{ServerHost.FreePort()}/QMS/Service'");
            Assert.Contains("Connection refused", host.Output.ToString());
            Assert.DoesNotContain(_server.State["Tasks"].AsArray(), x => (string)x["Document"] == "Kept.qvw");
        }

        /// <summary>
        /// The key must be at least 20 non-space characters, and the logged ID must equal that of
        /// the QlikViewServer entry in the server state. The real QOps-StartQmcRunner is then run
        /// to show that -Host binds and that the cmdlet stops at its licence check.
        /// </summary>
        [Fact]
        public void StartQmcRunnerShowsTheKeyAndTheIdOfTheServer()
        {
            using var host = Desktop();
            host.Run($"Invoke-DesktopQmcRunner -Host '{_server.Url}'");

            string output = host.Output.ToString();
            string server = (string)_server.State["Services"].AsArray().Single(x => (string)x["Type"] == "QlikViewServer")["ID"];
            Assert.Matches("ServiceKey: \\S{20,}", output);
            Assert.Contains($"QvsID: {server}", output);

            // The real cmdlet takes -Host and goes on to its licence check.
            host.Run($"QOps-StartQmcRunner -Host '{_server.Url}'");
            output = host.Output.ToString();
            Assert.DoesNotContain("Cannot bind parameter", output);
            Assert.Contains("The serial number is not configured", output);
        }

        /// <summary>
        /// Only Sales.qvw matches the filter, yet both documents end up in final with their
        /// folders, and nothing else does: not the variables xml, not deploy.vbs, not the -prj
        /// LoadScript. Entries whose relative path starts with '.' are left out of the comparison.
        /// </summary>
        [Fact]
        public void ReleaseCopiesTheBuiltDocumentsIntoTheFinalPathWithTheirFolders()
        {
            using var host = Desktop("Sales.qvw", "Finance/Budget.qvw", "Sales_variables/Sales_vX.xml", "deploy.vbs", "Finance/Budget-prj/LoadScript.txt");
            string final = Path.Combine(host.Home, "final");

            // No -prj folder builds Sales.qvw, so the desktop program is not needed; Budget-prj stays out.
            host.Run($"Invoke-DesktopRelease -Filter 'Sales.qvw' -FinalPath '{final}'");

            string output = host.Output.ToString();
            Assert.Equal("Finance/Budget.qvw", File.ReadAllText(Path.Combine(final, "Finance", "Budget.qvw")));
            Assert.Equal("Sales.qvw", File.ReadAllText(Path.Combine(final, "Sales.qvw")));
            Assert.Equal(new[] { "Finance/Budget.qvw", "Sales.qvw" },
                Directory.GetFiles(final, "*", SearchOption.AllDirectories).Select(x => Path.GetRelativePath(final, x)).Where(x => !x.StartsWith(".")).OrderBy(x => x));
            Assert.Contains("Moving files:", output);
            Assert.DoesNotContain("LoadScript.txt", output);
        }

        /// <summary>
        /// Prepare with 'Budget*' reaches only Finance/Budget.qvw and fails where the desktop
        /// program must start. Build with 'Sales.qvw' finds Sales-prj and fails the same way. Build
        /// with 'Budget.qvw' has no -prj folder of its own, so it lists prj folders without
        /// Sales-prj and never needs the program.
        /// </summary>
        [Fact]
        public void PrepareAndBuildPickTheDocumentsTheFilterNamesAndThenNeedTheDesktopProgram()
        {
            using var host = Desktop("Sales.qvw", "Finance/Budget.qvw", "Sales-prj/QlikViewProject.xml");

            host.Run("Invoke-DesktopPrepareOrBuild 'Budget*'");
            string output = host.Output.ToString();
            Assert.Contains(Path.Combine(host.Work, "Finance", "Budget.qvw"), output);
            Assert.DoesNotContain(Path.Combine(host.Work, "Sales.qvw"), output);
            // No COM here: a matched document stops at the desktop program that cannot be started.
            Assert.Contains("Value cannot be null. (Parameter 'type')", output);

            // Clears the captured output so the next asserts see only the following run's text.
            host.Output.GetStringBuilder().Clear();
            host.Run("Invoke-DesktopPrepareOrBuild -Build 'Sales.qvw'");
            output = host.Output.ToString();
            Assert.Contains(Path.Combine(host.Work, "Sales-prj"), output);
            Assert.Contains("Value cannot be null. (Parameter 'type')", output);

            host.Output.GetStringBuilder().Clear();
            host.Run("Invoke-DesktopPrepareOrBuild -Build 'Budget.qvw'");
            output = host.Output.ToString();
            Assert.Contains("Found prj`s:", output);
            Assert.DoesNotContain("Sales-prj", output);
            Assert.DoesNotContain("Value cannot be null", output);
        }
    }
}
