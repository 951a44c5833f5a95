/*
 * Defines a MediatR request that carries one ExecutionEnvironment and the Yarn handler that
 * answers it. The handler has no logic of its own: it passes the Yarn command executor, logger and
 * environment collector to BaseExecutionEnvironmentInfoRequestHandler, which does the work.
 */
using System.Diagnostics.CodeAnalysis;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.PackageManagersDomain.ExecutionEnvironmentInfo;
using Peldera.SourceResolver.Yarn.Services;
using MediatR;

namespace Peldera.SourceResolver.Yarn;

[ExcludeFromCodeCoverage]
public sealed class YarnExecutionEnvironmentInfoRequest : IRequest, IExecutionEnvironmentInfoRequest
{
    /// <summary>
    /// Has no setter, so it is fixed by the constructor.
    /// </summary>
    public ExecutionEnvironment ExecutionEnvironment { get; }

    public YarnExecutionEnvironmentInfoRequest(ExecutionEnvironment executionEnvironment)
    {
        ExecutionEnvironment = executionEnvironment;
    }
}

[ExcludeFromCodeCoverage]
internal sealed class YarnExecutionEnvironmentInfoRequestHandler : BaseExecutionEnvironmentInfoRequestHandler<YarnExecutionEnvironmentInfoRequest>
{
    public YarnExecutionEnvironmentInfoRequestHandler(IExtendedLogger logger, IYarnCommandExecutor commandExecutor, IExecutionEnvironmentCollector executionEnvironmentCollector)
        : base(commandExecutor, logger, executionEnvironmentCollector)
    {
    }
}
