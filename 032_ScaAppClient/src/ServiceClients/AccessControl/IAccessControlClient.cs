using System.Threading.Tasks;

namespace ScaAppClient.ServiceClients.AccessControl
{
    /// <summary>
    /// The Sca.AccessControl client
    /// </summary>
    public interface IAccessControlClient
    {
        /// <summary>
        /// Authenticate as resource owner user or through a SSO provider
        /// </summary>
        /// <param name="accessControlCredentials">The access control credentials</param>
        Task AuthenticateAsync(AccessControlCredentials accessControlCredentials);

        /// <summary>
        /// Gets the authentication header
        /// </summary>
        Task<(string headerName, string headerValue)> GetAuthorizationHeaderAsync();

        /// <summary>
        /// Gets the authorization token
        /// </summary>
        Task<string> GetAuthorizationTokenAsync();
    }
}
