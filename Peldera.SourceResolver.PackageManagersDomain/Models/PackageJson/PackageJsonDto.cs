/*
 * Mirrors a package.json file: name, version, runtime and dev dependency maps (both empty by
 * default), and an untyped workspaces value.
 */
using System.Collections.Generic;

namespace Peldera.SourceResolver.PackageManagersDomain.Models.PackageJson;

public sealed class PackageJsonDto {
    public string Name { get; set; }
    public string Version { get; set; }
    public Dictionary<string, string> Dependencies { get; set; } = new();
    public Dictionary<string, string> DevDependencies { get; set; } = new();
    public object Workspaces { get; set; }
}
