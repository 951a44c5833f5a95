/*
 * Declares NuGet availability checks, builders that produce install command strings, and runners
 * that execute such commands in a working directory.
 */
using Peldera.SourceResolver.CommandExecution;

namespace Peldera.SourceResolver.Nuget.Services
{
    public interface INugetCommandExecutor
    {
        Task<bool> IsNuGetAvailable(string workingDirectory);

        Task<bool> IsInstalled();

        Task<bool> IsNugetInstalled();

        Task<bool> CheckNugetCliExists(string workingDirectory);

        /// <summary>
        /// Takes the command text and a map of environment variables, and returns the outcome as a
        /// CommandResult.
        /// </summary>
        Task<CommandResult> InstallCommand(string workingDirectory, string installCommand, IDictionary<string, string> environmentVariables);

        /// <summary>
        /// Both builders take the same three paths and return a command string without running it.
        /// </summary>
        string GetNugetInstallCommand(string fullFilePath, string lockFilePath, string nugetConfigPath);

        /// <summary>
        /// Unlike InstallCommand, this takes no environment variables.
        /// </summary>
        Task<CommandResult> RunFallbackInstallCommand(string workingDirectory, string installCommand);

        string GetInstallCommand(string fullFilePath, string lockFilePath, string nugetConfigPath);
    }
}
