/*
 * Runs the Bower toolchain's shell commands through the shared command executor and logs each
 * command before it runs. IsInstalled probes bower with a version query. GetDependencyTree runs
 * bower-dependency-tree at error log level and turns a non-zero exit into a typed exception.
 * GetDependencyTreeForDependency runs it for one name#version and returns the result even when it
 * fails. The remaining two methods check global npm packages with "npm list -g".
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Extensions;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.SourceResolver.Bower.Services;

public interface IBowerCommandExecutor
{
    public Task<bool> IsInstalled();

    public Task<CommandResult> GetDependencyTree(string workingDirectory, string bowerAdditionalParameters);
    
    public Task<CommandResult> GetDependencyTreeForDependency(string workingDirectory, string dependency, string version, string bowerAdditionalParameters);

    public Task CheckBowerDependencyTreeIsInstalled(string workingDirectory);

    public Task<CommandResult> IsResolverInstalled(string resolver);
}

public class BowerCommandExecutor : IBowerCommandExecutor
{
    private readonly ICommandExecutor _commandExecutor;
    private readonly IExtendedLogger _logger;

    /// <summary>
    /// {0} receives a package name, such as bower-dependency-tree or a quoted resolver.
    /// </summary>
    private const string BowerIsDependencyInstalledCommand = "npm list -g {0}";
    private const string BowerVersionCommand = "bower --version";
    private const string BowerDependencyTreeRunCommand = "bower-dependency-tree -l error";
    /// <summary>
    /// Used as a regular expression against the tool's error text to detect failures from
    /// unreachable URL sources.
    /// </summary>
    private const string BowerPrivateArtifactoryRegexError = "URL sources can't resolve targets";

    public BowerCommandExecutor(ICommandExecutor commandExecutor, IExtendedLogger logger)
    {
        _commandExecutor = commandExecutor;
        _logger = logger;
    }

    public async Task<bool> IsInstalled()
    {
        _logger.PackageManagerExecutingCommand(ResolvingModuleType.Bower.ToString(), BowerVersionCommand);
        var isInstalled = await _commandExecutor.IsCommandSuccessfullyExecuted(new CommandRequest(BowerVersionCommand));
        if (!isInstalled)
            _logger.PackageManagerExecutingCommandFailed(ResolvingModuleType.Bower.ToString(), BowerVersionCommand);
        return isInstalled;
    }

    public async Task<CommandResult> GetDependencyTree(string workingDirectory, string bowerAdditionalParameters)
    {
        // Extra parameters follow a single space; an empty value leaves a trailing space in the
        // command.
        var fullCommand = $"{BowerDependencyTreeRunCommand} {bowerAdditionalParameters}";
        _logger.PackageManagerExecutingCommand(ResolvingModuleType.Bower.ToString(), fullCommand);
        var cmdResult = await _commandExecutor.ExecuteCommand(new CommandRequest(workingDirectory, fullCommand));
        if (cmdResult.ExitCode != 0)
        {
            _logger.PackageManagerExecutingCommandFailed(ResolvingModuleType.Bower.ToString(), fullCommand, data:new { cmdResult.ExitCode, cmdResult.Output });
            // The exception is built from the error text by
            // ParseResolveDependencyTreeCommandError.
            throw ParseResolveDependencyTreeCommandError(cmdResult);
        }

        return cmdResult;
    }
    
    public async Task<CommandResult> GetDependencyTreeForDependency(string workingDirectory, string dependency, string version, string bowerAdditionalParameters)
    {
        // Worked example: dependency "pkg" and version "1.0" give "bower-dependency-tree -l error
        // pkg#1.0", followed by the extra parameters.
        var dependencyCommand = $"{BowerDependencyTreeRunCommand} {dependency}#{version}";
        var fullCommand = $"{dependencyCommand} {bowerAdditionalParameters}";
        _logger.PackageManagerExecutingCommand(ResolvingModuleType.Bower.ToString(), fullCommand);
        var cmdResult = await _commandExecutor.ExecuteCommand(new CommandRequest(workingDirectory, fullCommand));
        // A failure is only logged here, so callers must check ExitCode themselves.
        if (cmdResult.ExitCode != 0)
            _logger.PackageManagerExecutingCommandFailed(ResolvingModuleType.Bower.ToString(), fullCommand, data:new { cmdResult.ExitCode, cmdResult.Output });
        return cmdResult;
    }

    public async Task CheckBowerDependencyTreeIsInstalled(string workingDirectory)
    {
        var command = string.Format(BowerIsDependencyInstalledCommand, "bower-dependency-tree");
		_logger.PackageManagerExecutingCommand(ResolvingModuleType.Bower.ToString(), command);
        var cmdResult = await _commandExecutor.ExecuteCommandAndReadOutputFile(new CommandRequest(workingDirectory, command));
        // A non-zero exit from npm list means the global bower-dependency-tree package was not
        // found, and it is raised as an install failure with the error and output attached.
        if (cmdResult.ExitCode != 0)
            throw new InstallDependenciesFailureException("Failed to install bower dependency tree", ResolvingModuleType.Bower, command, cmdResult.Error, cmdResult.Output);
    }

    public async Task<CommandResult> IsResolverInstalled(string resolver)
    {
        // The resolver name is wrapped in single quotes, and each quote inside it becomes '\'' for
        // the shell. Worked example: a'b becomes 'a'\''b'. A null resolver gives ''. This command
        // runs without a working directory.
        var command = string.Format(BowerIsDependencyInstalledCommand, "'" + resolver?.Replace("'", "'\\''") + "'");
		_logger.PackageManagerExecutingCommand(ResolvingModuleType.Bower.ToString(), command);
		var cmdResult = await _commandExecutor.ExecuteCommandAndReadOutputFile(new CommandRequest(command));
        if (cmdResult.ExitCode != 0)
            _logger.PackageManagerExecutingCommandFailed(ResolvingModuleType.Bower.ToString(), command, data:new { cmdResult.ExitCode, cmdResult.Output });
        return cmdResult;
    }

    private static Exception ParseResolveDependencyTreeCommandError(CommandResult processOutput)
    {
        // A match in the error text picks PrivateArtifactoryInaccessibleException; otherwise the
        // result is InstallDependenciesFailureException. Both record the base command without the
        // extra parameters.
        var bowerArtifactoryErrorRegex = Regex.Match(processOutput.Error, BowerPrivateArtifactoryRegexError);
        if (!bowerArtifactoryErrorRegex.Success)
            return new InstallDependenciesFailureException("Failed to resolve bower dependencies", ResolvingModuleType.Bower, BowerDependencyTreeRunCommand, processOutput.Error, processOutput.Output);

        return new PrivateArtifactoryInaccessibleException("Failed to resolve bower dependencies - URL sources can't resolve targets", ResolvingModuleType.Bower, BowerDependencyTreeRunCommand, processOutput.Error, processOutput.Output)
        {
            Command = BowerDependencyTreeRunCommand,
            Error = processOutput.Error,
            Output = processOutput.Output
        };
    }
}
