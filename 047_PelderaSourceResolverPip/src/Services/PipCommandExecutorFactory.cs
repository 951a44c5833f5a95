/*
 * Picks the first Python version, in the caller's priority order, whose installation test command
 * succeeds, and builds a PipCommandExecutor around that version's commands provider. The number of
 * candidates and the chosen version go into the diagnostics scope, and each skipped version is
 * logged. The result is null when no version passes.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.HttpRequests;
using Peldera.SourceResolver.Infrastructure.OperatingSystem;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;

namespace Peldera.SourceResolver.Pip.Services;

internal sealed class PipCommandExecutorFactory : IPipCommandExecutorFactory
{
    private readonly IEnumerable<IPipServiceCommandsProvider> _commandsProviders;
    private readonly ICommandExecutor _commandExecutor;
    private readonly IPipExtraArgumentsProvider _pipExtraArgumentsProvider;
    private readonly IExtendedLogger _logger;
    private readonly IOperatingSystemProvider _operatingSystemProvider;

    public PipCommandExecutorFactory(
        IEnumerable<IPipServiceCommandsProvider> commandsProviders,
        ICommandExecutor commandExecutor,
        IPipExtraArgumentsProvider pipExtraArgumentsProvider,
        IExtendedLogger logger,
        IOperatingSystemProvider operatingSystemProvider)
    {
        _commandsProviders = commandsProviders;
        _commandExecutor = commandExecutor;
        _pipExtraArgumentsProvider = pipExtraArgumentsProvider;
        _logger = logger;
        _operatingSystemProvider = operatingSystemProvider;
    }

    public async Task<IPipCommandExecutor?> Create(IScanMetadataCollectionScope internalScope, IEnumerable<PythonVersion> versionsByPriority)
    {
        // Materialized once so that the recorded count and the loop enumerate the same sequence.
        var versionsByPriorityArray = versionsByPriority.ToArray();
        
        internalScope.AddDiagnosticNumericValue("resolveVersionsByPriority Count", versionsByPriorityArray.Length);
        foreach (var resolveVersion in versionsByPriorityArray)
        {
            // Single throws unless exactly one registered provider matches the version, so a
            // missing or duplicated provider fails the whole call.
            var commandsProvider = _commandsProviders.Single(x => x.PythonVersion == resolveVersion);
            var isInstalled = await IsInstalled(commandsProvider);

            if (isInstalled)
            {
                internalScope.AddDiagnosticStringValue("resolveVersion", resolveVersion.ToString());
                // Every executor shares this factory's command executor, extra arguments provider,
                // logger and operating system provider. Example: with two versions where only the
                // second passes its test, the first is logged and skipped, and the second
                // version's provider is used.
                return new PipCommandExecutor(commandsProvider, _commandExecutor, _pipExtraArgumentsProvider, _logger, _operatingSystemProvider);
            }
            
            _logger.Info($"No installed tool was found for Python {resolveVersion}, trying the fallback...");
        }
        
        return null; // No Pip is installed
    }

    private Task<bool> IsInstalled(IPipServiceCommandsProvider commandsProvider)
    {
        // The request carries only the test command, and whether it succeeds decides the result.
        return _commandExecutor.IsCommandSuccessfullyExecuted(new CommandRequest(commandsProvider.BuildInstallationTestCommand()));
    }
}
