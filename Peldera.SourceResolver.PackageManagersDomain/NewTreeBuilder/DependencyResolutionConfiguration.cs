/*
 * Holds per-file resolve options keyed by string and a list of files to ignore; both start empty
 * and are filled by callers.
 */
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

public sealed class DependencyResolutionConfiguration
{
    public Dictionary<string, ResolveOptions> FileResolveConfigurations { get; }
    
    public List<string> IgnoreFiles { get; }
    
    public DependencyResolutionConfiguration()
    {
        FileResolveConfigurations = new Dictionary<string, ResolveOptions>();
        IgnoreFiles = new List<string>();
    }
}
