/*
 * Declares two contracts for preparing dependency resolution. One exposes the file pattern that
 * resolvers require and asynchronously builds a configuration from relative file paths, scan
 * arguments and a base directory. The other turns file metadata into per-manifest resolving
 * configurations.
 */
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;

namespace Peldera.SourceResolver.DependenciesResolution;


public interface IDependencyResolutionConfigurationManager
{
    ScanFilePattern GetAllResolverRequiredFilesPattern();

    Task<DependencyResolutionConfiguration> GenerateDependencyResolutionConfiguration(
        IReadOnlyCollection<string> relativeFilePaths, IScanArguments scanArguments, string baseDirectory);
}


public interface IResolutionConfigurationGenerator
{
    Task<IEnumerable<ManifestResolvingConfiguration>> GetConfigurationsForManifestFiles(
        IEnumerable<FileMetadata> files);
}
