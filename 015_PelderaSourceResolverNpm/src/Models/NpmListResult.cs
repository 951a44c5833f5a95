/*
 * Root of a dependency listing, mapping names to entries; empty by default.
 */
using System.Collections.Generic;

namespace Peldera.SourceResolver.Npm.Models;

public class NpmListResult
{
    public Dictionary<string, PackageLockDependency> Dependencies { get; set; } = new();
}
