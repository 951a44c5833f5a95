using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using System.Collections.Generic;
using System.Threading.Tasks;
using Peldera.SourceResolver.PackageManagersDomain.ExecutionEnvironmentInfo;

namespace Peldera.SourceResolver.Nuget.Services;

public interface INugetCommandExecutor : IExecutionEnvironmentInfoCommandExecutor
{
    /// <summary>
    /// nuget is present on system or not :-)
    /// </summary>
    /// <returns>true if nuget is installed false otherwise</returns>
    Task<bool> IsInstalled(ExecutionEnvironment executionEnvironment);

    Task<bool> IsNugetInstalled(ExecutionEnvironment executionEnvironment);

    /// <summary>
    /// Determine whether nuget cli is present on system or not.
    /// </summary>
    /// <returns></returns>
    Task<bool> CheckNugetCliExists(string workingDirectory, ExecutionEnvironment executionEnvironment);

    string GetNugetInstallCommand(string fullFilePath, string lockFilePath, string configFilePath);

    /// <summary>
    /// Executes nuget install command, returns command output..
    /// </summary>
    /// <param name="workingDirectory"></param>
    /// <param name="installCommand"></param>
    /// <param name="executionEnvironment"></param>
    /// <returns></returns>
    Task<CommandResult> InstallCommand(string workingDirectory, string installCommand, IDictionary<string, string> environmentVariables, ExecutionEnvironment executionEnvironment);

    /// <summary>
    /// Executes fallback nuget install command.
    /// </summary>
    /// <param name="workingDirectory"></param>
    /// <param name="installCommand"></param>
    /// <param name="executionEnvironment"></param>
    /// <returns></returns>
    Task<CommandResult> RunFallbackInstallCommand(
        string workingDirectory,
        string installCommand,
        ExecutionEnvironment executionEnvironment);

    string GetInstallCommand(string fullFilePath, string lockFilePath, string configFilePath = null);

    Task<CommandResult> GetDotNetInfo(ExecutionEnvironment executionEnvironment);

    Task<string> GetAssetsPath(string directory, ExecutionEnvironment executionEnvironment, string relativeFilePath);
}
