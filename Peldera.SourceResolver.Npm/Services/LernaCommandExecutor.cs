/*
 * Queries and drives the Lerna CLI through the shared command executor.
 * GetExecutionEnvironmentInfo and IsInstalled both run the version command through
 * GetToolVersionOutput, which returns the raw output, or null when the command fails.
 * RunBootstrapCommand runs bootstrap in a project folder and appends any Lerna-specific extra scan
 * arguments. Scan arguments are read once in the constructor, so later changes at the provider are
 * not seen here. Every command is logged before it runs and logged again if it fails.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.ExecutionEnvironmentInfo;
using Peldera.SourceResolver.PackageManagersDomain.Extensions;
using System.Threading.Tasks;

namespace Peldera.SourceResolver.Npm.Services;

public sealed class LernaCommandExecutor : ILernaCommandExecutor, IExecutionEnvironmentInfoCommandExecutor
{
    private const string LernaVersionCommand = "lerna -v";

    private readonly ICommandExecutor _commandExecutor;
    private readonly IScanArguments _scanArguments;
    private readonly IExtendedLogger _logger;

    private const string PackageManager = "Lerna";

    public LernaCommandExecutor(
        ICommandExecutor commandExecutor,
        IScanArgumentsProvider scanArgumentsProvider,
        IExtendedLogger logger)
    {
        _commandExecutor = commandExecutor;
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _logger = logger;
    }

    public async Task<ExecutionEnvironmentInfo> GetExecutionEnvironmentInfo(ExecutionEnvironment executionEnvironment)
    {
        var lernaVersionOutput = await GetToolVersionOutput(executionEnvironment, PackageManager, LernaVersionCommand);
        string lernaVersion = string.Empty;
        if (lernaVersionOutput is not null)
        {
            lernaVersion = ToolVersionParser.ParseToolVersion(_logger, PackageManager, lernaVersionOutput);
        }

        return ExecutionEnvironmentInfo.Empty.WithPackageManagerInfo(PackageManager, lernaVersion);
    }

    public async Task<bool> IsInstalled()
    {
        // The probe runs under the Npm6 environment with an empty working directory, and any
        // successful version command counts as installed, whatever its output.
        return await GetToolVersionOutput(ExecutionEnvironment.Npm6, PackageManager, LernaVersionCommand) is not null;
    }

    public async Task RunBootstrapCommand(string workingDirectory, bool useHoistFlag)
    {
        // When no Lerna arguments are configured, the interpolated suffix is empty and the command
        // only gains a trailing space, e.g. "lerna bootstrap --hoist ".
        _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.Lerna, out var lernaAdditionalScanArguments);
        var bootstrapCommand = useHoistFlag ? "lerna bootstrap --hoist" : "lerna bootstrap";

        var installCommand = $"{bootstrapCommand} {lernaAdditionalScanArguments}";
        _logger.PackageManagerExecutingCommand(DependencyType.Lerna.ToString(), installCommand, workingDirectory);
        // Bootstrap runs under the Npm7 environment, unlike the version probe.
        var commandResult = await _commandExecutor.ExecuteCommand(new CommandRequest(workingDirectory, installCommand, ExecutionEnvironment.Npm7));

        // Exit codes 0 and -1 both pass; any other code is logged and raised as an install failure
        // that carries the command's error and output.
        if (commandResult.ExitCode != 0 && commandResult.ExitCode != -1)
        {
            _logger.PackageManagerExecutingCommandFailed(DependencyType.Lerna.ToString(), installCommand, workingDirectory);
            throw new InstallDependenciesFailureException($"Could not bootstrap lerna project with command `{installCommand}`", ResolvingModuleType.Npm, installCommand,
                commandResult.Error, commandResult.Output);
        }
    }

    /// <summary>
    /// Runs a command with no working directory and the general timeout. It returns the output only
    /// when the executor reports success; otherwise it logs the failure and returns null. The tool
    /// argument only feeds the log calls.
    /// </summary>
    private async Task<string?> GetToolVersionOutput(ExecutionEnvironment executionEnvironment, string packageManager, string command, string? tool = null)
    {
        _logger.PackageManagerExecutingCommand(packageManager, command, tool);

        var commandResult = await _commandExecutor.ExecuteCommand(
            new CommandRequest(string.Empty, command, executionEnvironment),
            new CommandExecutionTimeout(CommandExecutionTimeoutType.General));

        if (commandResult.Success)
        {
            return commandResult.Output;
        }

        _logger.PackageManagerExecutingCommandFailed(packageManager, command, tool);
        return null;
    }
}
