/*
 * Holds one workspace manifest's scan-relative path, absolute path and content.
 */
namespace Peldera.SourceResolver.Yarn.Services;

public sealed class WorkspaceFile
{
    public string RelativePath { get; init; }

    public string FullPath { get; init; }

    public string OriginalContent { get; init; }
}
