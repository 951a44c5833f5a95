/*
 * Handles Maven execution environment info requests entirely through the generic base handler,
 * supplying it the Maven command executor, logger and environment collector.
 */
using System.Diagnostics.CodeAnalysis;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Maven.CommandExecutor;
using Peldera.SourceResolver.PackageManagersDomain.ExecutionEnvironmentInfo;

namespace Peldera.SourceResolver.Maven;

[ExcludeFromCodeCoverage]
internal sealed class MavenExecutionEnvironmentInfoRequestHandler :
    BaseExecutionEnvironmentInfoRequestHandler<MavenExecutionEnvironmentInfoRequest>
{
    public MavenExecutionEnvironmentInfoRequestHandler(
        IExtendedLogger logger,
        IMavenCommandExecutor commandExecutor,
        IExecutionEnvironmentCollector executionEnvironmentCollector)
        : base(commandExecutor, logger, executionEnvironmentCollector)
    {
    }
}
