using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace QopsModule.Tests
{
    /// <summary>
    /// Starts the stand-in server (stubs/Server) on free loopback ports with its own data folder.
    /// </summary>
    public sealed class ServerHost : IDisposable
    {
        private readonly Process _process;

        public string DataFolder { get; } = Directory.CreateTempSubdirectory("qops-server-").FullName;
        public int EnginePort { get; }
        public string EngineUrl => $"https://localhost:{EnginePort}";

        /// <summary>
        /// Listens on enginePort, or on a free port when it is 0, and the management service on a free
        /// port; options are further command-line options (a later option wins).
        /// </summary>
        public ServerHost(int enginePort = 0, string options = "")
        {
            EnginePort = enginePort == 0 ? FreePort() : enginePort;
            // The repository and proxy take free ports unless the options name theirs.
            if (!options.Contains("--repository-port"))
            {
                options += $" --repository-port {FreePort()} --proxy-port {FreePort()}";
            }
            // The test's own output path, with the same configuration, names the server's.
            var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
            var root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
            var dll = Path.Combine(root, "stubs/Server/bin", configuration, "net10.0/Server.dll");
            var start = new ProcessStartInfo("dotnet", $"\"{dll}\" --data \"{DataFolder}\" --engine-port {EnginePort} --management-port {FreePort()} {options}")
            {
                RedirectStandardOutput = true,
                UseShellExecute = false
            };
            _process = Process.Start(start);
            _process.StandardOutput.ReadLine();
            // The rest of the server's output is read away, so that a full pipe never stops it.
            new Thread(() => _process.StandardOutput.ReadToEnd()) { IsBackground = true }.Start();
            for (int i = 0; i < 100 && !Listening(EnginePort); i++)
            {
                Thread.Sleep(100);
            }
        }

        private static bool Listening(int port)
        {
            try
            {
                using var client = new TcpClient();
                client.Connect(IPAddress.Loopback, port);
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            _process.Kill(true);
            _process.WaitForExit();
            Directory.Delete(DataFolder, true);
        }
    }
}
