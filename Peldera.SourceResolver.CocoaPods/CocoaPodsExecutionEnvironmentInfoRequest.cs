/*
 * Defines a request, carried through MediatR, that asks for information about the CocoaPods
 * execution environment. Its handler adds no logic of its own: it passes the CocoaPods command
 * executor, the logger and the environment collector to the shared base handler, which does the
 * work.
 */
using System.Diagnostics.CodeAnalysis;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CocoaPods.CommandExecutor;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.PackageManagersDomain.ExecutionEnvironmentInfo;
using MediatR;

namespace Peldera.SourceResolver.CocoaPods;

[ExcludeFromCodeCoverage]
public sealed class CocoaPodsExecutionEnvironmentInfoRequest : IRequest, IExecutionEnvironmentInfoRequest
{
    public CocoaPodsExecutionEnvironmentInfoRequest(ExecutionEnvironment executionEnvironment)
    {
        ExecutionEnvironment = executionEnvironment;
    }

    public ExecutionEnvironment ExecutionEnvironment { get; }
}

[ExcludeFromCodeCoverage]
internal sealed class CocoaPodsExecutionEnvironmentInfoRequestHandler
    : BaseExecutionEnvironmentInfoRequestHandler<CocoaPodsExecutionEnvironmentInfoRequest>
{
    public CocoaPodsExecutionEnvironmentInfoRequestHandler(IExtendedLogger logger,
        ICocoaPodsCommandExecutor commandExecutor,
        IExecutionEnvironmentCollector executionEnvironmentCollector) : 
        base(commandExecutor, logger, executionEnvironmentCollector)
    {
    }
}
