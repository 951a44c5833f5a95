using System.Text.RegularExpressions;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;

namespace Peldera.SourceResolver.CommandExecution;

/// <summary>
/// Represents the arguments to execute a command.
/// </summary>
public sealed class CommandRequest
{
    /// <summary>
    /// Creates a new command request.
    /// </summary>
    /// <param name="workingDirectory">The working directory the command should execute in.</param>
    /// <param name="command">The command to execute.</param>
    /// <param name="executionEnvironment">The exection environment where the command is running.</param>
    public CommandRequest(
        string workingDirectory,
        string command,
        ExecutionEnvironment executionEnvironment) : this(workingDirectory, command, new Dictionary<string, string>(), executionEnvironment)
    {
    }

    /// <summary>
    /// Creates a new command request.
    /// </summary>
    /// <param name="workingDirectory">The working directory the command should execute in.</param>
    /// <param name="command">The command to execute.</param>
    /// <param name="environmentVariables">The environment variables to set before running the command.</param>
    /// <param name="executionEnvironment">The exection environment where the command is running.</param>
    public CommandRequest(
        string workingDirectory,
        string command,
        IDictionary<string, string> environmentVariables,
        ExecutionEnvironment executionEnvironment)
    {
        Command = command.Trim();
        WorkingDirectory = workingDirectory;
        EnvironmentVariables = environmentVariables;
        RetryRules = GetDefaultRules();
        ExecutionEnvironment = executionEnvironment;
    }

    /// <summary>
    /// Creates a new command request.
    /// </summary>
    /// <param name="workingDirectory">The working directory the command should execute in.</param>
    /// <param name="command">The command to execute.</param>
    /// <param name="retryRules">Rules to determine if the command should retry to run.</param>
    /// <param name="executionEnvironment">The exection environment where the command is running.</param>
    public CommandRequest(
        string workingDirectory,
        string command,
        IEnumerable<Regex> retryRules,
        ExecutionEnvironment executionEnvironment) : this(
        workingDirectory,
        command,
        retryRules,
        new Dictionary<string, string>(),
        executionEnvironment)
    {
    }

    /// <summary>
    /// Creates a new command request.
    /// </summary>
    /// <param name="workingDirectory">The working directory the command should execute in.</param>
    /// <param name="command">The command to execute.</param>
    /// <param name="retryRules">Rules to determine if the command should retry to run.</param>
    /// <param name="environmentVariables">The environment variables to set before running the command.</param>
    /// <param name="executionEnvironment">The exection environment where the command is running.</param>
    private CommandRequest(
        string workingDirectory,
        string command,
        IEnumerable<Regex> retryRules,
        IDictionary<string, string> environmentVariables,
        ExecutionEnvironment executionEnvironment)
    {
        Command = command.Trim();
        WorkingDirectory = workingDirectory;
        EnvironmentVariables = environmentVariables;
        var rules = GetDefaultRules();
        rules.AddRange(retryRules);
        RetryRules = rules;
        ExecutionEnvironment = executionEnvironment;
    }

    /// <summary>
    /// Gets or sets a value indicating whether this command needs to run as a root user.
    /// </summary>
    public bool Root { get; set; }

    /// <summary>
    /// The command to run.
    /// </summary>
    public string Command { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether to read stdout and stderr.
    /// </summary>
    public bool ReadOutput { get; set; } = true;

    /// <summary>
    /// Context or environment where the command is running.
    /// </summary>
    public ExecutionEnvironment ExecutionEnvironment { get; set; }

    /// <summary>
    /// The working directory the command should execute in.
    /// </summary>
    public string WorkingDirectory { get; set; }

    /// <summary>
    /// Rules to determine if the command should retry or not.
    /// </summary>
    public IEnumerable<Regex> RetryRules { get; set; }

    /// <summary>
    /// The environment variables to set before running the command.
    /// </summary>
    public IDictionary<string, string> EnvironmentVariables { get; set; }

    private static List<Regex> GetDefaultRules()
    {
        return new List<Regex>()
        {
            new(@"(?i)Connection\s+Reset"),
            new("^Timeout limit exceeded for the command execution\\. Retrying\\.\\.\\."),
        };
    }
}
