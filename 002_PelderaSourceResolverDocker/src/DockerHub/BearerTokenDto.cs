/*
 * Holds the bearer token returned by the token endpoint, read from its access_token JSON field.
 * Equality is by value, so two instances holding the same token string compare equal and hash
 * alike.
 */
using System;
using Newtonsoft.Json;

namespace Peldera.SourceResolver.Docker.DockerHub
{
    public sealed class BearerTokenDto: IEquatable<BearerTokenDto>
    {
        private string _accessToken;

        [JsonProperty("access_token")]
        public string AccessToken { 
            get => _accessToken;
            set => _accessToken = value;
        }

        /// <summary>
        /// The parameterless constructor gives an empty token rather than null, and the interactor
        /// falls back to it when deserialization yields null.
        /// </summary>
        public BearerTokenDto() : this(string.Empty) {}
        public BearerTokenDto(string token)
        {
            AccessToken = token;
        }

        public bool Equals(BearerTokenDto other)
        {
            if (other == null)
                return false;

            if (ReferenceEquals(this, other))
                return true;

            return AccessToken == other.AccessToken;
        }
        
        public override bool Equals(object obj)
        {
            if (ReferenceEquals(this, obj))
                return true;
            
            return obj is BearerTokenDto other && Equals(other);
        }
        
        public override int GetHashCode()
        {
            return AccessToken?.GetHashCode() ?? 0;
        }
    }
}
