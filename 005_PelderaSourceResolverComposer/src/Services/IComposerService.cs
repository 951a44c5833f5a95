/*
 * Resolves dependencies for a given file into a resolution service, and reports whether Composer
 * is available.
 */
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.Composer.Services;

public interface IComposerService
{
    Task ResolveDependencies(IDependencyResolutionService dependencyResolutionService, string fullFilePath);
    Task<bool> IsInstalled();
}
