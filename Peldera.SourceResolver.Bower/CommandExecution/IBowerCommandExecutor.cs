/*
 * Contract for running Bower commands, adding checks that Bower is installed and package lookups
 * to the inherited execution-environment queries.
 */
using System.Threading.Tasks;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.PackageManagersDomain.ExecutionEnvironmentInfo;

namespace Peldera.SourceResolver.Bower.CommandExecution;

public interface IBowerCommandExecutor : IExecutionEnvironmentInfoCommandExecutor
{
    Task<bool> IsInstalled();
    Task<CommandResult> IsResolverInstalled(string resolver);
    /// <summary>
    /// Any extra command parameters come in as one string.
    /// </summary>
    Task<CommandResult> GetPackageInfo(string workingDirectory, string name, string additionalParameters);
}
