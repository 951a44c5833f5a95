/*
 * Builds a resolution configuration that maps each pom.xml manifest to Maven options. It looks up
 * one settings.xml for the whole scan and selects the manifests in shallowest-first order. It
 * checks for private repositories only when partial results are requested. The resulting ignore
 * flag and settings path are the same for every manifest, and the whole run is timed as
 * package-manager analysis.
 */
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Maven.PrivateRepositoryChecker;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.Services;

namespace Peldera.SourceResolver.Maven;

internal sealed class MavenResolveOptionsAnalyzer(
    IConfigurationFileProvider configurationFileProvider,
    IPrivateRepositoryChecker privateRepositoryChecker,
    IExtendedLogger logger,
    IExecutionTimeCollector executionTimeCollector)
    : IResolveOptionsAnalyzer
{
    private readonly IConfigurationFileProvider _configurationFileProvider = configurationFileProvider;
    private readonly IPrivateRepositoryChecker _privateRepositoryChecker = privateRepositoryChecker;
    private readonly IExtendedLogger _logger = logger;
    private readonly IExecutionTimeCollector _executionTimeCollector = executionTimeCollector;

    public async Task<DependencyResolutionConfiguration> GenerateResolveOptions(
        IEnumerable<string> relativeFilePaths,
        string baseDirectory,
        IScanArguments scanArguments)
    {
        return await _executionTimeCollector.CollectExecutionTimeForPackageManagerAsync(
            () => GenerateResolveOptionsAnalyzer(relativeFilePaths, baseDirectory, scanArguments),
            "ResolveOptionsAnalyzer",
            ResolvingModuleType.Analysis.ToString());
    }

    private async Task<DependencyResolutionConfiguration> GenerateResolveOptionsAnalyzer(
        IEnumerable<string> relativeFilePaths,
        string baseDirectory,
        IScanArguments scanArguments)
    {
        var configuration = new DependencyResolutionConfiguration();
        // A single settings.xml lookup is shared by all manifests; its path may be null, which
        // later sends resolution straight to the native API.
        var configurationFilePath = _configurationFileProvider.GetConfigurationFilePath(baseDirectory, "settings.xml");
        // Materialized as an array, so the private-repository scan and the loop below do not
        // re-filter the input.
        var manifestFiles = GetManifests(relativeFilePaths);
        // The && short-circuits: without partial results requested, no manifest is scanned and the
        // flag stays false.
        var ignorePrivateRepos = scanArguments.ShouldResolvePartialResults && await HasPrivateRepos(baseDirectory, manifestFiles);

        foreach (var manifestFile in manifestFiles)
        {
            try
            {
                // If adding one manifest fails, the error is logged and the loop continues, so the
                // remaining manifests still get configured.
                configuration.FileResolveConfigurations.Add(manifestFile, new MavenResolveOptions(ignorePrivateRepos, configurationFilePath));
            }
            catch (Exception exception)
            {
                _logger.Warning($"Fail to add {manifestFile} to resolution", exception);
            }
        }

        return configuration;
    }

    /// <summary>
    /// Returns true as soon as any manifest reports private repositories. It also returns true on
    /// any exception, treating an error as if private repositories were present.
    /// </summary>
    private async Task<bool> HasPrivateRepos(string baseDirectory, IEnumerable<string> manifestFiles)
    {
        var ignorePrivateRepos = false;

        try
        {
            foreach (var manifestFile in manifestFiles)
            {
                _logger.Info($"Searching for private repositories in: {manifestFile}");

                // Stops at the first match, so later manifests are not scanned.
                if (await _privateRepositoryChecker.HasPrivateRepositories(baseDirectory, manifestFile))
                {
                    ignorePrivateRepos = true;
                    break;
                }
            }
        }
        catch (Exception exception)
        {
            _logger.Warning("Unexpected error validating if the manifest files have private repositories.", exception);
            ignorePrivateRepos = true;
        }

        return ignorePrivateRepos;
    }

    /// <summary>
    /// Matches the exact file name case-insensitively: "sub/POM.xml" qualifies, while "pom.xml.bak"
    /// does not.
    /// </summary>
    private static IEnumerable<string> GetManifests(IEnumerable<string> relativeFilePaths)
    {
        return relativeFilePaths
            .Where(filePath => Path.GetFileName(filePath).EqualsIgnoreCase("pom.xml"))
            .OrderByPathHierarchy();
    }
}
