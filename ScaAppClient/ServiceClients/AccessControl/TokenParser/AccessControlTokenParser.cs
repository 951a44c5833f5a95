/*
 * Extracts a bearer token from a redirect URL and keeps only its access token, type and lifetime.
 */
#region Usings

using System.Security.Authentication;
using System.Text.RegularExpressions;
using ScaAppClient.ServiceClients.AccessControl.Dto;

#endregion

namespace ScaAppClient.ServiceClients.AccessControl.TokenParser;

public class AccessControlTokenParser : IAccessControlTokenParser
{
    #region Token regex

    /// <summary>
    /// The fields must appear in exactly this order. For example,
    /// "id_token=a&amp;access_token=b&amp;token_type=Bearer&amp;expires_in=3600&amp;scope=s&amp;state=t&amp;session_state=u"
    /// yields token b, type Bearer and 3600 seconds.
    /// </summary>
    private readonly Regex _tokenRegex = new(
        @"id_token=(?<token>.*)&access_token=(?<access_token>.*)&token_type=(?<token_type>.*)&expires_in=(?<expires_in>.*)&scope(?<scope>.*)&state(?<state>.*)&session_state(?<session_state>.*)",
        RegexOptions.Compiled);

    #endregion
    
    public AccessControlToken ParseToken(string url)
    {
       var match = _tokenRegex.Matches(url).FirstOrDefault();
       if (match != null && match.Success)
       {
           return new AccessControlToken()
           {
               AccessToken = match.Groups["access_token"].Value,
               ExpiresIn = double.Parse(match.Groups["expires_in"].Value),
               TokenType = match.Groups["token_type"].Value
           };
       }
       // A URL missing any field throws AuthenticationException; a non-numeric expires_in throws
       // from double.Parse instead.
       throw new AuthenticationException($"Could not parse token from url: {url}");
    }
}
