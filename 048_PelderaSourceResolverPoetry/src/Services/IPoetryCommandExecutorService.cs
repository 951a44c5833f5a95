/*
 * Contract for asynchronously running Poetry commands in a given working directory, each returning
 * a CommandResult; the installation check yields only a bool.
 */
using Peldera.SourceResolver.CommandExecution;

namespace Peldera.SourceResolver.Poetry.Services;

public interface IPoetryCommandExecutorService
{
    Task<bool> IsPoetryInstalled();

    Task<CommandResult> InstallDependencies(string workingDirectory);

    Task<CommandResult> GenerateDependenciesVersions(string workingDirectory);

    Task<CommandResult> GenerateDependencyTree(string workingDirectory);
}
