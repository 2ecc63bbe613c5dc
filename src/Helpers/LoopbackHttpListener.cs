/*
 * Opens an HttpListener on the given localhost port as soon as it is built, so the port is taken
 * before WaitForCallbackAsync is called. WaitForCallbackAsync answers the first request with a
 * short page and returns that request's query, and Dispose closes the listener.
 */
using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace QopsModule.Helpers
{
    /// <summary>
    /// Listens on http://localhost:port/ for the sign-in redirect and hands back its query.
    /// </summary>
    public class LoopbackHttpListener : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Logger _logger;

        public LoopbackHttpListener(int port, Logger logger)
        {
            _logger = logger;
            _listener.Prefixes.Add($"http://localhost:{port}/");
            _listener.Start();
        }

        /// <summary>
        /// Returns the query of the first request, or throws TimeoutException when none comes in
        /// time.
        /// </summary>
        public async Task<string> WaitForCallbackAsync(int timeoutInSeconds)
        {
            var contextTask = _listener.GetContextAsync();
            // Races the first request against the timer. On timeout the pending request task stays
            // open until Dispose closes the listener.
            if (await Task.WhenAny(contextTask, Task.Delay(TimeSpan.FromSeconds(timeoutInSeconds))) != contextTask)
            {
                throw new TimeoutException("No sign-in response came back in time.");
            }

            var context = await contextTask;
            _logger.LogDebug($"Sign-in callback: {context.Request.Url}");
            var page = Encoding.UTF8.GetBytes("<html><body>You can close this window now.</body></html>");
            context.Response.ContentType = "text/html";
            context.Response.ContentLength64 = page.Length;
            await context.Response.OutputStream.WriteAsync(page, 0, page.Length);
            context.Response.Close();
            // Uri.Query keeps the leading "?", as in "?code=x&state=y", and is empty when the
            // redirect carried no query.
            return context.Request.Url.Query;
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
