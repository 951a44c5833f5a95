/*
 * Holds a bearer token that is deserialized from JSON or parsed from a URL, plus optional refresh
 * data that browser logins set.
 */
#region Usings

using Newtonsoft.Json;

#endregion

namespace ScaAppClient.ServiceClients.AccessControl.Dto;

public sealed class AccessControlToken
{
    #region Public properties

    [JsonProperty("access_token")]
    public string AccessToken { get; set; }

    [JsonProperty("token_type")]
    public string TokenType { get; set; }

    [JsonProperty("expires_in")]
    public double ExpiresIn
    {
        // The setter turns relative seconds into an absolute UTC expiry, and the getter returns
        // the time left. For example, expires_in 3600 reads about 3000 ten minutes later and goes
        // negative after an hour.
        get => (this._expirationDate - DateTime.UtcNow).TotalSeconds;
        set => this._expirationDate = DateTime.UtcNow + TimeSpan.FromSeconds(value);
    }

    private DateTime _expirationDate;

    [JsonIgnore] 
    public string RefreshTokenUrl { get; set; } = string.Empty;

    [JsonIgnore] 
    public Dictionary<string, string> Cookies { get; set; } = new();

    #endregion

    #region Public methods

    public bool IsActive()
    {
        return this.ExpiresIn > 0;
    }

    #endregion
}
