/*
 * Maps the `access_token` field of a JSON token response and compares instances by that string
 * alone.
 */
using Newtonsoft.Json;

namespace Peldera.SourceResolver.Docker.AuthorizationToken.DockerHub;

public sealed class BearerTokenDto : IEquatable<BearerTokenDto>
{
    private string _accessToken;
    
    [JsonProperty("access_token")]
    public string AccessToken { get => _accessToken; set => _accessToken = value; }

    /// <summary>
    /// Starts with an empty string rather than null, so a new instance compares equal only to
    /// another empty one.
    /// </summary>
    public BearerTokenDto() : this(string.Empty)
    {
    }

    public BearerTokenDto(string token)
    {
        AccessToken = token;
    }

    public bool Equals(BearerTokenDto other)
    {
        if (other == null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        return AccessToken == other.AccessToken;
    }

    public override bool Equals(object obj) => ReferenceEquals(this, obj) || obj is BearerTokenDto other && Equals(other);

    /// <summary>
    /// A null AccessToken hashes to 0, which stays consistent with Equals treating two null tokens
    /// as equal.
    /// </summary>
    public override int GetHashCode() => AccessToken?.GetHashCode() ?? 0;
}
