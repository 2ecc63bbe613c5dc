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
                using (new QlikSenseActions(cmdlet, config, cmdlet.Logger).ConnectProtected(false)) { }
                using var qrs = new QrsHelper(cmdlet.Logger, new SerializationService(config));
                qrs.Connect(config, cmdlet);
                job(cmdlet, config, qrs);
            }, arguments);
        }

        private static QsFileAdapter Files(InvokeSenseJobCmdlet cmdlet, QopsConfig config)
        {
            return QsFileAdapter.Create(cmdlet.RootDir, cmdlet.Logger, new SerializationService(config), config.EOLStyle, false, null);
        }

        private static string[] Statuses(IEnumerable<PSObject> objects)
        {
            return objects.SelectMany(x => x.BaseObject is System.Collections.IEnumerable list ? list.Cast<object>() : new[] { x.BaseObject })
                .Select(x => ((ExtensionResult)x).Status).ToArray();
        }

        /// <summary>
        /// A repository call with the server's client certificate; returns the response body.
        /// </summary>
        private string Qrs(string method, string path, string body = null)
        {
            var handler = new System.Net.Http.HttpClientHandler { ServerCertificateCustomValidationCallback = (m, c, ch, e) => true };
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
            Assert.True(response.IsSuccessStatusCode, method + " " + path + ": " + text);
            return text;
        }

        private JArray List(string kind)
        {
            return JArray.Parse(Qrs("GET", "qrs/" + kind + "/full"));
        }

        private string Id(string kind, string name)
        {
            return (string)List(kind).FirstOrDefault(x => (string)x["name"] == name)?["id"];
        }

        private void EnsureTag(string name)
        {
            if (Id("tag", name) == null)
            {
                Qrs("POST", "qrs/tag", $"{{\"name\":\"{name}\"}}");
            }
        }

        private void EnsureDefinition(string name, params string[] values)
        {
            if (Id("CustomPropertyDefinition", name) == null)
            {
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
                QopsModuleCommands.QopsShowTags.SavedFilter = senseFilters.All(x => x.IsEmpty) ? "*" : string.Join(";", senseFilters);
                var tags = qrs.GetTagsWithId().Where(x => senseFilters.Any(f => x.Id.IsMatch(f.Id) && x.Name.IsMatch(f.Name))).ToList();
                cmdlet.WriteObject(QlikSenseBaseOutput.Sort(tags, "name=desc", cmdlet.Logger), true);
            });
            Assert.True(shown.Objects.Count == 2, shown.Output);
            Assert.Equal(new[] { "Tag Beta", "Tag Alpha" }, shown.Objects.Select(x => ((IQlikSenseBaseOutput)x.BaseObject).Name));
            Assert.Equal("Name=Tag*,Id=*", QopsModuleCommands.QopsShowTags.SavedFilter);

            // QOps-PrepareTags -Filter 'Tag*' after its check.
            var prepared = WithQrs((cmdlet, config, qrs) =>
            {
                var senseFilters = QopsCmdlet.SplitBySemicolon("Tag*").Select(QlikSensePrepareExtensionFilter.FromString);
                var tagsInfo = qrs.GetTagsInfo();
                var tagsWithIdFull = qrs.GetTagsWithId().Where(x => senseFilters.Any(f => x.Id.IsMatch(f.Id) && x.Name.IsMatch(f.Name)));
                var tagsFullInfo = tagsWithIdFull.Select(x => tagsInfo.First(y => y.Name == x.Name)).ToList();
                var res = QlikSenseBaseOutputNoId.Sort(tagsFullInfo, "", cmdlet.Logger).Select(x => (QlikSenseTag)x).ToList();
                cmdlet.WriteObject(Files(cmdlet, config).SaveTagsFull(res, cmdlet.HookHelper), true);
            });
            Assert.True(Statuses(prepared.Objects).SequenceEqual(new[] { "Done", "Done" }), prepared.Output);
            Assert.Equal(new[] { "Tag Alpha", "Tag Beta" }, Directory.GetDirectories(Path.Combine(Work, "Tags")).Select(Path.GetFileName).OrderBy(x => x));

            // QOps-BuildTags -Filter 'Tag*' after its check, once the server has lost one of them.
            Qrs("DELETE", "qrs/tag/" + Id("tag", "Tag Beta"));
            var built = WithQrs((cmdlet, config, qrs) =>
            {
                var tagsFilters = QopsCmdlet.SplitBySemicolon("Tag*").Select(ExtesionFilter.FromString);
                var tags = Files(cmdlet, config).LoadTags().Where(x => tagsFilters.Any(f => x.Name.IsMatch(f.Name))).ToList();
                cmdlet.WriteObject(qrs.CreateTags(tags, ""), true);
            });
            Assert.True(Statuses(built.Objects).SequenceEqual(new[] { "Failed", "Done" }), built.Output);
            Assert.Contains("Tag with name Tag Alpha already exists.", built.Output);
            Assert.NotNull(Id("tag", "Tag Beta"));
        }
    }
}
