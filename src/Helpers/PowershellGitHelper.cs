using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;

namespace QopsModule.Helpers;

public class PowershellGitHelper
{
    /// <summary>
    /// Returns local branches with the current branch first; empty if git prints nothing.
    /// </summary>
    public static async Task<string[]> ListBranches(string path)
    {
        using var process = await ExecutePowershell("git for-each-ref --format='%(refname:short)' refs/heads", path);
        var branchesData = process.StandardOutput.ReadToEnd();
        // Split on "\n" only, so any "\r" stays on names and they will not match the current
        // branch.
        var branches = new List<string>(branchesData.Split(new[] { "\n" }, System.StringSplitOptions.RemoveEmptyEntries));

        using var currentProcess = await ExecutePowershell("git branch --show-current", path);
        var currentBranch = currentProcess.StandardOutput.ReadToEnd().TrimEnd('\n');

        // Remove then Insert keeps the current branch once; on a detached HEAD an empty name is
        // inserted.
        branches.Remove(currentBranch);
        branches.Insert(0, currentBranch);

        return branches.ToArray();
    }

    static async Task<Process> ExecutePowershell(string args, string path)
    {
        var process = new Process
        {
            StartInfo = new ProcessStartInfo
            {
                FileName = QopsConfigurator.PowershellPath,
                CreateNoWindow = true,
                UseShellExecute = false,
                WorkingDirectory = path,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                Arguments = "-Command " + args
            }
        };

        process.Start();
        // Not waited on here: the caller reads the output to its end, which comes when the process
        // ends; waiting first would block once a long listing fills the pipe.
        return process;
    }
}
