using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;
using Newtonsoft.Json.Linq;
using QopsModule.Helpers;
using QopsModule.Helpers.Serialization;
using Xunit;

namespace QopsModule.Tests
{
    /// <summary>
    /// The jobs of the on-premise mode that keep tags, custom properties, data connections, reload
    /// tasks and extensions: each test makes the calls its cmdlet makes after the licence check.
    /// </summary>
    public class SenseItemTests : IClassFixture<SenseFixture>
    {
        private readonly SenseFixture _fixture;

        public SenseItemTests(SenseFixture fixture)
        {
            _fixture = fixture;
        }

        private string Work => _fixture.Host.Work;

        /// <summary>
        /// Runs a job with a connected repository helper, as the cmdlets open it.
        /// </summary>
        private (List<PSObject> Objects, string Output) WithQrs(Action<InvokeSenseJobCmdlet, QopsConfig, QrsHelper> job, string arguments = "")
        {
            return _fixture.Run((cmdlet, config) =>
            {
                // Opens the protected engine connection and disposes it at once, the step the
                // cmdlets take before the repository helper connects with the same configuration.
                using (new QlikSenseActions(cmdlet, config, cmdlet.Logger).ConnectProtected(false)) { }
                using var qrs = new QrsHelper(cmdlet.Logger, new SerializationService(config));
                qrs.Connect(config, cmdlet);
                job(cmdlet, config, qrs);
            }, arguments);
        }

        private static QsFileAdapter Files(InvokeSenseJobCmdlet cmdlet, QopsConfig config)
        {
            // A file adapter rooted at the cmdlet's folder, with the line ending style from the
            // configuration.
            return QsFileAdapter.Create(cmdlet.RootDir, cmdlet.Logger, new SerializationService(config), config.EOLStyle, false, null);
        }

        private static string[] Statuses(IEnumerable<PSObject> objects)
        {
            // An output object may itself be a list of results, so lists are flattened and
            // statuses keep the order they were written in. An element that is not an
            // ExtensionResult throws InvalidCastException.
            return objects.SelectMany(x => x.BaseObject is System.Collections.IEnumerable list ? list.Cast<object>() : new[] { x.BaseObject })
                .Select(x => ((ExtensionResult)x).Status).ToArray();
        }

        /// <summary>
        /// A repository call with the server's client certificate; returns the response body.
        /// </summary>
        private string Qrs(string method, string path, string body = null)
        {
            var handler = new System.Net.Http.HttpClientHandler { ServerCertificateCustomValidationCallback = (m, c, ch, e) => true };
            // The repository port accepts calls that carry the server's client certificate. The
            // X-Qlik-User header below names the user the calls are made as.
            handler.ClientCertificates.Add(System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadPkcs12FromFile(
                Path.Combine(_fixture.Server.DataFolder, "client.pfx"), SenseFixture.Password));
            using var client = new System.Net.Http.HttpClient(handler);
            var request = new System.Net.Http.HttpRequestMessage(new System.Net.Http.HttpMethod(method),
                $"https://localhost:4242/{path}{(path.Contains('?') ? "&" : "?")}xrfkey=0123456789abcdef");
            request.Headers.Add("X-Qlik-Xrfkey", "0123456789abcdef");
            request.Headers.Add("X-Qlik-User", "UserDirectory=TESTDIR; UserId=tester");
            if (body != null)
            {
                request.Content = new System.Net.Http.StringContent(body, System.Text.Encoding.UTF8, "application/json");
            }

            var response = client.Send(request);
            string text = response.Content.ReadAsStringAsync().Result;
            // Every setup and check call fails the test here with the method, path and response
            // body, rather than later on a missing item.
            Assert.True(response.IsSuccessStatusCode, method + " " + path + ": " + text);
            return text;
        }

        private JArray List(string kind)
        {
            return JArray.Parse(Qrs("GET", "qrs/" + kind + "/full"));
        }

        private string Id(string kind, string name)
        {
            // Returns null when no item has the name, and the first match when several do.
            return (string)List(kind).FirstOrDefault(x => (string)x["name"] == name)?["id"];
        }

        private void EnsureTag(string name)
        {
            // The server is shared by all tests of the class, so setup creates an item only when
            // no item of that name exists yet.
            if (Id("tag", name) == null)
            {
                Qrs("POST", "qrs/tag", $"{{\"name\":\"{name}\"}}");
            }
        }

        private void EnsureDefinition(string name, params string[] values)
        {
            if (Id("CustomPropertyDefinition", name) == null)
            {
                // The definition must list DataConnection, ReloadTask and Extension among its
                // object types, or the tests could not attach its values to those items.
                Qrs("POST", "qrs/CustomPropertyDefinition", new JObject
                {
                    ["name"] = name,
                    ["valueType"] = "Text",
                    ["choiceValues"] = new JArray(values),
                    ["objectTypes"] = new JArray("App", "DataConnection", "ReloadTask", "Extension")
                }.ToString());
            }
        }

        [Fact]
        public void TagsAreListedPreparedAndBuilt()
        {
            EnsureTag("Tag Alpha");
            EnsureTag("Tag Beta");
            EnsureTag("Other Tag");

            // QOps-ShowTags -Filter 'Tag*' -Sort name=desc after its check.
            var shown = WithQrs((cmdlet, config, qrs) =>
            {
                var senseFilters = QopsCmdlet.SplitBySemicolon("Tag*").Select(QlikSensePrepareExtensionFilter.FromString).ToList();
                // With every filter empty the saved filter is "*". Otherwise each filter prints in
                // full, e.g. "Tag*" becomes "Name=Tag*,Id=*".
                QopsModuleCommands.QopsShowTags.SavedFilter = senseFilters.All(x => x.IsEmpty) ? "*" : string.Join(";", senseFilters);
                // A tag is kept when any one filter matches both its id and its name.
                var tags = qrs.GetTagsWithId().Where(x => senseFilters.Any(f => x.Id.IsMatch(f.Id) && x.Name.IsMatch(f.Name))).ToList();
                cmdlet.WriteObject(QlikSenseBaseOutput.Sort(tags, "name=desc", cmdlet.Logger), true);
            });
            // "Other Tag" is left out because the pattern is matched from the start of the name.
            Assert.True(shown.Objects.Count == 2, shown.Output);
            Assert.Equal(new[] { "Tag Beta", "Tag Alpha" }, shown.Objects.Select(x => ((IQlikSenseBaseOutput)x.BaseObject).Name));
            Assert.Equal("Name=Tag*,Id=*", QopsModuleCommands.QopsShowTags.SavedFilter);
            var none = WithQrs((cmdlet, config, qrs) => cmdlet.WriteObject(qrs.GetTagsWithId().Where(x => x.Name.IsMatch(QlikSensePrepareExtensionFilter.FromString("NoSuch*").Name)), true));
            Assert.Empty(none.Objects);

            // QOps-PrepareTags -Filter 'Tag*' after its check.
            var prepared = WithQrs((cmdlet, config, qrs) =>
            {
                var senseFilters = QopsCmdlet.SplitBySemicolon("Tag*").Select(QlikSensePrepareExtensionFilter.FromString);
                var tagsInfo = qrs.GetTagsInfo();
                var tagsWithIdFull = qrs.GetTagsWithId().Where(x => senseFilters.Any(f => x.Id.IsMatch(f.Id) && x.Name.IsMatch(f.Name)));
                // First throws when the info list has no entry for a name in the id list.
                var tagsFullInfo = tagsWithIdFull.Select(x => tagsInfo.First(y => y.Name == x.Name)).ToList();
                var res = QlikSenseBaseOutputNoId.Sort(tagsFullInfo, "", cmdlet.Logger).Select(x => (QlikSenseTag)x).ToList();
                cmdlet.WriteObject(Files(cmdlet, config).SaveTagsFull(res, cmdlet.HookHelper), true);
            });
            Assert.True(Statuses(prepared.Objects).SequenceEqual(new[] { "Done", "Done" }), prepared.Output);
            // Each prepared tag gets a folder named after the tag.
            Assert.Equal(new[] { "Tag Alpha", "Tag Beta" }, Directory.GetDirectories(Path.Combine(Work, "Tags")).Select(Path.GetFileName).OrderBy(x => x));

            // QOps-BuildTags -Filter 'Tag*' after its check, once the server has lost one of them.
            Qrs("DELETE", "qrs/tag/" + Id("tag", "Tag Beta"));
            var built = WithQrs((cmdlet, config, qrs) =>
            {
                var tagsFilters = QopsCmdlet.SplitBySemicolon("Tag*").Select(ExtensionFilter.FromString);
                var tags = Files(cmdlet, config).LoadTags().Where(x => tagsFilters.Any(f => x.Name.IsMatch(f.Name))).ToList();
                cmdlet.WriteObject(qrs.CreateTags(tags, ""), true);
            });
            // Statuses follow the order of the local tags. Tag Alpha still exists on the server
            // and so fails, while Tag Beta was deleted and is made again.
            Assert.True(Statuses(built.Objects).SequenceEqual(new[] { "Failed", "Done" }), built.Output);
            Assert.Contains("Tag with name Tag Alpha already exists.", built.Output);
            Assert.NotNull(Id("tag", "Tag Beta"));
        }

        [Fact]
        public void CustomPropertiesAreListedPreparedAndBuilt()
        {
            EnsureDefinition("Cp Region", "North", "South");
            EnsureDefinition("Cp Owner", "Sales");

            // QOps-ShowCustomProperties -Filter 'Cp*' -Sort name=asc after its check.
            var shown = WithQrs((cmdlet, config, qrs) =>
            {
                var senseFilters = QopsCmdlet.SplitBySemicolon("Cp*").Select(QlikSensePrepareExtensionFilter.FromString).ToList();
                QopsModuleCommands.QopsShowCustomProperties.SavedFilter = senseFilters.All(x => x.IsEmpty) ? "*" : string.Join(";", senseFilters);
                var found = qrs.GetCustomPropertiesWithId().Where(x => senseFilters.Any(f => x.Id.IsMatch(f.Id) && x.Name.IsMatch(f.Name))).ToList();
                cmdlet.WriteObject(QlikSenseBaseOutputNoId.Sort(found, "name=asc", cmdlet.Logger).Select(x => (QrsCustomPropertyFull)x), true);
            });
            Assert.True(shown.Objects.Count == 2, shown.Output);
            Assert.Equal(new[] { "Cp Owner", "Cp Region" }, shown.Objects.Select(x => ((QrsCustomPropertyFull)x.BaseObject).Name));
            Assert.Equal("Name=Cp*,Id=*", QopsModuleCommands.QopsShowCustomProperties.SavedFilter);

            // QOps-PrepareCustomProperties -Filter 'Cp*' after its check.
            var prepared = WithQrs((cmdlet, config, qrs) =>
            {
                var senseFilters = QopsCmdlet.SplitBySemicolon("Cp*").Select(QlikSensePrepareExtensionFilter.FromString).ToList();
                var found = qrs.GetCustomProperties().Where(x => senseFilters.Any(f => x.Id.IsMatch(f.Id) && x.Name.IsMatch(f.Name))).ToList();
                var res = QlikSenseBaseOutputNoId.Sort(found, "", cmdlet.Logger).Select(x => (QrsCustomProperty)x);
                cmdlet.WriteObject(Files(cmdlet, config).SaveCustomProperties(res, cmdlet.HookHelper), true);
            });
            Assert.True(Statuses(prepared.Objects).SequenceEqual(new[] { "Done", "Done" }), prepared.Output);
            string folder = Path.Combine(Work, "CustomProperties", "Cp Region");
            string file = Directory.GetFiles(folder).Single();
            // Choice values are saved as a YAML list, one "- value" line each.
            Assert.Contains("- South", File.ReadAllText(file));

            // QOps-BuildCustomProperties -Filter 'Cp*' after its check: a new value updates the
            // existing definition, a removed one is made again.
            File.WriteAllText(file, File.ReadAllText(file).Replace("- South", "- South\n- East"));
            Qrs("DELETE", "qrs/CustomPropertyDefinition/" + Id("CustomPropertyDefinition", "Cp Owner"));
            var built = WithQrs((cmdlet, config, qrs) =>
            {
                var filters = QopsCmdlet.SplitBySemicolon("Cp*").Select(ExtensionFilter.FromString).ToList();
                var local = Files(cmdlet, config).LoadCustomProperties().Where(x => filters.Any(f => x.Name.IsMatch(f.Name))).ToList();
                cmdlet.WriteObject(qrs.CreateCustomProperties(QlikSenseBaseOutputNoId.Sort(local, "", cmdlet.Logger).Select(x => (QrsCustomProperty)x)), true);
            });
            Assert.True(Statuses(built.Objects).SequenceEqual(new[] { "Done", "Done" }), built.Output);
            // The new value is added after the definition's existing choices, so the order is
            // North, South, East. The deleted Cp Owner definition is created again from its file.
            Assert.Equal(new[] { "North", "South", "East" }, List("CustomPropertyDefinition").Single(x => (string)x["name"] == "Cp Region")["choiceValues"].Select(x => (string)x));
            Assert.NotNull(Id("CustomPropertyDefinition", "Cp Owner"));
        }

        [Fact]
        public void DataConnectionsAreListedPreparedAndBuiltWithTheirPropertiesOfThisServer()
        {
            EnsureTag("Dc Tag");
            EnsureDefinition("Dc Zone", "Red", "Blue");
            foreach (string name in new[] { "Dc Sales", "Dc Stock" })
            {
                if (Id("dataconnection", name) == null)
                {
                    Qrs("POST", "qrs/dataconnection", new JObject
                    {
                        ["name"] = name,
                        ["connectionstring"] = "/data/" + name,
                        ["type"] = "folder",
                        ["tags"] = new JArray(new JObject { ["id"] = Id("tag", "Dc Tag") }),
                        ["customProperties"] = new JArray(new JObject { ["value"] = "Red", ["definition"] = new JObject { ["id"] = Id("CustomPropertyDefinition", "Dc Zone") } })
                    }.ToString());
                }
            }

            // QOps-ShowDataConnections -Filter 'Dc*' -Sort name=desc after its check.
            var shown = _fixture.Run((cmdlet, config) =>
            {
                var senseFilters = QopsCmdlet.SplitBySemicolon("Dc*").Select(QlikSensePrepareExtensionFilter.FromString).ToList();
                QopsModuleCommands.QopsShowDataConnections.SavedFilter = senseFilters.All(x => x.IsEmpty) ? "*" : string.Join(";", senseFilters);
                var actions = QlikActionsFactory.Create(config.Mode, config, cmdlet, cmdlet.Logger);
                cmdlet.WriteObject(QlikSenseBaseOutput.Sort(actions.GetDataconnections(senseFilters), "name=desc", cmdlet.Logger), true);
            });
            Assert.True(shown.Objects.Count == 2, shown.Output);
            Assert.Equal(new[] { "Dc Stock", "Dc Sales" }, shown.Objects.Select(x => ((IQlikSenseBaseOutput)x.BaseObject).Name));

            // QOps-PrepareDataConnections -Filter 'Dc*' after its check.
            var prepared = _fixture.Run((cmdlet, config) =>
            {
                var senseFilters = QopsCmdlet.SplitBySemicolon("Dc*").Select(QlikSensePrepareExtensionFilter.FromString).ToList();
                var actions = QlikActionsFactory.Create(config.Mode, config, cmdlet, cmdlet.Logger);
                cmdlet.WriteObject(actions.PrepareDataConnections(senseFilters, "", cmdlet.RootDir).ToList(), true);
            });
            Assert.True(Statuses(prepared.Objects).SequenceEqual(new[] { "Done", "Done" }), prepared.Output);
            string file = Directory.GetFiles(Path.Combine(Work, "DataConnections", "Dc Sales")).Single();
            string text = File.ReadAllText(file);
            Assert.Contains("/data/Dc Sales", text);
            // The prepared file records, for each server, the values of that server, here under
            // localhost.
            Assert.Contains("server: localhost", text);
            Assert.Contains("Dc Tag", text);

            // QOps-BuildDataConnections -Filter 'Dc Sales' after its check: the connection is made
            // again with its tag and the custom property of this server, not another server's.
            File.WriteAllText(file, text.Replace("/data/Dc Sales", "/data/Dc Sales 2").Replace("- Red", "- Blue")
                .Replace("QOpsVersion:", "- server: elsewhere\n  customProperties:\n  - name: Dc Zone\n    values:\n    - Red\nQOpsVersion:"));
            var built = _fixture.Run((cmdlet, config) =>
            {
                using (new QlikSenseActions(cmdlet, config, cmdlet.Logger).ConnectProtected(false)) { }
                using var qrs = new QrsHelper(cmdlet.Logger, new SerializationService(config));
                qrs.Connect(config, cmdlet);
                var filters = QopsCmdlet.SplitBySemicolon("Dc Sales").Select(ExtensionFilter.FromString);
                var local = Files(cmdlet, config).LoadDataConnections().Where(x => filters.Any(f => x.Name.IsMatch(f.Name))).ToList();
                cmdlet.WriteObject(qrs.CreateDataConnections(local, ""), true);
            });
            Assert.True(Statuses(built.Objects).SequenceEqual(new[] { "Done" }), built.Output);
            JToken sales = List("dataconnection").Single(x => (string)x["name"] == "Dc Sales");
            Assert.Equal("/data/Dc Sales 2", (string)sales["connectionstring"]);
            Assert.Equal(new[] { "Dc Tag" }, sales["tags"].Select(x => (string)x["name"]));
            // Only the localhost entry's value, Blue, is applied. The other server's Red entry is
            // ignored.
            Assert.Equal(new[] { "Blue" }, sales["customProperties"].Select(x => (string)x["value"]));

            // Preparing again keeps the other server's entry of the file.
            _fixture.Run((cmdlet, config) => QlikActionsFactory.Create(config.Mode, config, cmdlet, cmdlet.Logger).PrepareDataConnections(QopsCmdlet.SplitBySemicolon("Dc Sales").Select(QlikSensePrepareExtensionFilter.FromString).ToList(), "", cmdlet.RootDir).ToList());
            // Preparing rewrites the localhost part of the file and leaves entries for other
            // servers in place.
            Assert.Contains("server: elsewhere", File.ReadAllText(file));
        }

        /// <summary>
        /// Makes an app with a script on the server through the engine; returns its id.
        /// </summary>
        private string MakeApp(string name, string script)
        {
            string id = null;
            _fixture.Run((cmdlet, config) =>
            {
                var actions = (QlikSenseActions)QlikActionsFactory.Create(config.Mode, config, cmdlet, cmdlet.Logger);
                using Qlik.Engine.ILocation location = actions.ConnectProtected();
                // DoSave stores the script, so the app's document on the server holds it.
                id = QlikSenseActions.CreateAppWithRetries(name, location).AppId;
                using Qlik.Engine.IApp app = location.App(id);
                app.SetScript(script);
                app.DoSave();
            });
            // A null id means the job failed; its output explains why.
            Assert.True(id != null, _fixture.Host.Output.ToString());
            return id;
        }

        private JObject Document(string appId)
        {
            // The test server stores each app as JSON under apps/<id>.json in its data folder,
            // with fields such as script and lastReloadTime.
            return JObject.Parse(File.ReadAllText(Path.Combine(_fixture.Server.DataFolder, "apps", appId + ".json")));
        }

        [Fact]
        public void TasksAreListedPreparedBuiltAndTriggered()
        {
            EnsureTag("Task Tag");
            string first = MakeApp("Task App One", "LOAD 1 as X AutoGenerate 1;");
            string second = MakeApp("Task App Two", "LOAD 2 as X AutoGenerate 1;");
            Qrs("POST", "qrs/reloadtask", new JObject { ["name"] = "Task One", ["app"] = new JObject { ["id"] = first }, ["tags"] = new JArray(new JObject { ["id"] = Id("tag", "Task Tag") }) }.ToString());
            Qrs("POST", "qrs/reloadtask", new JObject { ["name"] = "Task Two", ["app"] = new JObject { ["id"] = second } }.ToString());

            // QOps-ShowTasks -Filter 'Name=Task*' -Sort name=desc after its check.
            var shown = WithQrs((cmdlet, config, qrs) =>
            {
                var senseFilters = QopsCmdlet.SplitBySemicolon("Name=Task*").Select(QlikSenseReloadTasksFilter.FromString).ToList();
                QopsModuleCommands.QopsShowReloadTasks.SavedFilter = senseFilters.All(x => x.IsEmpty) ? "*" : string.Join(";", senseFilters);
                // Task filters also match the task's app id; "Name=Task*" leaves Id and AppId as
                // "*".
                var tasks = qrs.GetReloadTasksFull().Where(x => senseFilters.Any(f => x.Id.IsMatch(f.Id) && x.Name.IsMatch(f.Name) && x.app.id.IsMatch(f.AppId)));
                cmdlet.WriteObject(ReloadTaskOutput.Sort(tasks.Select(x => x.GetOutput()), "name=desc"), true);
            });
            Assert.True(shown.Objects.Count == 2, shown.Output);
            Assert.Equal(new[] { ("Task Two", second), ("Task One", first) }, shown.Objects.Select(x => ((ReloadTaskOutput)x.BaseObject)).Select(x => (x.Name, x.AppId)));
            Assert.Equal("Name=Task*,Id=*,AppId=*", QopsModuleCommands.QopsShowReloadTasks.SavedFilter);

            // QOps-PrepareTasks -Filter 'Name=Task*' after its check.
            var prepared = WithQrs((cmdlet, config, qrs) =>
            {
                var senseFilters = QopsCmdlet.SplitBySemicolon("Name=Task*").Select(QlikSenseReloadTasksFilter.FromString);
                var tasks = qrs.GetReloadTasksFull().Where(x => senseFilters.Any(f => x.Id.IsMatch(f.Id) && x.Name.IsMatch(f.Name) && x.app.id.IsMatch(f.AppId))).ToList();
                var res = QlikSenseBaseOutputNoId.Sort(tasks, "", cmdlet.Logger).Select(x => (QrsReloadTaskFull)x).ToList();
                cmdlet.WriteObject(Files(cmdlet, config).SaveReloadTasks(res, config.GetHost(), cmdlet.HookHelper), true);
            });
            Assert.True(Statuses(prepared.Objects).SequenceEqual(new[] { "Done", "Done" }), prepared.Output);
            string file = Directory.GetFiles(Path.Combine(Work, "ReloadTasks", "Task One")).Single();
            Assert.Contains("name: Task App One", File.ReadAllText(file));
            Assert.Contains("- Task Tag", File.ReadAllText(file));

            // QOps-BuildTasks -Filter 'Name=Task*' after its check: Task One is made again for its
            // app, Task Two fails, its app being gone.
            Qrs("DELETE", "qrs/reloadtask/" + Id("reloadtask", "Task One"));
            Qrs("DELETE", "qrs/app/" + second);
            var built = WithQrs((cmdlet, config, qrs) =>
            {
                var filters = QopsCmdlet.SplitBySemicolon("Name=Task*").Select(QlikSenseReloadTasksFilter.FromString).ToList();
                // Statuses come from the local files, Task One then Task Two. Task Two fails
                // because the app named in its file was deleted.
                var local = Files(cmdlet, config).LoadReloadTasks().Where(x => filters.Any(f => x.Name.IsMatch(f.Name) && x.app.id.IsMatch(f.Id) && x.app.id.IsMatch(f.AppId))).ToList();
                cmdlet.WriteObject(qrs.CreateReloadTasks(local, ""), true);
            });
            // Task One is made again for the app it named; Task Two fails because its app was
            // deleted above.
            Assert.True(Statuses(built.Objects).SequenceEqual(new[] { "Done", "Failed" }), built.Output);
            Assert.Contains("There is no app named 'Task App Two'.", built.Output);
            JToken task = List("reloadtask").Single(x => (string)x["name"] == "Task One");
            Assert.Equal(first, (string)task["app"]["id"]);
            Assert.Equal(new[] { "Task Tag" }, task["tags"].Select(x => (string)x["name"]));

            // QOps-TriggerTasks -Filter 'Name=Task One' after its check.
            Assert.Null((string)Document(first)["lastReloadTime"]);
            var triggered = WithQrs((cmdlet, config, qrs) =>
            {
                var senseFilters = QopsCmdlet.SplitBySemicolon("Name=Task One").Select(QlikSensePrepareExtensionFilter.FromString);
                var tasks = qrs.GetReloadTasksFull().Where(x => senseFilters.Any(f => x.Id.IsMatch(f.Id) && x.Name.IsMatch(f.Name)));
                cmdlet.WriteObject(qrs.TriggerTasks(QlikSenseBaseOutputNoId.Sort(tasks, "", cmdlet.Logger).Select(x => (QrsReloadTaskFull)x)).ToList(), true);
            });
            Assert.True(Statuses(triggered.Objects).SequenceEqual(new[] { "Done" }), triggered.Output);
            // The trigger starts a reload on the engine, which writes lastReloadTime into the
            // app's stored document; before the trigger the field was null.
            Assert.NotNull((string)Document(first)["lastReloadTime"]);
        }

        /// <summary>
        /// Uploads an extension (a .qext, a .js and a file in a subfolder) unless the server has one
        /// of that name.
        /// </summary>
        private void EnsureExtension(string name)
        {
            if (Id("extension", name) != null)
            {
                return;
            }

            using var zip = new MemoryStream();
            // The archive is opened with leaveOpen so the memory stream outlives it, and it must
            // be disposed before zip.ToArray(), since the zip's central directory is only written
            // on disposal; reading the bytes inside this block would upload an unreadable archive.
            using (var archive = new System.IO.Compression.ZipArchive(zip, System.IO.Compression.ZipArchiveMode.Create, true))
            {
                foreach ((string path, string content) in new[] { (name + ".qext", "{\"name\":\"" + name + "\",\"type\":\"visualization\"}"),
                    (name + ".js", "define([], function () { return { name: '" + name + "' }; });"), ("lib/util.js", "var util = 1;") })
                {
                    // In create mode the archive allows one open entry stream at a time, so each
                    // writer is disposed before the next CreateEntry. Every entry sits under a
                    // folder named after the extension, e.g. ExtBar/lib/util.js.
                    using var writer = new StreamWriter(archive.CreateEntry(name + "/" + path).Open());
                    writer.Write(content);
                }
            }

            var handler = new System.Net.Http.HttpClientHandler { ServerCertificateCustomValidationCallback = (m, c, ch, e) => true };
            handler.ClientCertificates.Add(System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadPkcs12FromFile(
                Path.Combine(_fixture.Server.DataFolder, "client.pfx"), SenseFixture.Password));
            using var client = new System.Net.Http.HttpClient(handler);
            var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, "https://localhost:4242/qrs/extension/upload?xrfkey=0123456789abcdef")
            {
                Content = new System.Net.Http.ByteArrayContent(zip.ToArray())
            };
            request.Headers.Add("X-Qlik-Xrfkey", "0123456789abcdef");
            client.Send(request).EnsureSuccessStatusCode();
        }

        private static IEnumerable<ExtensionResult> BuildExtensions(InvokeSenseJobCmdlet cmdlet, QopsConfig config, string filter, bool skipCustomProperties, bool publish)
        {
            var filters = QopsCmdlet.SplitBySemicolon(filter).Select(ExtensionFilter.FromString);
            return QlikActionsFactory.Create(config.Mode, config, cmdlet, cmdlet.Logger).BuildExtensions(filters, "", cmdlet.RootDir, skipCustomProperties, publish).ToList();
        }

        [Fact]
        public void ExtensionsAreListedPreparedBuiltReleasedAndRemoved()
        {
            EnsureTag("Ext Tag");
            EnsureDefinition("Ext Kind", "Chart", "Table");
            EnsureExtension("ExtBar");
            EnsureExtension("ExtPie");
            string bar = Id("extension", "ExtBar");
            // The record is sent back whole, with tags and a custom property value added, through
            // the update call.
            JObject barRecord = (JObject)List("extension").Single(x => (string)x["id"] == bar);
            barRecord["tags"] = new JArray(new JObject { ["id"] = Id("tag", "Ext Tag") });
            barRecord["customProperties"] = new JArray(new JObject { ["value"] = "Chart", ["definition"] = new JObject { ["id"] = Id("CustomPropertyDefinition", "Ext Kind") } });
            Qrs("PUT", "qrs/extension/" + bar, barRecord.ToString());

            // QOps-ShowExtensions -Filter 'Ext*' -Sort name=desc after its check.
            var shown = _fixture.Run((cmdlet, config) =>
            {
                var filters = QopsCmdlet.SplitBySemicolon("Ext*").Select(ExtensionFilter.FromString).ToList();
                var found = QlikSenseBaseOutput.Sort(QlikActionsFactory.Create(config.Mode, config, cmdlet, cmdlet.Logger).GetExtensions(filters), "name=desc", cmdlet.Logger);
                // Nothing found leaves the saved filter empty. Extension filters print as
                // "Name=Ext*", with no Id part.
                QopsModuleCommands.QopsShowExtensions.SavedFilter = found.Any() ? (filters.All(x => x.IsEmpty) ? "*" : string.Join(";", filters)) : "";
                cmdlet.WriteObject(found, true);
            });
            Assert.True(shown.Objects.Count == 2, shown.Output);
            Assert.Equal(new[] { "ExtPie", "ExtBar" }, shown.Objects.Select(x => ((IQlikSenseBaseOutput)x.BaseObject).Name));
            Assert.Equal("Name=Ext*", QopsModuleCommands.QopsShowExtensions.SavedFilter);

            // QOps-PrepareExtensions -Filter 'Ext*' after its check: each with its files.
            var prepared = _fixture.Run((cmdlet, config) =>
            {
                var filters = QopsCmdlet.SplitBySemicolon("Ext*").Select(ExtensionFilter.FromString);
                cmdlet.WriteObject(QlikActionsFactory.Create(config.Mode, config, cmdlet, cmdlet.Logger).PrepareExtensions(filters, "", cmdlet.RootDir, false).ToList(), true);
            });
            Assert.True(Statuses(prepared.Objects).SequenceEqual(new[] { "Done", "Done" }), prepared.Output);
            string extensions = Path.Combine(Work, "Extensions");
            Assert.Equal("var util = 1;", File.ReadAllText(Path.Combine(extensions, "ExtBar", "lib", "util.js")));
            Assert.True(File.Exists(Path.Combine(extensions, "ExtPie", "ExtPie.qext")), prepared.Output);
            string barFile = File.ReadAllText(Path.Combine(extensions, "ExtBar.yaml"));
            Assert.Contains("- Ext Tag", barFile);
            Assert.Contains("- Chart", barFile);

            // QOps-BuildExtensions -Filter 'ExtBar' [-SkipCustomProperties] after its check: the
            // user's work copy, with the tag, and the custom properties unless skipped (a copy on
            // the server keeps its own).
            File.WriteAllText(Path.Combine(extensions, "ExtBar", "lib", "util.js"), "var util = 2;");
            var built = _fixture.Run((cmdlet, config) => cmdlet.WriteObject(BuildExtensions(cmdlet, config, "ExtBar", false, false), true));
            Assert.True(Statuses(built.Objects).SequenceEqual(new[] { "Done" }), built.Output);
            // A build without publish makes a work copy whose name starts with _WIP_, the user
            // directory and the user id, e.g. _WIP_TESTDIR_tester_ExtBar. The published ExtBar
            // stays untouched.
            JToken copy = List("extension").Single(x => (string)x["name"] == "_WIP_TESTDIR_tester_ExtBar");
            Assert.Equal(new[] { "Ext Tag" }, copy["tags"].Select(x => (string)x["name"]));
            Assert.Equal(new[] { "Chart" }, copy["customProperties"].Select(x => (string)x["value"]));
            Assert.Equal("var util = 2;", Qrs("GET", "extensions/_WIP_TESTDIR_tester_ExtBar/lib/util.js"));
            File.WriteAllText(Path.Combine(extensions, "ExtBar.yaml"), barFile.Replace("- Chart", "- Table"));
            // With custom properties skipped, the copy on the server keeps Chart even though the
            // local file now says Table.
            var kept = _fixture.Run((cmdlet, config) => cmdlet.WriteObject(BuildExtensions(cmdlet, config, "ExtBar", true, false), true));
            Assert.True(Statuses(kept.Objects).SequenceEqual(new[] { "Done" }), kept.Output);
            Assert.Equal(new[] { "Chart" }, List("extension").Single(x => (string)x["name"] == "_WIP_TESTDIR_tester_ExtBar")["customProperties"].Select(x => (string)x["value"]));
            var skipped = _fixture.Run((cmdlet, config) => cmdlet.WriteObject(BuildExtensions(cmdlet, config, "ExtPie", true, false), true));
            Assert.True(Statuses(skipped.Objects).SequenceEqual(new[] { "Done" }), skipped.Output);
            // ExtPie's copy is new, and with custom properties skipped it gets none.
            Assert.Empty(List("extension").Single(x => (string)x["name"] == "_WIP_TESTDIR_tester_ExtPie")["customProperties"]);

            // QOps-ReleaseExtensions -Filter 'ExtBar' after its check: the published extension is
            // replaced under its own name.
            var released = _fixture.Run((cmdlet, config) => cmdlet.WriteObject(BuildExtensions(cmdlet, config, "ExtBar", false, true), true));
            Assert.True(Statuses(released.Objects).SequenceEqual(new[] { "Done" }), released.Output);
            // Releasing replaces the published extension, so it comes back under the same name
            // with a new id.
            Assert.NotEqual(bar, Id("extension", "ExtBar"));
            Assert.Equal("var util = 2;", Qrs("GET", "extensions/ExtBar/lib/util.js"));

            // QOps-RemoveExtensions -Filter 'Name=..;Name=..;Name=ExtGone' [-Force] after its check:
            // names are matched exactly, one the server lacks is reported.
            string filter = "Name=_WIP_TESTDIR_tester_ExtBar;Name=_WIP_TESTDIR_tester_ExtPie;Name=ExtGone";
            // Without force nothing is removed; only a message is written.
            var unforced = WithQrs((cmdlet, config, qrs) => cmdlet.WriteObject(qrs.RemoveExtensions(QopsCmdlet.SplitBySemicolon(filter).Select(QlikSenseRemoveExtensionFilter.FromString), false), true));
            Assert.True(Id("extension", "_WIP_TESTDIR_tester_ExtBar") != null, unforced.Output);
            Assert.Contains("To remove extensions use force key", unforced.Output);
            var removed = WithQrs((cmdlet, config, qrs) => cmdlet.WriteObject(qrs.RemoveExtensions(QopsCmdlet.SplitBySemicolon(filter).Select(QlikSenseRemoveExtensionFilter.FromString), true).ToList(), true));
            // Three names give two results, because the name the server lacks is only reported in
            // the output.
            Assert.True(removed.Objects.Select(x => ((QopsActionResult)x.BaseObject).Status).SequenceEqual(new[] { "Done", "Done" }), removed.Output);
            Assert.Contains("Can`t find extension ExtGone", removed.Output);
            Assert.Equal(new[] { "ExtBar", "ExtPie" }, List("extension").Select(x => (string)x["name"]).OrderBy(x => x));
            // Removal also deletes the extension's files from the server's data folder.
            Assert.False(Directory.Exists(Path.Combine(_fixture.Server.DataFolder, "extensions", "_WIP_TESTDIR_tester_ExtBar")));
        }

        private static IEnumerable<ExtensionResult> PrepareExtensions(InvokeSenseJobCmdlet cmdlet, QopsConfig config, string filter)
        {
            var filters = QopsCmdlet.SplitBySemicolon(filter).Select(ExtensionFilter.FromString);
            return QlikActionsFactory.Create(config.Mode, config, cmdlet, cmdlet.Logger).PrepareExtensions(filters, "", cmdlet.RootDir, false).ToList();
        }

        [Fact]
        public void SetLocalExtensionAndRenameExtensionGiveTheNextBuildTheNewName()
        {
            EnsureExtension("ExtMap");
            EnsureExtension("ExtOld");
            var prepared = _fixture.Run((cmdlet, config) => cmdlet.WriteObject(PrepareExtensions(cmdlet, config, "ExtMap;ExtOld"), true));
            Assert.True(Statuses(prepared.Objects).SequenceEqual(new[] { "Done", "Done" }), prepared.Output);

            // QOps-SetLocalExtension -OriginExtensionName ExtMap -TargetExtensionName ExtMapDev after
            // its check; then QOps-BuildExtensions -Filter ExtMap.
            var mapped = _fixture.Run((cmdlet, config) => cmdlet.WriteObject(Files(cmdlet, config).SetLocalExtension("ExtMap", "ExtMapDev", cmdlet.RootDir, config.GetHost())));
            Assert.True(mapped.Objects.Count == 1, mapped.Output);
            Assert.Equal("Done", ((SetLocalExtensionOutput)mapped.Objects.Single().BaseObject).Status);
            Assert.Contains("name: ExtMapDev", File.ReadAllText(Path.Combine(Work, "Extensions", "ExtMap.local.yaml")));
            var built = _fixture.Run((cmdlet, config) => cmdlet.WriteObject(BuildExtensions(cmdlet, config, "ExtMap", false, false), true));
            Assert.True(Statuses(built.Objects).SequenceEqual(new[] { "Done" }), built.Output);
            Assert.NotNull(Id("extension", "ExtMapDev"));
            Assert.NotNull(Qrs("GET", "extensions/ExtMapDev/ExtMapDev.qext"));

            // QOps-RenameExtension -OldExtension ExtOld -NewExtension ExtNew after its check; then
            // QOps-ReleaseExtensions -Filter ExtNew.
            var renamed = _fixture.Run((cmdlet, config) => cmdlet.WriteObject(Files(cmdlet, config).RenameExtension("ExtOld", "ExtNew", config.GetHost())));
            // RenameExtension returns true and renames both the folder and the .qext file inside
            // it.
            Assert.True(renamed.Objects.Count == 1 && (bool)renamed.Objects.Single().BaseObject, renamed.Output);
            Assert.True(File.Exists(Path.Combine(Work, "Extensions", "ExtNew", "ExtNew.qext")), renamed.Output);
            var released = _fixture.Run((cmdlet, config) => cmdlet.WriteObject(BuildExtensions(cmdlet, config, "ExtNew", false, true), true));
            Assert.True(Statuses(released.Objects).SequenceEqual(new[] { "Done" }), released.Output);
            Assert.NotNull(Id("extension", "ExtNew"));

            // A name the folder does not have changes nothing.
            var missing = _fixture.Run((cmdlet, config) => cmdlet.WriteObject(Files(cmdlet, config).RenameExtension("ExtNone", "ExtOther", config.GetHost())));
            // An unknown name returns false and writes a message. No folder is changed.
            Assert.False((bool)missing.Objects.Single().BaseObject);
            Assert.Contains("Can`t find extension with name ExtNone", missing.Output);
        }

        [Fact]
        public void SetLocalAppPointsTheFolderAtAnotherAppThatTheNextBuildUpdates()
        {
            string origin = MakeApp("Local Origin", "LOAD 1 as X AutoGenerate 1;");
            string target = MakeApp("Local Target", "LOAD 2 as X AutoGenerate 1;");
            // Preparing the origin app writes its folder, "Local Origin-prj", under the work root.
            _fixture.Run((cmdlet, config) => ((QlikSenseActions)QlikActionsFactory.Create(config.Mode, config, cmdlet, cmdlet.Logger)).PrepareDocuments(false, cmdlet.RootDir, false, new string[0], false,
                QopsCmdlet.SplitBySemicolon("Name=Local Origin"), false, false, false, false, "").ToList());
            string folder = Path.Combine(Work, "Local Origin-prj");
            File.WriteAllText(Path.Combine(folder, "Script.qvs"), "LOAD 3 as X AutoGenerate 1;");

            // QOps-SetLocalApp -OriginAppId origin -TargetAppId target after its check.
            var set = _fixture.Run((cmdlet, config) => cmdlet.WriteObject(QsFileAdapter.SetLocalApp(origin, target, cmdlet.RootDir, cmdlet.Logger, config.AppSubfolders, new SerializationService(config))));
            Assert.Equal("Done", ((SetLocalAppOutput)set.Objects.Single().BaseObject).Status);
            // An origin id that no prepared folder holds gives Failed.
            var unknown = _fixture.Run((cmdlet, config) => cmdlet.WriteObject(QsFileAdapter.SetLocalApp(Guid.NewGuid().ToString(), target, cmdlet.RootDir, cmdlet.Logger, config.AppSubfolders, new SerializationService(config))));
            Assert.Equal("Failed", ((SetLocalAppOutput)unknown.Objects.Single().BaseObject).Status);

            // QOps-Build -Filter 'Name=Local Origin' after its check.
            var built = _fixture.Run((cmdlet, config) => cmdlet.WriteObject(((QlikSenseActions)QlikActionsFactory.Create(config.Mode, config, cmdlet, cmdlet.Logger)).BuildDocuments(true, true, config.IncludeBookmarks, config.AllBookmarks, cmdlet.RootDir, false,
                QopsCmdlet.SplitBySemicolon(config.Reduce), false, config.UseBuildDiffs, QopsCmdlet.SplitBySemicolon("Name=Local Origin"), false,
                InvokeSenseJobCmdlet.Placeholders(config), false, sortFilters: "", ownerToSet: null), true));
            // Because of the local mapping, the build reports the target app's id and writes the
            // folder's script into it. The origin app keeps its own script.
            Assert.True(built.Objects.Select(x => ((QopsActionResult)x.BaseObject).Id).SequenceEqual(new[] { target }), built.Output);
            Assert.Equal("LOAD 3 as X AutoGenerate 1;", (string)Document(target)["script"]);
            Assert.Equal("LOAD 1 as X AutoGenerate 1;", (string)Document(origin)["script"]);
        }

        /// <summary>
        /// What a QOps-Add* cmdlet does after its check: the last listing's filter (or -Filter)
        /// goes into the configuration's field, before the old one unless -NoAppend or the app
        /// filter is "*".
        /// </summary>
        private void Add(string savedFilter, Func<QopsConfig, string> get, Action<QopsConfig, string> set, string filter = null, bool noAppend = false)
        {
            // The configuration passed in is ignored; it is read again from the configurator so
            // that each call builds on what the previous call saved.
            _fixture.Run((cmdlet, unused) =>
            {
                var config = cmdlet.Configurator.GetConfigOrConfigure(false);
                var oldFilter = get(config);
                var oldGeneralFilter = config.Filter;
                set(config, string.IsNullOrWhiteSpace(filter) ? savedFilter : filter);
                // The new filter goes in front of the old one, e.g. "Name=Other,Id=*" before
                // "Name=Flt*,Id=*" gives "Name=Other,Id=*;Name=Flt*,Id=*". It is not appended when
                // -NoAppend is given, when there was no old value, or when the general app filter
                // read before the change was "*".
                if (!noAppend && !string.IsNullOrEmpty(oldFilter) && oldGeneralFilter != "*")
                {
                    set(config, get(config) + ";" + oldFilter);
                }

                cmdlet.Configurator.SaveLocalConfig(config);
            });
        }

        private QopsConfig Config()
        {
            QopsConfig config = null;
            _fixture.Run((cmdlet, unused) => config = cmdlet.Configurator.GetConfigOrConfigure(false));
            return config;
        }

        [Fact]
        public void AddCmdletsKeepTheListingsFiltersAndClearFiltersStartsThemAfresh()
        {
            MakeApp("Flt App", "LOAD 1 as X AutoGenerate 1;");
            EnsureTag("Flt Tag");

            // QOps-Apps -Filter 'Name=Flt*' and QOps-ShowTags -Filter 'Flt*' after their checks.
            var apps = _fixture.Run((cmdlet, config) => cmdlet.WriteObject(QlikActionsFactory.Create(config.Mode, config, cmdlet, cmdlet.Logger).ShowApps(cmdlet.RootDir, QopsCmdlet.SplitBySemicolon("Name=Flt*")), true));
            Assert.True(apps.Objects.Count == 1, apps.Output);
            WithQrs((cmdlet, config, qrs) =>
            {
                var senseFilters = QopsCmdlet.SplitBySemicolon("Flt*").Select(QlikSensePrepareExtensionFilter.FromString).ToList();
                QopsModuleCommands.QopsShowTags.SavedFilter = senseFilters.All(x => x.IsEmpty) ? "*" : string.Join(";", senseFilters);
            });
            // Listing apps stores the filter it used, which the first Add reads.
            string savedApps = QopsModuleCommands.QopsGetApps.SavedApps;
            Assert.StartsWith("Name=Flt*", savedApps);

            // QOps-AddTags as a user runs it ends at its licence check and changes nothing.
            _fixture.Host.Output.GetStringBuilder().Clear();
            _fixture.Host.Run("QOps-AddTags");
            // Matches both "License" and "license" in the refusal message.
            Assert.Contains("icense", _fixture.Host.Output.ToString());
            // The refused cmdlet leaves the tag filter unset.
            Assert.Null(Config().TagsFilter);

            // QOps-AddApps, QOps-AddTags, then QOps-AddTasks/AddCustomProperties/AddDataConnections/
            // AddExtensions with -Filter, after their checks.
            Add(savedApps, c => c.Filter, (c, v) => c.Filter = v);
            Add(QopsModuleCommands.QopsShowTags.SavedFilter, c => c.TagsFilter, (c, v) => c.TagsFilter = v);
            Add(null, c => c.TagsFilter, (c, v) => c.TagsFilter = v, "Name=Other,Id=*");
            Add(null, c => c.TasksFilter, (c, v) => c.TasksFilter = v, "Name=Flt Task,Id=*,AppId=*");
            Add(null, c => c.CustomPropertiesFilter, (c, v) => c.CustomPropertiesFilter = v, "Name=Flt Cp,Id=*");
            Add(null, c => c.DataConnectionsFilter, (c, v) => c.DataConnectionsFilter = v, "Name=Flt Dc,Id=*");
            Add(null, c => c.ExtensionsFilter, (c, v) => c.ExtensionsFilter = v, "Name=FltExt");
            QopsConfig added = Config();
            Assert.Equal(savedApps, added.Filter);
            // The filter given with -Filter comes before the one saved by the listing.
            Assert.Equal("Name=Other,Id=*;Name=Flt*,Id=*", added.TagsFilter);
            Assert.Equal(("Name=Flt Task,Id=*,AppId=*", "Name=Flt Cp,Id=*", "Name=Flt Dc,Id=*", "Name=FltExt"),
                (added.TasksFilter, added.CustomPropertiesFilter, added.DataConnectionsFilter, added.ExtensionsFilter));

            // QOps-ClearFilters after its check; the next QOps-AddTags replaces the tag filter.
            _fixture.Run((cmdlet, unused) =>
            {
                var config = cmdlet.Configurator.GetConfigOrConfigure(false, false);
                // Once the general filter is "*", the next Add no longer appends to the old value
                // and replaces it, as the assertion below shows for the tag filter.
                config.Filter = "*";
                cmdlet.Configurator.SaveLocalConfig(config, false);
            });
            Add(QopsModuleCommands.QopsShowTags.SavedFilter, c => c.TagsFilter, (c, v) => c.TagsFilter = v);
            // Only the tag filter is replaced; the general filter stays "*".
            Assert.Equal(("*", "Name=Flt*,Id=*"), (Config().Filter, Config().TagsFilter));
        }

        [Fact]
        public void BuildTasksReplacesOnlyTheTaskOfTheSameNameAndApp()
        {
            string first = MakeApp("Same App One", "LOAD 1 as X AutoGenerate 1;");
            string second = MakeApp("Same App Two", "LOAD 1 as X AutoGenerate 1;");
            Qrs("POST", "qrs/reloadtask", new JObject { ["name"] = "Same Task", ["app"] = new JObject { ["id"] = first } }.ToString());
            Qrs("POST", "qrs/reloadtask", new JObject { ["name"] = "Same Task", ["app"] = new JObject { ["id"] = second } }.ToString());
            // Two tasks share a name but belong to different apps. The file below names only the
            // first app, so the second task's id must survive the build.
            string kept = List("reloadtask").Single(x => (string)x["app"]["id"] == second)["id"].ToString();
            // A task file is written by hand so that the build has a local task for the first app
            // only.
            Directory.CreateDirectory(Path.Combine(Work, "ReloadTasks", "Same Task"));
            File.WriteAllText(Path.Combine(Work, "ReloadTasks", "Same Task", "Same Task.yaml"),
                $"name: Same Task\napp:\n  id: {first}\n  name: Same App One\nenabled: false\nProperties: []\n");

            // QOps-BuildTasks -Filter 'Name=Same Task' after its check.
            var built = WithQrs((cmdlet, config, qrs) =>
            {
                var filters = QopsCmdlet.SplitBySemicolon("Name=Same Task").Select(QlikSenseReloadTasksFilter.FromString).ToList();
                var local = Files(cmdlet, config).LoadReloadTasks().Where(x => filters.Any(f => x.Name.IsMatch(f.Name) && x.app.id.IsMatch(f.Id) && x.app.id.IsMatch(f.AppId))).ToList();
                cmdlet.WriteObject(qrs.CreateReloadTasks(local, ""), true);
            });

            Assert.True(Statuses(built.Objects).SequenceEqual(new[] { "Done" }), built.Output);
            var tasks = List("reloadtask").Where(x => (string)x["name"] == "Same Task").ToList();
            Assert.Equal(2, tasks.Count);
            Assert.Equal(kept, (string)tasks.Single(x => (string)x["app"]["id"] == second)["id"]);
            // The task of the first app is replaced from the file, which sets enabled to false.
            Assert.False((bool)tasks.Single(x => (string)x["app"]["id"] == first)["enabled"]);
        }
    }
}
