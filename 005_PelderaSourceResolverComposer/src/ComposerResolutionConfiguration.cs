/*
 * Declares which files the Composer resolver handles and names the resolver registered in
 * ComposerRegistrarModule.
 */
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.Composer
{
    public class ComposerResolutionConfiguration: IResolutionConfiguration
    {
        /// <summary>
        /// composer.lock matches here, but ComposerDependencyResolver skips any file not named
        /// composer.json. A new pattern object is created on each access.
        /// </summary>
        public ScanFilePattern SupportedFilePatterns => new ScanFilePattern("composer.json, composer.lock");
        public DependencyType DependencyType => DependencyType.Composer;
        public string DependencyResolver => nameof(ComposerDependencyResolver);
    }
}
