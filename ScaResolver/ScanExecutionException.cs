/*
 * Exception that carries an ErrorCodes value with its message and optional inner exception; the
 * parameterless constructor leaves ErrorCode at its default.
 */
namespace ScaResolver;

[Serializable]
public class ScanExecutionException : Exception
{
    public ScanExecutionException()
    {
    }

    public ScanExecutionException(string message, ErrorCodes errorCode) : base(message)
    {
        ErrorCode = errorCode;
    }

    public ScanExecutionException(string message, ErrorCodes errorCode, Exception inner) : base(message, inner)
    {
        ErrorCode = errorCode;
    }

    public ErrorCodes ErrorCode { get; }
}
