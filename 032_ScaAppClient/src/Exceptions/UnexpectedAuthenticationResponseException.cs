using System;

namespace ScaAppClient.Exceptions
{
    /// <summary>
    /// Exception for an unexpected authentication response from server
    /// </summary>
    public sealed class UnexpectedAuthenticationResponseException : ScaAppClientException
    {
        /// <summary>
        /// The full server response is placed in the message, so it appears wherever the exception
        /// is logged.
        /// </summary>
        public UnexpectedAuthenticationResponseException(string response, Exception innerException = null)
          : base($"Received an unexpected response from the authentication server (Response: {response})", innerException)
        {

        }
    }
}
