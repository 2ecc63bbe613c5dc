/*
 * Offers PowerShell tab completion for branch names. It finds the caller's current filesystem
 * location through a PowerShell instance bound to the current runspace. It then lists branches
 * there with PowershellGitHelper and keeps those that start with the typed text.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Language;

namespace QopsModule.Helpers
{
    public class BranchArgumentCompleter : IArgumentCompleter
    {
        public BranchArgumentCompleter()
        {
        }

        public IEnumerable<CompletionResult> CompleteArgument(string commandName, string parameterName, string wordToComplete, CommandAst commandAst,
    IDictionary fakeBoundParameters)
        {
            string path;
            using (PowerShell pwsh = PowerShell.Create(RunspaceMode.CurrentRunspace))
            {
                // $ExecutionContext evaluated in the current runspace yields the session's
                // EngineIntrinsics, which gives the working directory the user is in.
                EngineIntrinsics executionContext = pwsh.AddScript("$ExecutionContext").Invoke<EngineIntrinsics>()[0];
                path = executionContext.SessionState.Path.CurrentFileSystemLocation.ProviderPath;
            }

            List<CompletionResult> ret = new();

            // CompleteArgument is synchronous, so the async branch listing is waited on with
            // .Result.
            var branches = PowershellGitHelper.ListBranches(path).Result;
            if (string.IsNullOrEmpty(wordToComplete))
            {
                return branches.Select(x => new CompletionResult(x));
            }
            else
            {
                // StartsWith here is case-sensitive, so "Main" does not complete "main".
                return branches.Where(x => x.StartsWith(wordToComplete)).Select(x => new CompletionResult(x));
            }
        }
    }
}
