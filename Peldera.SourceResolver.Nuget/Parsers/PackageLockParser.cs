/*
 * Deserializes a lock file's JSON into ProjectLockFile and wraps it as a Success result. The read
 * uses the token given at construction, and JSON or read errors are not caught here, so they reach
 * the caller.
 */
using System.IO.Abstractions;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Nuget.Models;
using Peldera.SourceResolver.PackageManagersDomain;
using Newtonsoft.Json;

namespace Peldera.SourceResolver.Nuget.Parsers;

public sealed class PackageLockParser
{
    private readonly IFileSystem _fileSystem;
    private readonly IExtendedLogger _logger;
    private readonly CancellationToken _cancellationToken;

    public PackageLockParser(IFileSystem fileSystem, IExtendedLogger logger, CancellationToken cancellationToken)
    {
        _fileSystem = fileSystem;
        _logger = logger;
        _cancellationToken = cancellationToken;
    }

    public async Task<ResolveDependenciesModel> ParsePackageLock(string packageLockPath)
    {
        var projectLockFile = Maybe<ProjectLockFile>.Set(
            JsonConvert.DeserializeObject<ProjectLockFile>(await _fileSystem.ReadFileAsync(packageLockPath, _logger, _cancellationToken))
        );

        // The status is always Success here; failure is signalled only by an exception.
        return new ResolveDependenciesModel(projectLockFile, DependencyResolverStatus.Success);
    }
}
