/*
 * Executes pip steps for one Python version: command text comes from its commands provider and
 * runs through the shared command executor. Environment setup steps and tree resolution throw on a
 * non-zero exit code. The two install methods return the raw result and leave the exit code to the
 * caller. Proxy variables are passed only to the install commands; creating the env and resolving
 * the tree run without them.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;

namespace Peldera.SourceResolver.Pip.Services;

internal sealed class PipCommandExecutor : IPipCommandExecutor
{
    private readonly ICommandExecutor _commandExecutor;
    private readonly IExtendedLogger _logger;
    private readonly IOperatingSystemProvider _operatingSystemProvider;
    private readonly IPipServiceCommandsProvider _commandsProvider;
    /// <summary>
    /// Supplied by the factory that created this executor; the index URLs it has gathered feed into
    /// each single-requirement install command.
    /// </summary>
    private readonly IPipExtraArgumentsProvider _pipExtraArgumentsProvider;

    public PipCommandExecutor(
        IPipServiceCommandsProvider commandsProvider,
        ICommandExecutor commandExecutor,
        IPipExtraArgumentsProvider pipExtraArgumentsProvider,
        IExtendedLogger logger,
        IOperatingSystemProvider operatingSystemProvider)
    {
        _commandsProvider = commandsProvider;
        _commandExecutor = commandExecutor;
        _logger = logger;
        _operatingSystemProvider = operatingSystemProvider;
        _pipExtraArgumentsProvider = pipExtraArgumentsProvider;
    }

    public async Task CreateVirtualEnv(string envName, string workingFolder)
    {
        var createVirtualEnvCommand = _commandsProvider.BuildCreateVirtualEnvCommand(envName);
        var commandResult = await _commandExecutor.ExecuteCommand(new CommandRequest(workingFolder, createVirtualEnvCommand));
        // A non-zero exit is fatal here; the exception carries the command, its error stream and
        // its output for logging.
        if (commandResult.ExitCode != 0)
            throw new PrerequisiteException("Failed to create virtual env.", ResolvingModuleType.Pip, createVirtualEnvCommand, commandResult.Error, commandResult.Output);
    }

    public async Task InstallPipDependencyTreeModule(IDictionary<string, string> proxyEnvVars, string envName, string workingFolder)
    {
        var installDependencyTreeCommand = _commandsProvider.BuildInstallDependencyTreeCommand(envName);
        var commandResult = await _commandExecutor.ExecuteCommand(new CommandRequest(workingFolder, installDependencyTreeCommand, proxyEnvVars));
        if (commandResult.ExitCode != 0)
            throw new PrerequisiteException("Failed to install pip dependency tree", ResolvingModuleType.Pip, installDependencyTreeCommand, commandResult.Error, commandResult.Output);
    }

    public Task<CommandResult> ExecutePipCommand(string requirementId, IDictionary<string, string> proxyEnvVars, string envName, string workingFolder, string pipAdditionalParameters)
    {
        // A null pipAdditionalParameters interpolates as empty, which leaves only a trailing space
        // after the built command.
        var command = $"{_commandsProvider.BuildInstallRequirementCommand(envName, requirementId, _pipExtraArgumentsProvider)} {pipAdditionalParameters}";
        _logger.Info($"Executing `{command}` in {nameof(workingFolder)}={workingFolder}");
        // The exit code is not checked here; the caller receives the result as is.
        return _commandExecutor.ExecuteCommand(new CommandRequest(workingFolder, command, proxyEnvVars));
    }

    public async Task<CommandResult> ResolveDependencies(string envName, string workingFolder)
    {
        var dependencyTreeResolveCommand = _commandsProvider.BuildResolveDependenciesCommand(envName);
        // Uses the output-file variant of execution; the returned Output is what PipService parses
        // into tree rows.
        var dependencyTreeResolveResult = await _commandExecutor.ExecuteCommandAndReadOutputFile(new CommandRequest(workingFolder, dependencyTreeResolveCommand));
        if (dependencyTreeResolveResult.ExitCode != 0)
            throw new BuildDependenciesHierarchyException("Failed to resolve pip dependency tree", ResolvingModuleType.Pip, dependencyTreeResolveCommand, dependencyTreeResolveResult.Error, dependencyTreeResolveResult.Output);

        return dependencyTreeResolveResult;
    }

    public Task<CommandResult> InstallPip(string requirementsFilePath, IDictionary<string, string> proxyEnvVars, string envName, string workingFolder, string pipAdditionalParameters)
    {
        // The requirements path is passed through PathUtil.SanitizeFilePath for the current
        // operating system before it is placed in the command.
        var command = $"{_commandsProvider.BuildInstallRequirementFileCommand(envName, PathUtil.SanitizeFilePath(_operatingSystemProvider, requirementsFilePath))} {pipAdditionalParameters}";
        _logger.Info($"Executing `{command}` in {nameof(workingFolder)}={workingFolder}");
        return _commandExecutor.ExecuteCommand(new CommandRequest(workingFolder, command, proxyEnvVars));
    }
}
