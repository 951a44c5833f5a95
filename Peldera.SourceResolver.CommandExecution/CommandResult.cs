namespace Peldera.SourceResolver.CommandExecution;

/// <summary>
/// The result of a command.
/// </summary>
public sealed class CommandResult
{
    /// <summary>
    /// Gets a value indicating whether the command executed successfully.
    /// </summary>
    public bool Success { get; }

    /// <summary>
    /// Gets the exit code the command returned.
    /// </summary>
    public int ExitCode { get; }

    /// <summary>
    /// Gets the error output of the command.
    /// </summary>
    public string Error { get; }

    /// <summary>
    /// Gets the output of the command.
    /// </summary>
    public string Output { get; }

    /// <summary>
    /// Creates a new command result.
    /// </summary>
    public CommandResult()
        : this(string.Empty, string.Empty, 0)
    {
    }

    /// <summary>
    /// Creates a new command result.
    /// </summary>
    /// <param name="output">The output of the command.</param>
    /// <param name="error">The error output of the command.</param>
    /// <param name="exitCode">The exit code returned from running the command.</param>
    public CommandResult(string output, string error, int exitCode)
    {
        Output = output;
        Error = error;
        ExitCode = exitCode;
        Success = exitCode == 0;
    }
    
    /// <summary>
    /// Creates a new command result.
    /// </summary>
    /// <param name="output">The output of the command.</param>
    public CommandResult(string output)
        : this()
    {
        Output = output;
    }
}
