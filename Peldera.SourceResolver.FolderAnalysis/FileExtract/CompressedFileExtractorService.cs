/*
 * Finds archives under a project folder by configured extension and unpacks each into a sibling
 * folder named after it, then repeats inside each unpacked folder until the configured depth runs
 * out. ExtractArchives chooses depth and extensions, scan arguments first and configuration
 * second, and starts the recursive walk. The factory picks an extractor for each archive from the
 * file's leading bytes. The returned paths are folders that did not exist before their archive was
 * handled, so a caller can remove them without touching folders that were already there.
 */
using System.IO.Abstractions;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.SourceResolver.FolderAnalysis.FileExtract;

public sealed class CompressedFileExtractorService : ICompressedFileExtractor
{
    private readonly IScanArgumentsProvider _scanArgumentsProvider;
    private readonly ISourceResolverConfiguration _sourceResolverConfiguration;
    private readonly IFileExtractorFactory _fileExtractorFactory;
    private readonly IFileSystem _fileSystem;
    private readonly IExtendedLogger _logger;

    public CompressedFileExtractorService(IScanArgumentsProvider scanArgumentsProvider, ISourceResolverConfiguration sourceResolverConfiguration, IFileExtractorFactory fileExtractorFactory, IFileSystem fileSystem, IExtendedLogger logger)
    {
        _scanArgumentsProvider = scanArgumentsProvider;
        _sourceResolverConfiguration = sourceResolverConfiguration;
        _fileExtractorFactory = fileExtractorFactory;
        _fileSystem = fileSystem;
        _logger = logger;
    }

    public async Task<IReadOnlyList<string>> ExtractArchives(string projectPath)
    {
        var scanArguments = _scanArgumentsProvider.GetScanArguments();

        // Each ?? falls back on its own, when the arguments object or that one value is null, so
        // depth and extensions can come from different sources.
        var extractDepth = scanArguments?.ExtractDepth ?? _sourceResolverConfiguration.ExtractDepth;
        var extractArchivesList = scanArguments?.ExtractArchives ?? ParseEnvVariables(_sourceResolverConfiguration.ExtractArchives);

        _logger.Debug($"Configured extensions: {string.Join(',', extractArchivesList)}");
        _logger.Debug($"Configured depth: {extractDepth}");

        return await ExtractArchivesRecursively(projectPath, extractDepth, extractArchivesList);
    }

    private static List<string> ParseEnvVariables(string extensions)
    {
        return extensions.Split(',').Select(x => x.Trim()).ToList();
    }

    private async Task<List<string>> ExtractArchivesRecursively(string path, int depth, ICollection<string> archivesExtensions)
    {
        // Depth is the number of levels still allowed. With depth 1, only the archives found here
        // are unpacked, because the nested call gets 0 and returns an empty list at once.
        if (depth <= 0 || !_fileSystem.Directory.Exists(path))
        {
            return new List<string>();
        }

        // The list is taken in full before any extraction, so folders unpacked in this loop are
        // not rescanned here and are reached only through the nested call.
        var filesInPath = _fileSystem.Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories).ToList();
        var pathsExtractedArchives = new List<string>();
        var archivesToExtract = ArchivesToExtract(archivesExtensions, filesInPath);

        foreach (var archive in archivesToExtract)
        {
            // Only the last extension is dropped, so /p/lib/a.tar.gz unpacks to /p/lib/a.tar.
            var extractedFolderPath = _fileSystem.Path.Combine(_fileSystem.Path.GetDirectoryName(archive) ?? string.Empty, _fileSystem.Path.GetFileNameWithoutExtension(archive));
            // This is checked before extracting, so both the failure cleanup below and the
            // returned list cover only folders that did not exist yet.
            var directoryExistsBeforeExtract = _fileSystem.Directory.Exists(extractedFolderPath);

            try
            {
                _logger.Debug($"Extracting: {archive}");

                if (!directoryExistsBeforeExtract)
                {
                    pathsExtractedArchives.Add(extractedFolderPath);
                    _logger.Debug($"Scheduling folder removal for {extractedFolderPath}");
                }
                else
                {
                    _logger.Debug($"{extractedFolderPath} already exists folder removal will be skipped");
                }

                var fileExtractor = await _fileExtractorFactory.GetExtractor(archive);

                if (fileExtractor == null)
                {
                    _logger.Warning($"{archive} extraction is not supported");
                    continue;
                }

                fileExtractor.Extract(archive, extractedFolderPath);

                var subPathNestedExtractedArchives = await ExtractArchivesRecursively(extractedFolderPath, depth - 1, archivesExtensions);
                pathsExtractedArchives.AddRange(subPathNestedExtractedArchives);
            }
            catch (Exception exception)
            {
                _logger.Warning($"Could not extract from file: {archive}", exception);

                // A new, partly written folder is removed here, but its path stays in the returned
                // list.
                if (_fileSystem.Directory.Exists(extractedFolderPath) && !directoryExistsBeforeExtract)
                {
                    _fileSystem.Directory.Delete(extractedFolderPath, true);
                }
            }
        }

        return pathsExtractedArchives;
    }

    private static IEnumerable<string> ArchivesToExtract(IEnumerable<string> archivesExtensions, IReadOnlyList<string> filesInPath)
    {
        // Extensions are bare and the dot is added here, and matching ignores case. Results are
        // grouped by extension in configured order, and a file ending in two configured
        // extensions, such as gz and tar.gz, appears once for each.
        return archivesExtensions.SelectMany(archiveExtension => filesInPath.Where(s => s.EndsWith($".{archiveExtension}", StringComparison.InvariantCultureIgnoreCase)));
    }
}
