/*
 * Immutable token made of a scheme type and a value. The parameterless constructor leaves both
 * null, so all empty instances are equal to each other, which DockerAuthorizationToken relies on
 * to detect "no cached token".
 */
namespace ImageResolver.BusinessLogic.AuthorizationToken;

public sealed class DockerAuthorizationTokenDto
{
    public string Type { get; }

    public string Token { get; }
    
    public DockerAuthorizationTokenDto()
    {
    }
    
    public DockerAuthorizationTokenDto(string type, string token)
    {
        Type = type;
        Token = token;
    }
    
    public bool Equals(DockerAuthorizationTokenDto other)
    {
        if(other == null)
        {
            return false;
        }
        
        if(ReferenceEquals(this, other))
        {
            return true;
        }
        
        return Type == other.Type && Token == other.Token;
    }
    
    public override bool Equals(object obj) => ReferenceEquals(this, obj) || obj is DockerAuthorizationTokenDto other && Equals(other);

    /// <summary>
    /// Returns 0 when either part is null, so every empty instance gets the same hash.
    /// </summary>
    public override int GetHashCode() => Type == null || Token == null ? 0 : HashCode.Combine(Type, Token);
}
