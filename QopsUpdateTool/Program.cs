using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

namespace QopsUpdateTool
{
    /// <summary>
    /// One move from the updater: the downloaded folder and the folder it replaces.
    /// </summary>
    public class MoveInfo
    {
        /// <summary>
        /// The folder that holds the downloaded files.
        /// </summary>
        [JsonPropertyName("from")]
        public string From { get; set; }

        /// <summary>
        /// The folder the files are copied into.
        /// </summary>
        [JsonPropertyName("to")]
        public string To { get; set; }
    }

    /// <summary>
    /// Started by the module's updater with a JSON list of moves as its one argument; waits until
    /// the PowerShell processes that the module recorded in qopsconfig/pids.json have ended, then
    /// copies the files of each move's From folder into its To folder.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Returns 0 when every move was copied, 1 on a missing or unreadable argument or a failed copy.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("Usage: QopsUpdateTool <JSON list of {from, to} moves>");
                return 1;
            }

            try
            {
                var moves = JsonSerializer.Deserialize<List<MoveInfo>>(args[0]);
                WaitForPowerShell();
                foreach (var move in moves)
                {
                    Console.WriteLine($"Copying {move.From} to {move.To}");
                    CopyFolder(move.From, move.To);
                }
                Console.WriteLine("Update completed.");
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Update failed: " + e.Message);
                return 1;
            }
        }

        /// <summary>
        /// Waits while any process listed in the module's pids.json is still running.
        /// </summary>
        private static void WaitForPowerShell()
        {
            var pidsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "qopsconfig", "pids.json");
            if (!File.Exists(pidsPath))
            {
                return;
            }

            var pids = JsonSerializer.Deserialize<List<int>>(File.ReadAllText(pidsPath));
            bool enableMessage = true;
            while (pids.Any(Running))
            {
                if (enableMessage)
                {
                    Console.WriteLine("Waiting for PowerShell to close...");
                    enableMessage = false;
                }
                Thread.Sleep(500);
            }
        }

        private static bool Running(int pid)
        {
            try
            {
                using var process = Process.GetProcessById(pid);
                return !process.HasExited;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        private static void CopyFolder(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (var file in Directory.GetFiles(from))
            {
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
            }
        }
    }
}
