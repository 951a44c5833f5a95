using System;
using Newtonsoft.Json;

namespace ScaAppClient.ServiceClients.AccessControl
{
    /// <summary>
    /// Represent an openId token returned by the access control server
    /// </summary>
    public sealed class AccessControlToken
    {
        /// <summary>
        /// Expiry is stored as an absolute UTC time, so the remaining lifetime shrinks as time
        /// passes.
        /// </summary>
        private DateTime _expirationDate;

        /// <summary>
        /// Gets or sets the token to operate within sca
        /// </summary>
        [JsonProperty(PropertyName = "access_token")]
        public string AccessToken { get; set; }

        /// <summary>
        /// The token type
        /// </summary>
        [JsonProperty(PropertyName = "token_type")]
        public string TokenType { get; set; }

        /// <summary>
        /// The expiration period for this token
        /// </summary>
        [JsonProperty(PropertyName = "expires_in")]
        public double ExpiresIn
        {
            // The remaining seconds. For example, a value of 3600 set ten minutes ago now reads
            // about 3000, and it goes negative once expired.
            get => (_expirationDate - DateTime.UtcNow).TotalSeconds;
            set => _expirationDate = DateTime.UtcNow + TimeSpan.FromSeconds(value);
        }

        /// <summary>
        /// Gets if the token is active or not
        /// </summary>
        public bool IsActive()
        {
            return ExpiresIn > 0;
        }
    }
}
