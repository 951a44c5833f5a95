/*
 * Runs Carton commands for the Cpan environment. Version checks run a tool path with --version,
 * using a short timeout and an empty working directory, and return the output only on success; the
 * environment info parses the Carton version from that output. ExecuteCpanCommand builds the full
 * command line from the tool path, the arguments and any extra production-dependency arguments.
 * When a proxy is configured, it passes that proxy through http_proxy and https_proxy environment
 * variables.
 */
using System.Text.RegularExpressions;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain.ExecutionEnvironmentInfo;
using Peldera.SourceResolver.PackageManagersDomain.Extensions;
using Peldera.SourceResolver.PackageManagersDomain.ProxyBuilder;

namespace Peldera.SourceResolver.Cpan.Services;

public sealed class CpanCommandExecutor : ICpanCommandExecutor
{
    private readonly ICommandExecutor _commandExecutor;
    private readonly IProxyBuilder _proxyBuilder;
    private readonly IExtendedLogger _logger;
    private readonly IScanArguments _scanArguments;

    private const string PackageManager = "Cpan";
    private const string Tool = "Carton";

    public CpanCommandExecutor(
        ICommandExecutor commandExecutor,
        IScanArgumentsProvider scanArgumentsProvider,
        IProxyBuilder proxyBuilder,
        IExtendedLogger logger)
    {
        _commandExecutor = commandExecutor;
        _proxyBuilder = proxyBuilder;
        _logger = logger;
        _scanArguments = scanArgumentsProvider.GetScanArguments();
    }

    /// <summary>
    /// Captures the rest of the line after carton, whitespace and v, so the version group holds the
    /// text following that prefix up to the line end.
    /// </summary>
    private static readonly Regex ParsePackageManagerVersionRegex = new("carton\\sv(?<version>.*)", RegexOptions.Compiled);
    public async Task<ExecutionEnvironmentInfo> GetExecutionEnvironmentInfo(ExecutionEnvironment executionEnvironment)
    {
        var version = await GetToolVersionOutput(executionEnvironment, PackageManager, $"carton --version", Tool);
        // A failed command gives null here, which becomes an empty tool version instead of a parse
        // attempt.
        var toolParsedVersion = version != null
            ? ToolVersionParser.ParseToolVersion(_logger, Tool, version, ParsePackageManagerVersionRegex)
            : string.Empty;
        
        return ExecutionEnvironmentInfo.Empty.WithPackageManagerInfo(PackageManager)!
            .WithAdditionalToolInfo(Tool, toolParsedVersion);
    }

    /// <summary>
    /// True exactly when the version command succeeds; the output itself is not inspected.
    /// CpanService calls this with carton.
    /// </summary>
    public async Task<bool> IsCpanInstalled(string cpanPath)
    {
        var command = $"{cpanPath} --version";
        var output = await GetToolVersionOutput(ExecutionEnvironment.Cpan, PackageManager, command); 
        return output != null;
    }

    public Task<CommandResult> ExecuteCpanCommand(string workingDirectory, string cpanPath, string args)
    {
        // A missing key leaves addArgs null, which interpolates as nothing: with cpanPath carton,
        // args tree and no extra arguments, the command is carton tree followed by a trailing
        // space.
        _scanArguments.AdditionalScanArguments.TryGetValue(DependencyType.ProductionDependency, out var addArgs);
        var command = $"{cpanPath} {args} {addArgs}";
        _logger.Warning($"Executing `{command}` in {nameof(workingDirectory)}={workingDirectory}");
        // One proxy URL is chosen from the configured proxies and assigned to every variable name
        // built below, so http_proxy and https_proxy both get the same value.
        var proxyUrl = _proxyBuilder.GetProxy(_scanArguments.Proxies, false);
        var proxyEnvVarsNames = GetProxyEnvVarsNames(_scanArguments.Proxies.Keys);
        var additionalEnvVars = new Dictionary<string, string>();
        // With no proxy URL no variables are added, and the overload without environment variables
        // is used.
        if (string.IsNullOrEmpty(proxyUrl) == false)
        {
            additionalEnvVars.AddRange(proxyEnvVarsNames.ToDictionary(proxyEnvVarName => proxyEnvVarName, _ => proxyUrl));
        }
        if (!additionalEnvVars.IsNullOrEmpty())
        {
            return _commandExecutor.ExecuteCommand(new CommandRequest(workingDirectory, command, additionalEnvVars, ExecutionEnvironment.Cpan));
        }
        else
        {
            return _commandExecutor.ExecuteCommand(new CommandRequest(workingDirectory, command, ExecutionEnvironment.Cpan));
        }
    }

    /// <summary>
    /// Maps HTTP to http_proxy and HTTPS to https_proxy; any other proxy type maps to null.
    /// </summary>
    private IEnumerable<string> GetProxyEnvVarsNames(IEnumerable<ProxyType> proxiesTypes)
    {
        return proxiesTypes
            .Select(proxyType =>
            {
                return proxyType switch
                {
                    ProxyType.HTTP => "http",
                    ProxyType.HTTPS => "https",
                    _ => string.Empty
                };
            })
            .Select(type =>
            {
                if (string.IsNullOrEmpty(type)) return null;
                return type + "_proxy";
            });
    }

    /// <summary>
    /// All version checks use the empty working directory and the short timeout; a failure is
    /// logged and reported as null, which callers read as not installed.
    /// </summary>
    private async Task<string?> GetToolVersionOutput(ExecutionEnvironment executionEnvironment, string packageManager, string command, string? tool = null)
    {
        _logger.PackageManagerExecutingCommand(packageManager, command, tool);
        var commandResult = await _commandExecutor.ExecuteCommand(
            new CommandRequest(string.Empty, command, executionEnvironment),
            new CommandExecutionTimeout(CommandExecutionTimeoutType.Short));
        if (commandResult.Success)
        {
            return commandResult.Output;
        }
        _logger.PackageManagerExecutingCommandFailed(packageManager, command, tool);
        return null;
    }
}
