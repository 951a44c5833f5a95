/*
 * Contract for the Go toolchain calls the graph services use: a presence check, dependency
 * download, graph generation and single-module install, plus the inherited environment-info query.
 */
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.PackageManagersDomain.ExecutionEnvironmentInfo;

namespace Peldera.SourceResolver.GoModules.CommandExecutor;

public interface IGoModulesCommandExecutor : IExecutionEnvironmentInfoCommandExecutor
{
    Task<bool> IsGoModulesInstalled();

    Task GenerateGoSum(string workingDirectory);

    Task<CommandResult> GenerateGraph(string workingDirectory, bool throwOnError = false);

    Task<CommandResult> InstallDependency(string workingDirectory, string name, string version);
}
