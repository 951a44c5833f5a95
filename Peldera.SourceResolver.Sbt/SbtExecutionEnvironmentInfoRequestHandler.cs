/*
 * Handles SbtExecutionEnvironmentInfoRequest by handing the sbt command executor, logger and
 * collector to the shared base handler.
 */
using System.Diagnostics.CodeAnalysis;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.PackageManagersDomain.ExecutionEnvironmentInfo;
using Peldera.SourceResolver.Sbt.Services;

namespace Peldera.SourceResolver.Sbt
{
    [ExcludeFromCodeCoverage]
    internal sealed class SbtExecutionEnvironmentInfoRequestHandler : BaseExecutionEnvironmentInfoRequestHandler<SbtExecutionEnvironmentInfoRequest>
    {
        /// <summary>
        /// The cast succeeds only when the injected executor also implements
        /// IExecutionEnvironmentInfoCommandExecutor, as SbtCommandExecutor does; otherwise
        /// construction throws InvalidCastException.
        /// </summary>
        public SbtExecutionEnvironmentInfoRequestHandler(IExtendedLogger logger, ISbtCommandExecutor commandExecutor, IExecutionEnvironmentCollector executionEnvironmentCollector) : base((IExecutionEnvironmentInfoCommandExecutor)commandExecutor, logger, executionEnvironmentCollector)
        {
        }
    }
}
