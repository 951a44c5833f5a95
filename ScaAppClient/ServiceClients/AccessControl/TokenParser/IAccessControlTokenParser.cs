/*
 * Parses an access control token from a string parameter named url.
 */
using ScaAppClient.ServiceClients.AccessControl.Dto;

namespace ScaAppClient.ServiceClients.AccessControl.TokenParser
{
    public interface IAccessControlTokenParser
    {
        AccessControlToken ParseToken(string url);
    }
}
