/*
 * One node of an npm dependency tree as read from JSON: its version, lock metadata, requirements
 * and nested child nodes. Both dictionaries start empty when the node is constructed.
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

    public PackageLockDependency()
    {
        Requires = new Dictionary<string, string>();

        Dependencies = new Dictionary<string, PackageLockDependency>();
    }
}
