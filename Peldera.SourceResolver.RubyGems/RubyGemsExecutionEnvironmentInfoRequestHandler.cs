/*
 * Handles RubyGemsExecutionEnvironmentInfoRequest through the shared base handler. It supplies the
 * RubyGems command executor for the base logic to use and adds no behaviour of its own.
 */
using System.Diagnostics.CodeAnalysis;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.PackageManagersDomain.ExecutionEnvironmentInfo;
using Peldera.SourceResolver.RubyGems.CommandExecution;

namespace Peldera.SourceResolver.RubyGems;

[ExcludeFromCodeCoverage]
internal sealed class RubyGemsExecutionEnvironmentInfoRequestHandler 
    : BaseExecutionEnvironmentInfoRequestHandler<RubyGemsExecutionEnvironmentInfoRequest>
{
    /// <summary>
    /// The base constructor takes the same services in a different order: executor, logger,
    /// collector.
    /// </summary>
    public RubyGemsExecutionEnvironmentInfoRequestHandler
        (IExtendedLogger logger, IRubyGemsCommandExecutorService commandExecutor,
        IExecutionEnvironmentCollector executionEnvironmentCollector)
        : base(commandExecutor, logger, executionEnvironmentCollector)
    { }
}
