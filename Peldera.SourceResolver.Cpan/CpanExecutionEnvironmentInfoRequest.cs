/*
 * Defines the request that asks for version information about an execution environment, together
 * with its handler for Cpan. The handler adds no logic of its own. It only passes the Cpan command
 * executor, logger and environment collector to the shared base handler, so any Cpan-specific
 * behaviour, such as reading the Carton version, comes from the executor it receives.
 */
using System.Diagnostics.CodeAnalysis;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Cpan.Services;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.PackageManagersDomain.ExecutionEnvironmentInfo;
using MediatR;

namespace Peldera.SourceResolver.Cpan;

[ExcludeFromCodeCoverage]
public sealed class CpanExecutionEnvironmentInfoRequest : IExecutionEnvironmentInfoRequest
{
    public ExecutionEnvironment ExecutionEnvironment { get; }

    public CpanExecutionEnvironmentInfoRequest(ExecutionEnvironment executionEnvironment)
    {
        ExecutionEnvironment = executionEnvironment;
    }
}

[ExcludeFromCodeCoverage]
internal sealed class CpanExecutionEnvironmentInfoRequestHandler :
    BaseExecutionEnvironmentInfoRequestHandler<CpanExecutionEnvironmentInfoRequest>
{
    public CpanExecutionEnvironmentInfoRequestHandler(
        IExtendedLogger logger,
        ICpanCommandExecutor commandExecutor,
        IExecutionEnvironmentCollector executionEnvironmentCollector)
        : base(commandExecutor, logger, executionEnvironmentCollector)
    {
    }
}
