/*
 * Gradle command runner that extends the execution-environment info executor: it checks
 * installation with or without the wrapper and runs commands, each inside a given execution
 * environment.
 */
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Gradle.Models;
using Peldera.SourceResolver.PackageManagersDomain.ExecutionEnvironmentInfo;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.Gradle.Services;

public interface IGradleCommandExecutor : IExecutionEnvironmentInfoCommandExecutor
{
    Task<GradleInstallationStatus> IsGradleInstalled(string workingDirectory, bool useWrapper,
        ExecutionEnvironment executionEnvironment);

    /// <summary>
    /// Unlike ExecuteCommand, returns parsed IGradleTextTreeRow results instead of a raw
    /// CommandResult.
    /// </summary>
    Task<DependencyServiceResolutionResult<IGradleTextTreeRow>> RunGradleDependenciesCommand(string workingDirectory,
        string command, ExecutionEnvironment executionEnvironment);

    Task<CommandResult> ExecuteCommand(string workingDirectory, string command,
        ExecutionEnvironment executionEnvironment);
}
