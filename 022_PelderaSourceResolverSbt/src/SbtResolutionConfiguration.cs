/*
 * Maps files named build.sbt to the SBT dependency type and to the resolver registered under the
 * name SbtDependencyResolver.
 */
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.DataStructures;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Sbt;

public class SbtResolutionConfiguration : IResolutionConfiguration
{
    public const string ManifestFileName = "build.sbt";

    /// <summary>
    /// A new pattern object is built on every read.
    /// </summary>
    public ScanFilePattern SupportedFilePatterns => new ScanFilePattern(ManifestFileName);

    public DependencyType DependencyType => DependencyType.SBT; 
    
    public string DependencyResolver => nameof(SbtDependencyResolver);
}
