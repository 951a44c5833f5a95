/*
 * Bower command-line operations used by BowerService. It treats a non-zero ExitCode from
 * per-dependency and resolver commands as failure.
 */
using System.Threading.Tasks;
using Peldera.SourceResolver.CommandExecution;

namespace Peldera.SourceResolver.Bower.Services
{
    public interface IBowerCommandExecutor
    {
        Task<bool> IsInstalled();
        Task<CommandResult> GetDependencyTree(string workingDirectory, string bowerAdditionalParameters);
        Task<CommandResult> GetDependencyTreeForDependency(string workingDirectory, string dependency, string version, string bowerAdditionalParameters);
        Task CheckBowerDependencyTreeIsInstalled(string workingDirectory);
        Task<CommandResult> IsResolverInstalled(string resolver);
    }
}
