/*
 * Contract for gathering a project's workspace files, returned as a read-only set.
 */
namespace Peldera.SourceResolver.Yarn.Services;

public interface IWorkspacesCollector
{
    IReadOnlySet<WorkspaceFile> CollectWorkspacesFiles(string workingDirectory , string currentDirectory, string originalFileContent);
}
