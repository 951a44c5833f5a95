/*
 * Gradle handler for execution-environment info requests. It adds no behaviour of its own:
 * everything comes from the base handler, which receives the Gradle command executor, the logger
 * and the environment collector, in a different order from this constructor's parameters.
 */
using System.Diagnostics.CodeAnalysis;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Gradle.Services;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.PackageManagersDomain.ExecutionEnvironmentInfo;

namespace Peldera.SourceResolver.Gradle;

[ExcludeFromCodeCoverage]
internal sealed class GradleExecutionEnvironmentInfoRequestHandler : BaseExecutionEnvironmentInfoRequestHandler<GradleExecutionEnvironmentInfoRequest>
{
    public GradleExecutionEnvironmentInfoRequestHandler(IExtendedLogger logger, IGradleCommandExecutor commandExecutor,
        IExecutionEnvironmentCollector executionEnvironmentCollector)
        : base(commandExecutor, logger, executionEnvironmentCollector)
    {
    }
}
