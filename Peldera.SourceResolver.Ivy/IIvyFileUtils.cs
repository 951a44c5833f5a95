/*
 * Declares build-file operations: read a build file's content, prepare it against a manifest file,
 * restore it from saved content, and create a disposable folder for Ivy reports.
 */
using Peldera.SourceResolver.Infrastructure.Utils;

namespace Peldera.SourceResolver.Ivy;

public interface IIvyFileUtils
{
    Task<string> GetBuildFileOriginalContent(string workingDirectory, string buildFileRelativeFilePath);

    Task RestoreBuildFile(string baseDirectory, string buildFileRelativePath, string originalContent);

    Task PrepareBuildFile(string workingDirectory, string buildFileRelativeFilePath, string manifestFileRelativeFilePath);

    DisposableFolder CreateIvyReportsDisposableFolder(string ivyReportsFolderDir);
}
