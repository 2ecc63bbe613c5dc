/*
 * Plain data holders for the module: an activation token, an app hash with its untracked files, an
 * app instance that may hold an open license file, and a base type whose static field holds the
 * major version, read once when the type is first used.
 */
using Qlik.Sense.Client;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Timers;

namespace QopsModule.Dtos {
    public class ActivationToken {
        public string HardwareId { get; set; }
        public string LicenseSerial { get; set; }
        public bool AdditionalFlag { get; set; }
    }

    public class AppHash {
        public string Hash { get; set; }
        public IEnumerable<string> UntrackedFiles { get; set; }
    }
    public class AppInstance {
        public AppInstance(int concurentId = 1, FileStream licenseFile = null, bool needsLicense = false) {
            ConcurentId = concurentId;
            LicenseFile = licenseFile;
            NeedsLicense = needsLicense;
        }
        /// <summary>
        /// Opens or creates the file at the path for read and write with FileShare.None, so other
        /// opens of that file fail while this stream is held, and sets NeedsLicense to true.
        /// </summary>
        public AppInstance(int concurentId, string path) : this(concurentId,  File.Open(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None), true) { }


        public int ConcurentId { get; set; }
        public FileStream LicenseFile { get; set; }

        public bool NeedsLicense { get; set; }
    }


    public class QOpsClassWithVersion {
        public QOpsClassWithVersion() { }
        public static string QOpsVersion = QopsVersion.GetMajorVersion();
    }
}
