/*
 * Opens a URL in the user's default browser and waits for the redirect on a loopback port. The
 * port is fixed in the constructor, either as given or as one the OS reports free. InvokeAsync
 * starts LoopbackHttpListener before opening the browser, so the redirect cannot arrive before
 * anyone is listening, and it disposes the listener when waiting ends.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace QopsModule.Helpers
{
    public class SystemBrowser
    {
        public Logger Logger;
        private readonly string _path;

        public SystemBrowser(Logger logger, int? port = null, string path = null)
        {
            Logger = logger;
            _path = path;
            if (!port.HasValue)
            {
                // Without an explicit port, a free loopback port is chosen by GetRandomUnusedPort.
                Port = GetRandomUnusedPort();
            } else
            {
                Port = port.Value;
            }
        }

        public int Port { get; }

        public static void OpenBrowser(string url)
        {
            Process process = null;
            try
            {
                //try the general approach
                process = Process.Start(url);
            } catch
            {
                //try for windows
                if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
                {
                    // cmd treats & as a command separator, so each & in the query is escaped with
                    // ^ before start is run.
                    url = url.Replace("&", "^&");
                    var startInfo = new ProcessStartInfo("cmd", $"/c start {url}");
                    startInfo.CreateNoWindow = true;
                    process = Process.Start(startInfo);
                }
                else if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
                {
                    process = Process.Start("xdg-open", $"\"{url}");
                }
                else if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.OSX))
                {
                    process = Process.Start("open", $"\"{url}");
                } else
                {
                    throw;
                }
            }

            // wait some time for browser response
            Thread.Sleep(5000);
            // After the 5-second wait, failure is reported only when the launcher has already
            // exited with a nonzero code; a process still running or none at all counts as
            // success.
            if (process != null && process.HasExited && (process.ExitCode != 0))
            {
                throw new Exception("Failed to open OAuth link: " + url);
            }
        }

        public async Task<string> InvokeAsync(string url, CancellationToken cancellationToken = default)
        {
            using (var listener = new LoopbackHttpListener(Port, Logger))
            {
                OpenBrowser(url);

                // WaitAsync stops the wait when the token is cancelled, and the using block
                // disposes the listener in every case.
                return await listener.WaitForCallbackAsync(120).WaitAsync(cancellationToken);
            }
        }

        private int GetRandomUnusedPort()
        {
            // Binding to port 0 makes the OS assign a free port, which is read back from the
            // endpoint before the listener is stopped.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
