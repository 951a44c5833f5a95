using System;

namespace ScaAppClient.Exceptions
{
    /// <summary>
    /// Exception for a failed project creation
    /// </summary>
    public sealed class ProjectCreationException : ScaAppClientException
    {
        /// <summary>
        /// Wraps the underlying error so callers can catch project creation failures by this type.
        /// </summary>
        public ProjectCreationException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
