/*
 * Handles Ivy execution-environment info requests by passing the Ivy command executor, logger and
 * environment collector to the shared base handler; the class body is empty, so all of its
 * behavior comes from that base.
 */
using System.Diagnostics.CodeAnalysis;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Ivy.CommandExecutor;
using Peldera.SourceResolver.PackageManagersDomain.ExecutionEnvironmentInfo;

namespace Peldera.SourceResolver.Ivy
{
    [ExcludeFromCodeCoverage]
    internal sealed class IvyExecutionEnvironmentInfoRequestHandler : BaseExecutionEnvironmentInfoRequestHandler<IvyExecutionEnvironmentInfoRequest>
    {
        public IvyExecutionEnvironmentInfoRequestHandler(IExtendedLogger logger,
            IIvyCommandExecutor commandExecutor,
            IExecutionEnvironmentCollector executionEnvironmentCollector)
            : base(commandExecutor, logger, executionEnvironmentCollector)
        {
        }
    }
}
