/*
 * Provides a stream extension that writes a string through a StreamWriter and flushes it, logging
 * any failure before rethrowing it unchanged.
 */
#region Usings

using Peldera.Logging.Abstractions.Interfaces;

#endregion

namespace ScaAppClient.Extensions;

public static class StreamWriterExtensions
{
    /// <summary>
    /// Writes (string) value to the fileStream.
    /// </summary>
    public static async Task WriteStringToStream(this Stream fileStream, IExtendedLogger logger, string value)
    {
        try
        {
            // Disposing this writer also closes the passed stream, so the caller cannot use the
            // stream afterwards.
            await using var writer = new StreamWriter(fileStream);
            await writer.WriteAsync(value);
            await writer.FlushAsync();
        }
        catch (Exception e)
        {
            logger.Error("Something went wrong writing sast results to zip.", e);
            throw;
        }
    }
}
