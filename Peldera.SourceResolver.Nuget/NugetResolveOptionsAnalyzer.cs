/*
 * Builds the per-file resolution configuration for a NuGet scan. Each project manifest is paired
 * with the nearest NuGet.Config found among the scanned files; otherwise it falls back to an
 * external config file or to none, and each gets its execution environment from the framework
 * provider. packages.config files go to the legacy resolver, and props files get a plain option.
 * All relevant files are then passed to the manifest store. The work is timed under a "Nuget"
 * package-manager label.
 */
using System.IO.Abstractions;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Nuget.DotnetFramework;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.ConfigurationManager.Legacy;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.StoreManifestFiles;

namespace Peldera.SourceResolver.Nuget;

public sealed class NugetResolveOptionsAnalyzer : IResolveOptionsAnalyzer
{
    private readonly IDotnetFrameworkProvider _dotnetFrameworkProvider;
    private readonly IConfigurationFileProvider _configurationFileProvider;
    private readonly IExtendedLogger _logger;
    private readonly IExecutionTimeCollector _executionTimeCollector;
    private readonly IScanArguments _scanArguments;
    private readonly IStoreManifestFiles _storeManifestFiles;
    private readonly IFileSystem _fileSystem;

    public NugetResolveOptionsAnalyzer(IDotnetFrameworkProvider dotnetFrameworkProvider,
        IConfigurationFileProvider configurationFileProvider,
        IExtendedLogger logger,
        IExecutionTimeCollector executionTimeCollector,
        IScanArgumentsProvider scanArgumentsProvider,
        IStoreManifestFiles storeManifestFiles,
        IFileSystem fileSystem)
    {
        _dotnetFrameworkProvider = dotnetFrameworkProvider;
        _configurationFileProvider = configurationFileProvider;
        _logger = logger;
        _executionTimeCollector = executionTimeCollector;
        // Scan arguments are read once here and reused for every store call.
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _storeManifestFiles = storeManifestFiles;
        _fileSystem = fileSystem;
    }

    public bool IsQuickAnalyzer => false;
    
    public Task<DependencyResolutionConfiguration> GenerateResolveOptions(IEnumerable<string> relativeFilePaths, string baseDirectory)
    {
        return _executionTimeCollector.CollectExecutionTimeForPackageManagerAsync(
            () => GenerateResolveOptionsAnalyzer(relativeFilePaths, baseDirectory),
            "ResolveOptionsAnalyzerPM", new Dictionary<string, string> { { "PackageManager", "Nuget" } });
    }
    
    private async Task<DependencyResolutionConfiguration> GenerateResolveOptionsAnalyzer(IEnumerable<string> relativeFilePaths, string baseDirectory)
    {
        var resolveOptions = new DependencyResolutionConfiguration();
        // This external config path can be null; null maps to Maybe None in the fallback loop
        // below.
        var externalConfig = _configurationFileProvider.GetConfigurationFilePath(baseDirectory, "NuGet.Config", ResolvingModuleType.Nuget);
        var nugetConfigFilesRelativePaths = relativeFilePaths.Where(s => 
                _fileSystem.Path.GetFileName(s).Equals("NuGet.Config", StringComparison.InvariantCultureIgnoreCase))
            .OrderByDescending(s => s.Length);
        var manifestFiles = GetManifests(relativeFilePaths).ToHashSet();

        foreach (var nugetConfigRelativePath in nugetConfigFilesRelativePaths)
        {
            try
            {
                var nugetFileDirectory = _fileSystem.Path.GetDirectoryName(nugetConfigRelativePath) ?? string.Empty;
                // A config at the root, with an empty directory, covers every manifest. Otherwise
                // the path must start with the config's directory, ignoring case, and continue
                // with a separator, so "src/App" covers "src/App/App.csproj" but not
                // "src/AppTests/x.csproj".
                var csprojFilesWithNugetConfigUnderDir = manifestFiles
                    .Where(s => nugetFileDirectory.Length == 0 || (s.Length > nugetFileDirectory.Length &&
                        s.StartsWith(nugetFileDirectory, StringComparison.InvariantCultureIgnoreCase) &&
                        (s[nugetFileDirectory.Length] == '/' || s[nugetFileDirectory.Length] == '\\')));

                var nugetConfigFullPath = _fileSystem.Path.Combine(baseDirectory, nugetConfigRelativePath);
                foreach (var csprojFile in csprojFilesWithNugetConfigUnderDir)
                {
                    var executionEnvironment = await _dotnetFrameworkProvider.GetDotnetEnvironment(baseDirectory, csprojFile);
                    resolveOptions.FileResolveConfigurations.TryAdd(csprojFile,
                        new NugetResolveOptions(Maybe<string>.Set(nugetConfigFullPath), executionEnvironment));
                    
                    manifestFiles.Remove(csprojFile);
                }
            }
            catch (Exception ex)
            {
                // A failure while handling one config is logged and the loop goes on to the next
                // config.
                LogException(nugetConfigRelativePath, ex);
            }
        }
        // ToArray enumerates a snapshot of the manifests still left in the set. Each one gets the
        // external config, or none, and keeps any entry an earlier config already added.
        foreach (var manifestFile in manifestFiles.ToArray())
        {
            try
            {
                Maybe<string> nugetConfigFullPath = externalConfig == null ? Maybe<string>.None : Maybe<string>.Set(externalConfig);
                var executionEnvironment = await _dotnetFrameworkProvider.GetDotnetEnvironment(baseDirectory, manifestFile);
                resolveOptions.FileResolveConfigurations.TryAdd(manifestFile,
                    new NugetResolveOptions(nugetConfigFullPath, executionEnvironment));
            }
            catch (Exception ex)
            {
                LogException(manifestFile, ex);
            }
        }
        var legacyManifestFiles = GetLegacyManifestFiles(relativeFilePaths);
        foreach (var legacyManifestFile in legacyManifestFiles)
        {
            resolveOptions.FileResolveConfigurations.Add(legacyManifestFile,
                new ResolveOptions(DependencyType.Nuget, nameof(NugetLegacyDependencyResolver)));
        }
        var propsFiles = GetPropsFiles(relativeFilePaths);
        foreach (var propsFile in propsFiles)
        {
            resolveOptions.FileResolveConfigurations.Add(propsFile,
                new ResolveOptions(DependencyType.Nuget, string.Empty, true));
        }
        
        // GetManifests is evaluated again from the full input, so every manifest is stored,
        // including those already claimed by a config.
        await _storeManifestFiles.Store(baseDirectory, _scanArguments, GetManifests(relativeFilePaths).Concat(nugetConfigFilesRelativePaths).Concat(legacyManifestFiles).Concat(propsFiles), null);

        return resolveOptions;
    }

    private static IEnumerable<string> GetManifests(IEnumerable<string> relativeFilePaths)
    {
        // Sorting longest first means deeper manifests are handled before shallower ones in the
        // loops above.
        return relativeFilePaths.Where(s => Constants.ManifestFilePattern.IsMatchingAnyPattern(s))
            .OrderByDescending(s => s.Length);
    }
    
    private static IEnumerable<string> GetLegacyManifestFiles(IEnumerable<string> relativeFilePaths)
    {
        return relativeFilePaths
            .Where(s => Constants.LegacyManifestFilePattern.IsMatchingAnyPattern(s));
    }
    
    private static IEnumerable<string> GetPropsFiles(IEnumerable<string> relativeFilePaths)
    {
        // The path is lowercased before matching, so props file names match regardless of case.
        return relativeFilePaths
            .Where(s => Constants.DirectoryPropsFilePattern.IsMatchingAnyPattern(s.ToLower()));
    }
    
    private void LogException(string fileName, Exception ex)
    {
        // Every character the file system reports as invalid in a file name is removed before
        // logging. If '/' is among them, "src/App.csproj" is logged as "srcApp.csproj".
        var safeFileName = _fileSystem.Path.GetInvalidFileNameChars()
            .Select(c => $"{c}")
            .Aggregate(fileName, 
                (acc, cur) => acc.Replace(cur, ""));
        _logger.Warning($"Fail to add {safeFileName} to resolution", ex, null); 
    }
}
