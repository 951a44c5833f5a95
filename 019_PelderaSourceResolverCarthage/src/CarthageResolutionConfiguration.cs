/*
 * Describes Carthage to the scanner: files matching Cartfile are of the Carthage type and go to
 * the resolver registered under the name CarthageDependencyResolver.
 */
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Carthage
{
	public class CarthageResolutionConfiguration : IResolutionConfiguration
	{
		public ScanFilePattern SupportedFilePatterns => new("Cartfile");
		public DependencyType DependencyType => DependencyType.Carthage;
		public string DependencyResolver => nameof(CarthageDependencyResolver);
	}
}
