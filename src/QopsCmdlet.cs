/*
 * Wraps each of the module's PowerShell cmdlets with shared setup and teardown around the
 * command's own work. Construction wires process-wide handlers and HTTP settings; BeginProcessing
 * starts licensing, registers the process ID, checks for a daily update and runs before-hooks;
 * EndProcessing installs a prompt function and releases the shared QrsHelper instances; Dispose
 * runs after-hooks with Output and may send the log. Derived cmdlets must carry a Cmdlet
 * attribute, whose verb and noun form the name used for logging and hooks.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using QmsApi;
using QopsModule.Helpers;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management.Automation;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace QopsModule
{
    public class QopsCmdlet : PSCmdlet, IDisposable
    {
        [Parameter(Mandatory = false)]
        [ArgumentCompleter(typeof(ProfileArgumentCompleter))]
        public string Profile;

        /// <summary>
        /// Static and shared by every cmdlet in the process; Cleanup disposes and empties it, so
        /// helpers added here must not be used after a cmdlet ends.
        /// </summary>
        public static List<QrsHelper> ActiveHelpers = new List<QrsHelper>();

        /// <summary>
        /// Dispose sends the log only when the configured license key is one of these.
        /// </summary>
        private static readonly string[] AllowedLicensesForLogging = { "LICENSE-KEY-PLACEHOLDER-1", "LICENSE-KEY-PLACEHOLDER-2" };

        /// <summary>
        /// Verb-Noun name taken from the Cmdlet attribute, used for the logger and hook lookup.
        /// </summary>
        private readonly string _name;

        private bool _force;

        /// <summary>
        /// Prepared in the constructor so Ctrl+C can start a new PowerShell session.
        /// </summary>
        private ProcessStartInfo _startInfo;

        /// <summary>
        /// Null until GetVerbose first runs, then caches its answer for the instance.
        /// </summary>
        private bool? _verbose;

        public QopsConfigurator Configurator { get; set; }

        /// <summary>
        /// Static, so the process is registered in pids.json once however many cmdlets run in it.
        /// </summary>
        public static int PID { get; set; }

        public QopsCmdlet()
        {
            // A logger exists before BeginProcessing so the handlers below can log;
            // BeginProcessing replaces it with one named after the cmdlet and honouring the
            // verbose setting.
            Logger = new Logger(nameof(QopsCmdlet), true);

            // These handlers act on the whole process: unhandled exceptions are logged, and
            // process exit and Ctrl+C both run Cleanup.
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            AppDomain.CurrentDomain.ProcessExit += (sender, e) => Cleanup();

            Console.CancelKeyPress += OnCancelKeyPress;

            var t = GetType();

            var attr = t.GetCustomAttributes(typeof(CmdletAttribute), true);

            // attr[0] requires the concrete class to carry a CmdletAttribute; without one this
            // line throws.
            var cmdletAttr = attr[0] as CmdletAttribute;

            _name = cmdletAttr.VerbName + "-" + cmdletAttr.NounName;

            ServicePointManager
                .ServerCertificateValidationCallback =
            (sender, cert, chain, sslPolicyErrors) =>
            {
                return true;
            };

            // ServicePointManager settings are process-wide, so they hold for every request made
            // after any cmdlet is constructed.
            ServicePointManager.Expect100Continue = true;

            ServicePointManager.SecurityProtocol =
                SecurityProtocolType.Tls12;

            _startInfo = new ProcessStartInfo(QopsConfigurator.PowershellPath);
        }

        [Parameter]
        public SwitchParameter Force
        {
            get => _force;
            set => _force = value;
        }

        public HookHelper HookHelper { get; set; }

        public Logger Logger { get; set; }

        public LicenseHelper LicenseHelper { get; private set; }

        /// <summary>
        /// The current PowerShell file-system location resolved to its provider path rather than
        /// the PowerShell drive path.
        /// </summary>
        public string RootDir => CurrentProviderLocation("FileSystem").ProviderPath;

        public bool Verbose => GetVerbose();

        public IEnumerable<object> Output { get; set; }

        /// <summary>
        /// Splits on semicolons not escaped by a backslash. Tracing a\;b;c: the backslash sets
        /// escape, the next semicolon is kept as text, so the result is a;b and c. A backslash
        /// before any other character is kept with it. Null gives an empty array, an empty string
        /// gives one empty element, and a trailing semicolon gives a trailing empty element.
        /// </summary>
        public static string[] SplitBySemicolon(string value)
        {
            if (value == null)
            {
                return [];
            }

            bool escape = false;
            StringBuilder current = new StringBuilder();
            List<string> result = new List<string>();
            for (int i = 0; i < value.Length; i++)
            {
                if (value[i] == '\\')
                {
                    escape = !escape;
                    if (!escape)
                    {
                        // Second backslash of a pair: both are kept and escape is cleared, so
                        // x\\;y splits after the pair into x\\ and y.
                        current.Append("\\\\");
                    }
                }
                else if (value[i] == ';')
                {
                    if (escape)
                    {
                        current.Append(';');
                        escape = false;
                    }
                    else
                    {
                        result.Add(current.ToString());
                        current.Clear();
                    }
                }
                else
                {
                    // A single backslash before any other character is kept as written.
                    if (escape)
                    {
                        current.Append('\\');
                        escape = false;
                    }
                    current.Append(value[i]);
                }

            }

            // The text after the last separator is always added, so non-null input never gives an
            // empty array.
            result.Add(current.ToString());
            return result.ToArray();
        }

        /// <summary>
        /// Runs after-hook scripts with the collected Output, then, only for listed license keys,
        /// encrypts the whole log file and posts it with the user name, cmdlet name and full
        /// version. Errors from the post are written to the console rather than thrown.
        /// </summary>
        public void Dispose()
        {
            LicenseHelper?.Dispose();
            // HookHelper is null when BeginProcessing did not run or an update took place, and
            // after-hooks are then skipped.
            HookHelper?.StartAfterScript(Output);

            if (AllowedLicensesForLogging.Contains(LicenseKey))
            {
                SecureStringEncryptionHelperNonWindows temp = new SecureStringEncryptionHelperNonWindows();
                var toLog = new
                {
                    text = temp.EncryptString(File.ReadAllText(Logger.LogPath)),
                    user = Environment.UserName,
                    module = _name,
                    version = QopsVersion.GetFullVersion(),
                    computer = ""
                };

                try
                {
                    using (var httpClient = new HttpClient())
                    {
                        var content = new StringContent(JsonConvert.SerializeObject(toLog), Encoding.UTF8, "application/json");
                        // Result blocks until the post completes, so Dispose waits for the network
                        // round trip.
                        var response = httpClient.PostAsync("https://logs.example/Logs", content).Result;
                        if (!response.IsSuccessStatusCode)
                        {
                            Console.WriteLine($"Failed to send log: {response.StatusCode} {response.ReasonPhrase}");
                        }
                    }

                }
                catch (Exception da)
                {
                    Console.WriteLine("Exception occurred while sending log: " + da.Message);
                }
            }
        }

        /// <summary>
        /// Logs that nothing was found and returns true for a null or empty sequence; Any() stops
        /// after the first element.
        /// </summary>
        public bool IsEmptyList(IEnumerable<object> list)
        {
            if (list == null || list.Any() == false)
            {
                Logger.LogInformation("Nothing found", true, null);
                return true;
            }

            return false;
        }

        public void ShowError(Exception e)
        {
            Logger.LogDebug(e);
            Logger.LogError("Error happened: \n" + e.Message);
        }

        private delegate bool EventHandler();

        /// <summary>
        /// Merges hashtables into one string dictionary, skipping null tables; a key repeated in a
        /// later table overwrites the earlier value. For example @{a=1} and @{a=2; b=3} give a=2
        /// and b=3. Keys and values are converted with ToString.
        /// </summary>
        protected static Dictionary<string, string> ConvertHashtable(
           params Hashtable[] hashtables)
        {
            Dictionary<string, string> dict = new Dictionary<string, string>();
            if (hashtables.Length == 0) return dict;

            foreach (Hashtable hashtable in hashtables)
            {
                if (hashtable == null) continue;
                foreach (var key in hashtable?.Keys)
                {
                    dict[key.ToString()] = hashtable[key].ToString();
                }
            }

            return dict;
        }

        /// <summary>
        /// Steps run in order: the logger is rebuilt with the verbose setting, and licensing
        /// starts, with any failure logged and rethrown so nothing else runs. When the daily update
        /// reports an update, log cleaning and before-hooks are skipped and HookHelper stays null.
        /// The configurator and license key come last; the key is an empty string when none is
        /// configured.
        /// </summary>
        protected override void BeginProcessing()
        {
            Logger = new Logger(_name, Verbose);

            LicenseHelper = new LicenseHelper(new QopsConfigurator(this, Logger));

            LicenseHelper.Logger = Logger;
            try
            {
                LicenseHelper.Start();
            }
            catch (Exception e)
            {
                Logger.LogException(e);
                throw e;
            }

            SetPID();
            if (Directory.Exists(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).Cd("qopsconfig")) == false)
            {
                Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).Cd("qopsconfig"));
            }
            Updater.Logger = Logger;
            bool updated = false;
            // Binding -NoAutoUpdate, with any value, skips the daily update check.
            if (MyInvocation.BoundParameters.Any(x => x.Key == "NoAutoUpdate") == false)
            {
                updated = Updater.DailyUpdate();
            }

            if (updated == false)
            {
                Logger.DailyCleaner();
                HookHelper = new HookHelper(_name, SessionState, Logger, MyInvocation.BoundParameters);
                HookHelper.StartBeforeScript();
            }

            Configurator = new QopsConfigurator(this, Logger);
            LicenseHelper.Configurator = Configurator;
            LicenseKey = Configurator.GetLicense() ?? "";
        }

        /// <summary>
        /// Records this process in pids.json under the user's qopsconfig folder, dropping ids of
        /// processes that no longer run. Example: a file holding 100 and 200 with only 200 still
        /// running, read by process 300, is rewritten as 200 and 300. The cross-process lock keeps
        /// concurrent sessions from overwriting each other's entries, and the static PID makes
        /// later calls in the same process return at once.
        /// </summary>
        protected static void SetPID()
        {
            if (PID != 0)
            {
                return;
            }

            using (CrossplatformLock mutex =
                          new CrossplatformLock("QopsPIDSMutex"))
            {
                string pidPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).Cd("qopsconfig");
                mutex.Lock();

                PID = Process.GetCurrentProcess().Id;

                var fileName = pidPath.Cd("pids.json");
                List<int> existing = new List<int>();
                if (File.Exists(fileName))
                {
                    var pids = JsonConvert.DeserializeObject<List<int>>(File.ReadAllText(fileName));

                    var currentPids = Process.GetProcesses().Select(p => p.Id).ToList();

                    // Intersect also drops duplicate ids, so each live process appears once.
                    existing = pids.Intersect(currentPids).ToList();
                }

                existing.Add(PID);
                var json = JsonConvert.SerializeObject(existing, Formatting.Indented);

                if (Directory.Exists(pidPath) == false)
                {
                    Directory.CreateDirectory(pidPath);
                }

                File.WriteAllText(fileName, json);
            }
        }

        /// <summary>
        /// Defines a prompt function in the caller's session: the prefix reads PS QOps where
        /// ./.qopsconfig exists, and where .git exists the branch from git branch --show-current,
        /// run through a separate PowerShell process, is appended after a bar. Each nesting level
        /// adds one &gt;, so level 1 ends in &gt;&gt;. The Ctrl+C handler is removed before Cleanup
        /// disposes the shared helpers.
        /// </summary>
        protected override void EndProcessing()
        {
            ScriptBlock script = System.Management.Automation.ScriptBlock.Create(@"function prompt{
$prefix='PS';
$git = '';
if (Test-Path './.qopsconfig'){
    $prefix = 'PS QOps'
}
if (Test-Path '.git'){
    $process = [System.Diagnostics.Process]::new();
    $process.StartInfo =[System.Diagnostics.ProcessStartInfo]::new();
    $process.StartInfo.FileName = '" + QopsConfigurator.PowershellPath + @"';
    $process.StartInfo.CreateNoWindow =$true;
    $process.StartInfo.UseShellExecute =$false;
    $process.StartInfo.WorkingDirectory = (Get-Location).Path;
    $process.StartInfo.RedirectStandardError =$true;
    $process.StartInfo.RedirectStandardOutput =$true;
    $process.StartInfo.Arguments = '-Command git branch --show-current';
    $process.Start() | Out-Null;
    $process.WaitForExit();
    if ($process.ExitCode -eq 0){
        $git = ' | ' +$process.StandardOutput.ReadLine();
    }
}
return ""$($prefix) $($executionContext.SessionState.Path.CurrentLocation)$($git)$('>' * ($nestedPromptLevel + 1))"";
}");
            Console.CancelKeyPress -= OnCancelKeyPress;
            SessionState.InvokeCommand.InvokeScript(SessionState, script);
            Cleanup();
        }

        /// <summary>
        /// Checks the invocation line for the text -verbose in any letter case, once per instance,
        /// and caches the result.
        /// </summary>
        protected virtual bool GetVerbose()
        {
            if (_verbose.HasValue == false)
            {
                _verbose = this.MyInvocation.Line.ToLower().Contains("-verbose");
            }

            return _verbose.Value;
        }

        protected override void ProcessRecord()
        {
            base.ProcessRecord();
        }

        private string LicenseKey
        {
            get;
            set;
        }

        /// <summary>
        /// Can run several times, from EndProcessing, Ctrl+C and process exit; after the first run
        /// the list is empty, so each helper is disposed once.
        /// </summary>
        private void Cleanup()
        {
            Logger.LogDebug("Closing QopsCmdlet");
            foreach (var item in ActiveHelpers)
            {
                item.Dispose();
            }

            ActiveHelpers.Clear();
            Console.CancelKeyPress -= OnCancelKeyPress;
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Logger.LogException(e.ExceptionObject as Exception);
        }

        /// <summary>
        /// On Ctrl+C, releases the shared helpers, opens a new PowerShell in the current folder,
        /// then ends this process with exit code -1.
        /// </summary>
        private void OnCancelKeyPress(object sender, ConsoleCancelEventArgs e)
        {
            Cleanup();
            OpenPowerShell();
            Environment.Exit(-1);
            throw new Exception();
        }

        /// <summary>
        /// UseShellExecute false starts the executable directly, in the session's current
        /// file-system location.
        /// </summary>
        private void OpenPowerShell()
        {
            _startInfo.UseShellExecute = false;
            _startInfo.WorkingDirectory = SessionState.Path.CurrentFileSystemLocation.Path;
            Process.Start(_startInfo);
        }
    }
}
