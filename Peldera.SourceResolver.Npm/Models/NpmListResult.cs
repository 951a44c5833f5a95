/*
 * The top-level result of an npm ls JSON listing, keyed by package name.
 */
using System.Collections.Generic;

namespace Peldera.SourceResolver.Npm.Models;
public class NpmListResult
{
    public Dictionary<string, PackageLockDependency> Dependencies { get; set; } = new();
}
