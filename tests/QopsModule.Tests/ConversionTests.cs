/*
 * Runs the module's conversion, version and hook cmdlets through a ModuleHost, which gives each
 * test its own Home and Work folders and a Run method whose captured text ends up in Output. Most
 * tests start from JsonRepository, which writes a home profile naming Yaml and a repository
 * .qopsconfig naming Json. Files are laid down with Write, converted with QOps-ConvertToYaml or
 * QOps-ConvertToJson, and then checked on disk: which extension exists, what each file holds, and
 * what SerializationType the repository config names afterwards. The version and hook tests
 * instead watch the .noautoupdate file under Home and the files that hook scripts write into Work.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace QopsModule.Tests
{
    /// <summary>
    /// QOps-ConvertToJson, QOps-ConvertToYaml, QOps-Version and the hook scripts, run as a user
    /// runs them (none of them has a licence check).
    /// </summary>
    public class ConversionTests
    {
        /// <summary>
        /// Home profile shared by JsonRepository and the Yaml-app test. Each caller appends a
        /// SerializationType opposite to the one in the repository's own .qopsconfig, so the
        /// conversion tests pass only when the repository value decides which type the files are
        /// in.
        /// </summary>
        private const string Profile = "Profiles:\n- Profile:\n    Mode: QlikSense\n    SenseUrl: https://localhost:4747/\n  ProfileName: default\n";

        /// <summary>
        /// A repository in the layout that Prepare writes: one app folder and the server-wide
        /// tags, custom properties, reload tasks, data connections and extensions, all JSON.
        /// </summary>
        private static readonly Dictionary<string, string> Sample = new Dictionary<string, string>
        {
            ["Sales/App.json"] = "{'Description':'Sales figures','Id':'a1','Name':'Sales','Owner':{'name':'ann','userDirectory':'CORP'},'Properties':[],'Published':true,'QOpsVersion':'1.0.0','Stream':'Everyone'}",
            ["Sales/Variables/vYear.json"] = "{'Definition':'=Year(Today())','Description':'current year','IncludeInBookmark':false,'IsScript':false,'Name':'vYear','QOpsVersion':'1.0.0'}",
            ["Sales/Sheets/s1/sheet.json"] = "{'QOpsVersion':'1.0.0','Sheet':{'Approved':true,'Description':'Totals','Id':'s1','Published':true,'Title':'Overview'},'SheetProperties':{'Id':'s1','Properties':{'qInfo':{'qId':'s1','qType':'sheet'},'rank':2}}}",
            ["Sales/Sheets/s1/Widgets/w1/widget.json"] = "{'Children':[],'Column':0,'Height':6,'Id':'w1','Properties':{'qInfo':{'qId':'w1','qType':'kpi'},'title':'Total'},'QOpsVersion':'1.0.0','Row':0,'Title':'Total','Type':'kpi','Width':12}",
            ["Tags/Finance/Finance.json"] = "{'QOpsVersion':'1.0.0','name':'Finance'}",
            ["CustomProperties/Region/Region.json"] = "{'QOpsVersion':'1.0.0','choiceValues':['North','South'],'description':'sales region','name':'Region','objectTypes':['App'],'valueType':'Text'}",
            ["ReloadTasks/Nightly/Nightly.json"] = "{'Properties':[{'customProperties':[{'name':'Region','values':['North']}],'server':'localhost','tags':['Finance']}],'QOpsVersion':'1.0.0','app':{'id':'a1','name':'Sales'},'enabled':true,'isManuallyTriggered':false,'isPartialReload':false,'maxRetries':2,'name':'Nightly','schemaPath':'ReloadTask','taskSessionTimeout':1440,'taskType':0}",
            ["DataConnections/Db/Db.json"] = "{'Properties':[{'customProperties':[],'server':'localhost','tags':['Finance']}],'QOpsVersion':'1.0.0','architecture':'Undefined','connectionstring':'Provider=db;Host=h1','logOn':0,'name':'Db','schemaPath':'DataConnection','type':'OLEDB','username':'reader'}",
            ["Extensions/Chart.json"] = "{'Properties':[{'customProperties':[],'server':'localhost','tags':['Finance']}],'QOpsVersion':'1.0.0','name':'Chart','qopsExtensionType':'visualization'}",
        };

        /// <summary>
        /// A round trip over every Sample file. After QOps-ConvertToYaml each .json is gone and a
        /// .yaml sits in its place. After QOps-ConvertToJson each .yaml is gone and the JSON
        /// matches the original token for token.
        /// </summary>
        [Fact]
        public void ConvertToYamlAndBackKeepsTheRepositoryContent()
        {
            using var host = JsonRepository();
            foreach (var (path, json) in Sample)
            {
                // The Sample texts use single quotes, which Json.NET's parser accepts; ToString
                // writes them back as indented JSON with double quotes, so the files on disk
                // differ in form from the dictionary text.
                Write(host.Work, path, JToken.Parse(json).ToString());
            }
            // The script and the extension's .qext are not converted: the last asserts require
            // both unchanged character for character, the .qext even though it holds JSON.
            Write(host.Work, "Sales/Script.qvs", "LOAD 1 AS x AUTOGENERATE 1;");
            Write(host.Work, "Extensions/Chart/Chart.qext", "{\"name\": \"Chart\"}");

            host.Run("QOps-ConvertToYaml");

            foreach (var path in Sample.Keys)
            {
                // Each message carries the host output, so a conversion error shows up in the
                // failing assert.
                Assert.False(File.Exists(Path.Combine(host.Work, path)), path + "\n" + host.Output);
                Assert.True(File.Exists(Path.Combine(host.Work, Path.ChangeExtension(path, ".yaml"))), path + "\n" + host.Output);
            }
            // The connection string holds '=' and ';' and must appear as a plain unquoted scalar
            // in the YAML.
            Assert.Contains("connectionstring: Provider=db;Host=h1", File.ReadAllText(Path.Combine(host.Work, "DataConnections/Db/Db.yaml")));
            // Conversion also rewrites the repository .qopsconfig, so the next conversion sees
            // YAML as the current type.
            Assert.Contains("SerializationType: Yaml", File.ReadAllText(Path.Combine(host.Work, ".qopsconfig")));

            host.Run("QOps-ConvertToJson");

            foreach (var (path, json) in Sample)
            {
                Assert.False(File.Exists(Path.Combine(host.Work, Path.ChangeExtension(path, ".yaml"))), path);
                var converted = JToken.Parse(File.ReadAllText(Path.Combine(host.Work, path)));
                // DeepEquals compares parsed tokens, so whitespace and quote style don't matter
                // while values and nesting must match.
                Assert.True(JToken.DeepEquals(JToken.Parse(json), converted), path + "\n" + converted);
            }
            Assert.Equal("LOAD 1 AS x AUTOGENERATE 1;", File.ReadAllText(Path.Combine(host.Work, "Sales/Script.qvs")));
            Assert.Equal("{\"name\": \"Chart\"}", File.ReadAllText(Path.Combine(host.Work, "Extensions/Chart/Chart.qext")));
            Assert.Contains("SerializationType: Json", File.ReadAllText(Path.Combine(host.Work, ".qopsconfig")));
        }

        /// <summary>
        /// A hand-written App.local.json with only Id, Name and QOpsVersion, lacking the Owner and
        /// other App.json fields, must still convert. The check is that App.local.yaml exists and
        /// carries the local Id a2 rather than the app's a1.
        /// </summary>
        [Fact]
        public void ConvertToYamlReadsAnAppLocalFileWithoutOwner()
        {
            using var host = JsonRepository();
            Write(host.Work, "Sales/App.json", JToken.Parse(Sample["Sales/App.json"]).ToString());
            Write(host.Work, "Sales/Script.qvs", "LOAD 1 AS x AUTOGENERATE 1;");
            // A local file written by hand: it names the target app only.
            Write(host.Work, "Sales/App.local.json", "{\"Id\": \"a2\", \"Name\": \"Sales Test\", \"QOpsVersion\": \"1.0.0\"}");

            host.Run("QOps-ConvertToYaml");

            string local = Path.Combine(host.Work, "Sales/App.local.yaml");
            Assert.True(File.Exists(local), host.Output.ToString());
            Assert.Contains("Id: a2", File.ReadAllText(local));
        }

        /// <summary>
        /// The sheet rank 1.5 is converted both ways with the session culture set to de-DE, whose
        /// decimal separator is a comma. The YAML must still read 1.5, and the JSON read back must
        /// hold a Float equal to 1.5.
        /// </summary>
        [Fact]
        public void ConversionUnderADecimalCommaCultureKeepsFractionalNumbers()
        {
            using var host = JsonRepository();
            Write(host.Work, "Sales/App.json", JToken.Parse(Sample["Sales/App.json"]).ToString());
            Write(host.Work, "Sales/Script.qvs", "LOAD 1 AS x AUTOGENERATE 1;");
            // Swaps the integer rank 2 for 1.5 so there is a fractional number to format.
            Write(host.Work, "Sales/Sheets/s1/sheet.json", JToken.Parse(Sample["Sales/Sheets/s1/sheet.json"].Replace("'rank':2", "'rank':1.5")).ToString());
            // PowerShell wrapper: saves the culture, sets de-DE, runs the command put in place of
            // {0}, and restores the saved culture in finally, even when the command fails.
            const string German = "$c = [cultureinfo]::CurrentCulture; [cultureinfo]::CurrentCulture = 'de-DE'; try { {0} } finally { [cultureinfo]::CurrentCulture = $c }";

            host.Run(German.Replace("{0}", "QOps-ConvertToYaml"));
            // Read between the two runs because ConvertToJson removes the .yaml files.
            string yaml = File.ReadAllText(Path.Combine(host.Work, "Sales/Sheets/s1/sheet.yaml"));
            host.Run(German.Replace("{0}", "QOps-ConvertToJson"));

            Assert.Contains("rank: 1.5", yaml);
            JToken rank = JToken.Parse(File.ReadAllText(Path.Combine(host.Work, "Sales/Sheets/s1/sheet.json")))["SheetProperties"]["Properties"]["rank"];
            Assert.True(rank.Type == JTokenType.Float && (double)rank == 1.5, rank + "\n" + host.Output);
        }

        [Fact]
        public void ConvertToJsonKeepsTheSelectedValuesAndQuotedStringsOfAYamlApp()
        {
            // Here the home profile says Json and the repository says Yaml, the reverse of
            // JsonRepository, so the source type again has to come from the repository file.
            using var host = new ModuleHost();
            File.WriteAllText(Path.Combine(host.Home, "qopsconfig", ".qopsconfig"), Profile + "SerializationType: Json\n");
            File.WriteAllText(Path.Combine(host.Work, ".qopsconfig"), "SerializationType: Yaml\n");
            Write(host.Work, "Sales/App.yaml", "Id: a1\nName: Sales\nProperties: []\nQOpsVersion: 1.0.0\n");
            Write(host.Work, "Sales/Script.qvs", "LOAD 1 AS x AUTOGENERATE 1;");
            // Selected values as the field value converter writes them: their text.
            Write(host.Work, "Sales/Selections/selections.yaml", "- Field: Ratio\n  IsExpression: false\n  QOpsVersion: 1.0.0\n  Selected:\n  - 1,0\n");
            // A bookmark with its selected values as Prepare writes them.
            Write(host.Work, "Sales/Bookmarks/b1/bookmark.yaml", "Id: b1\nName: My view\nProperties:\n  qInfo:\n    qId: b1\n    qType: bookmark\nPublished: false\nQOpsVersion: 1.0.0\nSelections:\n- Field: Region\n  IsExpression: false\n  Selected:\n  - IsNumeric: false\n    Number: 0\n    Text: North\n");
            // Strings written quoted or as a literal block.
            Write(host.Work, "Sales/Sheets/s1/sheet.yaml", "QOpsVersion: 1.0.0\nSheet:\n  Id: s1\n  Published: true\nSheetProperties:\n  Id: s1\n  Properties:\n    footnote: |-\n      true\n    qInfo:\n      qId: s1\n      qType: sheet\n    title: '2024'\n");

            // Under a decimal-comma culture, where the text 1,0 reads as a number.
            host.Run("$c = [cultureinfo]::CurrentCulture; [cultureinfo]::CurrentCulture = 'de-DE'; try { QOps-ConvertToJson } finally { [cultureinfo]::CurrentCulture = $c }");

            string selections = Path.Combine(host.Work, "Sales/Selections/selections.json");
            Assert.True(File.Exists(selections), host.Output.ToString());
            // The bare scalar 1,0 must come back as an object whose Text is the string "1,0",
            // although under de-DE that text parses as the number 1.
            Assert.Equal("1,0", (string)JArray.Parse(File.ReadAllText(selections))[0]["Selected"][0]["Text"]);
            string bookmark = Path.Combine(host.Work, "Sales/Bookmarks/b1/bookmark.json");
            Assert.True(File.Exists(bookmark), host.Output.ToString());
            // The bookmark's value objects, already written as objects, keep their Text.
            Assert.Equal("North", (string)JToken.Parse(File.ReadAllText(bookmark))["Selections"][0]["Selected"][0]["Text"]);
            JToken properties = JToken.Parse(File.ReadAllText(Path.Combine(host.Work, "Sales/Sheets/s1/sheet.json")))["SheetProperties"]["Properties"];
            // '2024' was quoted and the literal block held true, so both must stay JSON strings
            // rather than becoming a number and a boolean. The tuple compares token type and text
            // together.
            Assert.Equal((JTokenType.String, "2024"), (properties["title"].Type, (string)properties["title"]));
            Assert.Equal((JTokenType.String, "true"), (properties["footnote"].Type, (string)properties["footnote"]));
        }

        /// <summary>
        /// Unlike the other tests, no Script.qvs is written beside App.json, and ConvertToYaml
        /// reports an error containing "Structure of". App.json must stay in place and the
        /// repository config must still say Json, so the files and the config keep agreeing on the
        /// type.
        /// </summary>
        [Fact]
        public void FailedConversionLeavesTheConfigNamingTheOldType()
        {
            using var host = JsonRepository();
            Write(host.Work, "Sales/App.json", JToken.Parse(Sample["Sales/App.json"]).ToString());

            host.Run("QOps-ConvertToYaml");

            Assert.Contains("Structure of", host.Output.ToString());
            Assert.True(File.Exists(Path.Combine(host.Work, "Sales/App.json")));
            Assert.Contains("SerializationType: Json", File.ReadAllText(Path.Combine(host.Work, ".qopsconfig")));
        }

        /// <summary>
        /// -AutoUpdate deletes the .noautoupdate file under Home's qopsconfig folder and
        /// -NoAutoUpdate creates it, each logging a message. The returned object's text is the full
        /// version followed by the install scope.
        /// </summary>
        [Fact]
        public void VersionTogglesAutoUpdateAndNamesVersionAndScope()
        {
            using var host = new ModuleHost();
            var flag = Path.Combine(host.Home, "qopsconfig", ".noautoupdate");

            // Single fails unless exactly one object comes back.
            var version = host.Run("QOps-Version -AutoUpdate").Single().ToString();
            // Read before the second run, which recreates the flag file.
            var enabled = !File.Exists(flag);
            host.Run("QOps-Version -NoAutoUpdate");

            // The module is loaded from the test output, outside HOME: a machine-wide install.
            Assert.Equal(QopsVersion.GetFullVersion() + " Global", version);
            Assert.True(enabled);
            Assert.True(File.Exists(flag));
            Assert.Contains("Auto-update enabled", host.Output.ToString());
            Assert.Contains("Auto-update disabled", host.Output.ToString());
        }

        /// <summary>
        /// With both switches nothing is returned and the flag file is left as it was. Since it is
        /// present straight after a fresh ModuleHost and this call, the host must start with
        /// auto-update disabled.
        /// </summary>
        [Fact]
        public void VersionWithBothSwitchesChangesAndWritesNothing()
        {
            using var host = new ModuleHost();

            Assert.Empty(host.Run("QOps-Version -AutoUpdate -NoAutoUpdate"));
            Assert.True(File.Exists(Path.Combine(host.Home, "qopsconfig", ".noautoupdate")));
        }

        /// <summary>
        /// A hook named before plus the cmdlet name without its QOps- prefix runs ahead of the
        /// cmdlet, and one named after runs once the cmdlet ends. Both run with Work as the current
        /// folder, which is where their relative output files land. The before hook sees the bound
        /// parameters in $result, whose only key here is NoAutoUpdate.
        /// </summary>
        [Fact]
        public void HookScriptsRunAroundTheCmdletWithResult()
        {
            using var host = new ModuleHost();
            Write(host.Work, ".qopshooks/beforeVersion.ps1", "Remove-Item \"$env:HOME/qopsconfig/.noautoupdate\"; $result.Keys | Set-Content before.txt");
            Write(host.Work, ".qopshooks/afterVersion.ps1", "Test-Path \"$env:HOME/qopsconfig/.noautoupdate\" | Set-Content after.txt");

            var version = host.Run("QOps-Version -NoAutoUpdate").Single().ToString();

            // The before hook gets the bound parameters and removes the switch file; the after
            // hook finds it made again by the cmdlet.
            Assert.StartsWith(QopsVersion.GetFullVersion(), version);
            Assert.Equal("NoAutoUpdate", File.ReadAllText(Path.Combine(host.Work, "before.txt")).Trim());
            // True shows the order: the before hook deleted the flag, the cmdlet wrote it again,
            // and only then did the after hook look.
            Assert.Equal("True", File.ReadAllText(Path.Combine(host.Work, "after.txt")).Trim());
        }

        /// <summary>
        /// beforeEach.ps1 does not run for QOps-Version, but it does run ahead of
        /// QOps-ConvertToJson while that cmdlet has no hook of its own. Once
        /// beforeConvertToJson.ps1 exists, it runs instead of beforeEach, so the log ends with
        /// exactly one line from each ConvertToJson run.
        /// </summary>
        [Fact]
        public void OwnHookWinsOverBeforeEachWhichExcludedCmdletsSkip()
        {
            using var host = new ModuleHost();
            var log = Path.Combine(host.Work, "hooks.txt");
            Write(host.Work, ".qopshooks/beforeEach.ps1", "Add-Content hooks.txt each");

            host.Run("QOps-Version -NoAutoUpdate");
            // Read now, because the later runs create the log.
            var afterVersion = File.Exists(log);
            host.Run("QOps-ConvertToJson");
            Write(host.Work, ".qopshooks/beforeConvertToJson.ps1", "Add-Content hooks.txt own");
            host.Run("QOps-ConvertToJson");

            Assert.False(afterVersion);
            Assert.Equal(new[] { "each", "own" }, File.ReadAllLines(log));
        }

        /// <summary>
        /// Home says Yaml and the repository says Json while the files written are JSON, so a
        /// conversion that took the home value would pick the wrong source type.
        /// </summary>
        private static ModuleHost JsonRepository()
        {
            var host = new ModuleHost();
            File.WriteAllText(Path.Combine(host.Home, "qopsconfig", ".qopsconfig"), Profile + "SerializationType: Yaml\n");
            File.WriteAllText(Path.Combine(host.Work, ".qopsconfig"), "SerializationType: Json\n");
            return host;
        }

        /// <summary>
        /// Creates the parent folders first, so a path several levels deep can be written in one
        /// call. Forward-slash paths such as "Sales/Sheets/s1/sheet.json" are combined as given.
        /// </summary>
        private static void Write(string root, string path, string text)
        {
            var file = Path.Combine(root, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, text);
        }
    }
}
