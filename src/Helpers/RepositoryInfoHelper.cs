/*
 * Holds a per-user application data path under a Qops folder and a settable repositories file
 * path. The constructor does not keep the logger, so Logger stays null until it is assigned.
 */
using System;
using System.IO;
using System.Xml.Serialization;


namespace QopsModule.Helpers
{
    internal class RepositoryInfoHelper
    {
        public Logger Logger;

        public RepositoryInfoHelper(Logger logger)
        {
            // Method intentionally left empty.
        }

        private string AppData { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Qops");

        public string RepositoriesFilePath { get; set; }

        public void RegisterProject(string path)
        {
        }
    }
}
