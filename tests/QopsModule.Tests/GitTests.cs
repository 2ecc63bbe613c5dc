/*
 * Tests the commit, push and pull jobs with git run directly on disk, along with the branch shown
 * in the prompt and offered by tab completion. The static helpers Git, RemoteWithRelease and Write
 * build the repositories each test starts from, and GitServerTests uses them too. Every test
 * creates its own ModuleHost. Its Home holds the bare remotes and seeds, and its Work is the
 * folder the cmdlets run in. The job's output serves as the assertion message, so a failure shows
 * what the cmdlet reported.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Threading.Tasks;
using Xunit;

namespace QopsModule.Tests
{
    /// <summary>
    /// Commit, Push and Pull against a bare repository on disk, and the branch in the prompt and
    /// the branch completion.
    /// </summary>
    public class GitTests
    {
        /// <summary>
        /// Runs git in the folder and returns what it printed; the test fails when git does.
        /// </summary>
        internal static string Git(string folder, string args)
        {
            // Output is redirected so it can be returned, and redirection requires shell execution
            // to be off.
            var start = new ProcessStartInfo("git", args)
            {
                WorkingDirectory = folder,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            using var process = Process.Start(start);
            string output = process.StandardOutput.ReadToEnd();
            string error = process.StandardError.ReadToEnd();
            process.WaitForExit();
            // A failing git command fails the test with its error text instead of returning
            // partial output.
            Assert.True(process.ExitCode == 0, $"git {args}: {error}");
            // Trimming drops git's trailing newline, so one-line results such as a branch name
            // compare directly with a plain string.
            return output.Trim();
        }

        /// <summary>
        /// A bare repository next to the host's folders whose branch release holds two apps.
        /// </summary>
        internal static string RemoteWithRelease(ModuleHost host)
        {
            // The remote is bare so it accepts pushes to release; the seed is a separate working
            // repository used only to fill it.
            string remote = Path.Combine(host.Home, "remote.git");
            string seed = Directory.CreateDirectory(Path.Combine(host.Home, "seed")).FullName;
            Git(host.Home, $"init -q --bare \"{remote}\"");
            Git(seed, "init -q -b release");
            Write(seed, "Sales/App.json", "{\"name\":\"Sales\"}");
            Write(seed, "Budget/App.json", "{\"name\":\"Budget\"}");
            // The pushed branch includes a .qopsconfig with an empty filter, and the pull test
            // checks it arrives byte for byte.
            Write(seed, ".qopsconfig", "filter: ''\n");
            Git(seed, "add .");
            Git(seed, "commit -q -m apps");
            Git(seed, $"push -q \"{remote}\" release");
            return remote;
        }

        internal static void Write(string folder, string name, string text)
        {
            string path = Path.Combine(folder, name);
            // Parent folders are created first, so names such as Sales/App.json work in an empty
            // folder.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        [Fact]
        public void CommitNoPrepareCommitsTheFolderAndTheIgnoreEntriesOnTheBranch()
        {
            using var host = new ModuleHost(typeof(InvokeCommitJobCmdlet));
            Write(host.Work, "Sales/App.json", "{\"name\":\"Sales\"}");
            Write(host.Work, "Budget/App.json", "{\"name\":\"Budget\"}");
            // The log file matches the *.log ignore entry given below and must not be committed.
            Write(host.Work, "debug.log", "scratch");

            // The ignore list is split on semicolons, giving the two .gitignore entries *.log and
            // tmp/.
            host.Run("Invoke-CommitJob -Branch feature -Message 'first apps' -NoPrepare -Ignore '*.log;tmp/'");

            string output = host.Output.ToString();
            Assert.True(Directory.Exists(Path.Combine(host.Work, ".git")), output);
            Assert.Equal("feature", Git(host.Work, "branch --show-current"));
            Assert.Equal("first apps", Git(host.Work, "log -1 --format=%s feature"));
            string[] committed = Git(host.Work, "ls-tree -r --name-only feature").Split('\n');
            // ls-tree lists paths in sorted order. .qopsconfig is in the commit although the test
            // never wrote it, so the job created it.
            Assert.Equal(new[] { ".gitignore", ".qopsconfig", "Budget/App.json", "Sales/App.json" }, committed);
            string[] ignored = Git(host.Work, "show feature:.gitignore").Split('\n');
            Assert.Contains("*.log", ignored);
            Assert.Contains("tmp/", ignored);
        }

        [Fact]
        public void PushSendsTheLocalBranchToTheRemoteUnderTheRemoteName()
        {
            using var host = new ModuleHost(typeof(InvokePushJobCmdlet));
            string remote = Path.Combine(host.Home, "remote.git");
            Git(host.Home, $"init -q --bare \"{remote}\"");
            // The work folder is a repository on feature with no remote, and afterwards its origin
            // must be the -URL given.
            Git(host.Work, "init -q -b feature");
            Write(host.Work, "Sales/App.json", "{\"name\":\"Sales\"}");
            Write(host.Work, "Budget/App.json", "{\"name\":\"Budget\"}");

            host.Run($"Invoke-PushJob -LocalBranch feature -RemoteBranch release -Message 'two apps' -NoPrepare -URL '{remote}'");

            string output = host.Output.ToString();
            // Only release exists on the remote, so the local name feature was not pushed.
            Assert.Equal("release", Git(remote, "for-each-ref --format=%(refname:short) refs/heads"));
            Assert.True(Git(remote, "log -1 --format=%s release") == "two apps", output);
            Assert.Contains("Budget/App.json", Git(remote, "ls-tree -r --name-only release"));
            Assert.Equal(remote, Git(host.Work, "remote get-url origin"));
        }

        [Fact]
        public void PullNoBuildBringsTheRemoteBranchIntoANewFolderOnTheLocalBranch()
        {
            using var host = new ModuleHost(typeof(InvokePullJobCmdlet));
            string remote = RemoteWithRelease(host);

            host.Run($"Invoke-PullJob -LocalBranch qa -RemoteBranch release -NoBuild -URL '{remote}'");

            string output = host.Output.ToString();
            Assert.True(File.Exists(Path.Combine(host.Work, "Sales/App.json")), output);
            Assert.True(File.Exists(Path.Combine(host.Work, "Budget/App.json")));
            Assert.Equal("filter: ''\n", File.ReadAllText(Path.Combine(host.Work, ".qopsconfig")));
            Assert.Equal("qa", Git(host.Work, "branch --show-current"));
            Assert.Equal(Git(remote, "rev-parse release"), Git(host.Work, "rev-parse qa"));
        }

        [Fact]
        public void PullTakesTheGivenUrlOverTheOriginOfTheFolder()
        {
            using var host = new ModuleHost(typeof(InvokePullJobCmdlet));
            string remote = RemoteWithRelease(host);
            // The folder's origin is the first remote, so only -URL makes the pull read the other
            // one.
            Git(host.Work, $"clone -q -b release \"{remote}\" .");
            string other = Path.Combine(host.Home, "other.git");
            Git(host.Home, $"init -q --bare \"{other}\"");
            // The seed left by RemoteWithRelease still has release checked out, so Extra is
            // committed on top of the two apps and pushed to the second remote.
            string seed = Path.Combine(host.Home, "seed");
            Write(seed, "Extra/App.json", "{\"name\":\"Extra\"}");
            Git(seed, "add .");
            Git(seed, "commit -q -m extra");
            Git(seed, $"push -q \"{other}\" release");

            host.Run($"Invoke-PullJob -LocalBranch qa -RemoteBranch release -NoBuild -URL '{other}'");

            Assert.True(File.Exists(Path.Combine(host.Work, "Extra/App.json")), host.Output.ToString());
            Assert.Equal(Git(other, "rev-parse release"), Git(host.Work, "rev-parse qa"));
        }

        [Fact]
        public void PushAndPullRefuseAnotherBranchNameThatExistsAndAPullWithoutRemote()
        {
            using var host = new ModuleHost(typeof(InvokePushJobCmdlet), typeof(InvokePullJobCmdlet));
            string remote = RemoteWithRelease(host);
            string released = Git(remote, "rev-parse release");
            // A folder with no repository at all, for the case with neither origin nor URL.
            string fresh = Directory.CreateDirectory(Path.Combine(host.Home, "fresh")).FullName;

            // No -URL and no origin: nothing is pulled.
            host.Run($"Set-Location '{fresh}'; Invoke-PullJob -LocalBranch main -RemoteBranch release -NoBuild");
            Assert.Contains("Repo doesnt contain any origin and specified url is missing or invalid", host.Output.ToString());
            Assert.False(File.Exists(Path.Combine(fresh, "Sales/App.json")));

            // The remote's release exists, so another local branch may not be pushed onto it.
            Git(host.Work, $"clone -q -b release \"{remote}\" .");
            Git(host.Work, "checkout -q -b other");
            Write(host.Work, "Sales/App.json", "{\"name\":\"Changed\"}");
            // The location set here stays for the next run, so the pull below also works in the
            // work folder.
            host.Run($"Set-Location '{host.Work}'; Invoke-PushJob -LocalBranch other -RemoteBranch release -Message 'changed' -NoPrepare");
            // Output is not cleared between runs, so each Contains check sees the text gathered so
            // far.
            Assert.Contains("Could not push to another remote branch due to branch already exists.", host.Output.ToString());
            Assert.Equal(released, Git(remote, "rev-parse release"));
            Assert.Equal("release", Git(remote, "for-each-ref --format=%(refname:short) refs/heads"));

            // The local branch other exists, so release may not be pulled into it.
            host.Run("Invoke-PullJob -LocalBranch other -RemoteBranch release -NoBuild");
            Assert.Contains("Could not pull from another remote branch due to local branch with specified name already exists.", host.Output.ToString());
            // The changed file is still there, so the refused pull touched nothing.
            Assert.Equal("{\"name\":\"Changed\"}", File.ReadAllText(Path.Combine(host.Work, "Sales/App.json")));
        }

        [Fact]
        public void PromptShowsTheCurrentBranchAndCompletionOffersItFirst()
        {
            using var host = new ModuleHost();
            Git(host.Work, "init -q -b main");
            Git(host.Work, "commit -q --allow-empty -m start");
            Git(host.Work, "branch feature");
            Git(host.Work, "branch fix");
            // Checking out fix makes it the current branch, which the prompt must show and
            // completion must put first.
            Git(host.Work, "checkout -q fix");

            // Any QOps cmdlet sets the prompt when it ends.
            host.Run("QOps-SetFilter '*'");
            // The prompt function returns a single string.
            string prompt = host.Run("prompt").Single().ToString();
            var all = host.Run("(TabExpansion2 'QOps-Pull -LocalBranch ').CompletionMatches.CompletionText");
            var f = host.Run("(TabExpansion2 'QOps-Commit -Branch f').CompletionMatches.CompletionText");

            Assert.Equal($"PS QOps {host.Work} | fix>", prompt);
            // fix comes first as the current branch, ahead of feature and main.
            Assert.Equal(new[] { "fix", "feature", "main" }, all.Select(x => x.ToString()));
            // The prefix f narrows the list to fix and feature, with the current branch still
            // first.
            Assert.Equal(new[] { "fix", "feature" }, f.Select(x => x.ToString()));
        }

        [Fact]
        public void CompletionOffersEveryBranchOfARepositoryWithManyBranches()
        {
            var host = new ModuleHost();
            Git(host.Work, "init -q -b main");
            Git(host.Work, "commit -q --allow-empty -m start");
            // 3000 branches, whose listing is more than the 64 KB a pipe holds.
            string head = Git(host.Work, "rev-parse HEAD");
            for (int i = 0; i < 3000; i++)
            {
                // Writing loose ref files, each holding the HEAD hash and a newline, makes the
                // branches without running git 3000 times.
                Write(host.Work, $".git/refs/heads/feature-with-a-rather-long-name-{i:0000}", head + "\n");
            }

            // Runs on another task so a hang is caught by the timeout below instead of blocking
            // the test.
            var all = Task.Run(() => host.Run("(TabExpansion2 'QOps-Pull -LocalBranch ').CompletionMatches.CompletionText"));

            // A completion that never ends holds the runspace, so the host is disposed only after it.
            Assert.True(all.Wait(60000), "the branch completion did not end");
            host.Dispose();
            // The 3000 written branches plus main give 3001 matches.
            Assert.Equal(3001, all.Result.Count);
            // main comes first even though the feature-... names sort before it, because it is the
            // current branch.
            Assert.Equal("main", all.Result[0].ToString());
        }
    }
}
