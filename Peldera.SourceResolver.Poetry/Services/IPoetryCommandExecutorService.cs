/*
 * Contract for running the Poetry commands the resolver needs: checking that Poetry is available,
 * installing a project's dependencies with optional extra arguments, and capturing flat and tree
 * listings of installed packages, alongside the tool-version reporting inherited from the base
 * interface.
 */
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.PackageManagersDomain.ExecutionEnvironmentInfo;

namespace Peldera.SourceResolver.Poetry.Services;

public interface IPoetryCommandExecutorService : IExecutionEnvironmentInfoCommandExecutor
{
    Task<bool> IsPoetryInstalled(ExecutionEnvironment executionEnvironment);
    Task InstallDependencies(string workingDirectory, string additionalParameters, ExecutionEnvironment executionEnvironment);
    Task<CommandResult> GenerateDependenciesVersions(string workingDirectory, ExecutionEnvironment executionEnvironment);
    Task<CommandResult> GenerateDependencyTree(string workingDirectory, ExecutionEnvironment executionEnvironment);
}
