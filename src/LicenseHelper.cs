/*
 * Manages per-user license files on top of the LicenseSpot framework. It activates and deactivates
 * numbered license slots, keeps each slot's license as an encrypted .lic file in a per-user
 * IPManager folder, and hands out concurrent sessions by taking exclusive hold of numbered .lock
 * files. The count of .lic files in that folder sets how many sessions may run at once.
 * CheckLicense is the main path: it clears matching files from a machine-wide folder, waits for a
 * free session slot under a named cross-process lock, then validates that slot's license and
 * checks that it is genuine. The constructor sets only Key, so Logger must be assigned before any
 * method that logs.
 */
using LicenseSpot.Framework;
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Threading;
using System.Management;
using System.Linq;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using QopsModule.Dtos;
using QopsModule.Helpers;
using QopsModule.Helpers.License;

namespace QopsModule
{
    public class LicenseHelper : IDisposable
    {
        /// <summary>
        /// Character offset in the .lic file name where GetUserFromLicFile starts reading the user
        /// name.
        /// </summary>
        private static int SymbolsBeforeUserNameINLicFile = 43;
        /// <summary>
        /// RSA public key in XML form, given to the license manager each time a license object is
        /// created.
        /// </summary>
        public static readonly string PUBLIC_KEY = "<RSAKeyValue><Modulus>hImUJLiSFV4hsG90vJj0mV4m3UI5Xkfk77tSETjQSUmZeJPnqB/KDXKDiBr9PP5Qib6mINbXm1fgCNrxaFmP9HveOwM1RzS2H578YAx1Ewp8vnTt5g1aJDJYRZ2Lz/5TSZ0UBudncXbeoynPaeoF2GOaqs264o4aBMRtONXgW5Nceck9l1JaoXWR7nUQ3BbXilmvjprv3fzYszbJu2l4Jy3nSYsF/wpcdaxGblLCjrnJ+QebQrkGF0CDVxEqwl+J+Mw0DdWPEFpYZH8PtOauEfFH+HAVNZxWc44fA8wWjtqyvfxddfFZvmd5+jbnV8F89b+OoKk30/jEaWHpRbIsCQ==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        /// <summary>
        /// Session slot chosen by the latest CheckLicense call; Dispose releases its LicenseFile.
        /// </summary>
        private AppInstance _appInstance;

        /// <summary>
        /// Makes Deactivate log the masked license key only on the first call for this instance.
        /// </summary>
        private bool _isFirstDeactivation = true;

        public Logger Logger { get; set; }

        public string Key { get; set; }

        public QopsConfigurator Configurator { get; set; }

        private readonly int DEFAULT_PARALLEL_SESSIONS = 1;
        
        public LicenseHelper(QopsConfigurator qopsConfigurator)
        {
            // Only the key is read here; Configurator and Logger stay unset until a caller assigns
            // them.
            this.Key = qopsConfigurator.GetLicense();
        }

        public void Activate(bool force, int concurentId = 1, string user = null)
        {
            Logger.LogInformation($"Activating license #{concurentId}");
            
            // Only slot 1 clears the folder. Every file in it is deleted, including other slots'
            // .lic and .lock files. If any file exists and force is false, the method throws on
            // the first one before deleting anything.
            if (concurentId == 1)
            {
                foreach (var file in Directory.GetFiles(GetOrCreateIpManagerPath(user)))
                {
                    if (!force)
                    {
                        throw new Exception("License has already been activated. Use the force key if you want to rewrite it.Add additional flag if you want to use concurent licenses");
                    }
                    try
                    {
                        File.Delete(file);
                    }
                    catch (Exception e)
                    {
                        // A file that cannot be deleted is logged and skipped, so activation still
                        // goes ahead.
                        Logger.LogError(e);
                    }
                }
            }

            // If this slot has no .lic file, GetLicense activates online and saves one first, then
            // loads it back decrypted.
            var license = GetLicense(concurentId, user);

            if (!license.Validate(user))
            {
                throw new Exception("License is invalid");
            }

            // Online activation happens only when the stored license is not yet activated.
            if (!license.IsActivated)
            {
                license.Activate(Key, true, user);
            }

            // The genuineness check runs on a license loaded again from its file, not on the
            // object that was just activated.
            license = GetLicense(concurentId, user);
            if (license.IsGenuineEx(user) != GenuineResult.Genuine)
            {
                Logger.LogInformation("Checking if license is genuine...");

                throw new Exception("Current license is not genuine...");
            }
        }

        /// <summary>
        /// Returns user.Length characters starting at the fixed offset of the slot's license file
        /// name. For example, for user "anna" it returns the 4 characters after the offset. Because
        /// LicenseFilePath may return the name as listed on disk, the result can differ in letter
        /// case from the name that was passed in. A file name shorter than the offset plus the
        /// length throws ArgumentOutOfRangeException.
        /// </summary>
        private string GetUserFromLicFile(string user, int concurentId)
        {
            user = user ?? Environment.UserName; // if user is null, then we use the current user name.
            // Problem: if we don't set user it can't get license without spot, then read lic file and check if we are the real owner.
            string licPath = LicenseFilePath(concurentId, user);
            string licName = Path.GetFileName(licPath);
            string licUserName = licName.Substring(SymbolsBeforeUserNameINLicFile, user.Length); // get user
            return licUserName;
        }

        /// <summary>
        /// Provjerava da li je licenca aktivna na ovom racunaru
        /// </summary>
        /// <returns></returns>
        public AppInstance CheckLicense(string key = null, string user = null)
        {
            // A key passed in replaces the instance key for this call and for all later ones.
            if(key != null)
            {
                this.Key = key;
            }

            // A machine-wide folder under CommonApplicationData, separate from the per-user
            // IPManager folder.
            var globalConfigFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "IPManager");
            if (Directory.Exists(globalConfigFolder))
            {
                var onlyOnce = true;
                foreach (var file in Directory.GetFiles(globalConfigFolder))
                {
                    // A file whose name starts with "IPManager" and contains the user name is
                    // deleted. On the first such file, if there is an internet connection, slot 0
                    // is deactivated and slot 1 is activated again without force. Any exception
                    // here is swallowed and the loop moves on.
                    try
                    {
                        string licName = new DirectoryInfo(file).Name;
                        if (licName.Contains(user ?? Environment.UserName) && licName.StartsWith("IPManager"))
                        {
                            File.Delete(file);
                            if (onlyOnce && Utility.CheckForInternetConnection())
                            {
                                // Index 0 makes LicenseFilePath add no "-N" suffix, so this
                                // targets the unnumbered license file.
                                Deactivate(0, user); // deactive onlyOnce if everything is alright.
                                Activate(false, 1, user);
                                onlyOnce = false;
                            }
                        }
                    }
                    catch
                    {

                    }
                }
            }
            // Blocks until a session slot is free; the slot's ConcurentId then picks which license
            // file is checked.
            _appInstance = DetectConcurentQopsSession(user);

            string licUserName = GetUserFromLicFile(user, _appInstance.ConcurentId);
            // When the name read from the file matches the OS user name ignoring case, that
            // spelling is used for the remaining checks.
            if (licUserName.Equals(Environment.UserName, StringComparison.CurrentCultureIgnoreCase))
            {
                user = licUserName; // set user from file
            }

            PatchedLicense license = GetLicense(_appInstance.ConcurentId, user);
            if (!license.Validate(user))
            {
                throw new Exception("License is invalid: " + license?.InvalidReason);
            }
            // && binds tighter than ||. Offline, only IsGenuineEx must return Genuine; with an
            // internet connection, IsGenuine must also pass.
            if (license.IsGenuineEx(user) != GenuineResult.Genuine || Utility.CheckForInternetConnection() && !license.IsGenuine(user))
            {
                Logger.LogInformation("Checking if license is genuine...");

                throw new Exception("Current license is not genuine...");
            }

            // The same instance is kept in _appInstance so Dispose can release it.
            return _appInstance;
        }

        private AppInstance DetectConcurentQopsSession(string user = null)
        {
            // The session limit is the number of .lic files. Zero means nothing is activated yet,
            // so slot 1 is activated and the limit becomes 1.
            var sessionsLimit = GetMaxParallelSessions(user);
            if (sessionsLimit == 0)
            {
                Activate(false, 1, user);
                sessionsLimit = 1;
            }


            var lockedSessions = 0;
            // FindNextLicenseId and FindLastLicenseId use the same lock name, so lock-file scans
            // and slot searches do not overlap across processes.
            using (var mutex = new CrossplatformLock("QopsAppInstanceMutex"))
            {
                do
                {
                    mutex.Lock();
                    var ipManager = GetOrCreateIpManagerPath(user);
                    var lockFiles = Directory.GetFiles(ipManager, "*.lock");

                    var lockedFiles = new List<string>();
                    lockedSessions = 0;

                    // A lock file that opens with FileShare.None is free and is recorded in
                    // lockedFiles. Any failure to open it counts as a session held elsewhere.
                    foreach (var lockFile in lockFiles)
                    {
                        try
                        {
                            // Attempt to open the file with exclusive access.
                            using(File.Open(lockFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                            {
                                lockedFiles.Add(lockFile);
                            }
                        }
                        catch (Exception)
                        {
                            lockedSessions++;
                        }
                    }

                    if (lockedSessions < sessionsLimit)
                    {
                        int sessionId = 1;
                        string path;

                        // Scans ids from 1 up to the limit and stops at the first id that has no
                        // lock file or has a free one. For example, with limit 3, "-1.lock" held
                        // and "-2.lock" free, sessionId is 2.
                        while (sessionId < sessionsLimit + 1)
                        {
                            path = lockFiles.FirstOrDefault(x => x.EndsWith($"-{sessionId}.lock"));

                            if (path == null || lockedFiles.Contains(path))
                            {
                                break;
                            }
                            sessionId++;
                        }
                        Logger.LogDebug("Locking session " + sessionId);

                        // The return leaves the mutex locked; it is released only when the using
                        // block disposes it.
                        var sessionLock = new AppInstance(sessionId, AppInstanceFilePath(sessionId, user));
                        return sessionLock;
                    }
                    
                    // Unlocked before sleeping so other processes can free or claim slots. It
                    // retries every 5 seconds with no timeout.
                    mutex.Unlock();
                    Logger.LogInformation("No available licenses for now. Waiting...");
                    // There is no more slot for new licences, wait until something opens up
                    Thread.Sleep(5000);
                }
                while (lockedSessions >= sessionsLimit);
            }
            throw new Exception("Unreachable code...");
        }

        public static int GetMaxParallelSessions(string user = null)
        {
            // Counts every .lic file in the folder, whatever key or slot it belongs to, and
            // creates the folder if it is missing.
            return Directory.GetFiles(GetOrCreateIpManagerPath(user), "*.lic").Length;
        }

        /// <summary>
        /// Deaktivira licencu
        /// </summary>
        public void Deactivate(int concurentId = 1, string user = null)
        {
            var license = GetLicense(concurentId, user);
            if (_isFirstDeactivation)
            {
                Logger.LogInformation("License key: " + Hider.HideLicenseKey(Key));
                _isFirstDeactivation = false;
            }

            Logger.LogInformation($"Deactivating license #{concurentId}");
            try
            {
                // Only ExtendedLicenseException is caught here, so local files are still removed
                // after a failed remote deactivation; other exceptions propagate.
                license.Deactivate(user);
            }
            catch (ExtendedLicenseException e)
            {
                Logger.LogException(e);
            }
            var licenseFilePath = LicenseFilePath(concurentId, user);
            var appInstancePath = AppInstanceFilePath(concurentId, user);
            try
            {
                if (File.Exists(licenseFilePath))
                {
                    File.Delete(licenseFilePath);
                }
                else
                {
                    Logger.LogInformation("license file not found");
                }

                if (File.Exists(appInstancePath))
                {
                    File.Delete(appInstancePath);
                }

                var globalConfigPath = $"{QopsConfigurator.GetGlobalConfigPath(user)}".Cd(".qops");
                // The global .qops config is removed only when slot 1 is deactivated.
                if (File.Exists(globalConfigPath) && concurentId == 1)
                {
                    File.Delete(globalConfigPath);
                }
            }
            catch (Exception e)
            {
                // Errors while deleting any of the files are logged and not rethrown.
                Logger.LogException(e);
            }
        }

        public void Start()
        {
            PatchedFramework.Startup();
            // Called without a user, so it prepares the folder of the current OS user.
            GetOrCreateIpManagerPath();
        }

        private PatchedLicense GetLicense(int concurentId, string user = null)
        {
            // The slot id goes into a static profile before any license object is created or
            // loaded.
            CustomMachineProfile.LicenseId = concurentId;
            var licenseFilePath = LicenseFilePath(concurentId, user);

            // A missing file triggers online activation with Key. The returned license content is
            // then encrypted and saved for this slot.
            if (!File.Exists(licenseFilePath))
            {
                PatchedLicense license1 = PatchedLicenseManager.GetLicense(PUBLIC_KEY);
                license1.DisableSecureStorage();

                // Save file need user but it always set user as current not from config
                SaveLicenseFile(
                    license1.Activate(Key, false, user),
                    concurentId, user);
            }

            LicenseValidationInfo licenseValidationInfo = new LicenseValidationInfo();

            // The returned license is always built from the decrypted file content, even right
            // after activation.
            licenseValidationInfo.LicenseFile = GetDecryptedLicenseFile(licenseFilePath, user);

            PatchedLicense license2 = PatchedLicenseManager.GetLicense(null, null, licenseValidationInfo, PUBLIC_KEY);
            license2.DisableSecureStorage();

            return license2;
        }

        public static LicenseFile GetDecryptedLicenseFile(string filePath, string user = null)
        {
            user = user ?? Environment.UserName;

            if (!File.Exists(filePath))
                throw new ExtendedLicenseException("The license file doesn't exists");

            // Decrypts with a user-based key and parses the result as license XML; a missing file
            // has already thrown ExtendedLicenseException above.
            string data = QOpsEncryptor.DecryptAndSaveSalt(filePath: filePath, user: user ?? Environment.UserName);
            var licenseFile = new LicenseFile();

            licenseFile.FromXmlString(data);
            return licenseFile;
        }

        public string LicenseFilePath(int index, string user = null)
        {
            // Every path depends on Key, so an empty key throws before any file is touched.
            if (string.IsNullOrEmpty(Key))
            {
                throw new Exception("The serial number is not configured, first use the command: QOps-SetLicense <your_serial_number>.");
            }

            var piece = string.Empty;
            // For example, Key "K", user "bob" and index 2 give "license-K-bob-2.lic"; an index of
            // 0 or less gives "license-K-bob.lic".
            if (index > 0)
            {
                piece = "-" + index.ToString();
            }

            var licFileFullname = GetOrCreateIpManagerPath(user).Cd("license-" + Key + "-" + (user ?? Environment.UserName) + piece + ".lic");

            // When the file exists, the path is replaced by the name from a directory listing,
            // which carries the spelling stored on disk.
            if (File.Exists(licFileFullname))
            {
                licFileFullname = Directory.GetFiles(Path.GetDirectoryName(licFileFullname), Path.GetFileName(licFileFullname)).FirstOrDefault();
            }

            return licFileFullname;
        }

        public static string GetOrCreateIpManagerPath(string user = null)
        {
            if (user == null)
            {
                user = Environment.UserName;
            }

            string path;
            // Windows and Linux use different subfolders under the user's folder; any other
            // platform throws.
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                path = $"{QopsConfigurator.GetUserFolderPath(user)}".Cd("AppData\\Roaming").Cd("IPManager");
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                path = $"{QopsConfigurator.GetUserFolderPath(user)}".Cd(".qops").Cd("IPManager");
            }
            else
            {
                throw new PlatformNotSupportedException("Platform is not supported");
            }

            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            return path;
        }

        private string AppInstanceFilePath(int index, string user = null)
        {
            // Unlike LicenseFilePath, the "-N" suffix is always added, even for index 0.
            var piece = "-" + index.ToString();
            return Path.Combine(GetOrCreateIpManagerPath(user), "license-" + Key + "-" + (user ?? Environment.UserName) + piece + ".lock");
        }

        private void SaveLicenseFile(string content, int index, string user = null)
        {
            // The content is encrypted before the path is resolved, so encryption errors leave the
            // file untouched.
            content = QOpsEncryptor.EncryptAndSaveSalt(content, user);
            var path = LicenseFilePath(index, user);

            using (FileStream fs = File.Open(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None))
            {
                // GetBytes writes no byte-order mark, so the file holds only the encoded text.
                byte[] data = new UTF8Encoding(true).GetBytes(content);
                fs.Write(data, 0, data.Length);
                fs.Close();
            }
        }

        public void Dispose()
        {
            Logger.LogDebug("Disposing LicenseHelper");
            // Safe to call when CheckLicense never ran, because of the null-conditional chain.
            _appInstance?.LicenseFile?.Dispose();
        }

        public int FindNextLicenseId(bool additional, string user = null)
        {
            if (!additional)
            {
                // Without the additional flag, slot 1 is always the target.
                return 1;
            }

            var maxSessions = GetMaxParallelSessions(user);
            using (var mutex = new CrossplatformLock("QopsAppInstanceMutex"))
            {
                mutex.Lock();
                // Tries ids 1 to max+1 and returns the first id with no .lic file. For example,
                // with files for slots 1 and 2, max is 2, so ids 1, 2 and 3 are tried and 3 is
                // returned.
                for (int i = 1; i <= maxSessions + 1; i++)
                {
                    if (!File.Exists(LicenseFilePath(i, user)))
                    {
                        return i;
                    }
                }
                return -1;
            }
        }

        /// <summary>
        /// Used for removal of additional licence,
        /// if additional credential are not set you will retrive first licence
        /// </summary>
        /// <param name="additional"></param>
        /// <returns></returns>
        public int FindLastLicenseId(bool additional, string user = null)
        {
            if (!additional)
            {
                return 1;
            }

            string path = GetOrCreateIpManagerPath(user);
            var files = Directory.GetFiles(path).Select(Path.GetFileName);
            var firstFile = files.FirstOrDefault(x => x.StartsWith("license-") && x.EndsWith(".lic"));

            // For a user other than the current OS user, Key is replaced by a fixed-length slice
            // of the first license file name, taken right after "license-". This changes Key for
            // all later calls on this instance.
            if(user != Environment.UserName && firstFile != null)
            {
                Key = firstFile.Substring(8, 34);
            }

            var maxSessions = GetMaxParallelSessions(user);
            using (var mutex = new CrossplatformLock("QopsAppInstanceMutex"))
            {
                mutex.Lock();
                // Counts down from the number of .lic files and returns the highest slot that has
                // a file, or 0 if none does.
                for (int i = maxSessions; i > 0; i--)
                {
                    if (File.Exists(LicenseFilePath(i, user)))
                    {
                        return i;
                    }
                }
                return 0;
            }
        }

        public static List<string> GetAllUsers()
        {
            if (RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            {
                // Collects local machine accounts first, then domain accounts, each through a
                // wildcard SamAccountName search.
                using (PrincipalContext computerContext = new PrincipalContext(ContextType.Machine))
                using (UserPrincipal computerUserPrincipal = new UserPrincipal(computerContext))
                {
                    computerUserPrincipal.SamAccountName = "*";
                    using (var ComputerUsersPrincipals = new PrincipalSearcher(computerUserPrincipal).FindAll())
                    using (PrincipalContext domainContext = new PrincipalContext(ContextType.Domain))
                    using (UserPrincipal domainUserPrincipal = new UserPrincipal(domainContext))
                    {
                        domainUserPrincipal.SamAccountName = "*";
                        using (var DomainUsersPrincipals = new PrincipalSearcher(domainUserPrincipal).FindAll())
                        {
                            return ComputerUsersPrincipals.Select(s => s.SamAccountName).Concat(DomainUsersPrincipals.Select(s => s.SamAccountName)).ToList();
                        }
                    }
                }
            }
            else if (RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
            {
                List<string> userList = new List<string>();
                using (StreamReader r = new StreamReader("/etc/passwd"))
                {
                    string currentLine;
                    while ((currentLine = r.ReadLine()) != null)
                    {
                        var pieces = currentLine.Split(':');
                        // Split always yields at least one element, so every line adds an entry,
                        // including an empty string for a blank line. System accounts are
                        // included.
                        if (pieces.Length > 0) userList.Add(pieces[0]);
                    }
                }
                return userList.Select(s => s).ToList();
            }
            else
            {
                throw new NotSupportedException("Platform not supported");
            }
        }
        public static bool IsAccessibleLicenseFolders(string user)
        {
            if (RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            {
                try
                {
                    // Unlike GetOrCreateIpManagerPath, this never creates the folder; a missing
                    // folder throws and so returns false.
                    string pathToLics = $"{QopsConfigurator.GetUserFolderPath(user)}".Cd("AppData\\Roaming").Cd("IPManager");
                    string[] licFiles = Directory.GetFiles(pathToLics);
                    // Returns true only if every file in the folder can be opened exclusively for
                    // read and write.
                    foreach (var f in licFiles)
                    {
                        using (FileStream filestream = File.Open(f, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                        {
                            filestream.Close();
                        }
                    }
                    return true;
                }
                catch
                {
                    return false;
                }
            }
            else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux) || RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                // Only the USER environment variable is checked; access is granted only when it is
                // "root".
                string currentUserName = Environment.GetEnvironmentVariable("USER");
                return currentUserName == "root"; // access only if is root
            }
            else
            {
                throw new NotSupportedException("Unsupported operating system.");
            }
        }
    }
}
