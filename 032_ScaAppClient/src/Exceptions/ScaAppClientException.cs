/*
 * Defines the common base type for this client's errors; the message is required, the inner
 * exception optional.
 */
using System;

namespace ScaAppClient.Exceptions
{
    /// <summary>
    /// Base ScaAppClient Exception
    /// </summary>
    public class ScaAppClientException : Exception
    {
        public ScaAppClientException(string message, Exception innerException = null) : base(message, innerException)
        { }
    }
}
