/*
 * Carries per-manifest Maven settings (whether to skip private repositories and an optional
 * settings file path), fixed to direct dependencies and the resolver's name.
 */
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.Maven;

internal sealed class MavenResolveOptions(
    bool ignorePrivateRepos = false,
    string? configFullPath = null)
    : ResolveOptions(DependencyType.Direct, "MavenDependencyResolver")
{
    public string? ConfigFileFullPath { get; } = configFullPath;

    public bool IgnorePrivateRepos { get; } = ignorePrivateRepos;
}
