/*
 * Per-file options built by the analyzer: the absolute manifest path, the sibling go.sum path or
 * null, and a skip flag the resolver honours; the base always receives GoModules and the Go
 * resolver's name.
 */
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.GoModules;

public sealed class GoModulesResolveOptions : ResolveOptions
{
    public string ManifestFile { get; }
    public string? LockFile { get; }
    public bool FileShouldNotBeResolved { get; }

    public GoModulesResolveOptions(string manifestFile, string? lockFile = default,
        bool fileShouldNotBeResolved = false) : base(DependencyType.GoModules, nameof(GoModulesDependencyResolver))
    {
        FileShouldNotBeResolved = fileShouldNotBeResolved;
        ManifestFile = manifestFile;
        LockFile = lockFile;
    }
}
