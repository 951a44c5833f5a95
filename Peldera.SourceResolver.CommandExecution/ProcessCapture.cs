namespace Peldera.SourceResolver.CommandExecution;

/// <summary>
/// Specifies what output from a process to capture.
/// </summary>
public readonly struct ProcessCapture
{
    private readonly string? _stringRepresentation;
    
    /// <summary>
    /// Gets a value indicating whether to capture error output.
    /// </summary>
    public bool CaptureError { get; }

    /// <summary>
    /// Gets a value indicating whether to capture output.
    /// </summary>
    public bool CaptureOutput { get; }

    /// <summary>
    /// Creates a new instance of ProcessCapture.
    /// </summary>
    /// <param name="captureError">Whether to capture error output.</param>
    /// <param name="captureOutput">Whether to capture output.</param>
    public ProcessCapture(bool captureError, bool captureOutput)
    {
        CaptureError = captureError;
        CaptureOutput = captureOutput;
        _stringRepresentation = (CaptureError ? "CaptureError" : "") +
                                (CaptureError && CaptureOutput ? " | " : "") +
                                (CaptureOutput ? "CaptureOutput" : "");
    }

    /// <summary>
    /// Create a ProcessCapture to capture the output only.
    /// </summary>
    /// <returns>A process capture to capture the output only.</returns>
    public static ProcessCapture Output() => new(false, true);

    /// <summary>
    /// Create a ProcessCapture to capture the error output only.
    /// </summary>
    /// <returns>A process capture to capture the error output only.</returns>
    public static ProcessCapture Error() => new(true, false);

    /// <summary>
    /// Create a ProcessCapture to capture the output and the error output.
    /// </summary>
    /// <returns>A process capture to capture the output and the error output.</returns>
    public static ProcessCapture Both() => new(true, true);

    /// <summary>
    /// Create a ProcessCapture to capture neither the output nor the error output.
    /// </summary>
    /// <returns>A process capture to capture neither the output nor the error output.</returns>
    public static ProcessCapture None() => new(false, false);

    public override string ToString()
    {
        return string.IsNullOrEmpty(_stringRepresentation) ? "NoCapture" : _stringRepresentation;
    }
}
