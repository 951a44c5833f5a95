/*
 * Runs the CocoaPods pod tool for two jobs: a quick version probe and a dependency install that
 * writes Podfile.lock. The probe runs with an empty working directory and a fast-fail timeout.
 * When the probe fails it yields null, and both the availability check and the environment info
 * read that result. The install builds environment variables from the configured proxies and a
 * UTF-8 locale, appends any extra CocoaPods arguments, and throws when pod exits nonzero. Scan
 * arguments are read once at construction and shared by every later call.
 */
using System.Text.RegularExpressions;

using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.ExecutionEnvironmentInfo;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Extensions;
using Peldera.SourceResolver.PackageManagersDomain.ProxyBuilder;

namespace Peldera.SourceResolver.CocoaPods.CommandExecutor;
public interface ICocoaPodsCommandExecutor : IExecutionEnvironmentInfoCommandExecutor
{
    Task<bool> IsCocoaPodsAvailable();
    Task GeneratePodfileLock(string workingDirectory);
}

public sealed class CocoaPodsCommandExecutor : ICocoaPodsCommandExecutor
{
    private readonly IExtendedLogger _logger;
    private readonly IProxyBuilder _proxyBuilder;
    private readonly ICommandExecutor _commandExecutor;
    private readonly IScanArguments _scanArguments;

    /// <summary>
    /// The {0} slot takes the user's extra CocoaPods arguments; with none configured it formats to
    /// an empty string.
    /// </summary>
    private const string InstallCommand = "pod install --allow-root {0}";
    private const string CheckAvailable = "pod --version --allow-root";
    private const string PackageManager = "CocoaPods";

    public CocoaPodsCommandExecutor(
        IExtendedLogger logger,
        ICommandExecutor commandExecutor,
        IProxyBuilder proxyBuilder,
        IScanArgumentsProvider scanArgumentsProvider)
    {
        _logger = logger;
        _proxyBuilder = proxyBuilder;
        _commandExecutor = commandExecutor;
        _scanArguments = scanArgumentsProvider.GetScanArguments();
    }

    public async Task<ExecutionEnvironmentInfo> GetExecutionEnvironmentInfo(ExecutionEnvironment executionEnvironment)
    {
        var podVersionRaw = await GetToolVersionOutput(executionEnvironment, PackageManager, CheckAvailable);
        // A failed probe gives an empty version string instead of being passed to the parser.
        var packageManagerVersion = podVersionRaw == null ? string.Empty : ToolVersionParser.ParseToolVersion(_logger, PackageManager, podVersionRaw, null);

        return ExecutionEnvironmentInfo.Empty.WithPackageManagerInfo(PackageManager, packageManagerVersion);
    }

    public async Task<bool> IsCocoaPodsAvailable()
    {
        var output = await GetToolVersionOutput(
            ExecutionEnvironment.CocoaPods,
            PackageManager,
            CheckAvailable);

        // Only the success of the probe counts; its output text is not checked here.
        return output != null;
    }

    public async Task GeneratePodfileLock(string workingDirectory)
    {
        var env = new Dictionary<string, string>();
        var proxyUrl = _proxyBuilder.GetProxy(_scanArguments.Proxies, false);
        if (!string.IsNullOrEmpty(proxyUrl))
        {
            // Each proxy variable name is mapped to the same proxy URL.
            env.AddRange(Constants.ProxyEnvVarsNames.ToDictionary(proxyEnvVarName => proxyEnvVarName, _ => proxyUrl));
        }

        // pod can exit 0 but output messages contain non-utf-8 chars
        env["LC_ALL"] = "en_US.UTF-8";

        // A missing entry leaves additionalArgs null, and string.Format renders null as empty,
        // giving "pod install --allow-root ".
        _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.CocoaPods, out var additionalArgs);
        var command = string.Format(InstallCommand, additionalArgs);

        var response = await _commandExecutor.ExecuteCommand(new CommandRequest(workingDirectory, command, env, ExecutionEnvironment.CocoaPods), null);
        // Only the exit code is checked here, and the exception carries stderr and stdout for
        // diagnosis.
        if (response.ExitCode != 0)
        {
            throw new InstallDependenciesFailureException(
                "Failed to generate Podfile.lock",
                ResolvingModuleType.PodsFile,
                command,
                response.Error,
                response.Output
            );
        }
    }

    private async Task<string?> GetToolVersionOutput(
        ExecutionEnvironment executionEnvironment,
        string packageManager,
        string command,
        string? tool = null)
    {
        // The tool argument is only passed on to the two log calls.
        _logger.PackageManagerExecutingCommand(packageManager, command, tool);
        var response = await _commandExecutor.ExecuteCommand(
            new CommandRequest(string.Empty, command, executionEnvironment),
            new CommandExecutionTimeout(CommandExecutionTimeoutType.FastFail));

        if (!response.Success)
        {
            _logger.PackageManagerExecutingCommandFailed(packageManager, command, tool);
            return null;
        }

        return response.Output;
    }
}
