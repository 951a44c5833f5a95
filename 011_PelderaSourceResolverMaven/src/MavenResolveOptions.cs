/*
 * Maven resolve options that carry an optional settings file path, left null when none is given;
 * the base is tagged Maven and names MavenDependencyResolver.
 */
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.Maven;

internal sealed class MavenResolveOptions : ResolveOptions
{
    public MavenResolveOptions(string configFullPath = null)
        : base(Infrastructure.DependencyType.Maven, "MavenDependencyResolver")
    {
        ConfigFileFullPath = configFullPath;
    }

    public string ConfigFileFullPath { get; }
}
