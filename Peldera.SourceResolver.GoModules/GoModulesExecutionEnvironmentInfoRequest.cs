/*
 * Pairs a request type carrying the execution environment to query with a handler that adds
 * nothing of its own. The handler only forwards the Go modules command executor, the logger and
 * the environment collector to BaseExecutionEnvironmentInfoRequestHandler, which does all the work
 * for requests of this type.
 */
using System.Diagnostics.CodeAnalysis;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.GoModules.CommandExecutor;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.PackageManagersDomain.ExecutionEnvironmentInfo;

namespace Peldera.SourceResolver.GoModules;

[ExcludeFromCodeCoverage]
public sealed class GoModulesExecutionEnvironmentInfoRequest : IExecutionEnvironmentInfoRequest
{
    public ExecutionEnvironment ExecutionEnvironment { get; }

    public GoModulesExecutionEnvironmentInfoRequest(ExecutionEnvironment executionEnvironment)
    {
        ExecutionEnvironment = executionEnvironment;
    }
}

[ExcludeFromCodeCoverage]
internal sealed class GoModulesExecutionEnvironmentInfoRequestHandler : BaseExecutionEnvironmentInfoRequestHandler<GoModulesExecutionEnvironmentInfoRequest>
{
    public GoModulesExecutionEnvironmentInfoRequestHandler(IExtendedLogger logger, IGoModulesCommandExecutor commandExecutor, IExecutionEnvironmentCollector executionEnvironmentCollector) : base (commandExecutor, logger, executionEnvironmentCollector)
    {
    }
}
