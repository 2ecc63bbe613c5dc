/*
 * Supplies PowerShell argument completion from the configured profile names. The typed prefix is
 * not used to filter, so every profile is offered. A null profile list gives no completions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Language;

namespace QopsModule.Helpers
{
    public class ProfileArgumentCompleter : IArgumentCompleter

    { 
        public IEnumerable<CompletionResult> CompleteArgument(string commandName, string parameterName, string wordToComplete, CommandAst commandAst, IDictionary fakeBoundParameters)
        {
            var profiles = QopsConfigurator.GetProfiles();
            if (profiles == null) {
                return Array.Empty<CompletionResult>();
            }

            return profiles.Select(x => new CompletionResult(x));
        }
    }
}
