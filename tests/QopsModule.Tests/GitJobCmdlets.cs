using System;
using System.Collections;
using System.IO;
using System.Management.Automation;
using System.Runtime.CompilerServices;

namespace QopsModule.Tests
{
    /// <summary>
    /// The git the jobs start keeps the machine's identity (the user's global git config) while
    /// the tests move HOME to temporary folders; set before any test runs.
    /// </summary>
    internal static class GitIdentity
    {
        [ModuleInitializer]
        internal static void KeepMachineIdentity()
        {
            // A GIT_CONFIG_GLOBAL that is already set is never replaced, and without HOME nothing
            // is set.
            if (Environment.GetEnvironmentVariable("GIT_CONFIG_GLOBAL") == null && Environment.GetEnvironmentVariable("HOME") != null)
            {
                // Resolved from HOME at module load, before any test moves HOME, so later moves do
                // not hide the identity.
                Environment.SetEnvironmentVariable("GIT_CONFIG_GLOBAL", Path.Combine(Environment.GetEnvironmentVariable("HOME"), ".gitconfig"));
            }
        }
    }

    /// <summary>
    /// QOps-Commit after its licence check.
    /// </summary>
    [Cmdlet(VerbsLifecycle.Invoke, "CommitJob")]
    public class InvokeCommitJobCmdlet : FilteredQopsCmdlet
    {
        [Parameter(Mandatory = false)]
        public QopsMode? Mode;

        [Parameter]
        public string Sort { get; set; } = "";
        [Parameter]
        public string Reduce;
        [Parameter(Mandatory = true)]
        public string Branch;
        [Parameter(Mandatory = true)]
        public string Message;
        [Parameter]
        public string Ignore;
        [Parameter]
        public SwitchParameter NoPrepare;

        protected override void ProcessRecord()
        {
            try
            {
                var localConfig = Configurator.GetConfigOrConfigure(false);
                // Without a config the cmdlet ends and writes nothing.
                if (localConfig == null)
                {
                    return;
                }
                // Each of these falls back to the config only when the parameter is null; a ""
                // that is passed counts as given.
                Mode ??= localConfig.Mode;
                var actions = QlikActionsFactory.Create(Mode.Value, localConfig, this, Logger);
                Reduce ??= localConfig.Reduce;
                Filter ??= localConfig.Filter;
                Ignore ??= localConfig.Ignore;
                // SplitBySemicolon keeps a backslash-escaped semicolon inside one entry.
                var res = actions.Commit(rootDir: RootDir, Branch, message: Message, filter: SplitBySemicolon(Filter),
                    reduce: SplitBySemicolon(Reduce), SplitBySemicolon(Ignore), sortFilter: Sort, noprepare: NoPrepare);
                Output = res;
                WriteObject(res);
            }
            catch (Exception e)
            {
                ShowError(e);
            }
        }
    }

    /// <summary>
    /// QOps-Push after its licence check.
    /// </summary>
    [Cmdlet(VerbsLifecycle.Invoke, "PushJob")]
    public class InvokePushJobCmdlet : FilteredQopsCmdlet
    {
        [Parameter(Mandatory = false)]
        public QopsMode? Mode;

        [Parameter]
        public string Sort { get; set; } = "";
        [Parameter]
        public string Reduce;
        [Parameter]
        public string Ignore;
        [Parameter(Mandatory = true)]
        public string LocalBranch;
        [Parameter(Mandatory = true)]
        public string RemoteBranch;
        [Parameter(Mandatory = true)]
        public string Message;
        [Parameter(Mandatory = false)]
        public string URL;
        [Parameter]
        public SwitchParameter NoPrepare;

        protected override void ProcessRecord()
        {
            try
            {
                var localConfig = Configurator.GetConfigOrConfigure(false);
                if (localConfig == null)
                {
                    return;
                }
                Mode ??= localConfig.Mode;
                var actions = QlikActionsFactory.Create(Mode.Value, localConfig, this, Logger);
                Reduce ??= localConfig.Reduce;
                Filter ??= localConfig.Filter;
                Ignore ??= localConfig.Ignore;
                var res = actions.Push(RootDir, LocalBranch, Message, SplitBySemicolon(Filter), SplitBySemicolon(Reduce),
                    SplitBySemicolon(Ignore), RemoteBranch, URL, Sort, NoPrepare);
                Output = res;
                WriteObject(res);
            }
            catch (Exception e)
            {
                ShowError(e);
            }
        }
    }

    /// <summary>
    /// QOps-Pull after its licence check.
    /// </summary>
    [Cmdlet(VerbsLifecycle.Invoke, "PullJob")]
    public class InvokePullJobCmdlet : FilteredQopsCmdlet
    {
        [Parameter(Mandatory = false)]
        public QopsMode? Mode;

        [Parameter]
        public string Sort { get; set; } = "";
        [Parameter]
        public string Reduce;
        [Parameter]
        public Hashtable Placeholders;
        [Parameter(Mandatory = true)]
        public string LocalBranch;
        [Parameter(Mandatory = true)]
        public string RemoteBranch;
        [Parameter(Mandatory = false)]
        public string URL;
        [Parameter]
        public SwitchParameter NoBuild;

        protected override void ProcessRecord()
        {
            try
            {
                var localConfig = Configurator.GetConfigOrConfigure(false);
                if (localConfig == null)
                {
                    return;
                }
                Mode ??= localConfig.Mode;
                var actions = QlikActionsFactory.Create(Mode.Value, localConfig, this, Logger);
                Reduce ??= localConfig.Reduce;
                Filter ??= localConfig.Filter;
                // Pull ignores no files: Ignore is neither a parameter nor read from the config.
                var res = actions.Pull(RootDir, LocalBranch, SplitBySemicolon(Filter), SplitBySemicolon(Reduce), IgnoreList: new string[] { },
                    RemoteBranch, URL, placeholders: ConvertHashtable(localConfig.Placeholders, Placeholders), Sort, NoBuild);
                Output = res;
                WriteObject(res);
            }
            catch (Exception e)
            {
                ShowError(e);
            }
        }
    }

    /// <summary>
    /// QOps-Release after its licence check.
    /// </summary>
    [Cmdlet(VerbsLifecycle.Invoke, "ReleaseJob")]
    public class InvokeReleaseJobCmdlet : FilteredQopsCmdlet
    {
        [Parameter]
        public string FinalPath;
        [Parameter(Mandatory = false)]
        public QopsMode? Mode;
        [Parameter]
        public string Sort { get; set; } = "";
        [Parameter]
        public string Reduce;
        [Parameter]
        public string Ignore;
        [Parameter]
        public Hashtable Placeholders;
        [Parameter]
        public string LocalBranch;
        [Parameter]
        public string RemoteBranch;
        [Parameter(Mandatory = false)]
        public string URL;
        [Parameter]
        public SwitchParameter Inplace;
        [Parameter]
        public SwitchParameter NoPull;
        [Parameter]
        public SwitchParameter RemoveArtefacts;
        [Parameter]
        public SwitchParameter SkipCustomProperties;
        [Parameter]
        public SwitchParameter Reload;
        [Parameter]
        public SwitchParameter AllSheets;
        [Parameter]
        public SwitchParameter AllPublishedSheets;

        protected override void ProcessRecord()
        {
            try
            {
                var localConfig = Configurator.GetConfigOrConfigure(false);
                if (localConfig == null)
                {
                    return;
                }
                Mode ??= localConfig.Mode;
                var actions = QlikActionsFactory.Create(Mode.Value, localConfig, this, Logger);
                // The "" fallbacks matter because plain Split below would throw on null.
                Reduce ??= localConfig.Reduce ?? "";
                Filter ??= localConfig.Filter ?? "";
                Ignore ??= localConfig.Ignore ?? "";
                // A pull needs both branches; a missing one turns the pull off, just as -NoPull
                // does.
                bool nopull = NoPull || String.IsNullOrEmpty(RemoteBranch) || String.IsNullOrEmpty(LocalBranch);
                FinalPath = FinalPath?.Replace("\"", "");
                // Split on plain ';', so unlike the other jobs an escaped "\;" is split as well.
                var res = actions.Release(allSheets: AllSheets, allPublishedSheets: AllPublishedSheets, reload: Reload,
                    RootDir: RootDir, LocalBranch, Filter.Split(';'), skipCustomProperties: SkipCustomProperties,
                    ReduceList: Reduce.Split(';'), Ignore.Split(';'), RemoteBranch, URL, FinalPath,
                    placeholders: ConvertHashtable(localConfig.Placeholders, Placeholders), nopull: nopull,
                    inplace: Inplace, removeArtefacts: RemoveArtefacts, sortFilter: Sort);
                // An empty result writes null instead of an empty list and leaves Output as it
                // was.
                if (IsEmptyList(res))
                {
                    WriteObject(null);
                }
                else
                {
                    Output = res;
                    WriteObject(res);
                }
            }
            catch (Exception e)
            {
                ShowError(e);
            }
        }
    }
}
