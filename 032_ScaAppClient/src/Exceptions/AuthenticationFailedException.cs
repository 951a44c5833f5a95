using System;
using System.Net;

namespace ScaAppClient.Exceptions
{
    /// <summary>
    /// Authentication failed exception
    /// </summary>
    public sealed class AuthenticationFailedException : ScaAppClientException
    {
        /// <summary>
        /// Constructor that receives the failed response and inner exception
        /// </summary>
        public AuthenticationFailedException(HttpStatusCode statusCode, Exception innerException = null)
          : base($"Failed to authenticate client with authentication server (Code {statusCode})", innerException)
        {

        }

        /// <summary>
        /// Constructor that receives the failed response and inner exception
        /// </summary>
        public AuthenticationFailedException(string message, Exception innerException = null)
          : base($"Failed to authenticate client with authentication server. {message}", innerException)
        {

        }

        /// <summary>
        /// Constructor that receives the failed response and inner exception
        /// </summary>
        public AuthenticationFailedException(Exception innerException = null)
          : base($"Failed to authenticate client with authentication server.", innerException)
        {

        }
    }
}
