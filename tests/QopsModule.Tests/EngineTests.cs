/*
 * Runs the QlikSense actions' build and read steps against an engine that ServerHost starts on
 * port 4747, through InvokeEngineJobCmdlet. Each test puts a delegate in the static Job and runs
 * Invoke-EngineJob in a ModuleHost; the cmdlet hands Job the actions and a direct-connection
 * location. BuildAndRead creates the app Sales and applies each given QSApp in turn (script,
 * variables, sheets, save). It then reopens the app and reads script, variables and sheets back
 * for the tests to compare, alongside warnings in the output.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Management.Automation;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Qlik.Engine;
using QopsModule.Dtos.QlikSense;
using Xunit;

namespace QopsModule.Tests
{
    /// <summary>
    /// Makes the calls an app cmdlet makes after its licence check: the actions for the on-premise
    /// mode and the engine connection of the certificate login, then runs the test's job on them.
    /// </summary>
    [Cmdlet(VerbsLifecycle.Invoke, "EngineJob")]
    public class InvokeEngineJobCmdlet : QopsCmdlet
    {
        /// <summary>
        /// Static, so the test assigns it right before the Run that reads it.
        /// </summary>
        internal static Action<QlikSenseActions, ILocation> Job;

        [Parameter]
        public string Url;

        protected override void ProcessRecord()
        {
            // SenseUser is split on the backslash into the directory TESTDIR and the user tester
            // for the direct connection, which gets an empty certificate collection.
            var config = new QopsConfig { Mode = QopsMode.QlikSense, SenseUser = "TESTDIR\\tester" };
            config.SenseUrl = Url;
            var actions = (QlikSenseActions)QlikActionsFactory.Create(config.Mode, config, this, Logger);
            string[] credentials = config.SenseUser.Split('\\');
            using ILocation location = Location.FromUri(config.SenseUrl);
            location.AsDirectConnection(credentials[0], credentials[1], new X509Certificate2Collection(), false);
            Job(actions, location);
        }
    }

    public class EngineTests
    {
        private static ExpandoObject Json(string json)
        {
            // ExpandoObjectConverter turns nested JSON objects into ExpandoObjects, the form given
            // to the sheet, widget and bookmark Properties here.
            return JsonConvert.DeserializeObject<ExpandoObject>(json, new ExpandoObjectConverter());
        }

        /// <summary>
        /// Builds one app the way BuildDocuments writes it, once per stored app given, then reads
        /// it back on a new open the way PrepareDocuments does.
        /// </summary>
        private static (string Script, List<QSVariable> Variables, List<QSSheetAndWidgets> Sheets, string Output) BuildAndRead(params QSApp[] builds)
        {
            // Each call starts its own server and disposes it on return, so builds from one test
            // do not reach another.
            using var server = new ServerHost(4747);
            using var host = new ModuleHost(typeof(InvokeEngineJobCmdlet));
            (string, List<QSVariable>, List<QSSheetAndWidgets>, string) read = default;
            InvokeEngineJobCmdlet.Job = (actions, location) =>
            {
                IAppIdentifier identifier = QlikSenseActions.CreateAppWithRetries("Sales", location);
                foreach (QSApp qsApp in builds)
                {
                    // A rebuild of the app works in place, as BuildDocuments does for an app it found.
                    bool inplace = qsApp != builds[0];
                    using IApp app = location.App(location.AppWithId(identifier.AppId));
                    // Order per stored app: script, variables, sheets, then SaveApp, with the same
                    // inplace flag passed to the script and the save.
                    actions.SetAppScript(app, qsApp, inplace);
                    actions.SetAppVariables(app, qsApp);
                    actions.SetAppSheets(app, qsApp.SheetAndWidgets, false, host.Work);
                    actions.SaveApp(app, inplace);
                }

                using (IApp app = location.App(location.AppWithId(identifier.AppId)))
                {
                    // A new handle opened after the saves, so what is read comes back from the
                    // saved app. The last slot stays null here and is filled with the host output
                    // after Run.
                    read = (app.GetScript(), QSVariable.GetQSVariablesFromApp(app, true).ToList(), actions.ExtractSheetsAndWidgets(app, true, false), null);
                }
            };
            host.Run($"Invoke-EngineJob -Url '{server.EngineUrl}'");
            read.Item4 = host.Output.ToString();
            return read;
        }

        private static QSApp NewApp(params QSVariable[] variables)
        {
            // Every collection starts empty; tests replace the ones they need.
            return new QSApp
            {
                Script = "LOAD 1 as X AutoGenerate 1;",
                Variables = variables,
                Selections = new List<OneAndOnlyOneSelections>(),
                Bookmarks = new List<QSBookmark>(),
                SheetAndWidgets = new List<QSSheetAndWidgets>()
            };
        }

        [Fact]
        public void BuildWritesScriptVariablesAndSheetsThatPrepareReadsBack()
        {
            QSApp qsApp = NewApp(new QSVariable { Name = "vTotal", Definition = "=Sum(X)", Description = "total" });
            qsApp.SheetAndWidgets = new List<QSSheetAndWidgets>
            {
                new QSSheetAndWidgets
                {
                    Sheet = new QSSheet("s1") { Title = "Overview" },
                    SheetProperties = new QsSheetProperties
                    {
                        Properties = Json("{\"qInfo\":{\"qId\":\"s1\",\"qType\":\"sheet\"},\"qMetaDef\":{\"title\":\"Overview\"},\"columns\":24,\"rows\":12}")
                    },
                    Widgets = new List<QSWidget>
                    {
                        new QSWidget
                        {
                            Id = "w1", Type = "barchart", Row = 2, Column = 3, Width = 12, Height = 6, ChildrenFull = new List<QSWidget>(),
                            Properties = Json("{\"qInfo\":{\"qId\":\"w1\",\"qType\":\"barchart\"},\"title\":\"Revenue\"}")
                        }
                    }
                }
            };

            var read = BuildAndRead(qsApp);

            // Sheets stays null when the job did not reach its end, and the output then shows why.
            Assert.True(read.Sheets != null, read.Output);
            Assert.Equal(qsApp.Script, read.Script);
            // Script variables present in the app are skipped; exactly one user variable must
            // remain.
            QSVariable variable = Assert.Single(read.Variables, x => !x.IsScript);
            Assert.Equal(("vTotal", "=Sum(X)", "total", false), (variable.Name, variable.Definition, variable.Description, variable.IsScript));
            QSSheetAndWidgets sheet = Assert.Single(read.Sheets);
            Assert.Equal(("s1", "Overview"), (sheet.Sheet.Id, sheet.Sheet.Title));
            QSWidget widget = Assert.Single(sheet.Widgets);
            Assert.Equal(("w1", "barchart", "Revenue", 2, 3, 12, 6), (widget.Id, widget.Type, widget.Title, widget.Row, widget.Column, widget.Width, widget.Height));
        }

        /// <summary>
        /// Region gets a selected value and the OneAndOnlyOne flag before SetAppBookmarks stores
        /// b1, whose selection is on field X. Afterwards the bookmark must exist and Region must
        /// carry the flag again.
        /// </summary>
        [Fact]
        public void BuildRestoresABookmarkAndGivesTheOneAndOnlyOneFieldItsFlagBack()
        {
            using var server = new ServerHost(4747);
            using var host = new ModuleHost(typeof(InvokeEngineJobCmdlet));
            (bool Flag, bool Bookmarked)? read = null;
            QSApp qsApp = NewApp();
            qsApp.Bookmarks = new List<QSBookmark>
            {
                new QSBookmark
                {
                    Id = "b1", Name = "North view",
                    Properties = Json("{\"qInfo\":{\"qId\":\"b1\",\"qType\":\"bookmark\"},\"qMetaDef\":{\"title\":\"North view\"}}"),
                    Selections = new[] { new BookmarkSelections("X", new[] { new QOpsFieldValue { Text = "1" } }, false) }
                }
            };
            InvokeEngineJobCmdlet.Job = (actions, location) =>
            {
                IAppIdentifier identifier = QlikSenseActions.CreateAppWithRetries("Sales", location);
                using IApp app = location.App(location.AppWithId(identifier.AppId));
                // The field Region has a value selected and the one-and-only-one flag.
                Field region = app.GetField("Region");
                region.Select("North", true, 0);
                NxFieldProperties properties = region.GetNxProperties();
                properties.OneAndOnlyOne = true;
                region.SetNxProperties(properties);

                actions.SetAppBookmarks(app, qsApp, true);

                read = (app.GetField("Region").GetNxProperties().OneAndOnlyOne, app.GetAllInfos().Any(x => x.Type == "bookmark" && x.Id == "b1"));
            };
            host.Run($"Invoke-EngineJob -Url '{server.EngineUrl}'");

            Assert.True(read?.Bookmarked == true, host.Output.ToString());
            Assert.True(read.Value.Flag);
        }

        /// <summary>
        /// The second vA is reported and skipped, so vA keeps definition 1, and vB is still created
        /// after it.
        /// </summary>
        [Fact]
        public void DuplicateVariableIsReportedAndSkippedWhileTheRestAreCreated()
        {
            var read = BuildAndRead(NewApp(
                new QSVariable { Name = "vA", Definition = "1" },
                new QSVariable { Name = "vA", Definition = "2" },
                new QSVariable { Name = "vB", Definition = "3" }));

            Assert.True(read.Variables != null, read.Output);
            Assert.Contains("Warning: variable with name vA already exists.", read.Output);
            Assert.Equal(new[] { ("vA", "1"), ("vB", "3") }, read.Variables.Where(x => !x.IsScript).Select(x => (x.Name, x.Definition)));
        }

        /// <summary>
        /// The first build creates vOld; the in-place second build stores only the script variable
        /// ThousandSep. vOld is gone afterwards, ThousandSep is reported as already existing, and
        /// only the script variables DecimalSep and ThousandSep remain.
        /// </summary>
        [Fact]
        public void InplaceRebuildDeletesUnstoredVariablesAndLeavesScriptVariablesAlone()
        {
            var read = BuildAndRead(
                NewApp(new QSVariable { Name = "vOld", Definition = "1" }),
                NewApp(new QSVariable { Name = "ThousandSep", Definition = "x", IsScript = true }));

            Assert.True(read.Variables != null, read.Output);
            Assert.Contains("Warning: script variable with name ThousandSep already exists.", read.Output);
            Assert.Equal(new[] { ("DecimalSep", true), ("ThousandSep", true) }, read.Variables.Select(x => (x.Name, x.IsScript)).OrderBy(x => x.Name));
        }
    }
}
