namespace Peldera.SourceResolver.Infrastructure.CommandLine;

/// <summary>
/// Represents a command execution interceptor.
/// </summary>
public interface ICommandExecutionInterceptor
{
    /// <summary>
    /// Adapts the execution parameters of a process.
    /// </summary>
    /// <param name="processName">The name of the process.</param>
    /// <param name="processArgs">The arguments of the process.</param>
    /// <param name="environmentVariables">The environment variables of the process.</param>
    /// <returns>A new instance of the <see cref="AdaptedProcessInfo"/> class with the adapted execution parameters.</returns>
    AdaptedProcessInfo AdaptExecutionParams(string processName, string processArgs, IDictionary<string, string>? environmentVariables);
}
