/*
 * Resolves a requirements file's dependencies with the given executor and reports results, status
 * and messages to the resolution service.
 */
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.Pip.Services;

internal interface IPipService
{
    Task ResolveDependencies(IPipCommandExecutor pipCommandExecutor, IDependencyResolutionService dependencyResolutionService, 
        string requirementsFilePath, IScanMetadataCollectionScope scope);
}
