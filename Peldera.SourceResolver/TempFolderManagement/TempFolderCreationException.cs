/*
 * Exception for a temporary folder that could not be created. Its message joins the path with the
 * inner error's message, and LogError logs both.
 */
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.SourceResolver.TempFolderManagement;

/// <summary>
/// The scan's temporary folder could not be created.
/// </summary>
public sealed class TempFolderCreationException : Exception
{
    public TempFolderCreationException(string path, Exception innerException)
        : base($"Could not create the temporary folder {path}: {innerException.Message}", innerException)
    {
    }

    public void LogError(IExtendedLogger logger)
    {
        logger.Error(Message, InnerException);
    }
}
