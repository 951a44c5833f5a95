/*
 * Builds the list of files in a project folder and, on request, a metadata record for each file.
 * Both public methods first unpack archives inside the project and store the unpacked folders in
 * the project context under the DELETE_EXTRACTED_FOLDERS key. They then walk the whole tree,
 * filtered by the parameter patterns. Because extraction happens in place before the walk,
 * unpacked contents are analysed like ordinary files. CollectFileMetadata then computes the
 * relative path, size and fingerprints of each file, up to eight files at a time.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Infra;
using Peldera.SourceResolver.FolderAnalysis.FileExtract;
using Peldera.SourceResolver.FolderAnalysis.FingerprintCollectors;
using Peldera.SourceResolver.Infrastructure.Extensions;
using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using Peldera.SourceResolver.Infrastructure.Utils;
using System.IO.Abstractions;

namespace Peldera.SourceResolver.FolderAnalysis;

public sealed class FolderAnalyzer : IFolderAnalyzer
{
    private readonly ICompressedFileExtractor _compressedFileExtractor;
    private readonly IFingerprintService _fingerprintService;
    private readonly IProjectContextProvider _projectContextProvider;
    private readonly IExtendedLogger _logger;
    private readonly IFileSystem _fileSystem;

    public FolderAnalyzer(ICompressedFileExtractor compressedFileExtractor, IProjectContextProvider projectContextProvider, IFingerprintService fingerprintService, IExtendedLogger logger, IFileSystem fileSystem)
    {
        _projectContextProvider = projectContextProvider;
        _compressedFileExtractor = compressedFileExtractor;
        _fingerprintService = fingerprintService;
        _logger = logger;
        _fileSystem = fileSystem;
    }

    public async Task<IReadOnlyList<FileMetadata>> CollectFileMetadata(FolderAnalyzerParameters parameters)
    {
        var projectContext = _projectContextProvider.GetProjectContext();
        var projectPath = projectContext.ProjectPath;

        Ensure.NotNullOrWhitespace(nameof(projectPath), projectPath);
        // Both checks come before extraction, so nothing is unpacked for a blank or missing
        // project path.
        Ensure.DirectoryExists(projectPath);

        _logger.StartMessage(nameof(FolderAnalyzer), nameof(CollectFileMetadata), null, new { projectPath });

        var extractedFolders = await _compressedFileExtractor.ExtractArchives(projectPath);
        var disposableFolders = new DisposableFolders(extractedFolders, _logger, _fileSystem);
        // The same object is stored whether the key is new or already set, so a later run replaces
        // the folders held from an earlier one.
        projectContext.AddOrUpdateContextValue("DELETE_EXTRACTED_FOLDERS", () => disposableFolders, _ => disposableFolders);

        // The tree is listed after extraction, so files from unpacked archives, which sit beside
        // their archives inside projectPath, are included.
        var filesToAnalyze = _fileSystem.Directory
            .GetFiles(projectPath, "*.*", SearchOption.AllDirectories)
            .Where(s => ShouldAnalyzeFile(s, parameters))
            .ToList();

        _logger.Info($"Found a total of {filesToAnalyze.Count} files to analyze");

        // This list is shared by all parallel workers. Each file adds its record when it finishes,
        // so the order need not follow filesToAnalyze.
        var analyzedFiles = new BlockingSegmentedList<FileMetadata>();

        // At most eight files are processed at once. A failing file is logged inside
        // AnalyzeFileAsync and never stops the others.
        await Parallel.ForEachAsync(filesToAnalyze, new ParallelOptions
        {
            MaxDegreeOfParallelism = 8
        }, async (filename, _) =>
        {
            await AnalyzeFileAsync(filename, projectPath, analyzedFiles);
        });

        _logger.FinishMessage(nameof(FolderAnalyzer), nameof(CollectFileMetadata), null, new
        {
            ProjectPath = projectPath,
            AnalyzedFileCount = analyzedFiles.Count
        });

        // Files that failed are absent, so this count can be lower than the number of files found.
        return analyzedFiles;
    }

    public async Task<IEnumerable<string>> CollectFilesList(FolderAnalyzerParameters parameters)
    {
        var projectContext = _projectContextProvider.GetProjectContext();
        var projectPath = projectContext.ProjectPath;

        Ensure.NotNullOrWhitespace(nameof(projectPath), projectPath);
        Ensure.DirectoryExists(projectPath);

        _logger.StartMessage(nameof(FolderAnalyzer), nameof(CollectFilesList), null, new { projectPath });

        // Extracts and registers folders exactly as CollectFileMetadata does, but returns the
        // paths without reading any file.
        var extractedFolders = await _compressedFileExtractor.ExtractArchives(projectPath);
        var disposableFolders = new DisposableFolders(extractedFolders, _logger, _fileSystem);
        projectContext.AddOrUpdateContextValue("DELETE_EXTRACTED_FOLDERS", () => disposableFolders, _ => disposableFolders);

        var filesToAnalyze = _fileSystem.Directory
            .GetFiles(projectPath, "*.*", SearchOption.AllDirectories)
            .Where(s => ShouldAnalyzeFile(s, parameters))
            .ToList();

        _logger.Info($"Found a total of {filesToAnalyze.Count} files to analyze");

        return filesToAnalyze;
    }

    private async Task AnalyzeFileAsync(string fullFilePath, string scanPath, BlockingSegmentedList<FileMetadata> blockingSegmentedList)
    {
        try
        {
            _logger.Debug($"Analyzing file: {fullFilePath}");

            // For example, scanPath /p and file /p/src/a.js give src/a.js.
            var relativePath = _fileSystem.Path.GetRelativePath(scanPath, fullFilePath);
            var fileSize = _fileSystem.FileInfo.New(fullFilePath).Length;
            var fingerprints = await _fingerprintService.CollectFingerprintsAsync(fullFilePath);

            // This flag is decided by the configured fingerprint extensions, independently of
            // which collectors produced fingerprints above.
            var isJsFingerprint = _fingerprintService.IsFingerprint(fullFilePath);

            var fileMetadata = new FileMetadata(relativePath, fileSize, fingerprints, isJsFingerprint);

            blockingSegmentedList.Add(fileMetadata);
        }
        catch (Exception exception)
        {
            _logger.Error($"Could not analyze file: {fullFilePath}", exception);
        }
    }

    /// <summary>
    /// Excludes are checked first, user patterns before constant ones, so any exclude match wins
    /// over the include list.
    /// </summary>
    private bool ShouldAnalyzeFile(string fullPath, FolderAnalyzerParameters folderAnalyzerParameters)
    {
        if (folderAnalyzerParameters.UserExcludePattern.IsMatchingAnyPattern(fullPath))
        {
            _logger.Debug($"FolderAnalyzer excluded {fullPath} by user excluded patterns");
            return false;
        }

        if (folderAnalyzerParameters.ExcludePattern.IsMatchingAnyPattern(fullPath))
        {
            _logger.Debug($"FolderAnalyzer excluded {fullPath} by const excluded patterns");
            return false;
        }

        // Both this branch and the fall-through return true, so an include match changes only the
        // log message.
        if (folderAnalyzerParameters.IncludePattern.IsMatchingAnyPattern(fullPath))
        {
            _logger.Debug($"FolderAnalyzer included {fullPath} by const include patterns");
            return true;
        }

        _logger.Debug($"FolderAnalyzer included {fullPath} by unmatching any patterns");
        return true;
    }
}
