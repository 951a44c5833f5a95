/*
 * Signals an unexpected reply from the authentication server, putting the raw response text in the
 * message and optionally wrapping a causing exception.
 */
using System;

namespace ScaAppClient.Exceptions;

public sealed class UnexpectedAuthenticationResponseException : ScaAppClientException
{
    public UnexpectedAuthenticationResponseException(string response, Exception? innerException = null)
        : base($"Received an unexpected response from the authentication server (Response: {response})", innerException)
    {
    }
}
