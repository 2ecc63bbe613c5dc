/*
 * Tests the module's configuration cmdlets by running them through a ModuleHost and reading back
 * the state they leave. That state lives in two places: the profile file under
 * host.Home/qopsconfig and the repository file .qopsconfig in host.Work. The Profiles, Local,
 * Decrypt and Show helpers read those files and the QOps-ShowDefault output. Configure instead
 * drives the interactive QOps-Configure in a separate pwsh process inside a terminal made by
 * script. Each test makes its own ModuleHost in a using declaration, so every run starts from that
 * host's own folders.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace QopsModule.Tests
{
    public class ConfigTests
    {
        private static string Profiles(ModuleHost host) => File.ReadAllText(Path.Combine(host.Home, "qopsconfig", ".qopsconfig"));

        private static string Local(ModuleHost host) => File.ReadAllText(Path.Combine(host.Work, ".qopsconfig"));

        private static string Decrypt(ModuleHost host, string key)
        {
            // Takes the first trimmed line that begins with the key and a colon, and keeps the
            // rest of it trimmed; for "ApiKey: abc" and key ApiKey it returns "abc".
            var stored = Profiles(host).Split('\n').Select(x => x.Trim()).First(x => x.StartsWith(key + ":")).Substring(key.Length + 1).Trim();
            // The stored text is put inside a single-quoted PowerShell string, and Single demands
            // exactly one result object.
            return host.Run($"[QopsModule.Helpers.SecureStringEncryptionHelper]::new().DecryptEncryptedString('{stored}')").Single().ToString();
        }

        private static string Show(ModuleHost host, string args = "")
        {
            // Clears the shared output buffer first, so the returned text holds only this call's
            // output and no earlier command's.
            host.Output.GetStringBuilder().Clear();
            host.Run("QOps-ShowDefault " + args);
            return host.Output.ToString();
        }

        /// <summary>
        /// Runs QOps-Configure in pwsh in a terminal (script), typing each answer once the
        /// output has gone quiet, and answering the terminal's cursor position queries.
        /// </summary>
        internal static string Configure(ModuleHost host, params string[] answers)
        {
            // Imports the module from the test assembly's loaded module location, so the child
            // process runs the same build as the in-process host.
            var command = $"pwsh -NoProfile -NoLogo -Command \"Import-Module '{typeof(QopsCmdlet).Assembly.Location}' -WarningAction SilentlyContinue; QOps-Configure\"";
            // script with -q, -e and -c runs the command in a pseudo-terminal, discards the
            // typescript to /dev/null and passes on the child's exit code. The working folder is
            // host.Work, so the repository file lands where Local reads it.
            var start = new ProcessStartInfo("script") { ArgumentList = { "-qec", command, "/dev/null" }, WorkingDirectory = host.Work, RedirectStandardInput = true, RedirectStandardOutput = true };
            start.Environment["TERM"] = "dumb";
            using var process = Process.Start(start);
            var output = new StringBuilder();
            var last = DateTime.Now;
            // Reads one character at a time, so a prompt that ends without a newline is still
            // seen. Each character moves last forward, which the answer loop uses to tell when
            // output has gone quiet.
            var reader = new Thread(() =>
            {
                int c;
                while ((c = process.StandardOutput.Read()) != -1)
                {
                    lock (output)
                    {
                        output.Append((char)c);
                        last = DateTime.Now;
                        // Compares the last four characters with the cursor position query ESC [ 6
                        // n. Math.Min covers a buffer still shorter than four characters.
                        if (output.ToString(Math.Max(0, output.Length - 4), Math.Min(4, output.Length)) == "\u001b[6n")
                        {
                            // Replies as a terminal at row 1, column 1; without the reply the
                            // child would wait for the report.
                            process.StandardInput.Write("\u001b[1;1R");
                            process.StandardInput.Flush();
                        }
                    }
                }
            });
            reader.Start();
            // Answers are typed strictly in order, one per quiet spell, so the array must match
            // the prompt sequence exactly, including re-asked prompts after a rejected answer.
            foreach (var answer in answers)
            {
                while (true)
                {
                    Thread.Sleep(50);
                    lock (output)
                    {
                        // Fails the test when nothing has been printed for 60 seconds. The message
                        // carries the whole output seen so far.
                        Assert.True(DateTime.Now - last < TimeSpan.FromSeconds(60), "No prompt came: " + output);
                        // Types only after 700 ms of silence and once at least one cursor query
                        // has appeared anywhere in the output. The carriage return stands for
                        // Enter in the terminal.
                        if (DateTime.Now - last > TimeSpan.FromMilliseconds(700) && output.ToString().Contains("\u001b[6n"))
                        {
                            process.StandardInput.Write(answer + "\r");
                            process.StandardInput.Flush();
                            // Resets the quiet timer, so the next answer waits for fresh output
                            // instead of firing at once.
                            last = DateTime.Now;
                            break;
                        }
                    }
                }
            }
            // After the last answer the process must end within 60 seconds. The reader thread
            // stops when standard output reaches end of file, so Join returns only once all output
            // has been collected.
            Assert.True(process.WaitForExit(60000));
            reader.Join();
            return output.ToString();
        }

        [Fact]
        public void ConfigureAsksAgainOnWrongAnswersAndWritesCloudAndDesktopProfiles()
        {
            using var host = new ModuleHost();

            // "foo" and "notaurl" are wrong answers, so each is rejected and its question asked
            // again; the next answer in the list is the corrected one.
            var cloud = Configure(host, "cloud", "foo", "qlikcloud", "key-1", "notaurl", "http://tenant.example", "C", "bob",
                "Sales*", "ext*", "L", "*.qvw", "apps", "t", "f", "Y", "J", "C");

            Assert.Contains("Wrong mode name", cloud);
            Assert.Contains("Invalid URL", cloud);
            var local = Local(host);
            foreach (var line in new[] { "Profile: cloud", "Filter: Sales*", "ExtensionsFilter: ext*", "Ignore: '*.qvw'", "AppSubfolders: apps", "EOLStyle: LF", "SerializationType: Yaml", "UseBuildDiffs: true", "SkipExtensions: false" })
            {
                Assert.Contains(line, local);
            }
            // The API key must appear only in the profile file, and there only encrypted, as
            // Decrypt shows below.
            Assert.DoesNotContain("ApiKey", local);
            // The global answers (CRLF, Json) and the repository answers (LF, Yaml) differ, so
            // each file is shown to hold its own values.
            Assert.Contains("EolStyle: CRLF", Profiles(host));
            Assert.Contains("SerializationType: Json", Profiles(host));
            Assert.DoesNotContain("key-1", Profiles(host));
            Assert.Equal("key-1", Decrypt(host, "ApiKey"));
            var shown = Show(host);
            Assert.Contains("Mode: QlikSaaS", shown);
            // In SaaS mode the http URL comes back as https with a trailing slash.
            Assert.Contains("SenseUrl: https://tenant.example/", shown);

            // Empty answers accept each prompt's default. The repository filter Sales* from the
            // first run survives, and the cloud profile still answers for -Profile cloud.
            Configure(host, "desk", "qlikview", "Big*", "", "", "", "", "", "", "", "", "", "");

            shown = Show(host);
            Assert.Contains("Profile: desk", shown);
            Assert.Contains("Mode: QlikView", shown);
            Assert.Contains("Reduce: Big*", shown);
            Assert.Contains("Filter: Sales*", shown);
            Assert.Contains("SenseUrl: " + Environment.NewLine, shown);
            Assert.Contains("Mode: QlikSaaS", Show(host, "-Profile cloud"));
        }

        [Fact]
        public void SetConfigWritesRepositoryGlobalAndProfileValuesAndAddsAndSwitchesProfiles()
        {
            using var host = new ModuleHost();

            host.Run("QOps-SetConfig -Filter 'Sales*' -Ignore '*.qvw' -GlobalSerializationType Json -GlobalEOLStyle CRLF -Mode QlikSaaS -SenseURL tenant.example -SenseUser bob -ApiKeyValue (ConvertTo-SecureString 'key-1' -AsPlainText -Force)");
            host.Run("QOps-SetConfig -Profile Desk -Mode QlikView");

            // Naming a profile in SetConfig also records it as the repository's profile, in
            // lowercase.
            Assert.Contains("Profile: desk", Local(host));
            Assert.Contains("Filter: Sales*", Local(host));
            Assert.DoesNotContain("ApiKey", Local(host));
            Assert.Contains("EolStyle: CRLF", Profiles(host));
            Assert.Contains("SerializationType: Json", Profiles(host));
            Assert.Contains("ProfileName: desk", Profiles(host));
            Assert.DoesNotContain("key-1", Profiles(host));
            Assert.Equal("key-1", Decrypt(host, "ApiKey"));
            Assert.Contains("Mode: QlikView", Show(host));

            // Switching back to default shows that the earlier Sense values were written to the
            // default profile.
            host.Run("QOps-SetConfig -Profile default");

            var shown = Show(host);
            Assert.Contains("Profile: default", shown);
            Assert.Contains("Mode: QlikSaaS", shown);
            Assert.Contains("SenseUrl: https://tenant.example/", shown);
            Assert.Contains("Ignore: *.qvw", shown);
        }

        [Fact]
        public void SetConfigWithOnlyAProfileSwitchesToAnExistingProfileAndReportsAMissingOne()
        {
            using var host = new ModuleHost();

            // A profile name with no other options only switches profiles. A missing name is
            // reported and is neither created nor switched to.
            host.Run("QOps-SetConfig -Profile none");
            Assert.Contains("There is no profile named none", host.Output.ToString());
            Assert.DoesNotContain("ProfileName: none", Profiles(host));

            host.Run("QOps-SetConfig -Profile desk -Mode QlikView; QOps-SetConfig -Profile main -SenseUser u; QOps-SetConfig -Profile ghost");
            Assert.Contains("There is no profile named ghost", host.Output.ToString());
            Assert.DoesNotContain("ProfileName: ghost", Profiles(host));
            Assert.Contains("Profile: main", Local(host));

            // Desk is matched without regard to case, and the later TasksFilter goes to the
            // repository file.
            host.Run("QOps-SetConfig -Profile Desk; QOps-SetConfig -TasksFilter 'Name=T*'");
            Assert.Contains("Mode: QlikView", Show(host));
            Assert.Contains("TasksFilter: Name=T*", Local(host));
        }

        [Fact]
        public void SingleValueCmdletsLandInTheirFilesAndAreReadBack()
        {
            using var host = new ModuleHost();

            // -Append joins the second ignore pattern with a semicolon instead of replacing the
            // first.
            host.Run(@"QOps-SetFilter 'A*'; QOps-SetIgnore '*.qvw'; QOps-SetIgnore '*.zip' -Append; QOps-SetReduce 'Big*'
                QOps-SetMode QlikSense; QOps-SetSenseUrl server.example; QOps-SetSenseUser 'dom\alice'; QOps-SetSensePath /certs/client.pfx
                QOps-SetSensePassword (ConvertTo-SecureString 's3cret' -AsPlainText -Force)");

            Assert.Contains("Filter: A*", Local(host));
            Assert.Contains("Ignore: '*.qvw;*.zip'", Local(host));
            Assert.Contains("Reduce: Big*", Local(host));
            Assert.Contains(@"SenseUser: dom\alice", Profiles(host));
            Assert.Contains("SenseCertificate: /certs/client.pfx", Profiles(host));
            Assert.DoesNotContain("s3cret", Profiles(host) + Local(host));
            Assert.Equal("s3cret", Decrypt(host, "SensePassword"));
            var shown = Show(host);
            Assert.Contains("SenseUrl: https://server.example:4747/", shown);
            Assert.Contains("Ignore: *.qvw;*.zip", shown);
            Assert.Contains(@"Senseuser: dom\alice", shown);
        }

        [Fact]
        public void ShowDefaultMakesAndWritesTheDefaultConfigurationForANewUser()
        {
            using var host = new ModuleHost();

            var shown = Show(host);

            Assert.Contains("Created default config", shown);
            Assert.Contains("Profile: default" + Environment.NewLine + "Mode: QlikSense", shown);
            Assert.Contains("ProfileName: default", Profiles(host));
            Assert.True(File.Exists(Path.Combine(host.Work, ".qopsconfig")));
        }

        [Fact]
        public void RemoveConfigRemovesWhatEachSwitchNamesAndNothingElse()
        {
            using var host = new ModuleHost();
            // Json is a global value, so it must outlive the removal of the profile that set it.
            host.Run("QOps-SetConfig -Profile one -SenseUser u1 -GlobalSerializationType Json; QOps-SetConfig -Profile two -SenseUser u2");

            host.Run("QOps-RemoveConfig -Profile one");
            Assert.DoesNotContain("ProfileName: one", Profiles(host));
            Assert.Contains("ProfileName: two", Profiles(host));
            Assert.Contains("SerializationType: Json", Profiles(host));

            // -Global drops the remaining profile and also the repository's reference to it.
            host.Run("QOps-RemoveConfig -Global");
            Assert.DoesNotContain("ProfileName: two", Profiles(host));
            Assert.DoesNotContain("Profile: two", Local(host));

            host.Run("QOps-RemoveConfig -Repository");
            Assert.False(File.Exists(Path.Combine(host.Work, ".qopsconfig")));
            Assert.Contains("SerializationType: Json", Profiles(host));

            host.Run("QOps-SetConfig -Profile three -SenseUser u3; QOps-RemoveConfig -All");
            Assert.False(File.Exists(Path.Combine(host.Home, "qopsconfig", ".qopsconfig")));
            Assert.DoesNotContain("Profile: three", Local(host));

            // Without -Force, PruneAll leaves the repository file in place; with -Force it also
            // removes the profile folder and the module's local application data folder.
            host.Run("QOps-RemoveConfig -PruneAll");
            Assert.True(File.Exists(Path.Combine(host.Work, ".qopsconfig")));
            host.Run("QOps-RemoveConfig -PruneAll -Force");
            Assert.False(File.Exists(Path.Combine(host.Work, ".qopsconfig")));
            Assert.False(Directory.Exists(Path.Combine(host.Home, "qopsconfig")));
            Assert.False(Directory.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Qops")));
        }

        [Fact]
        public void ProfileIsChosenByArgumentThenRepositoryThenEnvironmentThenDefault()
        {
            using var host = new ModuleHost();
            // Profiles are made in the order default, a, c, b, so the repository file ends up
            // naming b.
            host.Run("'default', 'a', 'c', 'b' | ForEach-Object { QOps-SetConfig -Profile $_ -SenseUser ('user-' + $_) }");

            try
            {
                host.Run("$env:QopsProfile = 'c'");
                // The order of choice is checked: the argument A wins (matched to a); then the
                // repository's b; then, in a folder with no repository file, the environment's c;
                // then, with neither, default.
                Assert.Contains("Senseuser: user-a", Show(host, "-Profile A"));
                Assert.Contains("Senseuser: user-b", Show(host));
                host.Run("Set-Location (New-Item -ItemType Directory ../other)");
                Assert.Contains("Senseuser: user-c", Show(host));
                host.Run("$env:QopsProfile = $null; Set-Location (New-Item -ItemType Directory ../third)");
                Assert.Contains("Senseuser: user-default", Show(host));
            }
            finally
            {
                // The environment variable belongs to the whole test process, so it is cleared
                // even when an assertion fails.
                Environment.SetEnvironmentVariable("QopsProfile", null);
            }
        }

        [Theory]
        [InlineData(QopsMode.QlikSense, QlikSenseAuthMode.Certificate, "server.example", "https://server.example:4747/")]
        [InlineData(QopsMode.QlikSense, QlikSenseAuthMode.QopsProxyViaAzureAD, "https://proxy.example:8443", "https://proxy.example:8443/")]
        [InlineData(QopsMode.QlikSaaS, QlikSenseAuthMode.Certificate, "http://myhttpserver.example:8080", "https://myhttpserver.example:8080/")]
        [InlineData(QopsMode.QlikSaaS, QlikSenseAuthMode.Certificate, "", null)]
        public void SenseUrlTakesHttpsAndTheServerPortUnlessProxyOrCloud(QopsMode mode, QlikSenseAuthMode auth, string url, string expected)
        {
            var config = new QopsConfig { Mode = mode, QlikSenseAuthMode = auth, SenseUrl = url };

            // Traced from the rows: QlikSense with certificate adds https and port 4747; the proxy
            // auth keeps its given port; QlikSaaS turns http into https and keeps the port; an
            // empty URL reads back as null.
            Assert.Equal(expected, config.SenseUrl);
        }

        [Fact]
        public void SetConfigKeepsWhatIsNotGivenAndReplacesOnlyItsOwnProfile()
        {
            using var host = new ModuleHost();
            host.Run("QOps-SetConfig -Profile other -SenseUser o; QOps-SetConfig -Profile main -SenseUser u -SenseURL server.example -Ignore '*.qvw'");

            // Only the options given are replaced. The user and the ignore pattern of main stay,
            // and profile other is untouched.
            host.Run("QOps-SetConfig -Reduce 'Big*' -SenseAuthMode QopsProxyViaAzureAD -SenseURL https://proxy.example:8443");

            var shown = Show(host);
            Assert.Contains("Profile: main", shown);
            Assert.Contains("Senseuser: u", shown);
            Assert.Contains("SenseUrl: https://proxy.example:8443/", shown);
            Assert.Contains("Ignore: *.qvw", shown);
            Assert.Contains("Reduce: Big*", shown);
            Assert.Contains("Senseuser: o", Show(host, "-Profile other"));
        }
    }
}
