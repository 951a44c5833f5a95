using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

public interface IResolveOptionsAnalyzer
{
    bool IsQuickAnalyzer { get; }
    /// <summary>
    /// Analyzes the given files and returns resolve options
    /// </summary>
    Task<DependencyResolutionConfiguration> GenerateResolveOptions(IEnumerable<string> relativeFilePaths,
        string baseDirectory);
}
