/*
 * Obtains an access token for a given authentication provider and exposes a ProviderType string
 * identifying the implementation.
 */
using ScaAppClient.ServiceClients.AccessControl.Dto;
using System.Threading.Tasks;

namespace ScaAppClient.ServiceClients.AccessControl.ExternalAuthentication
{
    public interface IExternalAuth
    {
        string ProviderType { get; }

        Task<AccessControlToken> GetAccessToken(AuthenticationProvider authProvider);
    }
}
