/*
 * Assigns resolve options to each NuGet manifest path in a scan, choosing which nuget.config the
 * restore should use. It also routes packages.config files to the legacy resolver. Configs found
 * among the scanned paths are visited longest path first, and each claims the manifests below its
 * directory that a deeper config has not already taken. Manifests left over get the config path
 * the provider returns for the base directory, or none. The whole pass is timed under the
 * package-manager collector.
 */
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.Services;

namespace Peldera.SourceResolver.Nuget;

/// <summary>
/// This analyzer resolve the best resolve strategy for nuget packages
/// The configuration is specific per file so there is a chance that multiple different resolve strategy will be selected
/// </summary>
public sealed class NugetResolveOptionsAnalyzer : IResolveOptionsAnalyzer
{
    private readonly IConfigurationFileProvider _configurationFileProvider;
    private readonly IExtendedLogger _logger;
    private readonly IExecutionTimeCollector _executionTimeCollector;

    public NugetResolveOptionsAnalyzer(IConfigurationFileProvider configurationFileProvider, IExtendedLogger logger, IExecutionTimeCollector executionTimeCollector)
    {
        _configurationFileProvider = configurationFileProvider;
        _logger = logger;
        _executionTimeCollector = executionTimeCollector;
    }

    public async Task<DependencyResolutionConfiguration> GenerateResolveOptions(IEnumerable<string> relativeFilePaths, string baseDirectory, IScanArguments scanArguments)
    {
        return await _executionTimeCollector.CollectExecutionTimeForPackageManagerAsync(() => GenerateResolveOptionsAnalyzer(relativeFilePaths, baseDirectory),
            "ResolveOptionsAnalyzer", ResolvingModuleType.LegacyCentralManagement.ToString());
    }

    // This analyzer resolve the best NuGet resolving strategy per file by examine the following:
    // 1. <code>nuget.config</code> present or absent
    private Task<DependencyResolutionConfiguration> GenerateResolveOptionsAnalyzer(IEnumerable<string> relativeFilePaths, string baseDirectory)
    {
        var configuration = new DependencyResolutionConfiguration();

        // Fetch nuget.config
        var nugetConfigPath = _configurationFileProvider.GetConfigurationFilePath(baseDirectory, "nuget.config");

        // Find all nuget.config directories
        var nugetConfigDirectories = relativeFilePaths
            .Where(s => Path.GetFileName(s).Equals("nuget.config", StringComparison.InvariantCultureIgnoreCase))
            .OrderByDescending(s => s.Length);

        // Longer paths come first, so for a manifest at src/app/x.csproj the config at
        // src/app/nuget.config is used before a root nuget.config.
        foreach (var nugetConfigDirectory in nugetConfigDirectories)
        {
            try
            {
                // Find all manifests under the nuget.config directory
                var nugetFileDirectory = Path.GetDirectoryName(nugetConfigDirectory) ?? string.Empty;
                // A config at the root (empty directory) matches every manifest. Otherwise the
                // manifest must start with the directory followed by a separator, so directory
                // src/app does not match src/app2/x.csproj.
                var manifests = GetManifests(relativeFilePaths).Where(s => nugetFileDirectory.Length == 0 ||
                    (s.Length > nugetFileDirectory.Length && s.StartsWith(nugetFileDirectory) &&
                     (s[nugetFileDirectory.Length] == Path.DirectorySeparatorChar || s[nugetFileDirectory.Length] == Path.AltDirectorySeparatorChar)));
                // The stored path is the config file itself joined to the base directory, not its
                // folder.
                var fullNugetPath = Path.Combine(baseDirectory, nugetConfigDirectory);
                foreach (var manifest in manifests)
                {
                    // TryAdd keeps the first config assigned to a manifest, which is the deepest
                    // one because of the ordering above.
                    configuration.FileResolveConfigurations.TryAdd(manifest, new NugetResolveOptions(Maybe<string>.Set(fullNugetPath)));
                }
            }
            catch (Exception e)
            {
                // A failure for one config is logged, and the loop goes on with the remaining
                // configs.
                LogException(nugetConfigDirectory, e);
            }
        }

        // Fill for all the other manifests (the rest without nuget.config)
        foreach (var manifest in GetManifests(relativeFilePaths))
        {
            try
            {
                if (configuration.FileResolveConfigurations.TryGetValue(manifest, out _))
                {
                    continue;
                }

                // A null path from the provider becomes Maybe None, so the options carry no
                // config.
                var fullNugetPath = nugetConfigPath == null ? Maybe<string>.None : Maybe<string>.Set(nugetConfigPath);
                configuration.FileResolveConfigurations.TryAdd(manifest, new NugetResolveOptions(fullNugetPath));
            }
            catch (Exception e)
            {
                LogException(manifest, e);
            }
        }

        foreach (var nugetLegacyManifestFile in GetLegacyManifestFiles(relativeFilePaths))
        {
            // Legacy files get plain ResolveOptions that name the legacy resolver and carry no
            // config path. Add is used here and there is no catch, so a path that already has
            // options throws out of this method.
            configuration.FileResolveConfigurations.Add(nugetLegacyManifestFile, new ResolveOptions(DependencyType.Nuget, nameof(NugetLegacyDependencyResolver)));
        }

        return configuration.ToTask();
    }

    private static IEnumerable<string> GetManifests(IEnumerable<string> relativeFilePaths)
    {
        return relativeFilePaths.Where(s => Constants.ManifestFilePattern.IsMatchingAnyPattern(s));
    }

    private static IEnumerable<string> GetLegacyManifestFiles(IEnumerable<string> relativeFilePaths)
    {
        return relativeFilePaths.Where(s => Constants.LegacyManifestFilePattern.IsMatchingAnyPattern(s));
    }

    private void LogException(string fileName, Exception ex)
    {
        // Characters that are invalid in file names, including '/', are stripped, so
        // src/app/nuget.config is logged as srcappnuget.config.
        var invalidChars = Path.GetInvalidFileNameChars().Select(s => $"{s}"); // Add more special character by need here
        var targetFileName = invalidChars.Aggregate(fileName, (acc, cur) => acc.Replace(cur, ""));
        _logger.Warning($"Fail to add {targetFileName} to resolution", ex);
    }
}
