/*
 * Checks a remote repository for newer builds of the PowerShell module and of a separate update
 * tool, downloads them, and hands the final file moves to that tool. DailyUpdate skips when a run
 * is already recorded for today; otherwise it refreshes the tool in place, then updates each
 * module listed by GetModulesWithVersions. Each update compares the first line of a server
 * .version file with the local version, lists the remote folder through the contents API, and
 * downloads the files into a per-name folder under TempPath, checking each one against the
 * listing's Git blob SHA-1. The tool's files are replaced directly, while module files are moved
 * by launching the tool with a JSON list of moves. Logger must be set before these methods run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Security.Cryptography;
using System.Text;
using System.Linq;
using System.Management;

namespace QopsModule.Helpers
{
    public class Updater
    {
        /// <summary>
        /// User-level environment variable that holds the last run time on Windows; other platforms
        /// keep it in LastUpdate.txt under ConfigDirPath.
        /// </summary>
        private const string LastUpdateEnvVariable = "QopsLastDailyUpdate";
        public static string AssemblyDirectory
        {
            get
            {
                string codeBase = System.Reflection.Assembly.GetExecutingAssembly().CodeBase;
                UriBuilder uri = new UriBuilder(codeBase);
                string path = Uri.UnescapeDataString(uri.Path);
                return Path.GetDirectoryName(path);
            }
        }

        /// <summary>
        /// Shared logger for every static method here; the catch blocks log through it too, so
        /// assign it before calling them.
        /// </summary>
        public static Logger Logger { get; set; }

        /// <summary>
        /// The environment variable QopsUpdateSource, when set, names a base URL that replaces the
        /// published addresses: raw files under {source}/raw, the contents listing under
        /// {source}/api.
        /// </summary>
        private static string UpdateSource => Environment.GetEnvironmentVariable("QopsUpdateSource")?.TrimEnd('/');

        /// <summary>
        /// With no override, raw files and the contents API come from the project's GitHub
        /// repository; UpdateSource is read on every access, so a changed variable applies to the
        /// next request.
        /// </summary>
        private static string RawBaseUrl => UpdateSource == null ? "https://raw.githubusercontent.com/qops-hub/qops" : UpdateSource + "/raw";

        private static string ApiBaseUrl => UpdateSource == null ? "https://api.github.com/repos/qops-hub/qops" : UpdateSource + "/api";

        /// <summary>
        /// Each download goes into TempPath/&lt;name&gt;, and that folder is wiped before the
        /// download starts.
        /// </summary>
        public static string TempPath { get; set; } = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData), "QopsTemp/");

        public static string ConfigDirPath => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).Cd("qopsconfig");

        /// <summary>
        /// Leaves an empty directory at dirPath, recursively deleting anything already there.
        /// Failures are only logged, so a locked file can leave the folder partly cleaned, and
        /// later writes into it may fail.
        /// </summary>
        public static void CreateOrCleanDirectory(string dirPath)
        {
            try
            {
                if (!Directory.Exists(dirPath) == true)
                {
                    Directory.CreateDirectory(dirPath);
                }
                else
                {
                    Directory.Delete(dirPath, true);
                    Directory.CreateDirectory(dirPath);
                }
            }
            catch (Exception e)
            {
                Logger.LogDebug(e);
            }
        }

        /// <summary>
        /// Returns the stored FileTime text. On Windows this is null when the variable is unset;
        /// elsewhere it is "" when the file is missing. DailyUpdate treats any text that doesn't
        /// parse as a long as "never updated".
        /// </summary>
        private static string GetLastUpdate()
        {
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                return Environment.GetEnvironmentVariable(LastUpdateEnvVariable, EnvironmentVariableTarget.User);
            }
            else
            {
                var configPath = ConfigDirPath.Cd("LastUpdate.txt");
                if (File.Exists(configPath))
                {
                    return File.ReadAllText(configPath);
                }
                else
                {
                    return "";
                }
            }
        }

        public static void SetLastUpdate() 
        {
            var now = DateTime.Now;
            // Stores local time as a Windows FileTime (100-nanosecond ticks since 1601 UTC) in
            // decimal text, which DailyUpdate reads back with DateTime.FromFileTime.
            var value = now.ToFileTime().ToString();
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                Environment.SetEnvironmentVariable(LastUpdateEnvVariable, value, EnvironmentVariableTarget.User);
            }
            else
            {
                if (!Directory.Exists(ConfigDirPath))
                {
                    Directory.CreateDirectory(ConfigDirPath);
                }
                var configPath = ConfigDirPath.Cd("LastUpdate.txt");
                File.WriteAllText(configPath, value);
            }
        }

        /// <summary>
        /// Returns false when it skips (already run today, a .noautoupdate marker, or a failure
        /// reading the last run); otherwise it returns the result of the last UpdateModule call.
        /// </summary>
        public static bool DailyUpdate()
        {
            Dictionary<string, Version> modules;
            try
            {
                var now = DateTime.Now;
                var lastUpdateString = GetLastUpdate();
                var lastUpdate = new DateTime(1900, 1, 1);//some old date
                if (long.TryParse(lastUpdateString, out var fileTime))
                {
                    lastUpdate = DateTime.FromFileTime(fileTime);
                }

                // Runs are compared by local calendar day, not by 24 hours: a run recorded at
                // 23:50 does not block one at 00:10 the next day.
                if (lastUpdate.Year == now.Year && lastUpdate.Month == now.Month && lastUpdate.Day == now.Day)//already updated today
                {
                    return false;
                }
            }
            catch(Exception e)
            {
                Logger.LogException(e);
                return false;
            }

            // The run is recorded before anything is downloaded, so a failed or refused update is
            // not tried again until the next day, and a .noautoupdate file still counts as a run.
            SetLastUpdate();
            if (File.Exists(ConfigDirPath.Cd(".noautoupdate")))
            {
                return false;
            }

            // The tool is refreshed first because UpdateModule launches it to place the module
            // files. Exceptions from here on are not caught in this method.
            UpdateUpdateTool();

            modules = GetModulesWithVersions();
            bool lastCompletedSuccessfully = true;
            // Each result overwrites the previous one, so only the last module's outcome is
            // returned; with the single entry from GetModulesWithVersions, that is QOpsModule's
            // result.
            foreach (KeyValuePair<string, Version> module in modules)
            {
                lastCompletedSuccessfully = UpdateModule(module);
            }
            return lastCompletedSuccessfully;
        }

        /// <summary>
        /// Names the build folder on the server: "x64" for Windows PowerShell (IsNetStandard) on
        /// Windows, "x64-net7.0" for other Windows builds, and "linux-x64" for Unix; any other
        /// platform throws.
        /// </summary>
        public static string GetArchitectureString()
        {
            if (QopsConfigurator.IsNetStandard && Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                return "x64";
            }
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                return "x64-net7.0";
            }
            else if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                return "linux-x64";
            }

            throw new PlatformNotSupportedException("Not supported platform");
        }

        /// <summary>
        /// Downloads each listed file into a cleaned TempPath/moduleName folder. Each file gets up
        /// to three attempts, and an attempt succeeds only when the HTTP status succeeds and the
        /// file's hash equals the listing's sha. If any file fails its third attempt, the folder is
        /// deleted and a download error is thrown.
        /// </summary>
        public static async Task GetFiles(List<FileInfo> files, string moduleName, string architectureString, bool beta, string branch)
        {
            var tempModulePath = Path.Combine(TempPath, moduleName);
            CreateOrCleanDirectory(tempModulePath);

            var maxRetries = 3;
            var counter = 1;
            foreach (var file in files)
            {
                // Progress is counted before each download and includes skipped entries: with 4
                // entries it shows 25, 50, 75 and 100%.
                var progress = (int)(((double)counter / (double)files.Count) * 100);
                Console.Write($"\rProgress: {progress}%");
                counter++;

                for (int retry = 1; retry <= maxRetries; retry++)
                {
                    // Directories, other non-file entries and the moduleName.version file are
                    // skipped; for them the retry loop runs without doing anything.
                    if (file.Type == "file" && file.Filename != moduleName + ".version")
                    {
                        try
                        {
                            // A listed name that resolves outside the folder throws here, which
                            // counts as a failed attempt.
                            var filePath = GetPathInsideDirectory(tempModulePath, file.Filename);
                            var url = $"{RawBaseUrl}/{branch}/{architectureString}/{moduleName}/{file.Filename}";

                            using var client = new HttpClient();
                            var request = new HttpRequestMessage(HttpMethod.Get, url);
                            request.Headers.Add("Accept", "application/vnd.github+json");
                            using var response = await client.SendAsync(request);
                            var fileBytes = await response.Content.ReadAsByteArrayAsync();


                            Logger.LogDebug(filePath);
                            Logger.LogDebug(response.StatusCode);
                            // The bytes are written before they are checked, so an error body is
                            // saved too; the next attempt overwrites it, or it is removed along
                            // with the folder.
                            File.WriteAllBytes(filePath, fileBytes);
                            // The listing's sha is a Git blob id, so the saved file is hashed the
                            // way Git hashes blobs for the two values to match.
                            var calculatedSha = CalculateSHA1(filePath);
                            if (response.IsSuccessStatusCode && calculatedSha.Equals(file.Sha))
                            {
                                break;
                            }
                            else if (retry == maxRetries)
                            {
                                // Throwing on the last attempt sends control to the catch below,
                                // which deletes the folder and raises the download error.
                                throw new Exception();
                            }

                        }
                        catch (Exception e)
                        {
                            Logger.LogDebug(e);
                            if (retry == maxRetries)
                            {
                                Directory.Delete(tempModulePath, recursive: true);
                                throw new Exception($"Cant download module {moduleName}. Please try again later.");
                            }
                        }
                    }
                }
            }
            Console.WriteLine("\nDownload completed.");

        }

        private static string GetPathInsideDirectory(string directory, string fileName)
        {
            // Resolves fileName against directory and rejects any result outside it. The trailing
            // separator stops a sibling prefix from passing: with base "/tmp/QopsTemp/A/",
            // "../B/x" resolves to "/tmp/QopsTemp/B/x" and throws, and "../A2/x" is also rejected
            // because "/tmp/QopsTemp/A2/x" doesn't start with "/tmp/QopsTemp/A/".
            var basePath = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(Path.Combine(basePath, fileName));
            if (!fullPath.StartsWith(basePath, StringComparison.Ordinal))
            {
                throw new IOException($"File name '{fileName}' points outside of '{directory}'.");
            }
            return fullPath;
        }

        /// <summary>
        /// Computes Git's blob object id: SHA-1 over "blob ", the byte length in decimal, a zero
        /// byte, then the file bytes. A 5-byte file is hashed as "blob 5\0" followed by its
        /// content. The result is lowercase hex without separators, the same form the contents API
        /// uses for sha.
        /// </summary>
        private static string CalculateSHA1(string path)
        {
            byte[] fileBytes = File.ReadAllBytes(path);

            string blobHeader = string.Format("blob {0}\0", fileBytes.Length);
            byte[] blobHeaderBytes = Encoding.ASCII.GetBytes(blobHeader);

            byte[] combinedBytes = blobHeaderBytes.Concat(fileBytes).ToArray();

            using (SHA1 sha1 = SHA1.Create())
            {
                byte[] hashBytes = sha1.ComputeHash(combinedBytes);

                return BitConverter.ToString(hashBytes).Replace("-", "").ToLower();
            }
        }

        /// <summary>
        /// Reads the first line of the remote name.version file as a Version. Any failure,
        /// including an error body such as a not-found text, is logged and gives an empty Version
        /// (0.0), which is never newer than a local version, so callers stop unless forced.
        /// </summary>
        public static async Task<Version> GetModuleServerVersion(string module, string architectureString, bool beta, string branch)
        {
            var version = new Version();
            try
            {
                var url = $"{RawBaseUrl}/{branch}/{architectureString}/{module}/{ module}.version";


                Logger.LogDebug("Sending request to " + url);
                using var client = new HttpClient();
                var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Add("Accept", "application/vnd.github+json");
                using var response = await client.SendAsync(request);
                var responseBody = await response.Content.ReadAsStringAsync();
                var stringVersion = "";
                using (StringReader reader = new StringReader(responseBody))
                {
                    stringVersion = reader.ReadLine();
                }

                Logger.LogDebug(responseBody);
                version = new Version(stringVersion);
            }
            catch (Exception e)
            {
                Logger.LogDebug(e);
            }
            return version;
        }

        /// <summary>
        /// Only QOpsModule is listed, with the running module's own version as its local version.
        /// </summary>
        public static Dictionary<string, Version> GetModulesWithVersions()
        {
            return new Dictionary<string, Version>()
            {
                {"QOpsModule", new Version(QopsVersion.GetFullVersion()) }
            };
        }

        /// <summary>
        /// Lists the remote folder through the contents API at the given branch ref; the GitHub API
        /// refuses requests without a User-Agent header. Any failure, including an error body that
        /// isn't a JSON array, returns null, which callers treat as nothing to update.
        /// </summary>
        public static async Task<List<FileInfo>> GetRepositoryFilesInfo(string moduleName, string architectureString, bool beta, string branch)
        {
            try
            {
                var url = $"{ApiBaseUrl}/contents/{architectureString}/{moduleName}?ref={branch}";
                using var client = new HttpClient();
                var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Add("Accept", "application/vnd.github+json");
                request.Headers.Add("User-Agent", "qops update");
                using var response = await client.SendAsync(request);
                var responseBody = await response.Content.ReadAsStringAsync();
                
                return JsonConvert.DeserializeObject<List<FileInfo>>(responseBody);
            }
            catch (Exception e)
            {
                Logger.LogDebug(e);
                return null;
            }
        }

        /// <summary>
        /// Reads the service's PathName through WMI, which is Windows only; it throws when no
        /// service has that name.
        /// </summary>
        public static string GetServicePath(string serviceName)
        {
            using (ManagementObject wmiService = new ManagementObject($"Win32_Service.Name='{serviceName}'"))
            {
                wmiService.Get();
                var str = wmiService["PathName"].ToString();
                return wmiService["PathName"].ToString();
            }
        }

        public static Version GetServiceVersion(string serviceName)
        {
            try
            {
                var versionInfo = FileVersionInfo.GetVersionInfo(GetServicePath(serviceName));
                var serviceVersionString = versionInfo.FileVersion;
                
                return new Version(serviceVersionString);
            }
            catch
            {
                return new Version(0, 0, 0, 0);
            }
            
        }

        /// <summary>
        /// Updates one module when the server version is newer than module.Value, or in any case
        /// when force is set; beta picks the staging branch. Files are downloaded to TempPath, then
        /// the update tool is started with the moves from there to the install folder. The method
        /// returns true once that process has started and does not wait for it.
        /// </summary>
        public static bool UpdateModule(KeyValuePair<string, Version> module, bool beta = false, bool force = false)
        {
            var moves = new List<MoveInfo>();

            var architectureString = GetArchitectureString();
            var moduleName = module.Key;

            var branch = beta ? "staging" : "main-3.x";

            var serverVersion = GetModuleServerVersion(moduleName, architectureString, beta, branch).GetAwaiter().GetResult();
            var localVersion = module.Value;

            // CompareTo is positive only when the server version is newer: server 3.2.0 against
            // local 3.1.5 gives 1 and the update goes on, while an unreachable server gives 0.0
            // and the update stops here.
            var res = serverVersion.CompareTo(localVersion);

            Logger.LogDebug(res);
            if (res <= 0 && !force) //equals or newer
            {
                Logger.LogInformation($"Version of '{moduleName}'({localVersion}) is newer than version on server({serverVersion})");
                return false;
            }
            Logger.LogInformation($"Updating '{moduleName}' {localVersion} -> {serverVersion}");

            MoveInfo moduleMove = new MoveInfo();
            moduleMove.From = Path.Combine(TempPath, moduleName);
            // QOpsModule goes to the modules folder of the running PowerShell edition: Windows
            // PowerShell or PowerShell 7 under Documents on Windows, and the local app data
            // powershell folder elsewhere. Any other module targets the QOpsProxy service's
            // executable path.
            if (moduleName == "QOpsModule")
            {
                if (QopsConfigurator.IsNetStandard && Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    moduleMove.To = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "WindowsPowerShell", "Modules", "QOpsModule");
                }
                else if (Environment.OSVersion.Platform == PlatformID.Win32NT)
                {
                    moduleMove.To = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "PowerShell", "Modules", "QOpsModule");
                }
                else
                {
                    moduleMove.To = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "powershell", "Modules", "QOpsModule");
                }
            }
            else
            {
                moduleMove.To = GetServicePath("QOpsProxy");
            }
            Logger.LogInformation($"Updating '{moduleName}': Serching for update files...");
            var filesInfo = GetRepositoryFilesInfo(moduleName, architectureString, beta, branch).GetAwaiter().GetResult();
            if (filesInfo == null)
            {
                Logger.LogInformation("Nothing to update");
                return false;
            }

            Logger.LogInformation($"Updating '{moduleName}': Loading update files...");
            // GetFiles throws when a file can't be fetched, and that exception leaves this method
            // before anything is launched.
            GetFiles(filesInfo, moduleName, architectureString, beta, branch).GetAwaiter().GetResult();

            moves.Add(moduleMove);

            if (moves.Count == 0)
            {
                return false;
            }

            var movesJson = JsonConvert.SerializeObject(moves);
            // The JSON list is encoded a second time as a JSON string, which wraps it in quotes
            // and escapes the inner quotes, so the tool receives it as one argument.
            var arg = JsonConvert.SerializeObject(movesJson);

            // This is the same location UpdateUpdateTool installs the tool into.
            var toolPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Qops/Updater/" + QopsConfigurator.UpdateToolBinaryName);

            var psi = new ProcessStartInfo(toolPath);
            psi.Arguments = arg;
            psi.WorkingDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Qops/Updater/");

            // Blocks until this user's PowerShell ISE windows are closed, and only then starts the
            // tool.
            WaitForPowerShellISEClosing();

            Logger.LogDebug("Starting " + toolPath + " " + arg);
            Process.Start(psi);

            Logger.LogInformation("Files have been downloaded successfully. PowerShell will be terminated.");

            return true;
        }

        private static void WaitForPowerShellISEClosing()
        {
            bool enableMessage = true;
            var currentUser = Environment.UserDomainName + "\\" + Environment.UserName;

            while (Process.GetProcessesByName("powershell_ise")
                .Any(x => GetProcessOwner(x.Id) == currentUser))
            {
                if (enableMessage)
                {
                    Console.WriteLine("Please, close Powershell ISE to continue updating");
                    enableMessage = false;
                }

                System.Threading.Thread.Sleep(3000);
            }
        }

        public static string GetProcessOwner(int processId)
        {
            string queryString = "Select * From Win32_Process Where ProcessID = " + processId;
            using ManagementObjectSearcher searcher = new ManagementObjectSearcher(queryString);
            using ManagementObjectCollection processList = searcher.Get();

            foreach (ManagementObject obj in processList)
            {
                string[] argList = new string[] { String.Empty, String.Empty };
                // GetOwner fills argList with the user first and the domain second and returns 0
                // on success, which is why the result joins them in reverse order. If no process
                // matches, or no owner can be read, the method gives "".
                int returnVal = Convert.ToInt32(obj.InvokeMethod("GetOwner", argList));
                if (returnVal == 0)
                {
                    return argList[1] + "\\" + argList[0];
                }
            }
            return "";
        }


        public static void UpdateUpdateTool(bool beta = false, bool force = false)
        {
            {
                var architectureString = GetArchitectureString();
                Logger.LogInformation($"Updating update tool");

                var branch = beta ? "staging" : "main-3.x";

                var toolPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Qops/Updater/" + QopsConfigurator.UpdateToolBinaryName);
                var dllPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Qops/Updater/" + QopsConfigurator.UpdateToolDllName);

                Logger.LogDebug("Update tool path: " + toolPath);
                // Existence is checked on the binary, but the version is read from the dll; a null
                // FileVersion also falls back to 0.0.0.0.
                var versionString = File.Exists(toolPath) ? FileVersionInfo.GetVersionInfo(dllPath).FileVersion : "0.0.0.0";
                var localVersion = new Version(versionString ?? "0.0.0.0");

                var serverVersion = GetModuleServerVersion("QopsUpdateTool", architectureString, beta, branch).GetAwaiter().GetResult();

                var res = serverVersion.CompareTo(localVersion);

                if (res <= 0 && !force) //equals or newer
                {
                    Logger.LogInformation($"Version of 'QopsUpdateTool'({localVersion}) is newer than version on server({serverVersion})");
                    return;
                }
                Logger.LogInformation($"Updating update tool to {serverVersion}. Local version: {localVersion}");

                var files = GetRepositoryFilesInfo("QopsUpdateTool", architectureString, beta, branch).GetAwaiter().GetResult();
                if (files == null)
                {
                    Logger.LogInformation("Nothing to update");
                    return;
                }

                GetFiles(files, "QopsUpdateTool", architectureString, beta, branch).GetAwaiter().GetResult();

                var toolUpdateDirectory = Path.Combine(TempPath, "QopsUpdateTool/");


                var toolUpdateLocation = Path.GetDirectoryName(toolPath);
                if (!Directory.Exists(toolUpdateLocation))
                {
                    Directory.CreateDirectory(toolUpdateLocation);
                }
                DirectoryInfo di = new DirectoryInfo(toolUpdateLocation);

                // Every top-level file in the install folder is deleted before the new files are
                // moved in; subfolders are left alone.
                foreach (System.IO.FileInfo file in di.GetFiles())
                {
                    file.Delete();

                }
                DirectoryInfo toolUpdateDirectoryInfo = new DirectoryInfo(toolUpdateDirectory);

                foreach (System.IO.FileInfo file in toolUpdateDirectoryInfo.GetFiles())
                {
                    Logger.LogDebug("Moving " + file.Name + " to " + toolUpdateLocation + "/" + file.Name + " ");
                    file.MoveTo(toolUpdateLocation.Cd(file.Name));
                }
                // This delete is not recursive, so it throws if the temp folder still holds
                // anything, such as a subfolder.
                toolUpdateDirectoryInfo.Delete();
                
                // On Unix the downloaded files are written without execute permission, so chmod
                // 755 is run on the tool through pwsh in the install folder, and the method waits
                // for it to finish.
                if (Environment.OSVersion.Platform == PlatformID.Unix)
                {
                    Logger.LogInformation("Setting permissions for update tool");

                    ProcessStartInfo psi = new ProcessStartInfo("pwsh");
                    psi.Arguments = "-Command chmod 755 ./QopsUpdateTool";
                    psi.WorkingDirectory = toolUpdateLocation;

                    var process = Process.Start(psi);
                    process.WaitForExit();
                }
            }
        }
    }
}
