using System;

namespace Peldera.SourceResolver.Infrastructure.S3Storage.Exceptions;

/// <summary>
///     Represent an exception that thrown by s3 client factory or s3 storage service.
/// </summary>
public sealed class S3StorageServiceException : Exception
{
    /// <summary>
    /// Says which operation failed; the constructors without an error argument set it to
    /// Unspecified.
    /// </summary>
    public S3StorageServiceError ErrorCode { get; }

    /// <summary>
    ///     Initialize a new instance of <see cref="S3StorageServiceException" />.
    /// </summary>
    public S3StorageServiceException()
    {
        ErrorCode = S3StorageServiceError.Unspecified;
    }

    /// <summary>
    ///     Initialize a new instance of <see cref="S3StorageServiceException" />.
    /// </summary>
    /// <param name="message">the exception's message</param>
    public S3StorageServiceException(string message) : base(message)
    {
        ErrorCode = S3StorageServiceError.Unspecified;
    }

    /// <summary>
    ///     Initialize a new instance of <see cref="S3StorageServiceException" />.
    /// </summary>
    /// <param name="message">the exception's message</param>
    /// <param name="innerException">the inner exception that thrown by the original error</param>
    public S3StorageServiceException(string message, Exception innerException) : base(message, innerException)
    {
        ErrorCode = S3StorageServiceError.Unspecified;
    }

    /// <summary>
    ///     Initialize a new instance of <see cref="S3StorageServiceException" />.
    /// </summary>
    /// <param name="error">represent the type of error that caused this exception to be thrown</param>
    public S3StorageServiceException(S3StorageServiceError error)
    {
        ErrorCode = error;
    }

    /// <summary>
    ///     Initialize a new instance of <see cref="S3StorageServiceException" />.
    /// </summary>
    /// <param name="error">represent the type of error that caused this exception to be thrown</param>
    /// <param name="message">the exception's message</param>
    public S3StorageServiceException(S3StorageServiceError error, string message) : base(message)
    {
        ErrorCode = error;
    }

    /// <summary>
    ///     Initialize a new instance of <see cref="S3StorageServiceException" />.
    /// </summary>
    /// <param name="error">represent the type of error that caused this exception to be thrown</param>
    /// <param name="message">the exception's message</param>
    /// <param name="innerException">the inner exception that thrown by the original error</param>
    public S3StorageServiceException(
        S3StorageServiceError error,
        string message,
        Exception innerException) : base(message, innerException)
    {
        ErrorCode = error;
    }
}
