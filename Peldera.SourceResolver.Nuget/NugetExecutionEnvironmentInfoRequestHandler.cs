/*
 * Binds the shared execution-environment info handling to NuGet requests and the NuGet command
 * executor. All behaviour comes from the base class; the constructor only forwards its
 * dependencies, in the base's parameter order, which differs from its own.
 */
using System.Diagnostics.CodeAnalysis;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Nuget.Services;
using Peldera.SourceResolver.PackageManagersDomain.ExecutionEnvironmentInfo;

namespace Peldera.SourceResolver.Nuget;

[ExcludeFromCodeCoverage]
internal sealed class NugetExecutionEnvironmentInfoRequestHandler : BaseExecutionEnvironmentInfoRequestHandler<NugetExecutionEnvironmentInfoRequest>
{
    public NugetExecutionEnvironmentInfoRequestHandler(IExtendedLogger logger, INugetCommandExecutor commandExecutor, IExecutionEnvironmentCollector executionEnvironmentCollector) : base(commandExecutor, logger, executionEnvironmentCollector)
    {
    }
}
