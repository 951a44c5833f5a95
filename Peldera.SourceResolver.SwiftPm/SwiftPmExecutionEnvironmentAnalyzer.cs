/*
 * Decides whether a scan needs the SwiftPm execution environment by looking at the Package.swift
 * and Package.resolved paths it is given. It returns SwiftPm at the first Package.swift path, or
 * at a Package.resolved path whose folder also holds Package.swift. Otherwise it returns an empty
 * list. File checks go through the injected file system abstraction.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.IO.Abstractions;
using System.Threading.Tasks;
using System.Collections.Generic;
using Peldera.Infra;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.PackageManagersDomain.Extensions;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;

namespace Peldera.SourceResolver.SwiftPm;

[ExcludeFromCodeCoverage]
internal sealed class SwiftPmExecutionEnvironmentAnalyzer : IExecutionEnvironmentAnalyzer
{
    private readonly IFileSystem _fileSystem;
    private readonly IExtendedLogger _logger;

    public SwiftPmExecutionEnvironmentAnalyzer(IFileSystem fileSystem, IExtendedLogger logger)
    {
        _logger = logger;
        _fileSystem = fileSystem;
    }

    public Task<IEnumerable<ExecutionEnvironment>> GetExecutionEnvironment(IEnumerable<string> relativeFilePaths, string baseDirectory)
    {
        var manifests = GetManifests(relativeFilePaths);
        foreach (var manifestRelativePath in manifests)
        {
            var manifestPath = _fileSystem.Path.Combine(baseDirectory, manifestRelativePath);
            var furthestContainingFilePath = GetSiblingFile(manifestPath, "Package.resolved");
            // The sibling lookup gives either null or the resolved path, so this is false only
            // when the manifest is itself that Package.resolved. A Package.swift manifest makes it
            // true whether or not a lock file sits beside it.
            var isPackageResolved = manifestPath != furthestContainingFilePath;
            if (isPackageResolved || PackageSwiftExists(manifestPath))
            {
                _logger.ExecutionEnvironmentAdded(CommandExecution.ExecutionEnvironments.ExecutionEnvironment.SwiftPm);
                // The first qualifying manifest ends the loop, since a single SwiftPm entry is
                // enough.
                return Task.FromResult(ExecutionEnvironment.SwiftPm.ToSingleItemArray().AsEnumerable());
            }
        }

        return Enumerable.Empty<ExecutionEnvironment>().ToTask();
    }

    private IEnumerable<string> GetManifests(IEnumerable<string> relativeFilePaths)
    {
        return relativeFilePaths.Where(filePath =>
            _fileSystem.Path.GetFileName(filePath).EqualsIgnoreCase("Package.swift") ||
            _fileSystem.Path.GetFileName(filePath).EqualsIgnoreCase("Package.resolved"));
    }

    /// <summary>
    /// Receives the combined full path; returns true when Package.swift exists in the same folder.
    /// </summary>
    private bool PackageSwiftExists(string manifestRelativePath)
    {
        return !string.IsNullOrWhiteSpace(GetSiblingFile(manifestRelativePath, "Package.swift"));
    }

    private string GetSiblingFile(string manifestFilePath, string targetFile)
    {
        var manifestFolder = _fileSystem.Path.GetDirectoryName(manifestFilePath);
        // A path with no directory part gives null, which is treated like a missing file.
        if (manifestFolder == null)
        {
            return null;
        }

        var packageSwiftFilePath = _fileSystem.Path.Combine(manifestFolder, targetFile);
        return !_fileSystem.File.Exists(packageSwiftFilePath) ? null : packageSwiftFilePath;
    }
}
