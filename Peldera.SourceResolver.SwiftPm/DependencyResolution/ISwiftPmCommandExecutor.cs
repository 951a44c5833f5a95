/*
 * Declares the Swift Package Manager command runner, which adds a dependency-resolution command to
 * the environment-info executor contract and takes the manifest path relative to the project.
 */
using System.Threading.Tasks;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.PackageManagersDomain.ExecutionEnvironmentInfo;

namespace Peldera.SourceResolver.SwiftPm.DependencyResolution
{
    public interface ISwiftPmCommandExecutor : IExecutionEnvironmentInfoCommandExecutor
    {
        Task<CommandResult> ExecuteDependencyResolutionCommand(string manifestFileRelativePath);
    }
}
