/*
 * Runs the Go toolchain commands the resolver needs (go version, go mod download, go mod graph and
 * go get) through the shared command executor. Download, graph and get requests use the GoModules
 * execution environment. When the scan arguments list proxies, those requests also carry an
 * https_proxy variable built by the proxy builder; otherwise they carry no extra variables.
 * Version probes go through GetToolVersionOutput, which uses an empty working directory and the
 * short timeout and returns null on failure, so callers can tell an absent toolchain from a
 * working one.
 */
using System.Text.RegularExpressions;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.ExecutionEnvironmentInfo;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.ProxyBuilder;
using Peldera.SourceResolver.PackageManagersDomain.Extensions;

namespace Peldera.SourceResolver.GoModules.CommandExecutor;

public sealed class GoModulesCommandExecutor(
    IScanArgumentsProvider scanArgumentsProvider,
    IProxyBuilder proxyBuilder,
    ICommandExecutor commandExecutor,
    IExtendedLogger logger): IGoModulesCommandExecutor
{
    private const string DownloadDependenciesCommand = "go mod download";
    private const string GenerateDependencyGraphCommand = "go mod graph";
    private const string GetDependencyCommand = "go get {0}@{1}";
    private const string GetGoVersion = "go version";
    private const string PackageManager = "GoModules";
    private const string Language = "Go";
    
    private readonly IProxyBuilder _proxyBuilder = proxyBuilder;
    private readonly ICommandExecutor _commandExecutor = commandExecutor;
    /// <summary>
    /// Read once at construction. The download, graph and get methods check its Proxies to choose
    /// between a plain request and one that carries the proxy variable.
    /// </summary>
    private readonly IScanArguments _scanArguments = scanArgumentsProvider.GetScanArguments();
    private readonly IExtendedLogger _logger = logger;

    public async Task<ExecutionEnvironmentInfo> GetExecutionEnvironmentInfo(ExecutionEnvironment executionEnvironment)
    {
        var goVersionOutput = await GetToolVersionOutput(executionEnvironment, PackageManager, GetGoVersion, Language);
        // When the probe fails, the Go version is reported as an empty string rather than null.
        // For "go version go1.21.5 linux/amd64" the regex capture yields 1.21.5.
        var goVersion = goVersionOutput is not null ? ToolVersionParser.ParseToolVersion(_logger, Language, goVersionOutput, ParsePackageManagerVersionRegex) : string.Empty;

        // The package manager is recorded without a version, so only the language entry carries
        // one.
        return ExecutionEnvironmentInfo.Empty
            .WithPackageManagerInfo(PackageManager, null)
            .WithLanguageInfo(Language, goVersion);
    }

    public async Task<bool> IsGoModulesInstalled()
    {
        // Installed means go version succeeded and returned non-null output; the output text
        // itself is not parsed.
        return await GetToolVersionOutput(ExecutionEnvironment.GoModules, PackageManager, GetGoVersion) != null;
    }

    public async Task GenerateGoSum(string workingDirectory)
    {
        var proxies = GetProxyEnvironmentVariable();
        var result = _scanArguments.Proxies.IsNullOrEmpty() ? 
            await _commandExecutor.ExecuteCommand(new CommandRequest(workingDirectory,DownloadDependenciesCommand, ExecutionEnvironment.GoModules)):
            await _commandExecutor.ExecuteCommand(new CommandRequest(workingDirectory, DownloadDependenciesCommand, proxies, ExecutionEnvironment.GoModules));

        // A failed download is only logged, so the caller goes on to build the graph with whatever
        // go.sum is present.
        if (result.ExitCode != 0)
        {
            _logger.Warning("Failed to download the dependencies");
        }
    }

    public async Task<CommandResult> GenerateGraph(string workingDirectory, bool throwOnError = false)
    {
        var proxies = GetProxyEnvironmentVariable();
        var commandResult = _scanArguments.Proxies.IsNullOrEmpty()
            ? await _commandExecutor.ExecuteCommand(new CommandRequest(workingDirectory,
                GenerateDependencyGraphCommand, ExecutionEnvironment.GoModules))
            : await _commandExecutor.ExecuteCommand(
                new CommandRequest(workingDirectory, GenerateDependencyGraphCommand, proxies, ExecutionEnvironment.GoModules));
        
        // With throwOnError, a non-zero exit becomes a BuildDependenciesHierarchyException
        // carrying the command's error and output. Without it, the failed result is returned and
        // the caller must check ExitCode.
        if (throwOnError && commandResult.ExitCode != 0)
        {
            throw new BuildDependenciesHierarchyException("Go modules Graph generator fail to execute",
                ResolvingModuleType.GoModules, GenerateDependencyGraphCommand, commandResult.Error,
                commandResult.Output);
        }

        return commandResult;
    }

    public Task<CommandResult> InstallDependency(string workingDirectory, string name, string version)
    {
        var proxies = GetProxyEnvironmentVariable();
        var command = string.Format(GetDependencyCommand, name, version);
        return  !_scanArguments.Proxies.IsNullOrEmpty() ?
            _commandExecutor.ExecuteCommand(new CommandRequest(workingDirectory, command, proxies, ExecutionEnvironment.GoModules)) :
            _commandExecutor.ExecuteCommand(new CommandRequest(workingDirectory, command, ExecutionEnvironment.GoModules));
    }
    
    private IDictionary<string, string>? GetProxyEnvironmentVariable()
    {
        var proxy = _proxyBuilder.GetProxy(_scanArguments.Proxies);
        // A null or empty proxy gives null rather than an empty dictionary.
        if (string.IsNullOrEmpty(proxy)) return null;
        
        return new Dictionary<string, string>
        {
            { Constants.ProxyEnvVarName, proxy }
        };
    }
    
    private async Task<string?> GetToolVersionOutput(
            ExecutionEnvironment executionEnvironment, 
            string packageManager, 
            string command, 
            string? tool = null)
        {
            _logger.PackageManagerExecutingCommand(packageManager, command, tool);
            
            var commandResult = await _commandExecutor.ExecuteCommand(
                new CommandRequest(string.Empty, command, executionEnvironment), 
                new CommandExecutionTimeout(CommandExecutionTimeoutType.Short));
                
            // Only a successful run yields output. A failure is logged with the package manager,
            // command and tool, and null is returned.
            if (commandResult.Success)
            {
                return commandResult.Output;
            }
                
            _logger.PackageManagerExecutingCommandFailed(packageManager, command, tool);
            return null;
        }

    /// <summary>
    /// The named group captures the text after "go version go" up to the next whitespace character.
    /// </summary>
    private static readonly Regex ParsePackageManagerVersionRegex = new(@"go\sversion\sgo(?<version>\S+)\s", RegexOptions.Compiled);
}
