namespace QopsModule.Helpers {
    /// <summary>
    /// Interface to determine properties on which one can filter an app list
    /// </summary>
    public interface IAppFilter {
        string Id { get; set; }
        string Name { get; set; }
        QopsModule.QopsOwner Owner { get; set; }
        bool Published { get; set; }
        string Stream { get; set; }
    }

    /// <summary>
    /// A basic app information interface
    /// </summary>
    public interface IAppInfo {
        string Name { get; set; }
    }

    /// <summary>
    /// Object to handle the retrieval of content library data
    /// </summary>
    public interface IQsLibraryContentHelper {
        void Dispose();
        System.Collections.Generic.IEnumerable<QopsModule.Helpers.QsContentLibraryEntry> GetContentLibraryEntries();
    }

    /// <summary>
    /// Basically detects whether a string is encrypted or not
    /// and if not, encrypts them based on the environment information where the program is running
    /// </summary>
    public interface ISecureStringEncryptionHelper {
        /// <summary>
        /// Convert a secureString to an encrypted string based on the currently running user and machine
        /// </summary>
        /// <param name="secureString"></param>
        /// <returns></returns>
        string ConvertFromSecureStringToEncryptedString(System.Security.SecureString secureString);

        /// <summary>
        /// Decrypt an encrypted string based on the currently running user and machine
        /// </summary>
        /// <param name="encryptedString"></param>
        /// <returns></returns>
        string DecryptEncryptedString(string encryptedString);

        /// <summary>
        /// Encrypt a string based on the currently running user and machine
        /// </summary>
        /// <param name="clearText"></param>
        /// <returns></returns>
        string EncryptString(string clearText);
    }
}
