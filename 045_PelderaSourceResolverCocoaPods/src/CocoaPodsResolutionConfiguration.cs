/*
 * Declares which files belong to CocoaPods, Podfile and Podfile.lock, and names the resolver used
 * for them, matching the name the resolver is registered under.
 */
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;

namespace Peldera.SourceResolver.CocoaPods;

public sealed class CocoaPodsResolutionConfiguration : IResolutionConfiguration
{
    public ScanFilePattern SupportedFilePatterns => new($"{Constants.ManifestFileName}, {Constants.LockFileName}");

    public DependencyType DependencyType => DependencyType.CocoaPodsPodspec;

    public string DependencyResolver => nameof(CocoaPodsDependencyResolver);
}
