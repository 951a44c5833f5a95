using Peldera.SourceResolver.Nuget.Models;

using System.Threading.Tasks;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;

namespace Peldera.SourceResolver.Nuget.Services;

public interface INugetService
{
    Task<ResolveDependenciesModel> ResolveDependencies(
        string baseDirectory,
        string relativeFilePath,
        ExecutionEnvironment executionEnvironment,
        string nugetConfigPath = default);

    /// <summary>
    /// Using the PackagesReferene directly as the Package Source doesn't resolve transitive dependencies.
    /// For legacy Net Framework 4.51 and App Technologies we need a way to resolve this.
    /// </summary>
    Task<bool> IsUnableToResolveThroughCli(string baseDirectory, ExecutionEnvironment executionEnvironment);

    /// <summary>
    /// Uses an alternative mechanism to resolve the top level nuget dependencies and the entire graph of transitive
    /// dependencies. Using .NET Build tooling to output this info into an intermediary file we can parse this into our
    /// data model.
    /// </summary>
    Task<ResolveDependenciesModel> ParsePackagesLockfile(string relativeFilePath, string lockfilePath);

    bool TryGetAssetsResolutionModel(string directory, NugetResolveOptions nugetResolveOptions, string relativeFilePath, out ResolveAssetsDependenciesModel resolutionModel);
}
