/*
 * Per-manifest options holding the absolute manifest path, the sibling go.sum path or null, and a
 * skip flag. The resolver name passed to the base is the one the resolver is registered under.
 */
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.GoModules;

public sealed class GoModulesResolveOptions : ResolveOptions
{
    public string ManifestFile { get; }
    public string LockFile { get; }
    public bool FileShouldNotBeResolved { get; }

    public GoModulesResolveOptions(string manifestFile, string lockFile = null, bool fileShouldNotBeResolved = false) : base(DependencyType.GoModules, nameof(GoModulesDependencyResolver), false)
    {
        ManifestFile = manifestFile;
        LockFile = lockFile;
        FileShouldNotBeResolved = fileShouldNotBeResolved;
    }
}
