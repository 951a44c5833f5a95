/*
 * Runs the Go toolchain commands this resolver needs (a version check, module download, dependency
 * graph and installing one module at a version) through the shared command executor. Scan
 * arguments are read once when the object is built. Each command method asks the proxy builder for
 * proxy settings, but passes them with the request only when the scan arguments list proxies.
 * GenerateGoSum only logs a warning when it fails. GenerateGraph and InstallDependency return the
 * raw result, so callers must check the exit code.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.GoModules.Proxy;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;

namespace Peldera.SourceResolver.GoModules.CommandExecutor;

public sealed class GoModulesCommandExecutor : IGoModulesCommandExecutor
{
    private const string DownloadDependenciesCommand = "go mod download";
    private const string GenerateDependencyGraphCommand = "go mod graph";
    private const string GetDependencyCommand = "go get {0}@{1}";
    private const string GetGoVersion = "go version";

    private readonly IGoModulesProxyBuilder _proxyBuilder;
    private readonly ICommandExecutor _commandExecutor;
    private readonly IScanArguments _scanArguments;
    private readonly IExtendedLogger _logger;

    public GoModulesCommandExecutor(
        IScanArgumentsProvider scanArgumentsProvider, 
        IGoModulesProxyBuilder proxyBuilder, 
        ICommandExecutor commandExecutor,
        IExtendedLogger logger)
    {
        // The arguments are captured here, so every later command uses the proxy list as it was at
        // construction.
        this._scanArguments = scanArgumentsProvider.GetScanArguments();
        this._commandExecutor = commandExecutor;
        _proxyBuilder = proxyBuilder;
        _logger = logger;
    }

    public Task<bool> IsGoModulesInstalled()
    {
        // Go counts as available when "go version" runs successfully; no working directory is
        // needed for it.
        return _commandExecutor.IsCommandSuccessfullyExecuted(new CommandRequest(GetGoVersion));
    }

    public async Task GenerateGoSum(string workingDirectory)
    {
        var proxy = _proxyBuilder.GetProxy(_scanArguments.Proxies) as Dictionary<string, string>;

        CommandResult result;

        // With no proxies configured, the request carries no proxy settings, and the built proxy
        // value is ignored.
        if (_scanArguments.Proxies.IsNullOrEmpty())
        {
            result = await _commandExecutor.ExecuteCommand(new CommandRequest(workingDirectory, DownloadDependenciesCommand));
        }
        else
        { 
            result = await _commandExecutor.ExecuteCommand(new CommandRequest(workingDirectory, DownloadDependenciesCommand, proxy));
        }
        
        // A failed download is not fatal: the graph command still runs afterwards and reports its
        // own exit code.
        if (result.ExitCode != 0)
        {
            _logger.Warning("Failed to download the dependencies");
        }
    }

    public Task<CommandResult> GenerateGraph(string workingDirectory)
    {
        var proxy = _proxyBuilder.GetProxy(_scanArguments.Proxies) as Dictionary<string, string>;

        if (!_scanArguments.Proxies.IsNullOrEmpty())
        {
            return _commandExecutor.ExecuteCommand(new CommandRequest(workingDirectory,
                GenerateDependencyGraphCommand, proxy));
        }

        return _commandExecutor.ExecuteCommand(new CommandRequest(workingDirectory,
            GenerateDependencyGraphCommand));
    }

    public Task<CommandResult> InstallDependency(string workingDirectory, string name, string version)
    {
        var proxy = _proxyBuilder.GetProxy(_scanArguments.Proxies) as Dictionary<string, string>;
        // The name and version go straight into the command text; the fallback service limits
        // their characters before calling this.
        var command = string.Format(GetDependencyCommand, name, version);

        if (!_scanArguments.Proxies.IsNullOrEmpty())
        {
            return _commandExecutor.ExecuteCommand(new CommandRequest(workingDirectory, command, proxy));
        }
        
        return _commandExecutor.ExecuteCommand(new CommandRequest(workingDirectory, command));
    }
}
