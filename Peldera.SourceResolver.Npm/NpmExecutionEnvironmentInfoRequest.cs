/*
 * Defines a MediatR request that carries one ExecutionEnvironment, and its npm handler. The
 * handler has no body of its own. It passes the npm command executor, the logger and the
 * environment collector to BaseExecutionEnvironmentInfoRequestHandler, which does all of the
 * handling.
 */
using System.Diagnostics.CodeAnalysis;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.PackageManagersDomain.ExecutionEnvironmentInfo;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.Npm.Services;
using MediatR;

namespace Peldera.SourceResolver.Npm;

[ExcludeFromCodeCoverage]
public sealed class NpmExecutionEnvironmentInfoRequest(ExecutionEnvironment executionEnvironment)
    : IRequest, IExecutionEnvironmentInfoRequest
{
    public ExecutionEnvironment ExecutionEnvironment { get; } = executionEnvironment;
}

/// <summary>
/// The generic argument ties this handler to NpmExecutionEnvironmentInfoRequest, so MediatR sends
/// npm requests here.
/// </summary>
[ExcludeFromCodeCoverage]
internal sealed class NpmExecutionEnvironmentInfoRequestHandler(
    IExtendedLogger logger,
    INpmCommandExecutor commandExecutor,
    IExecutionEnvironmentCollector executionEnvironmentCollector)
    : BaseExecutionEnvironmentInfoRequestHandler<NpmExecutionEnvironmentInfoRequest>(
        commandExecutor,
        logger,
        executionEnvironmentCollector);
