/*
 * Contract for listing a project's files to analyse and producing metadata for each, filtered by
 * the parameters.
 */
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;

namespace Peldera.SourceResolver.FolderAnalysis;

public interface IFolderAnalyzer
{
    Task<IReadOnlyList<FileMetadata>> CollectFileMetadata(FolderAnalyzerParameters parameters);

    Task<IEnumerable<string>> CollectFilesList(FolderAnalyzerParameters parameters);
}
