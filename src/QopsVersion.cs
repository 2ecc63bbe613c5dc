using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace QopsModule
{
    static class QopsVersion
    {
        public static string AssemblyDirectory
        {
            get
            {
                var codeBase = Assembly.GetExecutingAssembly().Location;
                var directoryName = Path.GetDirectoryName(codeBase);

                return directoryName;
            }
        }

        /// <summary>
        /// True when the assembly is outside the user profile folder, taken as a machine-wide
        /// install.
        /// </summary>
        public static bool Global
        {
            get
            {
                var directoryName = AssemblyDirectory;
                var appdataPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

                return !directoryName.StartsWith(appdataPath);
            }
        }

        /// <summary>
        /// Throws if the assembly has no file version attribute.
        /// </summary>
        public static string GetFullVersion()
        {
            var asm = Assembly.GetExecutingAssembly();
            var version = asm.GetCustomAttribute<AssemblyFileVersionAttribute>();

            return version.Version;
        }

        public static string GetMajorVersion()
        {
            var version = GetFullVersion();

            return string.Join(".", version.Split('.').Take(3));
        }
    }
}
