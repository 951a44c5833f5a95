/*
 * Declares the pip steps run in an execution environment: an installation check, creating a
 * virtual environment, and installing the dependency-tree and Graphviz modules. It also covers
 * installing from a requirements file or with setup tools, running a script, and producing the
 * dependency tree or graph. Most steps take the virtual environment path and a working folder, and
 * each install step also takes proxy environment variables.
 */
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.PackageManagersDomain.ExecutionEnvironmentInfo;

namespace Peldera.SourceResolver.Pip.CommandExecution;

internal interface IPipCommandExecutor : IExecutionEnvironmentInfoCommandExecutor
{
    Task<bool> IsInstalled();

    Task CreateVirtualEnv(string envName, string workingDirectory);

    Task InstallPipDependencyTreeModule(IDictionary<string, string> proxyEnvVars, string venvPath, string workingFolder);

    Task InstallGraphvizModule(IDictionary<string, string> proxyEnvVars, string venvPath, string workingFolder);

    /// <summary>
    /// This is the only member that takes a cancellation token.
    /// </summary>
    Task<CommandResult> ExecuteScriptCommand(IDictionary<string, string> proxyEnvVars, Dictionary<string, string> dependencyList, string additionalParameters, string workingFolder, string venvPath, CancellationToken cancellationToken);

    Task<CommandResult> GenerateDependencyTree(string venvPath, string workingFolder, string? projectName = null);

    Task<CommandResult> GenerateDependencyGraph(string venvPath, string workingFolder, string? projectName = null);

    /// <summary>
    /// Unlike the module installs, the proxy variables and extra pip parameters may be null here.
    /// </summary>
    Task<CommandResult> InstallRequirementsFile(IDictionary<string, string>? proxyEnvVars, string? pipAdditionalParameters, string requirementsFilePath, string workingFolder, string venvPath);

    Task<CommandResult> InstallUsingSetupTools(IDictionary<string, string>? proxyEnvVars, string? pipAdditionalParameters, string workingFolder, string options, string venvPath);

    Task<CommandResult> GetProjectMetadataFromSetupTools(IDictionary<string, string>? proxyEnvVars, string workingFolder, string projectName, string venvPath);
}
