/*
 * Builds Carthage resolve options for each file named "Cartfile" among the given paths. For each
 * one it checks the same folder for Cartfile.resolved and Cartfile.private and adds an options
 * entry for every file found, keyed by its path relative to the base directory. The Cartfile
 * itself is flagged not to be resolved when a resolved file exists. All the added paths are
 * gathered and stored once after the loop. The whole run is timed under
 * "ResolveOptionsAnalyzerPM", and an exception for one Cartfile is logged without stopping the
 * others.
 */
using System.IO.Abstractions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.StoreManifestFiles;
using Peldera.Infra;

namespace Peldera.SourceResolver.Carthage;

public sealed class CarthageResolveOptionsAnalyzer(
    IFileSystem fileSystem,
    IExtendedLogger logger,
    IExecutionTimeCollector executionTimeCollector,
    IScanArgumentsProvider scanArgumentsProvider,
    IStoreManifestFiles storeManifestFiles) : IResolveOptionsAnalyzer
{
    /// <summary>
    /// Scan arguments are read once at construction and reused for the store call after every
    /// analysis.
    /// </summary>
    private readonly IScanArguments _scanArguments = scanArgumentsProvider.GetScanArguments();

    public bool IsQuickAnalyzer => false;

    public async Task<DependencyResolutionConfiguration> GenerateResolveOptions(
        IEnumerable<string> relativeFilePaths, string baseDirectory)
    {
        // Tags the timing metric so it is reported per package manager.
        var customMetrics = new Dictionary<string, string> { { "PackageManager", "Carthage" } };

        return await executionTimeCollector.CollectExecutionTimeForPackageManagerAsync(() =>
            GenerateResolveOptionsAnalyzer(relativeFilePaths, baseDirectory), "ResolveOptionsAnalyzerPM", customMetrics);
    }

    private async Task<DependencyResolutionConfiguration> GenerateResolveOptionsAnalyzer(
        IEnumerable<string> relativeFilePaths, string baseDirectory)
    {
        var dependencyResolutionConfiguration = new DependencyResolutionConfiguration();
        var allManifestFiles = new List<string>();

        // Only paths whose file name matches "Cartfile" are visited, so Cartfile.resolved and
        // Cartfile.private are reached only as siblings of a Cartfile.
        foreach (var relativeFilePath in GetManifestFiles(relativeFilePaths))
        {
            logger.Debug("Found Cartfile: " + relativeFilePath);
            try
            {
                var manifestFilePath = fileSystem.Path.Combine(baseDirectory, relativeFilePath);
                var privateManifestFile = GetPrivateManifestFile(manifestFilePath);
                var manifestResolvedFile = GetResolvedManifestFile(manifestFilePath);

                // This flag becomes fileShouldNotBeResolved. With base "/repo" and "ios/Cartfile"
                // having both siblings, the entries are "ios/Cartfile.resolved" (private false),
                // "ios/Cartfile" (skipped) and "ios/Cartfile.private" (private true).
                var hasResolvedFile = !string.IsNullOrWhiteSpace(manifestResolvedFile);
                if (hasResolvedFile)
                {
                    var resolvedRelativePath = fileSystem.Path.GetRelativePath(baseDirectory, manifestResolvedFile);
                    dependencyResolutionConfiguration.FileResolveConfigurations.Add(resolvedRelativePath,
                        new CarthageResolveOptions(resolvedRelativePath, false));
                    allManifestFiles.Add(resolvedRelativePath);
                }

                dependencyResolutionConfiguration.FileResolveConfigurations.Add(relativeFilePath,
                    new CarthageResolveOptions(relativeFilePath, false, hasResolvedFile));
                allManifestFiles.Add(relativeFilePath);

                if (!string.IsNullOrWhiteSpace(privateManifestFile))
                {
                    var relativePath = fileSystem.Path.GetRelativePath(baseDirectory, privateManifestFile);
                    dependencyResolutionConfiguration.FileResolveConfigurations.Add(relativePath,
                        new CarthageResolveOptions(relativePath, true));
                    allManifestFiles.Add(relativePath);
                }
            }
            catch (Exception e)
            {
                // Entries added for this Cartfile before the exception stay in the configuration;
                // the loop goes on with the next path.
                logger.Warning($"Fail to add {relativeFilePath} to resolution", e);
            }
        }

        // Runs once per analysis, including when no Cartfile was found and the list is empty.
        await storeManifestFiles.Store(baseDirectory, _scanArguments, allManifestFiles, null);

        return dependencyResolutionConfiguration;
    }

    private IEnumerable<string> GetManifestFiles(IEnumerable<string> relativeFilePaths)
    {
        return relativeFilePaths.Where(filePath =>
            fileSystem.Path.GetFileName(filePath).EqualsIgnoreCase("Cartfile"));
    }

    /// <summary>
    /// Returns an empty string when the manifest has no directory or no Cartfile.private exists
    /// there; callers treat a blank result as absent.
    /// </summary>
    private string GetPrivateManifestFile(string manifestFileFullPath)
    {
        var manifestDirectory = fileSystem.Path.GetDirectoryName(manifestFileFullPath);
        
        if (string.IsNullOrEmpty(manifestDirectory))
            return string.Empty;

        var privateManifestFile = fileSystem.Path.Combine(manifestDirectory, "Cartfile.private");

        if (!fileSystem.File.Exists(privateManifestFile))
            return string.Empty;

        logger.Debug("Found Cartfile.private: " + privateManifestFile);
        
        return privateManifestFile;
    }
    
    /// <summary>
    /// Same lookup as the private file but for Cartfile.resolved, again returning an empty string
    /// when nothing is found.
    /// </summary>
    private string GetResolvedManifestFile(string manifestFileFullPath)
    {
        var manifestDirectory = fileSystem.Path.GetDirectoryName(manifestFileFullPath);
        
        if (string.IsNullOrEmpty(manifestDirectory))
            return string.Empty;

        var resolvedManifestFile = fileSystem.Path.Combine(manifestDirectory, "Cartfile.resolved");

        if (!fileSystem.File.Exists(resolvedManifestFile))
            return string.Empty;

        logger.Debug("Found Cartfile.resolved: " + resolvedManifestFile);
        
        return resolvedManifestFile;
    }
}
