/*
 * Declares that Maven resolution applies to files matching pom.xml, tags that work with the Maven
 * dependency type, and names the resolver by the same class name under which the registrar module
 * registers it.
 */
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using System.Diagnostics.CodeAnalysis;

namespace Peldera.SourceResolver.Maven;

[ExcludeFromCodeCoverage]
internal sealed class MavenDependencyResolutionConfiguration : IResolutionConfiguration
{
    public ScanFilePattern SupportedFilePatterns => new("pom.xml");

    public DependencyType DependencyType => DependencyType.Maven;

    public string DependencyResolver => nameof(MavenDependencyResolver);
}
