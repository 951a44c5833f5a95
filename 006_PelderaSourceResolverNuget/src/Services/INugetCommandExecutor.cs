/*
 * Declares NuGet command operations: availability and install checks, building install command
 * strings from project, lock file and config paths, and running those commands asynchronously for
 * a CommandResult.
 */
using Peldera.SourceResolver.CommandExecution;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Peldera.SourceResolver.Nuget.Services
{
    public interface INugetCommandExecutor
    {
        Task<bool> IsNuGetAvailable(string workingDirectory);

        Task<bool> IsInstalled();

        Task<bool> IsNugetInstalled();

        Task<bool> CheckNugetCliExists(string workingDirectory);

        Task<CommandResult> InstallCommand(
            string workingDirectory, string installCommand, IDictionary<string, string> environmentVariables);

        string GetNugetInstallCommand(string fullFilePath, string lockFilePath, string nugetConfigPath);

        /// <summary>
        /// Unlike InstallCommand, takes no environment variables.
        /// </summary>
        Task<CommandResult> RunFallbackInstallCommand(string workingDirectory, string installCommand);

        string GetInstallCommand(string fullFilePath, string lockFilePath, string nugetConfigPath);
    }
}
