/*
 * Holds the access and refresh tokens returned by AzureOauthHelper's token requests.
 */
namespace QopsModule.Helpers;

public class TokenPair
{
    public string AccessToken { get; set; }
    public string RefreshToken { get; set; }
}
