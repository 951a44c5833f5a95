/*
 * Builds the Maven resolve options for every pom.xml in a scan and times the whole run as one
 * package-manager step. It looks up one settings.xml path for the base directory and picks the
 * pom.xml paths, ordered with shallow folders first. Only when partial results are allowed does it
 * check them for private repositories. The resulting flag and settings path go into one
 * MavenResolveOptions per manifest, which decides whether MavenDependencyResolver skips to the
 * native API flow. Finally the manifests are handed to the manifest store together with a
 * settings.xml pattern.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using JetBrains.Annotations;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Maven.PrivateRepositoryChecker;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.ConfigurationManager.Legacy;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Extensions;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.StoreManifestFiles;

namespace Peldera.SourceResolver.Maven;

internal sealed class MavenResolveOptionsAnalyzer : IResolveOptionsAnalyzer
{
    [NotNull]
    private readonly IConfigurationFileProvider _configurationFileProvider;
    [NotNull]
    private readonly IPrivateRepositoryChecker _privateRepositoryChecker;
    [NotNull]
    private readonly IExtendedLogger _logger;
    [NotNull]
    private readonly IExecutionTimeCollector _executionTimeCollector;
    [NotNull]
    private readonly IScanArguments _scanArguments;
    [NotNull]
    private readonly IStoreManifestFiles _storeManifestFiles;

    public MavenResolveOptionsAnalyzer(
        IConfigurationFileProvider configurationFileProvider,
        IPrivateRepositoryChecker privateRepositoryChecker,
        IExtendedLogger logger,
        IExecutionTimeCollector executionTimeCollector,
        IScanArgumentsProvider scanArgumentsProvider,
        IStoreManifestFiles storeManifestFiles)
    {
        _configurationFileProvider = configurationFileProvider;
        _privateRepositoryChecker = privateRepositoryChecker;
        _logger = logger;
        _executionTimeCollector = executionTimeCollector;
        // Scan arguments are read once here; their ShouldResolvePartialResults flag gates the
        // private-repository check.
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _storeManifestFiles = storeManifestFiles;
    }

    public bool IsQuickAnalyzer => false;

    public async Task<DependencyResolutionConfiguration> GenerateResolveOptions(
        IEnumerable<string> relativeFilePaths, string baseDirectory)
    {
        var metadata = new Dictionary<string, string>
        {
            { "PackageManager", "Maven" }
        };
        return await _executionTimeCollector.CollectExecutionTimeForPackageManagerAsync(() => GenerateResolveOptionsAnalyzer(relativeFilePaths, baseDirectory),
            "ResolveOptionsAnalyzerPM", metadata);
    }

    private async Task<DependencyResolutionConfiguration> GenerateResolveOptionsAnalyzer(
        IEnumerable<string> relativeFilePaths, string baseDirectory)
    {
        var resolveOptionsPerFile = new DependencyResolutionConfiguration();
        // One lookup serves all manifests; a null result is passed on as is and reaches the
        // resolver as its settings path.
        string? configurationFilePath = _configurationFileProvider
                .GetConfigurationFilePath(
                    baseDirectory,
                    "settings.xml",
                    ResolvingModuleType.DependencyResolver);

        // GetManifests returns an array, so the three enumerations below do not repeat the
        // filtering or ordering.
        IEnumerable<string> manifestFilesRelativePaths = GetManifests(relativeFilePaths);
        // The && short-circuits, so repositories are never inspected when partial results are off.
        // The single flag then applies to every manifest, so one private repository anywhere sends
        // all of them to the native API flow.
        bool ignorePrivateRepos = _scanArguments.ShouldResolvePartialResults &&
            await HasPrivateRepos(baseDirectory, manifestFilesRelativePaths);

        foreach (var manifestFileRelativePath in manifestFilesRelativePaths)
        {
            try
            {
                // A failure adding one manifest is logged and skipped, so the others still get
                // options.
                resolveOptionsPerFile.FileResolveConfigurations.Add(
                    manifestFileRelativePath,
                    new MavenResolveOptions(
                        ignorePrivateRepos,
                        configurationFilePath));
            }
            catch (System.Exception exception)
            {
                _logger.Warning($"Fail to add {manifestFileRelativePath} to resolution", exception);
            }
        }

        var searchOption = new ScanFilePattern("settings.xml");
        await _storeManifestFiles.Store(baseDirectory, _scanArguments, manifestFilesRelativePaths, searchOption);
        return resolveOptionsPerFile;
    }

    private async Task<bool> HasPrivateRepos(string baseDirectory, IEnumerable<string> manifestFiles)
    {
        bool ignorePrivateRepos = false;

        try
        {
            foreach (string manifestFile in manifestFiles)
            {
                _logger.Info($"Searching for private repositories in: {manifestFile}");
                // Manifests are checked in hierarchy order, and the loop stops at the first one
                // reporting private repositories.
                var hasPrivateRepos = await _privateRepositoryChecker.HasPrivateRepositories(baseDirectory, manifestFile);

                if (hasPrivateRepos)
                {
                    ignorePrivateRepos = true;
                    break;
                }
            }
        }
        catch (System.Exception exception)
        {
            // Any error during the check counts as having private repositories, which steers
            // resolution to the native API flow.
            _logger.Warning("Unexpected error validating if the manifest files have private repositories.", exception);
            ignorePrivateRepos = true;
        }

        return ignorePrivateRepos;
    }

    private static IEnumerable<string> GetManifests(IEnumerable<string> relativeFilePaths)
    {
        // OrderByPathHierarchy groups paths by segment count using the platform's directory
        // separator and sorts shallow groups first, e.g. "pom.xml" (1 segment) before
        // "api/pom.xml" (2); paths at the same depth keep their input order.
        return relativeFilePaths
            .Where(filePath => Path.GetFileName(filePath).EqualsIgnoreCase("pom.xml"))
            .OrderByPathHierarchy();
    }
}
