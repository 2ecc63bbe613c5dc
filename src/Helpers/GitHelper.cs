/*
 * Answers git questions about one app folder by running git through the PowerShell session that
 * hosts the module, and uses the answers to decide which files of an app changed since its last
 * recorded state. Most queries move the session to AppPath, run a git command through RunScript,
 * then move back to the folder captured at construction, because the commands run in the session's
 * current folder. SaveAppHash stores the current commit hash and the uncommitted paths with the
 * app through IQopsHelper. LoadChangedFiles reads that record back, merges the diffs since that
 * hash with old and new uncommitted paths, and returns full paths or a single "*" entry.
 */
using Newtonsoft.Json;
using QopsModule.Dtos;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Language;
using System.Text;

namespace QopsModule.Helpers
{
    public class GitHelper
    {
        private SessionState SessionState { get; set; }
        private string RepositoryPath { get; set; }
        /// <summary>
        /// Captured once in the constructor; every method that switches to AppPath returns here,
        /// not to wherever the session was at call time.
        /// </summary>
        private string CurrentLocation { get; set; }
        private string AppPath { get; set; }
        private Logger Logger { get; set; }
        private IQopsHelper QOpsHelper { get; set; }

        public GitHelper(SessionState sessionState, string repositoryPath, string appPath, IQopsHelper qopsHelper)
        {
            SessionState = sessionState;
            RepositoryPath = repositoryPath;
            AppPath = appPath;
            CurrentLocation = sessionState.Path.CurrentFileSystemLocation.Path;
            Logger = qopsHelper.Logger;
            QOpsHelper = qopsHelper;
        }

        public static bool Prefix()
        {
            return false;
        }

        /// <summary>
        /// Gets last commit hash for the current directory
        /// </summary>
        /// <returns></returns>
        public string GetCommitHashByDirectory()
        {
            // Unlike the methods below it does not switch to AppPath, so the hash comes from the
            // repository holding the session's current folder; First throws if git prints nothing.
            return RunScript($"git log -n 1 --format=%H").First().ToString();
        }

        /// <summary>
        /// Check if the app directory is a git repository
        /// </summary>
        /// <returns></returns>
        public bool IsGitDir()
        {
            try
            {
                SessionState.Path.SetLocation(AppPath);
                // True when git status prints at least one line of output.
                var result = RunScript("git status").Any();
                // Not reached when the script throws; the catch then returns to the caller's
                // folder.
                SessionState.Path.SetLocation(CurrentLocation);
                return result;
            }
            catch
            {
                SessionState.Path.SetLocation(CurrentLocation);
                return false;
            }
        }

        /// <summary>
        /// Gets list of modified but not yet committed changes
        /// </summary>
        /// <returns></returns>
        public IEnumerable<string> GetUncommittedFiles()
        {
            SessionState.Path.SetLocation(AppPath);
            // Porcelain lines start with two status characters and a space, so Substring(3) leaves
            // the path, and quotes git puts around unusual names are trimmed; for example " M
            // apps/sales/load.qvs" becomes "apps/sales/load.qvs".
            IEnumerable<string> result = RunScript($"git status --porcelain {QuoteArgument(AppPath)}")
                .Select(x => x.ToString().Substring(3).TrimStart('"').TrimEnd('"'));
            SessionState.Path.SetLocation(CurrentLocation);
            return result;
        }

        /// <summary>
        /// Gets list of pushed changes between given hashes
        /// </summary>
        /// <param name="fromCommitHash"></param>
        /// <param name="toCommitHash"></param>
        /// <returns></returns>
        public IEnumerable<string> GetDiffs(string fromCommitHash, string toCommitHash)
        {
            SessionState.Path.SetLocation(AppPath);
            // --name-only prints one repository-relative path per file that differs between the
            // two commits, limited to AppPath; an empty hash is dropped by QuoteArgument and so
            // never reaches git as an argument.
            IEnumerable<string> result = RunScript($"git diff --name-only {QuoteArgument(fromCommitHash)} {QuoteArgument(toCommitHash)} {QuoteArgument(AppPath)}")
                .Select(x => x.ToString().TrimStart('"').TrimEnd('"'));
            SessionState.Path.SetLocation(CurrentLocation);
            return result;
        }

        /// <summary>
        /// Gets commit hash of last commit
        /// </summary>
        /// <returns></returns>
        public string GetCurrentCommitHash()
        {
            SessionState.Path.SetLocation(AppPath);
            // FirstOrDefault with ?. yields null rather than throwing when git prints nothing.
            var result = RunScript("git rev-parse HEAD").FirstOrDefault()?.ToString();
            SessionState.Path.SetLocation(CurrentLocation);
            return result;
        }

        /// <summary>
        /// Returns relative path of given file compared to the repository
        /// </summary>
        /// <param name="relativeTo">Base repository path</param>
        /// <param name="path">File path to check</param>
        /// <returns></returns>
        public string GetRelativePath(string relativeTo, string path)
        {
            // Takes the folder part of path and removes every occurrence of relativeTo; with
            // relativeTo "C:\repo" and path "C:\repo\apps\a.qvs" the result is "\apps".
            return Path.GetDirectoryName(path).Replace(relativeTo, "");
        }

        /// <summary>
        /// Try and calculate which files have been modified since last reload, based on git history
        /// </summary>
        /// <param name="appId"></param>
        /// <returns></returns>
        public IEnumerable<string> LoadChangedFiles(string appId)
        {
            // The folder's own name is used below to spot git reporting the whole app folder as
            // one entry.
            var dirName = new DirectoryInfo(AppPath).Name;
            var parentDir = new DirectoryInfo(AppPath).Parent; // need also parent folder, coz git does
            var appHashJson = QOpsHelper.GetAppHashFromQlik(appId);
            // Without a repository or without a stored hash record there is nothing to compare
            // against, so the single "*" entry is returned instead of a file list.
            if (IsGitDir() && !string.IsNullOrEmpty(appHashJson))
            {
                Logger.LogDebug("AppHash.txt from server: \n" + appHashJson);
                AppHash appHash = JsonConvert.DeserializeObject<AppHash>(appHashJson);

                var beginCommitHash = appHash.Hash;
                var endCommitHash = GetCurrentCommitHash();

                Logger.LogDebug("Current commit " + endCommitHash);

                var diffs = GetDiffs(beginCommitHash, endCommitHash);
                foreach (var item in diffs)
                {
                    Logger.LogDebug("Diff: " + item);
                }
                var uncommitted = GetUncommittedFiles();
                // Union drops duplicates; the recorded UntrackedFiles are the paths that were
                // uncommitted when SaveAppHash ran, so they count as changed again even when
                // committed unchanged since.
                var uncommittedWithUntrackedFiles = uncommitted.Union(diffs).Union(appHash.UntrackedFiles);
                var files = uncommittedWithUntrackedFiles.Select(x => x.TrimStart('/'));
                // git lists an untracked folder as one entry ending in "/"; for AppPath
                // "C:\repo\apps\sales" an entry "apps/sales/" matches, and the whole app is then
                // treated as changed.
                if (files.Any(x => x.EndsWith(dirName + "/")))
                {
                    return new List<string>() { "*" };
                }
                else
                {
                    // Each repository-relative path is joined to RepositoryPath and normalised to
                    // a full path.
                    return files.Select(x => new DirectoryInfo(Path.Combine(RepositoryPath, x)).FullName);
                }
            }
            else
            {
                return new List<string>() { "*" };
            }
        }

        public void SaveAppHash(string appId)
        {
            // Outside a repository nothing is uploaded.
            if (IsGitDir())
            {
                var hash = new AppHash
                {
                    Hash = GetCurrentCommitHash(),
                    UntrackedFiles = GetUncommittedFiles(),
                };

                // The record is turned into content entries by IQopsHelper and each one is
                // uploaded to the app separately.
                var entries = QOpsHelper.GetAppHashContentEntries(hash);

                foreach (var entry in entries)
                {
                    QOpsHelper.UploadStaticContent(appId, entry);
                }
            }
        }

        public static Stream ObjToStream(object obj)
        {
            // Serialises obj to JSON and wraps its UTF-8 bytes in a new MemoryStream positioned at
            // the start; the caller owns and disposes the stream.
            var json = JsonConvert.SerializeObject(obj);
            var byteArray = Encoding.UTF8.GetBytes(json);
            return new MemoryStream(byteArray);
        }

        public IEnumerable<PSObject> RunScript(string script)
        {
            // The script runs in the module's session state, so relative paths and git's working
            // folder follow that session's current location; each output line of a native command
            // comes back as one PSObject.
            var scriptBlock = ScriptBlock.Create(script);
            Logger.LogDebug("Running script: \n" + script);
            return SessionState.InvokeCommand.InvokeScript(SessionState, scriptBlock);
        }

        private static string QuoteArgument(string value)
        {
            // Single quotes with escaped content keep PowerShell from expanding $ or other
            // characters in paths and hashes; for "it's app" the result is 'it''s app'. Null or
            // empty gives an empty string, so the argument disappears from the command.
            return string.IsNullOrEmpty(value) ? string.Empty : "'" + CodeGeneration.EscapeSingleQuotedStringContent(value) + "'";
        }
    }
}
