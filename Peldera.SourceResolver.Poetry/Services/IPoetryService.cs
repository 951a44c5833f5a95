/*
 * Contract for resolving a Poetry project's dependency tree and passing it to the supplied
 * resolution service within a given execution environment.
 */
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.Poetry.Services;

public interface IPoetryService
{
    Task ResolveDependencyTree(
        PoetryResolveOptions resolveOptions,
        string baseDirectory,
        string relativeFilePath,
        IDependencyResolutionService dependencyResolutionService,
        ExecutionEnvironment executionEnvironment);
}
