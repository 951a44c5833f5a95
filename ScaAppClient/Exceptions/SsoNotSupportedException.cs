/*
 * Exception raised when an SSO provider's type has no matching authentication strategy; the
 * message names both the provider and its type.
 */
#region Usings

#endregion

namespace ScaAppClient.Exceptions;

public class SsoNotSupportedException : ScaAppClientException
{
    public SsoNotSupportedException(string providerName, string authProviderType, Exception? innerException = null) 
        : base($"SSO: {providerName} with type: {authProviderType}", innerException)
    {
    }
}
