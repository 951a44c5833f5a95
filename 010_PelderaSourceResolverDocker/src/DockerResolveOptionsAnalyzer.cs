/*
 * Chooses which scanned files take part in a container scan. When container scanning is enabled,
 * it picks out container manifests and build-argument configuration files by pattern. It marks the
 * configuration files as ignored and registers one set of Docker options, holding all manifests,
 * under the first manifest. Any exception is logged and the result built so far is returned.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.Docker;

public sealed class DockerResolveOptionsAnalyzer : IResolveOptionsAnalyzer
{
    private readonly IExtendedLogger _logger;

    public DockerResolveOptionsAnalyzer(IExtendedLogger logger)
    {
        _logger = logger;
    }

    public Task<DependencyResolutionConfiguration> GenerateResolveOptions(IEnumerable<string> relativeFilePaths,
        string baseDirectory, IScanArguments scanArguments)
    {
        var result = new DependencyResolutionConfiguration();

        // With container scanning off, an empty configuration is returned and no paths are
        // examined.
        if (!scanArguments.EnableContainerScan)
        {
            return result.ToTask();
        }

        try
        {
            // Both are lazy queries over the input, so each Any, AddRange and First call filters
            // the paths again.
            var manifests = GetManifests(relativeFilePaths);
            var buildArgumentsConfigurationFiles = GetBuildArgumentsConfigurationFiles(relativeFilePaths);
            if (buildArgumentsConfigurationFiles.Any())
            {
                // The configuration files are listed as ignored and are still handed to the Docker
                // options below.
                result.IgnoreFiles.AddRange(buildArgumentsConfigurationFiles);
            }

            if (manifests.Any())
            {
                var options = new DockerResolveOptions(manifests, buildArgumentsConfigurationFiles);
                // Only one options object is added, keyed by the first manifest, and it covers
                // every manifest found.
                result.FileResolveConfigurations.Add(manifests.First(), options);
            }
        }
        catch (Exception e)
        {
            // The result returned below may already hold the ignored files added before the
            // failure.
            _logger.Error("Fail to generate resolve options for container scan.", e);
        }

        return result.ToTask();
    }

    private static IEnumerable<string> GetManifests(IEnumerable<string> relativeFilePaths)
    {
        return relativeFilePaths.Where(filePath => Constants.ContainerScanFilePattern.IsMatchingAnyPattern(filePath));
    }

    private static IEnumerable<string> GetBuildArgumentsConfigurationFiles(IEnumerable<string> relativeFilePaths)
    {
        return relativeFilePaths.Where(filePath =>
            Constants.BuildArgumentConfigurationFilePattern.IsMatchingAnyPattern(filePath));
    }
}
