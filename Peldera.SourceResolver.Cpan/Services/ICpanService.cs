/*
 * Resolves a file's CPAN dependencies through a resolution service and reports whether the tooling
 * is installed.
 */
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.Cpan.Services;

public interface ICpanService
{
    Task ResolveDependencies(IDependencyResolutionService dependencyResolutionService, string fullFilePath);
    Task<bool> IsInstalled();
}
