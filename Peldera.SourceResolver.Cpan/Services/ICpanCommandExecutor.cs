/*
 * Runs CPAN tooling from a given path: checks whether it is installed, or runs an argument string
 * in a working directory.
 */
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.PackageManagersDomain.ExecutionEnvironmentInfo;

namespace Peldera.SourceResolver.Cpan.Services;

public interface ICpanCommandExecutor : IExecutionEnvironmentInfoCommandExecutor
{
    Task<bool> IsCpanInstalled(string cpanPath);
    Task<CommandResult> ExecuteCpanCommand(string workingDirectory, string cpanPath, string args);
}
