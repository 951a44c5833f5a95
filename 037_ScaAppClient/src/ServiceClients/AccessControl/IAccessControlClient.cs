using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace ScaAppClient.ServiceClients.AccessControl
{
    public interface IAccessControlClient
    {
        Task AuthenticateAsync(AccessControlCredentials accessControlCredentials);

        Task<(string authHeader, string authToken)> GetAuthorizationHeaderAsync();
        Task<string> GetAuthorizationTokenAsync();
    }
}
