namespace ScaAppClient.ServiceClients.AccessControl
{
    /// <summary>
    /// Represents authentication providers in the server
    /// </summary>
    public class AuthenticationProvider
    {
        /// <summary>
        /// Gets or sets the identity provider id
        /// </summary>
        public int Id { get; set; }

        /// <summary>
        /// Gets or sets the provider name
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets if the provider is active
        /// </summary>
        public bool Active { get; set; }

        /// <summary>
        /// Gets or sets the saml provider id
        /// </summary>
        public int? ProviderId { get; set; }

        /// <summary>
        /// Gets or sets is an external provider
        /// </summary>
        public bool IsExternal { get; set; }

        /// <summary>
        /// Gets or sets the type of auth
        /// </summary>
        public string ProviderType { get; set; }
    }
}
