/*
 * Handles Poetry environment info requests entirely through the shared base handler, giving it the
 * Poetry command executor, the logger and the environment collector. It adds no logic of its own,
 * so any change in behaviour goes in the base class or the executor.
 */
using System.Diagnostics.CodeAnalysis;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.PackageManagersDomain.ExecutionEnvironmentInfo;
using Peldera.SourceResolver.Poetry.Services;

namespace Peldera.SourceResolver.Poetry;

[ExcludeFromCodeCoverage]
internal sealed class PoetryExecutionEnvironmentInfoRequestHandler : BaseExecutionEnvironmentInfoRequestHandler<PoetryExecutionEnvironmentInfoRequest>
{
    public PoetryExecutionEnvironmentInfoRequestHandler(IExtendedLogger logger,
                                                        IPoetryCommandExecutorService commandExecutor,
                                                        IExecutionEnvironmentCollector executionEnvironmentCollector) : base(
        commandExecutor, logger, executionEnvironmentCollector)
    {
    }
}
