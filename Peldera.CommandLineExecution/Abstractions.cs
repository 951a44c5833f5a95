namespace Peldera.CommandLineExecution.Abstractions;

public interface ICommandLineService
{
    /// <summary>
    /// Runs <paramref name="fileName"/> in <paramref name="workingDirectory"/>; the given environment variables are set
    /// over the current ones (PATH among them is also where the program is looked up). Timeout is in minutes.
    /// </summary>
    ProcessOutput ExecuteProcess(string workingDirectory, string fileName, string arguments, ProcessCapture capture,
        IDictionary<string, string> environmentVariables, int timeout = 10);
}

/// <summary>Which of the process's streams are kept in <see cref="ProcessOutput"/>; the default keeps none.</summary>
public readonly struct ProcessCapture
{
    public bool Output { get; init; }
    public bool Error { get; init; }

    public static ProcessCapture Both() => new() { Output = true, Error = true };
}

public sealed class ProcessOutput
{
    public int ExitCode { get; init; }
    public string Output { get; init; } = string.Empty;
    public string Error { get; init; } = string.Empty;
}
