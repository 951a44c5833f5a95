/*
 * Defines the four Go commands that graph generation runs; all except the version check take the
 * module's working directory.
 */
using System.Threading.Tasks;
using Peldera.SourceResolver.CommandExecution;

namespace Peldera.SourceResolver.GoModules.CommandExecutor;

public interface IGoModulesCommandExecutor
{
    Task<bool> IsGoModulesInstalled();
    Task GenerateGoSum(string workingDirectory);
    Task<CommandResult> GenerateGraph(string workingDirectory);
    Task<CommandResult> InstallDependency(string workingDirectory, string name, string version);
}
