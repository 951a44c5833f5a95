/*
 * Runs Composer commands through the shared command executor and adds proxy environment variables
 * when the scan settings list proxies. The scan arguments are read once, when the executor is
 * built, and every command request is tagged with the Composer execution environment.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Composer.Proxy;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.SourceResolver.Composer.Services;

public sealed class ComposerCommandExecutor : IComposerCommandExecutor
{
    private readonly ICommandExecutor _commandExecutor;
    private readonly IComposerProxyBuilder _proxyBuilder;
    private readonly IExtendedLogger _logger;
    private readonly IScanArguments _scanArguments;

    public ComposerCommandExecutor(ICommandExecutor commandExecutor, IScanArgumentsProvider scanArgumentsProvider, IComposerProxyBuilder proxyBuilder, IExtendedLogger logger)
    {
        _commandExecutor = commandExecutor;
        _proxyBuilder = proxyBuilder;
        _logger = logger;
        _scanArguments = scanArgumentsProvider.GetScanArguments();
    }

    public Task<bool> IsComposerInstalled(string composerPath)
    {
        // Checks availability by running the executable with --version in an empty working
        // directory; the result is whether that command succeeded.
        return _commandExecutor.IsCommandSuccessfullyExecuted(new CommandRequest(string.Empty, $"{composerPath} --version", ExecutionEnvironment.Composer));
    }
        
    public Task<CommandResult> ExecuteComposerCommand(string workingDirectory, string composerPath, string args)
    {
        _logger.Info($"Executing `{composerPath} {args}` in {nameof(workingDirectory)}={workingDirectory}");

        var proxyEnvironment = new Dictionary<string, string>();
        // Proxy variables come from the proxy builder only when proxies are configured; otherwise
        // the dictionary stays empty.
        if (!_scanArguments.Proxies.IsNullOrEmpty())
        {
            proxyEnvironment.AddRange(_proxyBuilder.GetProxy(_scanArguments.Proxies));
        }

        var command = $"{composerPath} {args}";
        
        // A request carrying an environment dictionary is made only when the dictionary has
        // entries, so with no proxies the overload without one is used.
        return !proxyEnvironment.IsNullOrEmpty() ? 
            _commandExecutor.ExecuteCommand(new CommandRequest(workingDirectory, command, proxyEnvironment, ExecutionEnvironment.Composer)) : 
            _commandExecutor.ExecuteCommand(new CommandRequest(workingDirectory, command, ExecutionEnvironment.Composer));
    }
}
