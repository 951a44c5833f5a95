/*
 * Exception for project update failures; an inner exception is required.
 */
#region Usings

#endregion

namespace ScaAppClient.Exceptions;

public sealed class ProjectUpdateException : ScaAppClientException
{
    public ProjectUpdateException(string message, Exception inner)
        : base(message, inner)
    {

    }
}
