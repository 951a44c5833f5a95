/*
 * Runs the go command-line tool for a module directory: a version probe, "go mod download", "go
 * list -m all", "go mod graph" and "go get name@version". Scan arguments are read once in the
 * constructor and shared by every call. Each directory-bound command builds a proxy map from the
 * configured proxies. It passes that map with the request only when the proxy list is non-empty;
 * otherwise the request carries just the directory and command text. Results come back as
 * CommandResult for callers to inspect, except the download step, which only logs.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.GoModules.Proxy;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;

namespace Peldera.SourceResolver.GoModules.CommandExecutor
{
    public sealed class GoModulesCommandExecutor : IGoModulesCommandExecutor
    {
        private const string DownloadDependenciesCommand = "go mod download";
        private const string GenerateDependencyGraphCommand = "go mod graph";
        private const string ListModulesCommand = "go list -m all";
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
            // Captured once, so proxy settings changed after construction are not seen by this
            // instance.
            _scanArguments = scanArgumentsProvider.GetScanArguments();
            _commandExecutor = commandExecutor;
            _proxyBuilder = proxyBuilder;
            _logger = logger;
        }

        /// <summary>
        /// Success of "go version" is taken as the sign that the Go toolchain is present.
        /// </summary>
        public Task<bool> IsGoModulesInstalled()
        {
            return _commandExecutor.IsCommandSuccessfullyExecuted(new CommandRequest(GetGoVersion));
        }

        public async Task GenerateGoSum(string workingDirectory)
        {
            // The proxy map is built even when no proxies are configured, but it is only attached
            // on the non-empty branch below.
            var proxy = _proxyBuilder.GetProxy(_scanArguments.Proxies) as Dictionary<string, string>;

            CommandResult downloadResult;
            downloadResult = _scanArguments.Proxies.IsNullOrEmpty()
                ? await _commandExecutor.ExecuteCommand(new CommandRequest(workingDirectory, DownloadDependenciesCommand))
                : await _commandExecutor.ExecuteCommand(new CommandRequest(workingDirectory, DownloadDependenciesCommand, proxy));

            // A failed download is not raised as an error; the graph generator goes on to list
            // modules and build the graph, and those commands report their own exit codes.
            if (downloadResult.ExitCode != 0)
            {
                _logger.Warning("Failed to download the dependencies");
            }
        }

        public Task<CommandResult> GetInstalledDependencies(string workingDirectory)
        {
            var proxy = _proxyBuilder.GetProxy(_scanArguments.Proxies) as Dictionary<string, string>;

            return _scanArguments.Proxies.IsNullOrEmpty()
                ? _commandExecutor.ExecuteCommand(new CommandRequest(workingDirectory, ListModulesCommand))
                : _commandExecutor.ExecuteCommand(new CommandRequest(workingDirectory, ListModulesCommand, proxy));
        }
        
        public Task<CommandResult> GenerateGraph(string workingDirectory)
        {
            var proxy = _proxyBuilder.GetProxy(_scanArguments.Proxies) as Dictionary<string, string>;

            return _scanArguments.Proxies.IsNullOrEmpty()
                ? _commandExecutor.ExecuteCommand(new CommandRequest(workingDirectory, GenerateDependencyGraphCommand))
                : _commandExecutor.ExecuteCommand(new CommandRequest(workingDirectory, GenerateDependencyGraphCommand, proxy));
        }
        
        public Task<CommandResult> InstallDependency(string workingDirectory, string name, string version)
        {
            var proxy = _proxyBuilder.GetProxy(_scanArguments.Proxies) as Dictionary<string, string>;
            var command = string.Format(GetDependencyCommand, name, version);
            
            return _scanArguments.Proxies.IsNullOrEmpty()
                ? _commandExecutor.ExecuteCommand(new CommandRequest(workingDirectory, command))
                : _commandExecutor.ExecuteCommand(new CommandRequest(workingDirectory, command, proxy));
        }
    }
}
