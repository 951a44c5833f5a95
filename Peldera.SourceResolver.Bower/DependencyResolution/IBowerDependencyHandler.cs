/*
 * Contract for filling the given dependency resolution service with Bower dependencies for a
 * working directory and config file.
 */
using System.Threading.Tasks;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.Bower.DependencyResolution;

public interface IBowerDependencyHandler
{
    Task PopulateDependencies(IDependencyResolutionService dependencyResolutionService, string workingDirectory, string configFilePath);
}
