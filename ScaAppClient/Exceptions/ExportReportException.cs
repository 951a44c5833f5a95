/*
 * Exception for report export failures, carrying the caller's message and an optional inner
 * exception.
 */
#region Usings

#endregion

namespace ScaAppClient.Exceptions;

public sealed class ExportReportException : ScaAppClientException
{
    public ExportReportException(string message, Exception? inner = null)
        : base(message, inner)
    {
    }
}
