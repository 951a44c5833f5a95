/*
 * Handles pip environment-info requests by building a pip command executor for the requested
 * environment and then running the shared info-gathering logic of the base handler. The
 * constructor fills the inherited Logger and ExecutionEnvironmentCollector properties.
 */
using System.Diagnostics.CodeAnalysis;
using Peldera.SourceResolver.PackageManagersDomain.ExecutionEnvironmentInfo;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Pip.CommandExecution;

namespace Peldera.SourceResolver.Pip;

[ExcludeFromCodeCoverage]
internal sealed class
    PipExecutionEnvironmentInfoRequestHandler : BaseExecutionEnvironmentInfoRequestHandler<
    PipExecutionEnvironmentInfoRequest>
{
    private readonly IPipCommandExecutorFactory _pipCommandExecutorFactory;

    public PipExecutionEnvironmentInfoRequestHandler(IPipCommandExecutorFactory pipCommandExecutorFactory, IExtendedLogger logger,
        IExecutionEnvironmentCollector executionEnvironmentCollector)
    {
        _pipCommandExecutorFactory = pipCommandExecutorFactory;
        Logger = logger;
        ExecutionEnvironmentCollector = executionEnvironmentCollector;
    }

    /// <summary>
    /// A new executor is created for each request and assigned to the inherited CommandExecutor
    /// property before GetExecutionEnvironmentInfo is awaited. The cancellation token is not passed
    /// to either call.
    /// </summary>
    public override async Task Handle(PipExecutionEnvironmentInfoRequest request, CancellationToken cancellationToken)
    {
        var pipCommandExecutor = await _pipCommandExecutorFactory.Create(request.ExecutionEnvironment);
        CommandExecutor = pipCommandExecutor;
        await GetExecutionEnvironmentInfo(request);
    }
}
