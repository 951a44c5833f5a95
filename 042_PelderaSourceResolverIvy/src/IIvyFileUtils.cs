/*
 * Contract for reading a build file's content, preparing it against a manifest file, writing saved
 * content back, and creating a disposable reports folder.
 */
using Peldera.SourceResolver.Infrastructure.Utils;

namespace Peldera.SourceResolver.Ivy;

public interface IIvyFileUtils
{
    public string GetBuildFileOriginalContent(string workingDirectory, string buildFileRelativeFilePath);
    public void RestoreBuildFile(string baseDirectory, string buildFileRelativePath, string originalContent);
    public void PrepareBuildFile(string workingDirectory, string buildFileRelativeFilePath, string manifestFileRelativeFilePath);
    public DisposableFolder CreateIvyReportsDisposableFolder(string ivyReportsFolderDir);
}
