/*
 * Resolve options for one Gemfile, carrying the RubyGems dependency type and the resolver's name,
 * which the resolver uses to recognise its own options.
 */
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.RubyGems;

public sealed class RubyGemsResolveOptions : ResolveOptions
{
    public RubyGemsResolveOptions(string manifestFile,
        string lockFile = null, bool shouldNotBeResolved = false)
        : base(DependencyType.RubyGems, nameof(RubyGemsDependencyResolver))
    {
        ManifestFile = manifestFile;
        // Null when no lock file was found beside the manifest.
        LockFile = lockFile;
        ManifestFileShouldNotBeResolved = shouldNotBeResolved;
    }

    public string ManifestFile { get; }

    public string LockFile { get; }

    /// <summary>
    /// True when the analyzer found the manifest's full path equal to the lock file path.
    /// </summary>
    public bool ManifestFileShouldNotBeResolved { get; }
}
