/*
 * Defines the exception for failed authentication. Each constructor puts a fixed failure message
 * first and adds the HTTP status code or a detail message when one is given.
 */
#region Usings

using System.Net;

#endregion

namespace ScaAppClient.Exceptions;

public sealed class AuthenticationFailedException : ScaAppClientException
{
    /// <summary>
    /// For example, status 401 yields a message ending in "(Code Unauthorized)", because the enum
    /// formats by its name.
    /// </summary>
    public AuthenticationFailedException(HttpStatusCode statusCode, Exception innerException = null)
        : base($"Failed to authenticate client with authentication server (Code {statusCode})", innerException) { }

    public AuthenticationFailedException(string message, Exception? innerException = null) 
        : base($"Failed to authenticate client with authentication server. {message}", innerException) { }

    public AuthenticationFailedException(Exception? innerException = null)
        : base("Failed to authenticate client with authentication server.", innerException) { }
}
