/*
 * Runs Poetry and Python commands through the command executor and interprets their results.
 * Version queries serve both the environment report and the installed check; they use the shorter
 * timeout and yield null on failure. The install command takes optional extra arguments, and its
 * failures are classified as either a Python-version mismatch or a general install failure by
 * matching known messages in the output. The two listing commands return their raw results for the
 * caller to check. Feature flags and scan arguments are fetched once in the constructor and decide
 * which Python version is reported as the default and which is chosen.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Infrastructure.FeatureFlags;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.ExecutionEnvironmentInfo;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Extensions;
using System.Text.RegularExpressions;

namespace Peldera.SourceResolver.Poetry.Services;

public sealed class PoetryCommandExecutorService : IPoetryCommandExecutorService
{
    private const string PoetryPath = "poetry";
    /// <summary>
    /// --no-root skips installing the project itself and --no-interaction stops Poetry from waiting
    /// on prompts; extra scan arguments are appended after these.
    /// </summary>
    private const string CommandInstallDependencies = "install --no-root --no-interaction";
    private const string CommandGetDependencies = "show";

    private const string FlagVersion = "--version";
    private const string FlagTree = "--tree";
    private const string PoetryVersionCommand = "poetry --version";
    private const string PythonVersionCommand = "python --version";
    private const string PackageManager = "Poetry";
    private const string Language = "Python";
    private const string MessageExceptionFailInstall
        = "Poetry dependencies tree generator fail to execute command to install dependencies";
    private const string MessagePythonVersionNotSupported = "Python language version installed is not supported for project: ";
    /// <summary>
    /// Matches either of two messages about an incompatible Python version; a hit in either stdout
    /// or stderr marks the install as a language-version problem.
    /// </summary>
    private static readonly Regex PythonVersionNotSupportedRegex = new Regex(
        "(?:The currently activated Python version (?:.*) is not supported by the project)|(?:The current project's supported Python range (?:.*) is not compatible with some of the required packages)",
        RegexOptions.Compiled);
    /// <summary>
    /// Captures everything inside the parentheses after "version ", so "Poetry (version X)" yields
    /// X.
    /// </summary>
    private static readonly Regex ParsePackageManagerVersionRegex = new Regex(
        "Poetry\\s\\(version\\s(?<version>.*)\\)",
        RegexOptions.Compiled);
    /// <summary>
    /// Captures everything after "Python " to the end of that line, so any trailing text on the
    /// same line is included.
    /// </summary>
    private static readonly Regex ParseLanguageVersionRegex = new Regex(
        "Python\\s(?<version>.*)",
        RegexOptions.Compiled);

    private readonly IExtendedLogger _logger;
    private readonly ICommandExecutor _commandExecutor;
    private readonly IFeatureFlags _featureFlags;
    private readonly IScanArguments _scanArguments;

    public PoetryCommandExecutorService(
        IExtendedLogger logger,
        ICommandExecutor commandExecutor,
        IFeatureFlagsProvider featureFlagsProvider,
        IScanArgumentsProvider scanArgumentsProvider)
    {
        _logger = logger;
        _commandExecutor = commandExecutor;
        _featureFlags = featureFlagsProvider.GetFeatureFlags();
        _scanArguments = scanArgumentsProvider.GetScanArguments();
    }

    /// <summary>
    /// The two version commands run one after the other; a failed command leaves that version as an
    /// empty string, and the parser is not called for it.
    /// </summary>
    public async Task<ExecutionEnvironmentInfo> GetExecutionEnvironmentInfo(ExecutionEnvironment executionEnvironment)
    {
        var packageManagerVersionOut = await GetToolVersionOutput(executionEnvironment, PackageManager, PoetryVersionCommand);
        var packageManagerVersion = packageManagerVersionOut != null
            ? ToolVersionParser.ParseToolVersion(_logger, PackageManager, packageManagerVersionOut, ParsePackageManagerVersionRegex)
            : string.Empty;

        var languageVersionOut = await GetToolVersionOutput(executionEnvironment, Language, PythonVersionCommand);
        var languageVersion = languageVersionOut != null
            ? ToolVersionParser.ParseToolVersion(_logger, Language, languageVersionOut, ParseLanguageVersionRegex)
            : string.Empty;

        // With the flag on the default is 3.13, otherwise 3.11.
        var languageVersionDefault = _featureFlags.LanguageVersionsEnable
            ? Constants.DefaultLanguageVersionFeatureFlagOn
            : Constants.DefaultLanguageVersionFeatureFlagOff;
        var languageVersionProject = _scanArguments.ProjectSettings.LanguageVersions.PythonLanguageVersion;
        // The project's Python version wins only when the flag is on and the setting is non-empty.
        // For example, with the flag on and no project setting the choice is 3.13, and with the
        // flag off the choice is 3.11 even when a project version is set.
        var languageVersionChoice = _featureFlags.LanguageVersionsEnable && !string.IsNullOrEmpty(languageVersionProject)
                ? languageVersionProject
                : languageVersionDefault;

        // The default and project values are reported next to the choice, so the project value
        // appears even when it was not chosen.
        return ExecutionEnvironmentInfo.Empty
            .WithPackageManagerInfo(PackageManager, packageManagerVersion)
            .WithLanguageInfo(
                Language,
                languageVersion,
                languageVersionDefault,
                languageVersionProject,
                languageVersionChoice);
    }

    /// <summary>
    /// Poetry counts as installed when its version command succeeds; the output itself is not
    /// inspected.
    /// </summary>
    public async Task<bool> IsPoetryInstalled(ExecutionEnvironment executionEnvironment)
    {
        var poetryVersionOutput = await GetToolVersionOutput(executionEnvironment, PackageManager, PoetryVersionCommand);
        return poetryVersionOutput is not null;
    }

    public async Task InstallDependencies(string workingDirectory, string additionalParameters, ExecutionEnvironment executionEnvironment)
    {
        // Null or empty extra arguments produce the bare install command with no trailing space.
        var installCommand = string.IsNullOrEmpty(additionalParameters)
            ? $"{PoetryPath} {CommandInstallDependencies}"
            : $"{PoetryPath} {CommandInstallDependencies} {additionalParameters}";

        var resultInstallDependencies = await _commandExecutor.ExecuteCommand(
            new CommandRequest(workingDirectory, installCommand, executionEnvironment));

        // The version-mismatch check runs on both streams before the exit code is looked at,
        // because it also decides whether a warning is logged after a successful install.
        var poetryPythonUnsupportedVersionIssueIdentified = PythonVersionNotSupportedRegex.Match(resultInstallDependencies.Output).Success
            || PythonVersionNotSupportedRegex.Match(resultInstallDependencies.Error).Success;
        // A non-zero exit always throws. A matched version message gives LanguageVersionException
        // naming the working directory, and anything else gives
        // InstallDependenciesFailureException; both carry the command and its stderr and stdout.
        if (resultInstallDependencies.ExitCode != 0)
        {
            if (!poetryPythonUnsupportedVersionIssueIdentified)
            {
                throw new InstallDependenciesFailureException(
                    MessageExceptionFailInstall,
                    ResolvingModuleType.PoetryFile,
                    installCommand,
                    resultInstallDependencies.Error,
                    resultInstallDependencies.Output);
            }
            throw new LanguageVersionException(
                $"{MessageExceptionFailInstall} - {MessagePythonVersionNotSupported}{workingDirectory}",
                ResolvingModuleType.PoetryFile,
                Language,
                installCommand,
                resultInstallDependencies.Error,
                resultInstallDependencies.Output);
        }

        // An exit code of 0 together with a version message is only logged as a warning, and no
        // exception is thrown.
        if (poetryPythonUnsupportedVersionIssueIdentified)
        {
            _logger.Warning($"{MessagePythonVersionNotSupported}{workingDirectory}");
        }
    }

    public async Task<CommandResult> GenerateDependenciesVersions(string workingDirectory, ExecutionEnvironment executionEnvironment)
    {
        var showCommand = $"{PoetryPath} {CommandGetDependencies}";
        var commandRequest = new CommandRequest(workingDirectory, showCommand, executionEnvironment);
        // Listing commands use the Two timeout type, while version queries use One; the result is
        // returned unchecked, leaving exit-code handling to the caller.
        return await _commandExecutor.ExecuteCommand(
            commandRequest, new CommandExecutionTimeout(CommandExecutionTimeoutType.Two));
    }

    public async Task<CommandResult> GenerateDependencyTree(string workingDirectory, ExecutionEnvironment executionEnvironment)
    {
        // The same show command with --tree added, giving the indented listing that
        // PoetryTextTreeRow.Parse reads.
        var showCommand = $"{PoetryPath} {CommandGetDependencies} {FlagTree}";
        var commandRequest = new CommandRequest(workingDirectory, showCommand, executionEnvironment);
        return await _commandExecutor.ExecuteCommand(
            commandRequest, new CommandExecutionTimeout(CommandExecutionTimeoutType.Two));
    }

    /// <summary>
    /// Shared by both version queries; tool is passed only to the log calls.
    /// </summary>
    private async Task<string?> GetToolVersionOutput(
        ExecutionEnvironment executionEnvironment,
        string packageManager,
        string command,
        string? tool = null)
    {
        _logger.PackageManagerExecutingCommand(packageManager, command, tool);
        var commandResult = await _commandExecutor.ExecuteCommand(
            new CommandRequest(
                string.Empty,
                command,
                executionEnvironment),
            new CommandExecutionTimeout(CommandExecutionTimeoutType.One)
        );
        // Any unsuccessful result is logged and mapped to null, which callers read as the tool
        // being unavailable or its version unknown.
        if (commandResult.Success)
        {
            return commandResult.Output;
        }

        _logger.PackageManagerExecutingCommandFailed(packageManager, command, tool);
        return null;
    }
}
