/*
 * Contract for checking that Ant runs and for running an Ant target that generates report files.
 */
namespace Peldera.SourceResolver.Ivy.CommandExecutor;

public interface IIvyCommandExecutor
{
    public Task<bool> IsIvyAvailable();
    public Task GenerateReportFiles(string workingDirectory, string buildFileRelativePath);
    public Task GenerateReportFiles(string workingDirectory, string buildFileRelativePath, string reportGenerationTargetName);
}
