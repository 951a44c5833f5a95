/*
 * Chooses which Python installation backs a new PipCommandExecutor. Create walks the versions in
 * the given priority order and looks up the IPipExecutableService registered for each one. It
 * returns an executor for the first version whose installation-verification command succeeds. It
 * records the version count and the chosen version in the diagnostics scope. Every executor it
 * builds shares this factory's extra-arguments provider, operating-system provider, command
 * executor and logger.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;

namespace Peldera.SourceResolver.Pip.CommandExecution;

internal sealed class PipCommandExecutorFactory : IPipCommandExecutorFactory
{
    private readonly IEnumerable<IPipExecutableService> _commandsProviders;
    private readonly IPipExtraArgumentsProvider _pipExtraArgumentsProvider;
    private readonly IOperatingSystemProvider _operatingSystemProvider;
    private readonly ICommandExecutor _commandExecutor;
    private readonly IExtendedLogger _logger;
    private readonly IScanArgumentsProvider _scanArgumentsProvider;

    public PipCommandExecutorFactory(IEnumerable<IPipExecutableService> commandsProviders,
        IPipExtraArgumentsProvider pipExtraArgumentsProvider,
        IOperatingSystemProvider operatingSystemProvider,
        IScanArgumentsProvider scanArgumentsProvider,
        ICommandExecutor commandExecutor,
        IExtendedLogger logger)
    {
        _pipExtraArgumentsProvider = pipExtraArgumentsProvider;
        _operatingSystemProvider = operatingSystemProvider;
        _scanArgumentsProvider = scanArgumentsProvider;
        _commandsProviders = commandsProviders;

        _commandExecutor = commandExecutor;
        _logger = logger;
    }

    public async Task<IPipCommandExecutor?> Create(IScanMetadataCollectionScope internalScope, IEnumerable<PythonVersion> versionsByPriority)
    {
        // The sequence is materialized once, so its count can be recorded and the same items
        // iterated.
        var versions = versionsByPriority.ToArray();
        internalScope.AddDiagnosticNumericValue("resolveVersionsByPriority Count", versions.Length);

        foreach (var resolveVersion in versions)
        {
            // Single throws if no service, or more than one, matches this version, so each
            // requested version needs exactly one registration.
            var commandsProvider = _commandsProviders.Single(x => x.PythonVersion == resolveVersion);
            // Installation counts as present when the service's verification command runs
            // successfully.
            if (await IsInstalled(commandsProvider))
            {
                internalScope.AddDiagnosticStringValue("resolveVersion", resolveVersion.ToString());
                return new PipCommandExecutor(_pipExtraArgumentsProvider, _operatingSystemProvider, _scanArgumentsProvider, commandsProvider, _commandExecutor, _logger);
            }

            // A missing installation is only logged before moving to the next version in priority
            // order.
            _logger.Info($"No installed tool was found for Python {resolveVersion}, trying the fallback...");
        }

        // Returns null when the list is empty or when no version in it is installed.
        return null;
    }

    private Task<bool> IsInstalled(IPipExecutableService commandsProvider)
    {
        return _commandExecutor.IsCommandSuccessfullyExecuted(new CommandRequest(commandsProvider.GetInstallationVerificationCommand()));
    }
}
