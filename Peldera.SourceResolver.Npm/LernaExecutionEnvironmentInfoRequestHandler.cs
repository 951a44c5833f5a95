/*
 * Ties the base environment-info handler to LernaExecutionEnvironmentInfoRequest through its
 * generic argument and adds no behaviour, so all handling stays in
 * BaseExecutionEnvironmentInfoRequestHandler.
 */
using System.Diagnostics.CodeAnalysis;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Npm.Services;
using Peldera.SourceResolver.PackageManagersDomain.ExecutionEnvironmentInfo;

namespace Peldera.SourceResolver.Npm;

[ExcludeFromCodeCoverage]
internal sealed class LernaExecutionEnvironmentInfoRequestHandler :
    BaseExecutionEnvironmentInfoRequestHandler<LernaExecutionEnvironmentInfoRequest>
{
    /// <summary>
    /// Passes each dependency on unchanged, but the base constructor takes the executor before the
    /// logger, so the arguments are reordered here.
    /// </summary>
    public LernaExecutionEnvironmentInfoRequestHandler(IExtendedLogger logger, INpmCommandExecutor commandExecutor,
        IExecutionEnvironmentCollector executionEnvironmentCollector) : base(commandExecutor, logger,
        executionEnvironmentCollector)
    {
    }
}
