/*
 * Uploads a scan's manifest files from the working directory to the storage client registered
 * under the MANIFESTS key, and only when the configuration says IsCloud. It merges the given
 * relative paths with files that match the optional extra patterns, builds each destination under
 * the scan's storage path, and uploads the files one by one. Failures on a single file are logged
 * and skipped; only cancellation of the scan token stops the loop.
 */
using System.IO.Abstractions;
using DormeVia.Storage.Abstractions;
using Autofac.Features.AttributeFilters;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;

namespace Peldera.SourceResolver.PackageManagersDomain.StoreManifestFiles;

public sealed class StoreManifestFiles : IStoreManifestFiles
{
    private readonly IStorageClient _storageClient;
    private readonly ISourceResolverConfiguration _sourceResolverConfiguration;
    private readonly IExtendedLogger _logger;
    private readonly IFileSystem _fileSystem;
    private readonly CancellationTokenContext _cancellationToken;

    public StoreManifestFiles(IExtendedLogger logger,
        IFileSystem fileSystem,
        [KeyFilter("MANIFESTS")]
        IStorageClient storageClient,
        ISourceResolverConfiguration sourceResolverConfiguration,
        ICancellationTokenProvider cancellationTokenProvider)
    {
        _storageClient = storageClient;
        _sourceResolverConfiguration = sourceResolverConfiguration;
        _fileSystem = fileSystem;
        _logger = logger;
        // The scan cancellation context is taken once here and reused for every upload.
        _cancellationToken = cancellationTokenProvider.GetScanCancellationToken();
    }

    public async Task Store(string workingDirectory,
        IScanArguments scanArguments,
        IEnumerable<string> manifestFilesRelativePaths,
        ScanFilePattern? additionalSupportedFilePatterns = null)
    {
        if (_sourceResolverConfiguration.IsCloud)
        {
            if (additionalSupportedFilePatterns is not null)
            {
                // Extra files are found recursively and turned into paths relative to the working
                // directory, so they combine the same way as the given paths.
                string RelativePath(string path) => _fileSystem.Path.GetRelativePath(workingDirectory, path);

                var additionalFiles = _fileSystem.Directory.EnumerateFiles(workingDirectory, "*.*", SearchOption.AllDirectories)
                    .Where(additionalSupportedFilePatterns.IsMatchingAnyPattern)
                    .Select(RelativePath);
                manifestFilesRelativePaths = manifestFilesRelativePaths.Concat(additionalFiles);
            }

            // With nothing to upload, the method returns before the storage path check and logs
            // nothing.
            if (!manifestFilesRelativePaths.Any()) return;

            var storagePath = string.IsNullOrWhiteSpace(scanArguments.StoragePath)
                ? Infra.Maybe<string>.None
                : Infra.Maybe<string>.Set(scanArguments.StoragePath);

            if (!storagePath.HasValue)
            {
                _logger.Error("Storage path does not have a value");
                return;
            }

            _logger.Debug($"Uploading manifest files to: {storagePath.Value}");
            foreach (var manifestFileRelativePath in manifestFilesRelativePaths)
            {
                try
                {
                    var sourcePath = _fileSystem.Path.Combine(workingDirectory, manifestFileRelativePath);

                    if (!_fileSystem.File.Exists(sourcePath))
                    {
                        _logger.Debug($"Manifest file: {manifestFileRelativePath} does not exist");
                        continue;
                    }

                    // Backslashes become forward slashes so the destination uses one separator on
                    // any platform. Example: storage path scans/1 and relative path src\pom.xml
                    // give scans/1/src/pom.xml.
                    var destinationPath = _fileSystem.Path.Combine(storagePath.Value, manifestFileRelativePath)
                        .Replace('\\', '/');

                    // The stream is disposed at the end of each iteration, after its upload
                    // completes.
                    await using var stream = _fileSystem.File.OpenRead(sourcePath);
                    await _storageClient.UploadStreamAsync(stream, destinationPath, true, _cancellationToken.ScanCombinedCancellationToken);
                }
                catch (FileNotFoundException ex)

                {
                    _logger.Error($"Could not find manifest file {manifestFileRelativePath}", ex);
                }
                catch (OperationCanceledException) when (_cancellationToken.ScanCombinedCancellationToken.IsCancellationRequested)
                {
                    // Cancellation of the scan token ends the whole upload. An
                    // OperationCanceledException raised without that cancellation is logged by the
                    // general handler below, and the loop goes on.
                    throw;
                }
                catch (Exception ex)
                {
                    _logger.Error($"Failed to upload manifest file: {manifestFileRelativePath}", ex);
                }
            }
        }
    }
}
