/*
 * Runs the module in-process against one server process shared by every test of the class,
 * covering JWT sign-in, browser sign-in with a stored refresh token, and licence leasing. Each
 * test writes a fresh profile with QOps-SetConfig, then runs its work through Invoke-SenseJob by
 * setting the static InvokeSenseJobCmdlet.Job delegate first. Results are read back from the
 * profile file under the host's home folder and from the server's data folder. Browser sign-in
 * needs the fixture's Browser folder on PATH, and PATH is restored in a finally block so that
 * later runs find no browser.
 */
using System;
using System.IO;
using System.Linq;
using Qlik.Engine;
using QopsModule.Helpers;
using Xunit;

namespace QopsModule.Tests
{
    /// <summary>
    /// The stand-in server with the JWT virtual proxy (on 443, as the module reaches it), the
    /// sign-in proxy (on a free port) and the sign-in service (on 80, as the module reaches it).
    /// </summary>
    public sealed class SenseLoginFixture : IDisposable
    {
        public const string Jwt = "header.jwt-of-the-tests.signature";

        public ServerHost Server { get; }
        /// <summary>
        /// Set by its initializer before the constructor runs, so the server is started on this
        /// port and tests can put it in the sign-in URL.
        /// </summary>
        public int ProxyPort { get; } = ServerHost.FreePort();

        /// <summary>
        /// The folder of the browser stand-in (stubs/Browser/xdg-open).
        /// </summary>
        public string Browser { get; } = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/Browser"));

        public SenseLoginFixture()
        {
            // Engine port 0 takes a free port, and since these options name no --repository-port,
            // ServerHost adds free repository and proxy ports as well.
            Server = new ServerHost(0, $"--jwt-port 443 --jwt-prefix jwt --jwt-token {Jwt} --jwt-user JWTDIR\\jwtuser "
                + $"--signin-proxy-port {ProxyPort} --signin-port 80 --signin-user AZ\\alice");
        }

        public void Dispose()
        {
            Server.Dispose();
        }
    }

    public class SenseLoginTests : IClassFixture<SenseLoginFixture>
    {
        private readonly SenseLoginFixture _fixture;

        public SenseLoginTests(SenseLoginFixture fixture)
        {
            _fixture = fixture;
        }

        private static string Profiles(ModuleHost host) => File.ReadAllText(Path.Combine(host.Home, "qopsconfig", ".qopsconfig"));

        private static string Job(ModuleHost host, Action<InvokeSenseJobCmdlet, QopsConfig> job)
        {
            // Cleared first so the returned text holds only this run's output, not that of
            // QOps-SetConfig or an earlier job.
            host.Output.GetStringBuilder().Clear();
            // Job is static, so it has to be set right before each Invoke-SenseJob run.
            InvokeSenseJobCmdlet.Job = job;
            host.Run("Invoke-SenseJob");
            return host.Output.ToString();
        }

        /// <summary>
        /// Makes the apps through the engine, then lists the server's apps as QOps-Apps does after
        /// its check; returns the names and owners listed.
        /// </summary>
        private static string[] MakeAndList(ModuleHost host, string filter, params string[] names)
        {
            string[] listed = null;
            string output = Job(host, (cmdlet, config) =>
            {
                var actions = (QlikSenseActions)QlikActionsFactory.Create(config.Mode, config, cmdlet, cmdlet.Logger);
                using (ILocation location = actions.ConnectProtected())
                {
                    foreach (string name in names)
                    {
                        QlikSenseActions.CreateAppWithRetries(name, location);
                    }
                }

                // The filter goes through SplitBySemicolon as the cmdlet's text would; entries are
                // joined as name/owner and sorted so the check does not depend on listing order.
                listed = actions.ShowApps(cmdlet.RootDir, QopsCmdlet.SplitBySemicolon(filter)).Cast<SenseAppInfo>()
                    .Select(x => x.Name + "/" + x.Owner.name).OrderBy(x => x).ToArray();
            });
            // listed stays null if the job failed before the listing, and the module's output then
            // becomes the failure message.
            Assert.True(listed != null, output);
            return listed;
        }

        [Fact]
        public void JwtLoginTakesTheSessionCookieThatLaterRepositoryAndEngineCallsCarry()
        {
            using var host = new ModuleHost(typeof(InvokeSenseJobCmdlet));
            host.Run($"QOps-SetConfig -Mode QlikSense -SenseAuthMode JWT -SenseURL https://localhost -Prefix jwt -SenseUser 'JWTDIR\\jwtuser' -JwtTokenValue (ConvertTo-SecureString '{SenseLoginFixture.Jwt}' -AsPlainText -Force)");

            string[] listed = MakeAndList(host, "Name=Jwt*", "Jwt One", "Jwt Two");

            Assert.Equal(new[] { "Jwt One/jwtuser", "Jwt Two/jwtuser" }, listed);
            var sessions = File.ReadAllText(Path.Combine(_fixture.Server.DataFolder, "sessions.json"));
            // Exactly one recorded session means the repository and engine calls all reused the
            // session from the single JWT sign-in.
            string sessionId = Assert.Single(Newtonsoft.Json.Linq.JArray.Parse(sessions).Select(x => (string)x["SessionId"]));
            // The cookie name carries the -Prefix value, jwt.
            Assert.Contains("SenseSessionCookie: X-Qlik-Session-jwt=" + sessionId, Profiles(host));
        }

        [Fact]
        public void SignInGoesThroughTheBrowserOnceAndTheNextRunUsesTheStoredRefreshToken()
        {
            string path = Environment.GetEnvironmentVariable("PATH");
            using var host = new ModuleHost(typeof(InvokeSenseJobCmdlet));
            host.Run($"QOps-SetConfig -Mode QlikSense -SenseAuthMode QopsProxyViaAzureAD -SenseURL https://localhost:{_fixture.ProxyPort}/ -SenseUser 'AZ\\alice'");
            try
            {
                // The folder with the xdg-open script goes first on PATH, joined with ':' as on
                // Unix.
                Environment.SetEnvironmentVariable("PATH", _fixture.Browser + ":" + path);
                string firstOutput = Job(host, (cmdlet, config) =>
                {
                    var actions = (QlikSenseActions)QlikActionsFactory.Create(config.Mode, config, cmdlet, cmdlet.Logger);
                    using ILocation location = actions.ConnectProtected();
                    QlikSenseActions.CreateAppWithRetries("Signed One", location);
                    QlikSenseActions.CreateAppWithRetries("Signed Two", location);
                });
                // This message shows the browser sign-in ran on the first run.
                Assert.Contains("Getting new tokens", firstOutput);
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }

            // Single also asserts the profile holds exactly one refresh-token line.
            string first = Profiles(host).Split('\n').Single(x => x.Contains("QlikSenseOAuthRefreshToken:"));
            Assert.Contains("QopsProxyOauthUrl: http://localhost/", Profiles(host));

            // With no browser on PATH now, only the refresh token can sign in.
            string[] listed = MakeAndList(host, "Name=Signed*");

            Assert.Equal(new[] { "Signed One/alice", "Signed Two/alice" }, listed);
            // Output is not cleared by MakeAndList before the check, but Job cleared it at the
            // start of the second run, so only that run is checked.
            Assert.DoesNotContain("Getting new tokens", host.Output.ToString());
            // A changed line shows the second run swapped its stored refresh token for a new one.
            Assert.NotEqual(first, Profiles(host).Split('\n').Single(x => x.Contains("QlikSenseOAuthRefreshToken:")));
        }

        [Fact]
        public void LeaseLicenseShowsTheRefusalAndWritesNoKey()
        {
            string path = Environment.GetEnvironmentVariable("PATH");
            using var host = new ModuleHost();
            host.Run($"QOps-SetConfig -Mode QlikSense -SenseAuthMode QopsProxyViaAzureAD -SenseURL https://localhost:{_fixture.ProxyPort}/ -SenseUser 'AZ\\alice'");
            try
            {
                Environment.SetEnvironmentVariable("PATH", _fixture.Browser + ":" + path);
                host.Run("QOps-LeaseLicense");
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
            }

            string output = host.Output.ToString();
            Assert.Contains("The licence server refuses", output);
            Assert.DoesNotContain("License leased", output);
            string key = Path.Combine(host.Home, "qopsconfig", "license.key");
            // An absent key file and an empty one both count as no key written.
            Assert.True(!File.Exists(key) || File.ReadAllText(key) == "", output);
        }
    }
}
