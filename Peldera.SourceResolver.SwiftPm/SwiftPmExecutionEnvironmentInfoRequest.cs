/*
 * Defines a MediatR request that names an execution environment, and a handler for it. The handler
 * takes all its behaviour from the shared base handler and supplies the SwiftPm command executor,
 * logger and environment collector.
 */
using System.Diagnostics.CodeAnalysis;
using Peldera.Logging.Abstractions.Interfaces;
using MediatR;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.PackageManagersDomain.ExecutionEnvironmentInfo;
using Peldera.SourceResolver.SwiftPm.DependencyResolution;

namespace Peldera.SourceResolver.SwiftPm;

[ExcludeFromCodeCoverage]
public sealed class SwiftPmExecutionEnvironmentInfoRequest : IRequest, IExecutionEnvironmentInfoRequest
{
    public ExecutionEnvironment ExecutionEnvironment { get; }

    public SwiftPmExecutionEnvironmentInfoRequest(ExecutionEnvironment executionEnvironment)
    {
        ExecutionEnvironment = executionEnvironment;
    }
}

[ExcludeFromCodeCoverage]
internal sealed class SwiftPmExecutionEnvironmentInfoRequestHandler : BaseExecutionEnvironmentInfoRequestHandler<SwiftPmExecutionEnvironmentInfoRequest>
{
    /// <summary>
    /// Only forwards its dependencies, reordered to match the base constructor.
    /// </summary>
    public SwiftPmExecutionEnvironmentInfoRequestHandler(IExtendedLogger logger, ISwiftPmCommandExecutor commandExecutor, IExecutionEnvironmentCollector executionEnvironmentCollector) : base(commandExecutor, logger, executionEnvironmentCollector)
    {
    }
}
