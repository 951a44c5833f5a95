/*
 * Per-manifest Maven options: the settings file path, which may be null, and whether private
 * repositories are skipped; both are set once and read by the resolver.
 */
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.Maven;

public sealed class MavenResolveOptions : ResolveOptions
{
    public MavenResolveOptions(
        bool ignorePrivateRepos = false,
        string? configFullPath = null) : base(DependencyType.Maven, "MavenDependencyResolver")
    {
        IgnorePrivateRepos = ignorePrivateRepos;
        ConfigFileFullPath = configFullPath;
    }

    public string? ConfigFileFullPath { get; }
    public bool IgnorePrivateRepos { get; }
}
