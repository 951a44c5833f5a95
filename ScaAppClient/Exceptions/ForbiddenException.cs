/*
 * Exception for forbidden operations, carrying the caller's message and an optional inner
 * exception.
 */
#region Usings

#endregion

namespace ScaAppClient.Exceptions;

public class ForbiddenException : ScaAppClientException
{
    public ForbiddenException(string message, Exception? innerException = null)
        : base(message, innerException)
    {
    }
}
