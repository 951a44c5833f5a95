/*
 * Resolves one pip manifest from a base directory with the given executor. Only a Task comes back,
 * so results can only go through the resolution service passed in.
 */
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.Pip.CommandExecution;

namespace Peldera.SourceResolver.Pip.DependencyResolution;

internal interface IPipResolutionService
{
    Task ResolveDependencies(IDependencyResolutionService dependencyResolutionService, IPipCommandExecutor commandExecutor, string baseDirectory, string manifestFilePath);
}
