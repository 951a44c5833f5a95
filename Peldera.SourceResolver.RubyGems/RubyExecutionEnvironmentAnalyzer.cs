/*
 * Reports the RubyGems execution environment as soon as it finds a Gemfile with no Gemfile.lock
 * beside it. If every Gemfile has a lock file, or there are no Gemfiles, it reports nothing.
 * Manifests are matched case-insensitively on the file name alone, and each lock file is looked up
 * on disk next to its manifest after joining with the base directory.
 */
#nullable disable
using System.Diagnostics.CodeAnalysis;
using System.IO.Abstractions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Infra;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Extensions;
using Peldera.SourceResolver.Infrastructure.Utils;

namespace Peldera.SourceResolver.RubyGems;

[ExcludeFromCodeCoverage]
internal sealed class RubyExecutionEnvironmentAnalyzer : IExecutionEnvironmentAnalyzer
{
    private readonly IFileSystem _fileSystem;
    private readonly IExtendedLogger _logger;

    public RubyExecutionEnvironmentAnalyzer(IFileSystem fileSystem, IExtendedLogger logger)
    {
        _fileSystem = fileSystem;
        _logger = logger;
    }

    public Task<IEnumerable<ExecutionEnvironment>> GetExecutionEnvironment(IEnumerable<string> relativeFilePaths,
        string baseDirectory)
    {
        var manifests = GetManifests(relativeFilePaths);

        foreach (var manifestFile in manifests)
        {
            var fullManifestPath = _fileSystem.Path.Combine(baseDirectory, manifestFile);
            var lockFilePath = GetLockFilePath(fullManifestPath);

            // A missing lock file is what makes the environment needed. The loop returns at the
            // first such manifest, so the result holds at most one entry.
            if (lockFilePath == null)
            {
                _logger.ExecutionEnvironmentAdded(ExecutionEnvironment.RubyGems);

                return Task.FromResult<IEnumerable<ExecutionEnvironment>>(ExecutionEnvironment.RubyGems
                    .ToSingleItemArray());
            }
        }

        return Enumerable.Empty<ExecutionEnvironment>().ToTask();
    }

    private IEnumerable<string> GetManifests(IEnumerable<string> relativeFilePaths)
    {
        return relativeFilePaths.Where(filePath => _fileSystem.Path
            .GetFileName(filePath).EqualsIgnoreCase("Gemfile"));
    }

    private string GetLockFilePath(string manifestFilePath)
    {
        // A path with no directory part falls back to an empty string, so Combine yields a bare
        // name looked up relative to the current directory.
        var directory = _fileSystem.Path.GetDirectoryName(manifestFilePath) ?? string.Empty;
        var lockFilePath = _fileSystem.Path.Combine(directory, "Gemfile.lock");

        // Existence is checked on each call and is not cached.
        if (!_fileSystem.File.Exists(lockFilePath))
        {
            return null;
        }

        return lockFilePath;
    }
}
