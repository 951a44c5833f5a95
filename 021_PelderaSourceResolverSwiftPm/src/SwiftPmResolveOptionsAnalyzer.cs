/*
 * Builds SwiftPm resolve options for each Package.swift or Package.resolved path in a scan and
 * times the work for the package manager. For every such file it forms the absolute path, looks
 * for a Package.resolved in the same folder and stores a SwiftPmResolveOptions keyed by the
 * relative path. A failing entry is logged and skipped, so the other entries still get options.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.SwiftPm;

public sealed class SwiftPmResolveOptionsAnalyzer : IResolveOptionsAnalyzer
{
    private readonly IFileSystem _fileSystem;
    private readonly IExtendedLogger _logger;
    private readonly IExecutionTimeCollector _executionTimeCollector;

    public SwiftPmResolveOptionsAnalyzer(IFileSystem fileSystem, IExtendedLogger logger, IExecutionTimeCollector executionTimeCollector)
    {
        _logger = logger;
        _fileSystem = fileSystem;
        _executionTimeCollector = executionTimeCollector;
    }
    
    public async Task<DependencyResolutionConfiguration> GenerateResolveOptions(IEnumerable<string> relativeFilePaths, string baseDirectory, IScanArguments scanArguments) =>
        await _executionTimeCollector.CollectExecutionTimeForPackageManagerAsync(() => GenerateResolveOptionsAnalyzer(relativeFilePaths, baseDirectory),
            "ResolveOptionsAnalyzer", ResolvingModuleType.SwiftPm.ToString());
    
    private Task<DependencyResolutionConfiguration> GenerateResolveOptionsAnalyzer(IEnumerable<string> relativeFilePaths, string baseDirectory)
    {
        var dependencyResolutionConfiguration = new DependencyResolutionConfiguration();
        foreach (var relativeFilePath in GetManifests(relativeFilePaths))
        {
            try
            {
                var manifestFilePath = Path.Combine(baseDirectory, relativeFilePath);
                var lockFilePath = GetLockFilePath(manifestFilePath);
                // True only for a listed Package.resolved that exists, because its own folder
                // yields the same path. A Package.swift is never ignored. The comparison is
                // ordinal, so a file listed as package.resolved in other casing is not ignored.
                var shouldBeIgnored = manifestFilePath == lockFilePath;
                var swiftPmResolveOptions = new SwiftPmResolveOptions(manifestFilePath, lockFilePath, shouldBeIgnored);
                dependencyResolutionConfiguration.FileResolveConfigurations.Add(relativeFilePath, swiftPmResolveOptions);
            }
            catch (Exception e)
            {
                _logger.Warning($"Fail to add {relativeFilePath} to resolution", e);
            }
        }

        return dependencyResolutionConfiguration.ToTask();
    }

    /// <summary>
    /// File names are compared case-insensitively and the directory part is ignored, so a manifest
    /// in any subfolder is picked up.
    /// </summary>
    private static IEnumerable<string> GetManifests(IEnumerable<string> relativeFilePaths) =>
        relativeFilePaths.Where(filePath =>
            Path.GetFileName(filePath).EqualsIgnoreCase("Package.swift") ||
            Path.GetFileName(filePath).EqualsIgnoreCase("Package.resolved"));

    private string GetLockFilePath(string manifestFilePath)
    {
        // GetDirectoryName returns null for a root path, which leaves the lock file unset.
        var folder = Path.GetDirectoryName(manifestFilePath);
        if (folder == null)
        {
            return null;
        }

        var lockFile = Path.Combine(folder, "Package.resolved");
        // A missing Package.resolved leaves LockFile null, and the manifest is still resolved.
        if (!_fileSystem.FileExists(lockFile))
        {
            return null;
        }

        return lockFile;
    }
}
