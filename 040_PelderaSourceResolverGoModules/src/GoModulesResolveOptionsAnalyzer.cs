/*
 * Builds one GoModulesResolveOptions entry per go.mod or go.sum path in the scan, keyed by its
 * relative path. Each entry records the absolute manifest path and the go.sum beside it if the
 * file system reports one; a go.sum entry that is its own lock file is flagged so the resolver
 * skips it.
 */
using System.IO;
using Peldera.Infra;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.SourceResolver.GoModules;

public sealed class GoModulesResolveOptionsAnalyzer : IResolveOptionsAnalyzer
{
    private readonly IFileSystem _fileSystem;
    private readonly IExtendedLogger _logger;

    public GoModulesResolveOptionsAnalyzer(IFileSystem fileSystem, IExtendedLogger logger)
    {
        _fileSystem = fileSystem;
        _logger = logger;
    }

    public Task<DependencyResolutionConfiguration> GenerateResolveOptions(IEnumerable<string> relativeFilePaths, string baseDirectory, IScanArguments scanArguments)
    {
        var resolutionConfiguration = new DependencyResolutionConfiguration();
        var manifests = GetManifests(relativeFilePaths);
        
        foreach (var manifest in manifests)
        {
            try
            {
                var manifestFilePath = Path.Combine(baseDirectory, manifest);
                var lockFilePath = GetLockFilePath(manifestFilePath);
                // Ordinal path comparison: base /repo with src/go.sum gives /repo/src/go.sum on
                // both sides when that file exists, so it is skipped; src/go.mod gives
                // /repo/src/go.mod against /repo/src/go.sum and is resolved.
                var fileResolutionShouldBeSkipped = manifestFilePath == lockFilePath;

                var resolveOptions = new GoModulesResolveOptions(manifestFilePath, lockFilePath, fileResolutionShouldBeSkipped);
                
                resolutionConfiguration.FileResolveConfigurations.Add(manifest, resolveOptions);
            }
            catch (Exception e)
            {
                // A failure on one manifest is logged and that manifest is left out; the remaining
                // ones are still processed.
                _logger.Error($"Fail to add {manifest} to resolution", e);
            }
        }

        return resolutionConfiguration.ToTask();
    }
    
    private static IEnumerable<string> GetManifests(IEnumerable<string> relativeFilePaths)
    {
        return relativeFilePaths.Where(filePath =>
                Path.GetFileName(filePath).EqualsIgnoreCase("go.mod") ||
                Path.GetFileName(filePath).EqualsIgnoreCase("go.sum"));
    }
    
    /// <summary>
    /// Returns null when the path has no directory part or when no go.sum exists in that directory.
    /// </summary>
    private string? GetLockFilePath(string manifestFilePath)
    {
        var manifestDirectory = Path.GetDirectoryName(manifestFilePath);

        if (manifestDirectory is null)
        {
            return default;
        }
            
        var lockFilePath = Path.Combine(manifestDirectory, "go.sum");

        if (!_fileSystem.FileExists(lockFilePath))
        {
            return default;
        }

        return lockFilePath;
    }
}
