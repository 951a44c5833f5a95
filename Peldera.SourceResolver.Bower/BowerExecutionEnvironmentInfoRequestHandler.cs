/*
 * Bower handler for execution environment info requests that adds no behaviour of its own. It
 * passes the Bower command executor, logger and environment collector to the generic base handler,
 * which is parameterised on BowerExecutionEnvironmentInfoRequest; note that the base takes the
 * executor first.
 */
#region

using System.Diagnostics.CodeAnalysis;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Bower.CommandExecution;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.PackageManagersDomain.ExecutionEnvironmentInfo;

#endregion

namespace Peldera.SourceResolver.Bower
{
	[ExcludeFromCodeCoverage]
	internal sealed class BowerExecutionEnvironmentInfoRequestHandler
		: BaseExecutionEnvironmentInfoRequestHandler<BowerExecutionEnvironmentInfoRequest>
	{
		public BowerExecutionEnvironmentInfoRequestHandler(IExtendedLogger logger,
			IBowerCommandExecutor commandExecutor, IExecutionEnvironmentCollector executionEnvironmentCollector)
			: base(commandExecutor, logger, executionEnvironmentCollector)
		{
		}
	}
}
