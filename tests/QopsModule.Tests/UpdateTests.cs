/*
 * Tests the module's self-update path end to end against a local server that serves copies of the
 * freshly built module and update tool. One fixture starts that server once for the test class and
 * fills its update folder. Each pwsh-based test announces a module version, runs a new pwsh with
 * its own HOME and update source, then checks the printed messages and the installed files. One
 * test uses a bare HttpListener instead, and the last calls Updater in-process to check SHA-1
 * refusal.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using QopsModule.Helpers;
using Xunit;

namespace QopsModule.Tests
{
    /// <summary>
    /// Makes the calls QOps-Update makes after its licence check: the update tool first, then each
    /// module.
    /// </summary>
    [Cmdlet(VerbsLifecycle.Invoke, "UpdateJob")]
    public class InvokeUpdateJobCmdlet : QopsCmdlet
    {
        /// <summary>
        /// Passed, together with the base class's Force, to both update calls.
        /// </summary>
        [Parameter]
        public SwitchParameter Beta;

        protected override void ProcessRecord()
        {
            try
            {
                Updater.UpdateUpdateTool(Beta, Force);
                // The catch surrounds the whole loop, so an exception from any module skips every
                // module after it.
                foreach (var module in Updater.GetModulesWithVersions())
                {
                    Updater.UpdateModule(module, Beta, Force);
                }
            }
            catch (Exception e)
            {
                // The error is reported through ShowError instead of propagating, so the tests see
                // it only as text in pwsh's output.
                ShowError(e);
            }
        }
    }

    /// <summary>
    /// One stand-in server whose update source holds the module's own files and the update tool's build.
    /// </summary>
    public sealed class UpdateSourceFixture : IDisposable
    {
        /// <summary>
        /// Property initializers run before the constructor body, so the port is already chosen
        /// when the server is started with it.
        /// </summary>
        public int Port { get; } = ServerHost.FreePort();
        public ServerHost Server { get; }
        /// <summary>
        /// Depends on Server.DataFolder, so it is only usable once the constructor has created
        /// Server.
        /// </summary>
        public string Source => Path.Combine(Server.DataFolder, "updates", "main-3.x", "linux-x64");
        public string ModuleBuild { get; }
        /// <summary>
        /// Only these two files are copied, and AssertInstalled requires the installed module
        /// folder to hold exactly them.
        /// </summary>
        public string[] ModuleFiles { get; } = { "QOpsModule.dll", "QOpsModule.deps.json" };
        public string ToolBuild { get; }
        /// <summary>
        /// Read from the built module assembly's file version; the expected messages and Newer are
        /// derived from it.
        /// </summary>
        public Version LocalVersion { get; } = new Version(FileVersionInfo.GetVersionInfo(typeof(QopsCmdlet).Assembly.Location).FileVersion);

        public UpdateSourceFixture()
        {
            // The test's own output path, with the same configuration, names the builds'.
            var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
            // Five levels up from an output path such as tests/QopsModule.Tests/bin/Debug/net10.0
            // is the repository root: net10.0 to Debug, bin, QopsModule.Tests, tests, root.
            var root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
            ModuleBuild = Path.Combine(root, "src/bin", configuration, "net10.0");
            ToolBuild = Path.Combine(root, "QopsUpdateTool/bin", configuration, "net10.0");
            // Must come before the copies below, because Source is built from the server's data
            // folder.
            Server = new ServerHost(0, $"--update-port {Port}");
            var tool = Directory.CreateDirectory(Path.Combine(Source, "QopsUpdateTool")).FullName;
            foreach (var file in Directory.GetFiles(ToolBuild))
            {
                File.Copy(file, Path.Combine(tool, Path.GetFileName(file)));
            }
            // The tool is announced at exactly its built file version, newline-terminated like the
            // module version that Announce writes.
            File.WriteAllText(Path.Combine(tool, "QopsUpdateTool.version"), FileVersionInfo.GetVersionInfo(Path.Combine(ToolBuild, "QopsUpdateTool.dll")).FileVersion + "\n");
            // No module version file is written here; tests that need one call Announce before
            // running pwsh.
            var module = Directory.CreateDirectory(Path.Combine(Source, "QOpsModule")).FullName;
            foreach (var file in ModuleFiles)
            {
                File.Copy(Path.Combine(ModuleBuild, file), Path.Combine(module, file));
            }
        }

        /// <summary>
        /// Sets the module version the source announces.
        /// </summary>
        public void Announce(Version version)
        {
            // Overwrites the previous value, and the fixture is shared, so the last test's version
            // stays in place; each test that depends on it must announce first.
            File.WriteAllText(Path.Combine(Source, "QOpsModule", "QOpsModule.version"), version + "\n");
        }

        public void Dispose()
        {
            // xUnit disposes the class fixture once after the last test in the class.
            Server.Dispose();
        }
    }

    public class UpdateTests : IClassFixture<UpdateSourceFixture>
    {
        private readonly UpdateSourceFixture _source;

        public UpdateTests(UpdateSourceFixture source)
        {
            _source = source;
        }

        private Version Newer => new Version(_source.LocalVersion.Major, _source.LocalVersion.Minor + 1, 0, 0);

        /// <summary>
        /// Runs the script in a new pwsh with its own HOME and the setting pointing at the source;
        /// returns once pwsh and the update tool it started (which shares its output) have ended.
        /// </summary>
        private string RunPwsh(string home, string script, int port = 0)
        {
            var start = new ProcessStartInfo("pwsh") { ArgumentList = { "-NoProfile", "-NonInteractive", "-Command", script }, WorkingDirectory = home, RedirectStandardOutput = true, RedirectStandardError = true };
            start.Environment["HOME"] = home;
            // Port 0 selects the fixture's server; any other port points pwsh at the caller's own
            // listener.
            start.Environment["QopsUpdateSource"] = $"http://localhost:{(port == 0 ? _source.Port : port)}";
            // Without these two variables, pwsh falls back to its defaults under HOME, which is
            // where the assertions look (~/.local/share/...).
            start.Environment.Remove("XDG_DATA_HOME");
            start.Environment.Remove("PSModulePath");
            using var process = Process.Start(start);
            // Both streams are drained concurrently before waiting, so a full pipe cannot stall
            // pwsh.
            var error = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEndAsync();
            // Waits for the end of stdout rather than the process exit: the stream closes only
            // after every holder of the pipe, the update tool included, has ended.
            Assert.True(output.Wait(60000), "pwsh or the update tool did not end");
            return output.Result + error.Result;
        }

        private static string NewHome(bool noAutoUpdate)
        {
            var home = Directory.CreateTempSubdirectory("qops-update-").FullName;
            Directory.CreateDirectory(Path.Combine(home, "qopsconfig"));
            if (noAutoUpdate)
            {
                // An empty marker file; only its presence matters.
                File.WriteAllText(Path.Combine(home, "qopsconfig", ".noautoupdate"), "");
            }
            return home;
        }

        /// <summary>
        /// The update tool's folder holds the tool's build, and the module folder the module's
        /// files from the source.
        /// </summary>
        private void AssertInstalled(string home, string output)
        {
            // Requires Announce(Newer) beforehand, since the expected move is from the local
            // version to Newer.
            Assert.Contains($"Updating 'QOpsModule' {_source.LocalVersion} -> {Newer}", output);
            Assert.Contains("Update completed.", output);
            var tool = Path.Combine(home, ".local/share/Qops/Updater");
            foreach (var file in Directory.GetFiles(_source.ToolBuild))
            {
                // Every file of the tool build must appear byte for byte in the installed updater
                // folder.
                Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(tool, Path.GetFileName(file))));
            }
            var module = Path.Combine(home, ".local/share/powershell/Modules/QOpsModule");
            // Both sides are sorted because Directory.GetFiles gives no fixed order; any extra or
            // missing file fails.
            Assert.Equal(_source.ModuleFiles.OrderBy(x => x), Directory.GetFiles(module).Select(Path.GetFileName).OrderBy(x => x));
            foreach (var file in _source.ModuleFiles)
            {
                Assert.Equal(File.ReadAllBytes(Path.Combine(_source.ModuleBuild, file)), File.ReadAllBytes(Path.Combine(module, file)));
            }
        }

        [Fact]
        public void DailyUpdateInstallsANewerModuleOncePowerShellEndsAndLeavesTheSameVersionAlone()
        {
            var home = NewHome(false);
            _source.Announce(Newer);
            // The script only imports the module and runs QOps-Version; any install comes from the
            // daily check it triggers.
            var output = RunPwsh(home, $"Import-Module '{typeof(QopsCmdlet).Assembly.Location}' -WarningAction SilentlyContinue; QOps-Version");
            AssertInstalled(home, output);

            // The next day the source holds the running version: nothing is downloaded or started.
            File.Delete(Path.Combine(home, "qopsconfig", "LastUpdate.txt"));
            // Removing the installed module lets the check at the end prove that nothing was
            // reinstalled.
            Directory.Delete(Path.Combine(home, ".local/share/powershell/Modules/QOpsModule"), true);
            _source.Announce(_source.LocalVersion);
            output = RunPwsh(home, $"Import-Module '{typeof(QopsCmdlet).Assembly.Location}' -WarningAction SilentlyContinue; QOps-Version");
            Assert.Contains("Version of 'QopsUpdateTool'", output);
            // Expected wording as the module prints it, here with equal versions on both sides.
            Assert.Contains($"Version of 'QOpsModule'({_source.LocalVersion}) is newer than version on server({_source.LocalVersion})", output);
            Assert.DoesNotContain("Update completed.", output);
            Assert.False(Directory.Exists(Path.Combine(home, ".local/share/powershell/Modules/QOpsModule")));
            Directory.Delete(home, true);
        }

        [Fact]
        public void DailyUpdateGoesOnWhenTheListingOfTheUpdateToolFails()
        {
            // A source that announces a newer update tool and answers every other request, the
            // listing among them, with an API error object.
            int port = ServerHost.FreePort();
            using var listener = new HttpListener();
            listener.Prefixes.Add($"http://localhost:{port}/");
            listener.Start();
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    var context = listener.GetContext();
                    // Only the tool's version file succeeds, returning Newer; every other path,
                    // the file listing included, gets a 403 with a JSON error body.
                    bool version = context.Request.Url.AbsolutePath.EndsWith("/QopsUpdateTool/QopsUpdateTool.version");
                    context.Response.StatusCode = version ? 200 : 403;
                    context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(version ? Newer + "\n" : "{\"message\":\"API rate limit exceeded\"}"));
                    context.Response.Close();
                }
            });
            var home = NewHome(false);

            var output = RunPwsh(home, $"Import-Module '{typeof(QopsCmdlet).Assembly.Location}' -WarningAction SilentlyContinue; QOps-Version", port);

            Assert.Contains($"Updating update tool to {Newer}", output);
            // Assert.True is used so that the whole output is shown as the failure message.
            Assert.True(output.Contains("Nothing to update"), output);
            // The local version followed by a space, as QOps-Version prints it, shows the command
            // still ran after the failed update.
            Assert.Contains($"{_source.LocalVersion} ", output);
            // The listing failed, so nothing may have been installed for the tool.
            Assert.False(Directory.Exists(Path.Combine(home, ".local/share/Qops/Updater")));
            Directory.Delete(home, true);
        }

        [Fact]
        public void UpdateInstallsANewerModuleOncePowerShellEnds()
        {
            var home = NewHome(true);
            _source.Announce(Newer);
            // The cmdlet comes from this test assembly, and the home carries the .noautoupdate
            // marker, so the update here is started by Invoke-UpdateJob.
            var output = RunPwsh(home, $"Import-Module '{typeof(InvokeUpdateJobCmdlet).Assembly.Location}' -WarningAction SilentlyContinue; Invoke-UpdateJob");
            AssertInstalled(home, output);
            // The installed tool runs for everyone and only its owner may change it.
            Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute | UnixFileMode.GroupRead | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute,
                File.GetUnixFileMode(Path.Combine(home, ".local/share/Qops/Updater/QopsUpdateTool")));
            // Removed only on success; a failed assertion leaves the temporary home behind.
            Directory.Delete(home, true);
        }

        [Fact]
        public async Task AFileWhoseSha1DoesNotMatchTheListingIsRefusedAndTheDownloadRemoved()
        {
            // A separate staging folder, so changing files here does not touch the main-3.x source
            // used by the other tests.
            var folder = Directory.CreateDirectory(Path.Combine(_source.Server.DataFolder, "updates", "staging", "linux-x64", "QOpsModule")).FullName;
            File.WriteAllText(Path.Combine(folder, "a.txt"), "first");
            File.WriteAllText(Path.Combine(folder, "b.txt"), "second");
            var temp = Directory.CreateTempSubdirectory("qops-temp-").FullName;
            // Updater's settings are static and shared by the process, so the old temp path is
            // saved and restored in finally.
            var tempPath = Updater.TempPath;
            // Set in this process because Updater runs in-process here, not inside pwsh.
            Environment.SetEnvironmentVariable("QopsUpdateSource", $"http://localhost:{_source.Port}");
            Updater.TempPath = temp;
            Updater.Logger = new Logger("UpdateTests", false);
            try
            {
                var files = await Updater.GetRepositoryFilesInfo("QOpsModule", "linux-x64", true, "staging");
                // Both files are listed, in name order, with their hashes as they were at listing
                // time.
                Assert.Equal(new[] { "a.txt", "b.txt" }, files.Select(x => x.Filename));

                // The source changes after the listing, so the b.txt downloaded no longer has the listed SHA-1.
                File.WriteAllText(Path.Combine(folder, "b.txt"), "changed");
                // ThrowsAsync checks the exact type, so a subclass of Exception would fail this
                // assertion.
                var e = await Assert.ThrowsAsync<Exception>(() => Updater.GetFiles(files, "QOpsModule", "linux-x64", true, "staging"));
                Assert.Equal("Cant download module QOpsModule. Please try again later.", e.Message);
                // The partly downloaded module folder under the temp path must be gone after the
                // refusal.
                Assert.False(Directory.Exists(Path.Combine(temp, "QOpsModule")));
            }
            finally
            {
                // Setting the variable to null removes it from the test process.
                Environment.SetEnvironmentVariable("QopsUpdateSource", null);
                Updater.TempPath = tempPath;
                Directory.Delete(temp, true);
            }
        }
    }
}
