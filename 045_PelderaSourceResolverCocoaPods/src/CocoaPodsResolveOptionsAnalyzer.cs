/*
 * Builds one CocoaPodsResolveOptions per matching file path, keyed by the relative path. Each
 * option pairs that file's full path with the full path of a Podfile.lock beside it, when one
 * exists. Both Podfile and Podfile.lock paths match, so a directory holding both yields two
 * entries, and the resolver later marks the lock file entry as ignored.
 */
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using System.IO;

namespace Peldera.SourceResolver.CocoaPods;

public sealed class CocoaPodsResolveOptionsAnalyzer : IResolveOptionsAnalyzer
{
    private readonly IFileSystem _fileSystem;
    private readonly IExtendedLogger _logger;

    public CocoaPodsResolveOptionsAnalyzer(IFileSystem fileSystem, IExtendedLogger logger)
    {
        _logger = logger;
        _fileSystem = fileSystem;
    }

    public Task<DependencyResolutionConfiguration> GenerateResolveOptions(
        IEnumerable<string> relativeFilePaths, string baseDirectory,
        IScanArguments scanArguments)
    {
        var fileResolveConfigurations = new DependencyResolutionConfiguration();

        foreach (var filePath in GetManifestFiles(relativeFilePaths))
        {
            // A failure for one path is logged as a warning and drops only that path from the
            // configuration.
            try
            {
                var manifestFileFullPath = Path.Combine(baseDirectory, filePath);

                _logger.Debug($"Found {Constants.ManifestFileName}: {filePath}");

                fileResolveConfigurations.FileResolveConfigurations.Add(filePath,
                    new CocoaPodsResolveOptions(manifestFileFullPath,
                        GetLockFile(manifestFileFullPath)));
            }
            catch (Exception ex)
            {
                _logger.Warning($"Fail to add {filePath} to resolution", ex);
            }
        }

        return fileResolveConfigurations.ToTask();
    }

    private static IEnumerable<string> GetManifestFiles(IEnumerable<string> relativeFilePaths)
        => relativeFilePaths.Where(filePath => Path.GetFileName(filePath).EqualsIgnoreCase(Constants.ManifestFileName)
                                               || Path.GetFileName(filePath).EqualsIgnoreCase(Constants.LockFileName));

    /// <summary>
    /// Returns an empty string when the path has no directory or when no Podfile.lock sits beside
    /// it, and the resolver then runs pod install instead of reading a lock file.
    /// </summary>
    private string GetLockFile(string manifestFileFullPath)
    {
        var directoryFullPath = Path.GetDirectoryName(manifestFileFullPath) ?? string.Empty;

        var lockFilePath = Path.Combine(directoryFullPath, Constants.LockFileName);
        var fileNotFound = !_fileSystem.FileExists(lockFilePath);

        if (string.IsNullOrEmpty(directoryFullPath) || fileNotFound)
        {
            return string.Empty;
        }
        
        _logger.Debug($"Found {Constants.LockFileName}: {lockFilePath}");

        return lockFilePath;
    }
}
