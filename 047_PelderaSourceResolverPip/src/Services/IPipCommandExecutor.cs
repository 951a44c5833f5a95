/*
 * Runs the pip steps for one Python version. PipService calls CreateVirtualEnv, then
 * InstallPipDependencyTreeModule, then hands the executor to an install strategy, and finally
 * calls ResolveDependencies, whose output it parses.
 */
using Peldera.SourceResolver.CommandExecution;

namespace Peldera.SourceResolver.Pip.Services;

internal interface IPipCommandExecutor
{
    Task CreateVirtualEnv(string envName, string workingFolder);

    Task InstallPipDependencyTreeModule(
        IDictionary<string, string> proxyEnvVars,
        string envName,
        string workingFolder);

    Task<CommandResult> ExecutePipCommand(
        string requirementId,
        IDictionary<string, string> proxyEnvVars,
        string envName,
        string workingFolder,
        string pipAdditionalParameters);
    
    Task<CommandResult> ResolveDependencies(string envName, string workingFolder);

    Task<CommandResult> InstallPip(string requirementsFilePath, IDictionary<string, string> proxyEnvVars, string envName,
        string workingFolder, string pipAdditionalParameters);
}
