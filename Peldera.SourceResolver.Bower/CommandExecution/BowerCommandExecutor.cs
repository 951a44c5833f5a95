// ReSharper disable InconsistentNaming

using System;
using System.Diagnostics.CodeAnalysis;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.ExecutionEnvironmentInfo;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Extensions;

namespace Peldera.SourceResolver.Bower.CommandExecution;

/// <summary>
/// Runs Bower-related shell commands through ICommandExecutor in the Bower environment, logging
/// each command and any failure. Version checks return null on failure instead of throwing. A
/// failed info command throws unless the scan asks for partial results.
/// </summary>
public sealed class BowerCommandExecutor : IBowerCommandExecutor
{
    private readonly ICommandExecutor _commandExecutor;
    private readonly IScanArguments _scanArguments;
    private readonly IExtendedLogger _logger;
    /// <summary>
    /// Used both as the pattern searched for in stderr and in the exception message; it has no
    /// regex special characters, so it matches as plain text.
    /// </summary>
    private const string BowerPrivateArtifactoryRegexError = "URL sources can't resolve targets";
    private const string BowerIsDependencyInstalledCommand = "npm list -g {0}";
    private const string InfoCommand = "bower info {0} --json --force --config.interactive=false";
    private const string VersionCommand = "bower --version";
    private const string PackageManager = "Bower";

    public BowerCommandExecutor(
        [NotNull] IScanArgumentsProvider scanArgumentsProvider,
        [NotNull] ICommandExecutor commandExecutor, 
        IExtendedLogger logger)
    {
        // Read once here, so the partial-results switch is fixed for the executor's lifetime.
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _commandExecutor = commandExecutor;
        _logger = logger;
    }

    public async Task<ExecutionEnvironmentInfo> GetExecutionEnvironmentInfo(ExecutionEnvironment executionEnvironment)
    {
        var output = await GetToolVersionOutput(executionEnvironment, PackageManager, VersionCommand);
        // A failed version command yields an empty version, but the result still names Bower.
        var version = output != null ? ToolVersionParser.ParseToolVersion(_logger, PackageManager, output) : string.Empty;
        return ExecutionEnvironmentInfo.Empty.WithPackageManagerInfo(PackageManager, version);
    }

    /// <summary>
    /// Bower counts as installed exactly when bower --version succeeds.
    /// </summary>
    public async Task<bool> IsInstalled() => await GetToolVersionOutput(ExecutionEnvironment.Bower, PackageManager, VersionCommand) != null;

    public async Task<CommandResult> IsResolverInstalled(string resolver)
    {
        // Shell single-quote escaping: each ' becomes '\'' inside the quotes, so resolver a'b
        // gives npm list -g 'a'\''b', and a null resolver gives ''.
        var command = string.Format(BowerIsDependencyInstalledCommand, "'" + resolver?.Replace("'", "'\\''") + "'");
            
        _logger.PackageManagerExecutingCommand(packageManager: PackageManager, command: command);

        // Uses the output-file variant, an empty working directory and the short version timeout;
        // a non-zero exit is logged but returned, leaving the decision to the caller.
        var processOutput = await _commandExecutor.ExecuteCommandAndReadOutputFile(new CommandRequest(string.Empty, command, ExecutionEnvironment.Bower), new CommandExecutionTimeout(CommandExecutionTimeoutType.GetToolVersion));
        if (processOutput.ExitCode != 0)
        {
            _logger.PackageManagerExecutingCommandFailed(packageManager: PackageManager, command: command, null, null, null, new { processOutput.ExitCode, processOutput.Output });
        }

        return processOutput;
    }

    public async Task<CommandResult> GetPackageInfo(string workingDirectory, string name, string additionalParameters)
    {
        // Example: name jquery with parameters x gives bower info jquery --json --force
        // --config.interactive=false x; empty parameters leave a trailing space.
        var command = string.Format(InfoCommand, name) + " " + additionalParameters;
            
        _logger.PackageManagerExecutingCommand(packageManager: PackageManager, command: command);
        // Info runs in the given directory under the longer install timeout.
        var processOutput = await _commandExecutor.ExecuteCommand(new CommandRequest(workingDirectory, command, ExecutionEnvironment.Bower), new CommandExecutionTimeout(CommandExecutionTimeoutType.Install));

        if (processOutput.ExitCode == 0)
        {
            return processOutput;
        }
            
        _logger.PackageManagerExecutingCommandFailed(packageManager: PackageManager, command: command, null, null, null, new { processOutput.ExitCode, processOutput.Output, processOutput.Error });

        // With partial results on, the failed result goes back to the caller instead of an
        // exception.
        if (!_scanArguments.ShouldResolvePartialResults)
        {
            throw ParseCommandError(processOutput);
        }

        return processOutput;
    }

    private static Exception ParseCommandError(CommandResult processOutput)
    {
        // Stderr containing the fixed message picks PrivateArtifactoryInaccessibleException; any
        // other failure becomes InstallDependenciesFailureException.
        return IsPrivateArtifactoryInaccessibleError() ?
            new PrivateArtifactoryInaccessibleException($"Failed to resolve bower dependencies - {BowerPrivateArtifactoryRegexError}", ResolvingModuleType.Bower, InfoCommand, processOutput.Error, processOutput.Output)
            {
                Command = InfoCommand,
                Error = processOutput.Error,
                Output = processOutput.Output
            } :
            new InstallDependenciesFailureException("Failed to resolve bower dependencies", ResolvingModuleType.Bower, InfoCommand, processOutput.Error, processOutput.Output);

        bool IsPrivateArtifactoryInaccessibleError() => Regex.Match(processOutput.Error, BowerPrivateArtifactoryRegexError).Success;
    }

    /// <summary>
    /// Returns Output only when the command succeeds and null otherwise; tool is passed only to the
    /// log calls.
    /// </summary>
    private async Task<string> GetToolVersionOutput(ExecutionEnvironment executionEnvironment, string packageManager, string command, string tool = null)
    {
        _logger.PackageManagerExecutingCommand(packageManager: packageManager, command: command, tool: tool);

        var processOutput = await _commandExecutor.ExecuteCommand(new CommandRequest(string.Empty, command, executionEnvironment), new CommandExecutionTimeout(CommandExecutionTimeoutType.GetToolVersion));
        if (processOutput.Success) return processOutput.Output;

        _logger.PackageManagerExecutingCommandFailed(packageManager: packageManager, command: command, tool: tool);

        return null;
    }
}
