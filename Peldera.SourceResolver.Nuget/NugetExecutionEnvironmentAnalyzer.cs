/*
 * Finds the project manifests among the given relative paths and asks the .NET framework provider
 * for each one's execution environment. All lookups start together and are awaited with
 * Task.WhenAll, so the results follow the order of the matching paths. An empty or manifest-free
 * input yields an empty sequence. If any single lookup faults, the awaited call throws instead of
 * returning partial results.
 */
using System.Diagnostics.CodeAnalysis;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Nuget.DotnetFramework;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Nuget;

[ExcludeFromCodeCoverage]
internal sealed class NugetExecutionEnvironmentAnalyzer : IExecutionEnvironmentAnalyzer
{
    private readonly IDotnetFrameworkProvider _dotnetFrameworkProvider;

    public NugetExecutionEnvironmentAnalyzer(IDotnetFrameworkProvider dotnetFrameworkProvider)
    {
        _dotnetFrameworkProvider = dotnetFrameworkProvider;
    }
    
    public async Task<IEnumerable<ExecutionEnvironment>> GetExecutionEnvironment(IEnumerable<string> relativeFilePaths,
        string baseDirectory)
    {
        return await Task.WhenAll(GetManifests(relativeFilePaths)
            .Select(relativePath => _dotnetFrameworkProvider.GetDotnetEnvironment(baseDirectory, relativePath)));
    }

    private static IEnumerable<string> GetManifests(IEnumerable<string> relativeFilePaths)
    {
        // Matching uses Constants.ManifestFilePattern, the same pattern
        // NugetResolutionConfiguration advertises, so this analyzer and that configuration agree
        // on which files count as manifests.
        return relativeFilePaths.Where(s => Constants.ManifestFilePattern.IsMatchingAnyPattern(s));
    }
}
