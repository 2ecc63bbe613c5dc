/*
 * Runs optional user PowerShell hook scripts kept in a ".qopshooks" folder under the session's
 * current location, around a whole command and around each item a command loops over. Each Start
 * method first stores its data in the session variable $result, then builds a script name from
 * before or after, an optional "Each" and the command's noun, and runs that script with $result as
 * its first argument. Whole-command hooks fall back to beforeEach.ps1 or afterEach.ps1 unless the
 * command is excluded; per-item hooks have no fallback. Hook failures are logged and not rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Language;

namespace QopsModule.Helpers
{
    public class HookHelper
    {
        public HookHelper(string command, SessionState sessionState, Logger logger, Dictionary<string, object> parameters)
        {
            SessionState = sessionState;
            // Keeps the part after the first '-', so "Get-Apps" gives "Apps"; the command name
            // must contain a '-' or indexing [1] throws.
            CommandName = command.Split('-')[1];
            Logger = logger;
            Parameters = parameters;
        }

        /// <summary>
        /// Commands that never run the default beforeEach.ps1 or afterEach.ps1; entries such as
        /// "Set*" and "Show*" are patterns matched with WildcardOptions.IgnoreCase.
        /// </summary>
        private static readonly string[] _excludedCommandNames = new string[]
        {
            "Activate",
            "AddApps",
            "AddExtensions",
            "Apps",
            "CheckLicense",
            "ClearFilters",
            "Configure",
            "Deactivate",
            "LeaseLicense",
            "RemoveConfig",
            "Set*",
            "Show*",
            "Version"
        };

        public void StartAfterScript(IEnumerable<object> output)
        {
            // $result must be set before the script runs, because the invoked script line passes
            // $result as its argument.
            SessionState.PSVariable.Set("result", output);
            RunScript(isBefore: false);
        }

        public void StartBeforeScript()
        {
            // Before the command, hooks receive the command's parameters; after it, its output.
            SessionState.PSVariable.Set("result", Parameters);
            RunScript(isBefore: true);
        }

        public void StartAfterScriptInLoop(Dictionary<string, object> parameters)
        {
            SessionState.PSVariable.Set("result", parameters);
            RunScriptInLoop(isBefore: false);
        }

        public void StartBeforeScriptInLoop(Dictionary<string, object> parameters)
        {
            SessionState.PSVariable.Set("result", parameters);
            RunScriptInLoop(isBefore: true);
        }

        /// <summary>
        /// Read on every use, so hooks are looked up under the location current at run time, not at
        /// construction.
        /// </summary>
        private string UserFolderPath => SessionState.Path.CurrentFileSystemLocation.Path;
        private string CommandName { get; set; }
        private Logger Logger { get; set; }
        private SessionState SessionState { get; set; }
        private Dictionary<string, object> Parameters { get; set; }

        private void InvokePSScript(string scriptPath)
        {
            try
            {
                // The path is single-quoted with escaping and called with &, so spaces and quotes
                // in it stay literal.
                string script = $"& '{CodeGeneration.EscapeSingleQuotedStringContent(scriptPath)}' $result";
                ScriptBlock sb = ScriptBlock.Create(script);
                SessionState.InvokeCommand.InvokeScript(SessionState, sb);
            }
            catch (Exception ex)
            {
                // Hook errors are only logged, so a failing script never stops the command that
                // triggered it.
                Logger.LogInformation(ex.Message);
                Logger.LogDebug(ex);
            }
        }

        private void RunScriptInLoop(bool isBefore)
        {
            // For example command "Apps" with isBefore false looks for "afterEachApps.ps1".
            var scriptName = (isBefore ? "before" : "after") + "Each" + CommandName + ".ps1";

            var hooksPath = Path.Combine(UserFolderPath, ".qopshooks");
            var scriptPath = Path.Combine(hooksPath, scriptName);

            // Unlike RunScript, a missing folder is neither created nor reported here.
            if (File.Exists(scriptPath))
            {
                Logger.LogInformation("The " + scriptName + " script is running.");
                InvokePSScript(scriptPath);
            }
        }

        private void RunScript(bool isBefore)
        {
            var scriptName = (isBefore ? "before" : "after") + CommandName + ".ps1";
            var defaultScriptName = isBefore ? "beforeEach.ps1" : "afterEach.ps1";

            var hooksPath = Path.Combine(UserFolderPath, ".qopshooks");
            var scriptPath = Path.Combine(hooksPath, scriptName);
            var defaultScriptPath = Path.Combine(hooksPath, defaultScriptName);

            // A missing hooks folder means no hooks; it is created after a command has run so the
            // user finds a place for scripts.
            if (!Directory.Exists(hooksPath))
            {
                if (!isBefore)
                {
                    Directory.CreateDirectory(hooksPath);
                }
                return;
            }

            // A command-specific script takes precedence, and the default script is then skipped.
            if (File.Exists(scriptPath))
            {
                Logger.LogInformation("The " + scriptName + " script is running.");
                InvokePSScript(scriptPath);
            }
            else if (File.Exists(defaultScriptPath) && !_excludedCommandNames.Any(x => CommandName.IsMatch(x, WildcardOptions.IgnoreCase)))
            {
                Logger.LogInformation("The " + defaultScriptName + " script is running.");
                InvokePSScript(defaultScriptPath);
            }
        }
    }
}
