/*
 * Exception for project creation failures; an inner exception is required.
 */
#region Usings

#endregion

namespace ScaAppClient.Exceptions;

public sealed class ProjectCreationException : ScaAppClientException
{
    public ProjectCreationException(string message, Exception inner)
        : base(message, inner)
    {

    }
}
