/*
 * Builds per-manifest SwiftPm resolve options for a scan and stores the manifest files, timed as
 * one package-manager measurement. For each Package.swift or Package.resolved path, it looks for a
 * Package.resolved in the same folder. When the manifest is that lock file, command execution is
 * turned off, and the entry is ignored if Package.swift sits beside it. Every other manifest is
 * set to run the command. A failure on one manifest is logged and skipped, so the others still get
 * options.
 */
using System;
using System.Collections.Generic;
using System.IO.Abstractions;
using System.Linq;
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.StoreManifestFiles;

namespace Peldera.SourceResolver.SwiftPm;

public sealed class SwiftPmResolveOptionsAnalyzer : IResolveOptionsAnalyzer
{
    private readonly IExtendedLogger _logger;
    private readonly IFileSystem _fileSystem;
    private readonly IExecutionTimeCollector _executionTimeCollector;
    private readonly IScanArguments _scanArguments;
    private readonly IStoreManifestFiles _storeManifestFiles;

    public SwiftPmResolveOptionsAnalyzer(IFileSystem fileSystem, IExtendedLogger logger,
        IExecutionTimeCollector executionTimeCollector, IScanArgumentsProvider scanArgumentsProvider,
        IStoreManifestFiles storeManifestFiles)
    {
        _logger = logger;
        _fileSystem = fileSystem;
        _executionTimeCollector = executionTimeCollector;
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _storeManifestFiles = storeManifestFiles;
    }

    public bool IsQuickAnalyzer => false;

    public async Task<DependencyResolutionConfiguration> GenerateResolveOptions(IEnumerable<string> relativeFilePaths, string baseDirectory)
    {
        var tags = new Dictionary<string, string>
        {
            { "PackageManager", "SwiftPm" }
        };

        return await _executionTimeCollector.CollectExecutionTimeForPackageManagerAsync(
            () => GenerateResolveOptionsAnalyzer(relativeFilePaths, baseDirectory),
            "ResolveOptionsAnalyzerPM",
            tags);
    }

    private async Task<DependencyResolutionConfiguration> GenerateResolveOptionsAnalyzer(IEnumerable<string> relativeFilePaths, string baseDirectory)
    {
        var configuration = new DependencyResolutionConfiguration();
        // GetManifests is lazy, so the filter runs again when the same sequence is passed to Store
        // below.
        var manifests = GetManifests(relativeFilePaths);

        foreach (var manifestRelativePath in manifests)
        {
            try
            {
                var manifestPath = _fileSystem.Path.Combine(baseDirectory, manifestRelativePath);
                // Holds the path of a Package.resolved beside the manifest, or null when none
                // exists.
                var furthestContainingFilePath = GetSiblingFile(manifestPath, "Package.resolved");
                var isPackageResolved = true;
                var shouldBeIgnored = false;

                // Equal only when the manifest itself is the lock file. A Package.swift manifest
                // never matches, even without a lock file, and keeps both defaults.
                if (manifestPath == furthestContainingFilePath)
                {
                    isPackageResolved = false;
                    var swiftPmIsAvailable = PackageSwiftExists(manifestPath);
                    // A lock-file manifest with Package.swift beside it is marked ignored; a lone
                    // lock file is kept, with command execution off.
                    shouldBeIgnored = swiftPmIsAvailable;
                }

                // isPackageResolved fills the should-execute-command parameter, and a null lock
                // path is stored as is.
                var swiftPmResolveOptions = new SwiftPmResolveOptions(manifestPath, furthestContainingFilePath, shouldBeIgnored, isPackageResolved);
                configuration.FileResolveConfigurations.Add(manifestRelativePath, swiftPmResolveOptions);
            }
            catch (Exception e)
            {
                // Skipping keeps one bad path from failing the whole analysis.
                _logger.Warning($"Fail to add {manifestRelativePath} to resolution", e);
            }
        }

        // Storing runs after all options are built and outside the per-manifest try, so a failure
        // here propagates to the caller.
        await _storeManifestFiles.Store(baseDirectory, _scanArguments, manifests);
        return configuration;
    }

    private IEnumerable<string> GetManifests(IEnumerable<string> relativeFilePaths)
    {
        return relativeFilePaths.Where(filePath =>
            _fileSystem.Path.GetFileName(filePath).EqualsIgnoreCase("Package.swift") ||
            _fileSystem.Path.GetFileName(filePath).EqualsIgnoreCase("Package.resolved"));
    }

    private bool PackageSwiftExists(string manifestRelativePath)
    {
        // Receives the combined path; returns true when Package.swift exists in the same folder.
        return !string.IsNullOrWhiteSpace(GetSiblingFile(manifestRelativePath, "Package.swift"));
    }

    private string GetSiblingFile(string manifestFilePath, string targetFile)
    {
        var manifestFolder = _fileSystem.Path.GetDirectoryName(manifestFilePath);
        // With no directory part there is no sibling to check, so the result is null, like a
        // missing file.
        if (manifestFolder == null)
        {
            return null;
        }

        var packageSwiftFilePath = _fileSystem.Path.Combine(manifestFolder, targetFile);
        return !_fileSystem.File.Exists(packageSwiftFilePath) ? null : packageSwiftFilePath;
    }
}
