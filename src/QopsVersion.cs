/*
 * Reports the running assembly's folder, whether it is installed outside the user profile, and its
 * file version in full or in three parts.
 */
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
                var assemblyLocation = Assembly.GetExecutingAssembly().Location;

                return Path.GetDirectoryName(assemblyLocation);
            }
        }

        public static bool Global
        {
            get
            {
                var directoryName = AssemblyDirectory;
                // Any install path beneath the user profile folder counts as per-user, not global.
                var userProfilePath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

                return !directoryName.StartsWith(userProfilePath);
            }
        }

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
