/*
 * Contract for asynchronously resolving dependencies for one file path through a supplied
 * resolution service, plus an asynchronous installation check.
 */
using System.Threading.Tasks;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.Composer.Services;

public interface IComposerService
{
    Task ResolveDependencies(IDependencyResolutionService dependencyResolutionService, string fullFilePath);

    Task<bool> IsInstalled();
}
