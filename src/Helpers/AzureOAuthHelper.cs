/*
 * Runs the OAuth 2.0 authorization-code flow against a Microsoft identity-style endpoint. The
 * constructor takes the base URL and client id from an authorize URL. GetTokenPairAsync opens the
 * system browser through SystemBrowser on a loopback port and reads the code from the redirect
 * query. It then passes that code to GetTokenFromCode, which trades it for an access and refresh
 * token. RefreshToken trades a stored refresh token for a new pair, returning null where sign-in
 * throws. Both token requests POST form-encoded data with TLS 1.2 set process-wide for the call.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Net.Http.Headers;
using Newtonsoft.Json.Linq;
using System.Web;
using System.Net;

namespace QopsModule.Helpers
{
    public class AzureOauthHelper
    {
        private string _baseUrl = "";
        private string _clientId = "";

        public AzureOauthHelper(Uri authorizeUrl, Logger logger)
        {
            Logger = logger;
            _baseUrl = authorizeUrl.Scheme + "://" + authorizeUrl.Host + authorizeUrl.AbsolutePath.TrimEnd('/').Replace("oauth2/v2.0/authorize", "");

            NameValueCollection querySet = HttpUtility.ParseQueryString(authorizeUrl.Query);
            // Accepts either "clientid" or "client_id" as the query key, and prefers "clientid"
            // when both are present.
            string clientArgument = querySet.AllKeys.Contains("clientid") ? "clientid" : "client_id";
            // Reads the value by the key's position in AllKeys, which lines up with the
            // collection's integer indexer.
            _clientId = querySet[Array.IndexOf(querySet.AllKeys, clientArgument)];
        }

        public Logger Logger { get; set; }

        public async Task<TokenPair> GetTokenFromCode(string code, string redirectUri)
        {
            string tokenEndpoint = _baseUrl + "/oauth2/v2.0/token";
            // Each value is escaped with Uri.EscapeDataString, so the space in the scope is sent
            // as %20.
            string data = $"client_id={Uri.EscapeDataString(_clientId)}&scope={Uri.EscapeDataString("user.read offline_access")}&code={Uri.EscapeDataString(code)}&redirect_uri={Uri.EscapeDataString(redirectUri)}&grant_type=authorization_code";
            data = data.Replace("{{redirectUri}}", redirectUri);

            // ServicePointManager.SecurityProtocol is process-wide, so the previous value is saved
            // here and put back once the answer has been read.
            var oldSecurityProtocol = ServicePointManager.SecurityProtocol;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            HttpClient httpClient = new();
            HttpRequestMessage req = new(HttpMethod.Post, new Uri(tokenEndpoint));
            req.Content = new StringContent(data);
            req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/x-www-form-urlencoded");
            HttpResponseMessage answer = await httpClient.SendAsync(req);
            string result = await answer.Content.ReadAsStringAsync();

            ServicePointManager.SecurityProtocol = oldSecurityProtocol;

            // Both tokens must be present. The refresh token is issued because the offline_access
            // scope was requested. An error answer is reported as such.
            JToken contents = JToken.Parse(result);
            // The endpoint reports failure through an "error" field, so its presence turns into an
            // exception carrying the error code and description.
            if (!string.IsNullOrEmpty(contents.Value<string>("error")))
            {
                throw new Exception($"Sign-in failed: {contents.Value<string>("error")} {contents.Value<string>("error_description")}");
            }

            return new TokenPair()
            {
                AccessToken = contents["access_token"].ToString(),
                RefreshToken = contents["refresh_token"].ToString()
            };
        }

        public async Task<TokenPair> GetTokenPairAsync()
        {
            // The SystemBrowser picks the loopback port, and the redirect URI is built from it so
            // the browser's redirect reaches the listener InvokeAsync opens.
            SystemBrowser browser = new(Logger);
            string redirectUri = $"http://localhost:{browser.Port}";

            // The redirect_uri sent here is passed again to GetTokenFromCode, because the token
            // request must name the same redirect URI as the authorize request.
            string authorizeUrl = _baseUrl + "/oauth2/v2.0/authorize?"
                                          + $"client_id={_clientId}"
                                          + "&response_type=code"
                                          + $"&redirect_uri={redirectUri}"
                                          + "&response_mode=query"
                                          + "&scope=user.read offline_access&state=12345";

            // The answer is parsed as a query string, and the code or the error fields are taken
            // from it.
            string authorizeResponse = await browser.InvokeAsync(authorizeUrl);
            NameValueCollection querySet = HttpUtility.ParseQueryString(authorizeResponse);
            // A missing code means the user or endpoint refused sign-in, so the error and
            // error_description from the same query are put in the exception.
            string code = querySet["code"] ?? throw new Exception($"Sign-in failed: {querySet["error"]} {querySet["error_description"]}");
            return await GetTokenFromCode(code, redirectUri);
        }

        public async Task<TokenPair> RefreshToken(string refreshToken)
        {
            string tokenEndpoint = _baseUrl + "/oauth2/v2.0/token";
            string data = $"client_id={Uri.EscapeDataString(_clientId)}&scope={Uri.EscapeDataString("user.read offline_access")}&refresh_token={Uri.EscapeDataString(refreshToken)}&grant_type=refresh_token";

            var oldSecurityProtocol = ServicePointManager.SecurityProtocol;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            HttpClient httpClient = new();
            HttpRequestMessage req = new(HttpMethod.Post, new Uri(tokenEndpoint));
            req.Content = new StringContent(data);
            req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/x-www-form-urlencoded");

            HttpResponseMessage answer = await httpClient.SendAsync(req);
            string result = await answer.Content.ReadAsStringAsync();

            ServicePointManager.SecurityProtocol = oldSecurityProtocol;

            JToken contents = JToken.Parse(result);
            // Logs only the error field, or an empty string when the refresh succeeded.
            Logger.LogDebug("<<Token refresh response>>>");
            Logger.LogDebug(contents.Value<string>("error") ?? "");
            if (!string.IsNullOrEmpty(contents.Value<string>("error")))
            {
                // A failed refresh gives null instead of an exception, so callers must check for
                // null and can fall back to a full sign-in.
                return null;
            }

            return new TokenPair()
            {
                AccessToken = contents["access_token"].ToString(),
                RefreshToken = contents["refresh_token"].ToString()
            };
        }
    }
}
