using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.PackageManagersDomain.ExecutionEnvironmentInfo;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Peldera.SourceResolver.Maven.CommandExecutor
{
    /// <summary>
    /// Defines methods for executing Maven commands.
    /// </summary>
    internal interface IMavenCommandExecutor : IExecutionEnvironmentInfoCommandExecutor
    {
        /// <summary>
        /// Executes a Maven command in the specified working directory.
        /// </summary>
        /// <param name="workingDirectory">The working directory for command execution.</param>
        /// <param name="command">The Maven command to execute.</param>
        /// <param name="environmentVariables">Environment variables for the command.</param>
        /// <returns>The result of the command execution.</returns>
        Task<CommandResult> InvokeCliService(string workingDirectory, string command, IDictionary<string, string> environmentVariables = null);

        /// <summary>
        /// Checks if Maven is installed on the system.
        /// </summary>
        /// <returns>True if Maven is installed, otherwise false.</returns>
        Task<bool> IsMavenInstalled();

        /// <summary>
        /// Checks if the native Maven API resolver is installed.
        /// </summary>
        /// <returns>True if the native Maven API resolver is installed, otherwise false.</returns>
        Task<bool> IsNativeMavenApiInstalled();
    }
}
