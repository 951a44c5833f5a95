/*
 * Recursive node of a dependency tree: each entry can nest further entries under Dependencies,
 * keyed by name.
 */
using System.Collections.Generic;

namespace Peldera.SourceResolver.Npm.Models;

public sealed class PackageLockDependency
{
    public Dictionary<string, PackageLockDependency> Dependencies { get; set; }

    public bool Dev { get; set; }

    public string Integrity { get; set; }

    public string Resolved { get; set; }

    public Dictionary<string, string> Requires { get; set; }

    public string Version { get; set; }

    public bool Missing { get; set; }

    /// <summary>
    /// Both maps start empty, so a fresh node can be enumerated without null checks.
    /// </summary>
    public PackageLockDependency()
    {
        Requires = new Dictionary<string, string>();
        Dependencies = new Dictionary<string, PackageLockDependency>();
    }
}
