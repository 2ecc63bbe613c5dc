/*
 * Gives each test its own PowerShell session that shares nothing with the next. The constructor
 * makes a temporary HOME with a "repo" working folder, points HOME at it and writes a
 * .noautoupdate marker. It then imports the module assembly, adds any extra cmdlet types, opens a
 * runspace in the working folder and redirects Console into Output. Run appends error records to
 * Output, and Dispose undoes the redirect and deletes the folder.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QopsModule.Tests
{
    /// <summary>
    /// Runs cmdlets the way a user does: a runspace with the module imported, HOME and the working
    /// folder in a fresh temporary folder, automatic updates switched off.
    /// </summary>
    public sealed class ModuleHost : IDisposable
    {
        private readonly Runspace _runspace;
        /// <summary>
        /// The writer Console had before the redirect, kept so that Dispose can put it back.
        /// </summary>
        private readonly TextWriter _console = Console.Out;

        public string Home { get; }
        public string Work { get; }
        public StringWriter Output { get; } = new StringWriter();

        public ModuleHost(params Type[] testCmdlets)
        {
            Home = Directory.CreateTempSubdirectory("qops-").FullName;
            Work = Directory.CreateDirectory(Path.Combine(Home, "repo")).FullName;
            // HOME is set for the whole process, so only one host can be live at a time, which is
            // why parallel tests are switched off.
            Environment.SetEnvironmentVariable("HOME", Home);
            Directory.CreateDirectory(Path.Combine(Home, "qopsconfig"));
            File.WriteAllText(Path.Combine(Home, "qopsconfig", ".noautoupdate"), "");

            var state = InitialSessionState.CreateDefault2();
            state.ImportPSModule(typeof(QopsCmdlet).Assembly.Location);
            foreach (var type in testCmdlets)
            {
                // The first CmdletAttribute names the command. For InvokeSenseJobCmdlet this is
                // Invoke-SenseJob, and a type without the attribute throws here.
                var attr = (CmdletAttribute)type.GetCustomAttributes(typeof(CmdletAttribute), true)[0];
                state.Commands.Add(new SessionStateCmdletEntry($"{attr.VerbName}-{attr.NounName}", type, null));
            }
            _runspace = RunspaceFactory.CreateRunspace(state);
            _runspace.Open();
            _runspace.SessionStateProxy.Path.SetLocation(Work);
            // From here on, every Console write in the process, including other threads, lands in
            // Output until Dispose.
            Console.SetOut(Output);
        }

        /// <summary>
        /// Runs the script; what the cmdlets wrote to the console is in Output.
        /// </summary>
        public Collection<PSObject> Run(string script)
        {
            using var shell = PowerShell.Create(_runspace);
            var result = shell.AddScript(script).Invoke();
            // Script errors do not throw. They are copied to Output so that tests can show them in
            // their assertion messages.
            foreach (var error in shell.Streams.Error)
            {
                Output.WriteLine(error.ToString());
            }
            return result;
        }

        public void Dispose()
        {
            Console.SetOut(_console);
            _runspace.Dispose();
            try
            {
                // A folder that is still locked is left behind instead of failing the test.
                Directory.Delete(Home, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
