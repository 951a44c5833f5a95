/*
 * Decides whether an npm execution environment is needed for the scanned files. It takes only the
 * package.json paths, shortest first, and removes entries until one qualifies or none remain. A
 * package.json whose folder sits in a "packages" folder holding manifest.json is dropped together
 * with every path under the same grandparent. Any other package.json qualifies when a
 * package-lock.json or npm-shrinkwrap.json sits beside it, or no yarn.lock does. The first one
 * that qualifies yields a single Npm7 environment, and an exhausted list yields an empty result.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Abstractions;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Extensions;
using Peldera.SourceResolver.PackageManagersDomain.ManifestFileConfiguration;

namespace Peldera.SourceResolver.Npm;

[ExcludeFromCodeCoverage]
internal sealed class NpmExecutionEnvironmentAnalyzer(IFileSystem fileSystem, IExtendedLogger logger) : IExecutionEnvironmentAnalyzer
{
    private const string UnityManifestFileName = "manifest.json";

    private readonly IFileSystem _fileSystem = fileSystem;
    private readonly IExtendedLogger _logger = logger;

    public Task<IEnumerable<ExecutionEnvironment>> GetExecutionEnvironment(IEnumerable<string> relativeFilePaths,
        string baseDirectory)
    {
        // Sorting by length puts shallower paths first. For example, "a/package.json" (14
        // characters) is checked before "a/b/package.json", so a parent folder is judged before
        // the folders nested in it.
        var filePaths = relativeFilePaths.Where(path =>
                _fileSystem.Path.GetFileName(path).ToLower().EqualsIgnoreCase("package.json"))
            .OrderBy(s => s.Length).ToList();
        while (filePaths.Count != 0)
        {
            var currentResolvedFile = filePaths.First();

            var pathDirectory = _fileSystem.Path.Combine(baseDirectory,
                _fileSystem.Path.GetDirectoryName(currentResolvedFile) ?? string.Empty);
            if (ExistsUnityManifestOnParentFolder(pathDirectory))
            {
                // The current file matches its own grandparent prefix, so it is removed here as
                // well. Without that, the loop would check the same entry forever. For
                // "Packages/com.x/package.json", every path whose grandparent starts with
                // "Packages" is dropped.
                var filesToIgnore = filePaths.Where(s =>
                    GetGrandParent(s).StartsWith(GetGrandParent(currentResolvedFile))).ToList();

                foreach (var fileToIgnore in filesToIgnore)
                    filePaths.Remove(fileToIgnore);
            }
            else
            {
                var fullCurrentResolvedFilePath = _fileSystem.Path.Combine(baseDirectory, currentResolvedFile);
                // A file next to a yarn.lock and no npm lock file is removed, and the loop moves
                // to the next path.
                if (!ShouldResolveFile(fullCurrentResolvedFilePath))
                {
                    filePaths.Remove(currentResolvedFile);
                    continue;
                }

                _logger.ExecutionEnvironmentAdded(ExecutionEnvironment.Npm7);
                return Task.FromResult((IEnumerable<ExecutionEnvironment>)ExecutionEnvironment.Npm7.ToSingleItemArray());
            }
        }

        return Enumerable.Empty<ExecutionEnvironment>().ToTask();
    }

    /// <summary>
    /// This is the directory two levels up, with null steps replaced by empty strings. For example,
    /// "a/b/package.json" gives "a".
    /// </summary>
    private string GetGrandParent(string path)
    {
        return _fileSystem.Path.GetDirectoryName(_fileSystem.Path.GetDirectoryName(path) ?? string.Empty) ??
               string.Empty;
    }

    private bool ExistsUnityManifestOnParentFolder(string pathDirectory)
    {
        var parent = _fileSystem.Path.GetDirectoryName(pathDirectory) ?? string.Empty;

        return _fileSystem.Path.GetFileName(parent).EqualsIgnoreCase("packages") &&
               _fileSystem.File.Exists(_fileSystem.Path.Combine(parent, UnityManifestFileName));
    }

    private bool ShouldResolveFile(string fullFilePath)
    {
        return _fileSystem.DoesFileExistInSameFolder(fullFilePath, PackagesConstants.PackageLockJson) ||
               _fileSystem.DoesFileExistInSameFolder(fullFilePath, PackagesConstants.NpmShrinkwrapJson) ||
               !_fileSystem.DoesFileExistInSameFolder(fullFilePath, PackagesConstants.YarnLock);
    }
}
