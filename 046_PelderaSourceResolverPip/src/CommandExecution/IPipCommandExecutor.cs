/*
 * Contract for running pip and virtualenv commands inside a named virtual environment in a working
 * folder. Proxy environment variables and extra pip parameters are passed through to the commands.
 * In the shown implementation, CreateVirtualEnv must run before the other calls, and
 * InstallPipDependencyTreeModule must run before GenerateDependencyTree.
 */
using Peldera.SourceResolver.CommandExecution;

namespace Peldera.SourceResolver.Pip.CommandExecution;

internal interface IPipCommandExecutor
{
    Task CreateVirtualEnv(string envName, string workingFolder);
    
    Task<CommandResult> GenerateDependencyTree(string envName, string workingFolder, string? projectName = null);

    Task InstallPipDependencyTreeModule(IDictionary<string, string>? proxyEnvVars, string envName, string workingFolder);
    
    Task<CommandResult> ExecutePipCommand(IDictionary<string, string>? proxyEnvVars, string pipAdditionalParameters, string requirementId, string workingFolder, string envName);

    Task<CommandResult> InstallRequirementsFile(IDictionary<string, string>? proxyEnvVars, string pipAdditionalParameters, string requirementsFilePath, string workingFolder, string envName);

    Task<CommandResult> InstallUsingSetupTools(IDictionary<string, string>? proxyEnvVars, string pipAdditionalParameters, string workingFolder, string options, string envName);

    Task<CommandResult> GetProjectMetadataFromSetupTools(IDictionary<string, string>? proxyEnvVars, string workingFolder, string projectName, string envName);
}
