/*
 * Reads manifest files from disk into memory and hands each one to the manifest context provider,
 * which makes them available to later readers of GetManifests. Each relative path is joined to the
 * working directory. Paths that point at no file are logged and skipped, so a missing manifest
 * never aborts the batch. Each file is copied into a new memory stream before its disk handle is
 * released.
 */
using System.IO.Abstractions;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.StoreManifestFiles;
using Peldera.SourceResolver.PackageManagersDomain.StoreScanFiles;
using Task = System.Threading.Tasks.Task;

namespace Peldera.SourceResolver.ScaResolver.ManifestFiles;

internal sealed class ScaResolverStoreManifests : IStoreManifestFiles, IStoreScanFiles
{
    private readonly IManifestFilesContextProvider _manifestFilesContextProvider;
    private readonly IFileSystem _fileSystem;
    private readonly IExtendedLogger _logger;

    public ScaResolverStoreManifests(IManifestFilesContextProvider manifestFilesContextProvider, IFileSystem fileSystem, IExtendedLogger logger)
    {
        _manifestFilesContextProvider = manifestFilesContextProvider;
        _fileSystem = fileSystem;
        _logger = logger;
    }

    public async Task Store(string workingDirectory, IScanArguments scanArguments, IEnumerable<string> manifestFilesRelativePaths,
        ScanFilePattern? additionalSupportedFilePatterns = null)
    {
        // Paths are handled one at a time, in the caller's order; a duplicate path is read and
        // added again.
        foreach (var manifestFileRelativePath in manifestFilesRelativePaths)
        {
            var manifestFileAbsolutePath = _fileSystem.Path.Combine(workingDirectory, manifestFileRelativePath);
            // A missing file only produces a warning, and the loop moves on to the next path.
            if (!_fileSystem.File.Exists(manifestFileAbsolutePath))
            {
                _logger.Warning($"Manifest file: {manifestFileRelativePath} does not exist");
                continue;
            }

            // The file stream is disposed at the end of each iteration, once its bytes have been
            // copied into the memory stream.
            await using var fileStream = _fileSystem.File.OpenRead(manifestFileAbsolutePath);
            var memoryStream = await fileStream.CopyToNewMemoryStreamAsync(true);
            // The memory stream outlives this method and is held by the provider through the
            // ManifestFile.
            _manifestFilesContextProvider.AddManifest(ManifestFile.Create(manifestFileRelativePath, memoryStream));
        }
    }
}
