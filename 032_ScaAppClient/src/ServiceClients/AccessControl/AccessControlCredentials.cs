using System.Net;
using Peldera.Infra;

namespace ScaAppClient.ServiceClients.AccessControl
{
    /// <summary>
    /// Representation of authentication credentials
    /// </summary>
    public sealed class AccessControlCredentials
    {
        #region Fields

        /// <summary>
        /// Only the password constructor sets this; with SSO credentials, reading Username or
        /// Password throws.
        /// </summary>
        private readonly NetworkCredential _credentials;

        #endregion

        /// <summary>
        /// Constructor for normal user flow using default authentication server method
        /// </summary>
        public AccessControlCredentials(string username, string password, string tenant)
        {
            Ensure.NotNullOrWhitespace(nameof(username), username);
            Ensure.NotNullOrWhitespace(nameof(password), password);
            Ensure.NotNullOrWhitespace(nameof(tenant), tenant);

            _credentials = new NetworkCredential(username, password);
            Tenant = tenant;
        }

        /// <summary>
        /// Constructor for authentication using 3rd party SSO method
        /// </summary>
        public AccessControlCredentials(string ssoProviderName, string tenant)
        {
            // Not validated; a null or empty provider name makes AuthenticateAsync take the
            // password flow.
            SsoProviderName = ssoProviderName;
            Tenant = tenant;
        }

        #region Properties

        /// <summary>
        /// Gets the username
        /// </summary>
        public string Username => _credentials.UserName;

        /// <summary>
        /// Gets the password
        /// </summary>
        public string Password => _credentials.Password;

        /// <summary>
        /// Gets if the user should login through external provider
        /// </summary>
        public string SsoProviderName { get; }

        /// <summary>
        /// Gets the tenant
        /// </summary>
        public string Tenant { get; }

        #endregion
    }
}
