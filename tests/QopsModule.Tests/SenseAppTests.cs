using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;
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
