/*
 * Immutable result of ICommandExecutionInterceptor.AdaptExecutionParams: the process name,
 * argument string and optional environment variables to run with.
 */
namespace Peldera.SourceResolver.Infrastructure.CommandLine;

public sealed class AdaptedProcessInfo
{
    public AdaptedProcessInfo(
        string processName,
        string args,
        IDictionary<string, string>? environmentVariables = null)
    {
        ProcessName = processName;
        Args = args;
        EnvironmentVariables = environmentVariables;
    }

    public string ProcessName { get; }

    public string Args { get; }

    public IDictionary<string, string>? EnvironmentVariables { get; }

    /// <summary>
    /// Allows positional deconstruction, e.g. var (name, args, env) = info;, where env is null if
    /// no variables were given.
    /// </summary>
    public void Deconstruct(out string processName, out string args, 
        out IDictionary<string, string>? environmentVariables)
    {
        processName = ProcessName;
        args = Args;
        environmentVariables = EnvironmentVariables;
    }
}
