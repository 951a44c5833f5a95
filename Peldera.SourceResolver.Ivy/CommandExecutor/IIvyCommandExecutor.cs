/*
 * Declares the Ivy command runner: it reports execution environment info, checks whether the tool
 * responds, and builds report files from a build file, optionally naming the target.
 */
using Peldera.SourceResolver.PackageManagersDomain.ExecutionEnvironmentInfo;

namespace Peldera.SourceResolver.Ivy.CommandExecutor;

public interface IIvyCommandExecutor : IExecutionEnvironmentInfoCommandExecutor
{
    Task<bool> IsIvyAvailable();

    Task GenerateReportFiles(string workingDirectory, string buildFileRelativePath);

    Task GenerateReportFiles(string workingDirectory, string buildFileRelativePath, string reportGenerationTargetName);
}
