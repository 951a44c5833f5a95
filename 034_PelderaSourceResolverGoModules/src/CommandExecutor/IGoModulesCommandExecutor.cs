/*
 * Contract for running the Go module commands, all but the install check inside a given working
 * directory.
 */
using System.Threading.Tasks;
using Peldera.SourceResolver.CommandExecution;

namespace Peldera.SourceResolver.GoModules.CommandExecutor
{
    public interface IGoModulesCommandExecutor
    {
        Task<bool> IsGoModulesInstalled();
        Task GenerateGoSum(string workingDirectory);
        Task<CommandResult> GenerateGraph(string workingDirectory);
        Task<CommandResult> GetInstalledDependencies(string workingDirectory);
        Task<CommandResult> InstallDependency(string workingDirectory, string name, string version);
    }
}
