/*
 * Authenticates with credentials, then yields the authorization either as a header key and value
 * pair or as a bare token string.
 */
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace ScaAppClient.ServiceClients.AccessControl
{
    public interface IAccessControlClient
    {
        Task AuthenticateAsync(AccessControlCredentials accessControlCredentials);

        Task<(string HeaderKey, string HeaderValue)> GetAuthorizationHeaderAsync();
        Task<string> GetAuthorizationTokenAsync();
    }
}
