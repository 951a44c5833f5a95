/*
 * Builds pip services from one set of collaborators injected once. Each Create call constructs a
 * new PipService, which fetches the scan arguments at that moment and owns its own virtual
 * environment until it is disposed. Every service gets the same collaborator instances, including
 * the extra-arguments provider, so any state the provider records from requirement lines is shared
 * by all services this factory creates.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Pip.Proxy;

namespace Peldera.SourceResolver.Pip.Services
{
    public sealed class PipServiceFactory : IPipServiceFactory
    {
        private readonly IPipServiceCommandsProvider _commandsProvider;
        private readonly ICommandExecutor _commandExecutor;
        private readonly IPipExtraArgumentsProvider _pipExtraArgumentsProvider;
        /// <summary>
        /// The provider itself is kept rather than its result, so each new service fetches the scan
        /// arguments when it is built.
        /// </summary>
        private readonly IScanArgumentsProvider _scanArgumentsProvider;
        private readonly IPipProxyBuilder _proxyBuilder;
        private readonly IExtendedLogger _logger;

        public PipServiceFactory(
                    IPipServiceCommandsProvider commandsProvider,
                    ICommandExecutor commandExecutor,
                    IPipExtraArgumentsProvider pipExtraArgumentsProvider,
                    IScanArgumentsProvider scanArgumentsProvider,
                    IPipProxyBuilder proxyBuilder,
                    IExtendedLogger logger)
        {
            _commandsProvider = commandsProvider;
            _commandExecutor = commandExecutor;
            _pipExtraArgumentsProvider = pipExtraArgumentsProvider;
            _scanArgumentsProvider = scanArgumentsProvider;
            _proxyBuilder = proxyBuilder;
            _logger = logger;
        }

        public IPipService Create() => new PipService(_commandsProvider, _commandExecutor,
            _pipExtraArgumentsProvider, _scanArgumentsProvider, _proxyBuilder, _logger);
    }
}
