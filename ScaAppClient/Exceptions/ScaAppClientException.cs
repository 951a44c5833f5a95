/*
 * Base exception for the client; its protected constructor lets only derived types create
 * instances.
 */
#region Usings

#endregion

namespace ScaAppClient.Exceptions;

public class ScaAppClientException : Exception
{
    protected ScaAppClientException(string message, Exception? innerException = null) : base(message, innerException) { }
}
