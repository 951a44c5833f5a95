/*
 * Runs Composer as an external command and adds proxy environment variables when the scan
 * arguments list proxies. IsComposerInstalled only checks that "composerPath --version" succeeds.
 * ExecuteComposerCommand logs the command and working directory, joins path and arguments with a
 * single space, and returns the result without checking the exit code; ComposerBaseService checks
 * it instead.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Composer.Proxy;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;

namespace Peldera.SourceResolver.Composer.Services
{
    public sealed class ComposerCommandExecutor: IComposerCommandExecutor
    {
        private readonly ICommandExecutor _commandExecutor;
        private readonly IComposerProxyBuilder _proxyBuilder;
        private readonly IExtendedLogger _logger;
        private readonly IScanArguments _scanArguments;

        public ComposerCommandExecutor(
            ICommandExecutor commandExecutor,
            IScanArgumentsProvider scanArgumentsProvider,
            IComposerProxyBuilder proxyBuilder,
            IExtendedLogger logger
        )
        {
            _commandExecutor = commandExecutor;
            _proxyBuilder = proxyBuilder;
            _logger = logger;

            // Scan arguments, including the proxy list, are read once at construction.
            _scanArguments = scanArgumentsProvider.GetScanArguments();
        }

        public Task<bool> IsComposerInstalled(string composerPath)
        {
            return _commandExecutor.IsCommandSuccessfullyExecuted(new CommandRequest($"{composerPath} --version"));
        }

        public Task<CommandResult> ExecuteComposerCommand(
            string workingDirectory,
            string composerPath,
            string args
        )
        {
            _logger.Info($"Executing `{composerPath} {args}` in {nameof(workingDirectory)}={workingDirectory}");
            var additionalEnvironmentVariables = new Dictionary<string, string>();

            // Proxy variables come from IComposerProxyBuilder. With no proxies configured, none
            // are added.
            if (!_scanArguments.Proxies.IsNullOrEmpty())
            {
                additionalEnvironmentVariables
                    .AddRange(_proxyBuilder.GetProxy(_scanArguments.Proxies));
            }

            var fullCommand = $"{composerPath} {args}";
            // The request with environment variables is used only when at least one variable was
            // produced. An empty proxy result falls back to the plain request.
            if (!additionalEnvironmentVariables.IsNullOrEmpty())
            {
                return _commandExecutor.ExecuteCommand(
                    new CommandRequest(workingDirectory, fullCommand, additionalEnvironmentVariables)
                );
            }

            return _commandExecutor.ExecuteCommand(
                new CommandRequest(workingDirectory, fullCommand)
            );
        }
    }
}
