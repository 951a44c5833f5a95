/*
 * Serves as the base for MediatR handlers that look up the package-manager, tool and language
 * versions of the execution environment named in a request, then both log them and report them as
 * metrics. Handle just awaits GetExecutionEnvironmentInfo, so a subclass overriding Handle can
 * still reuse that step. The three collaborators are protected settable properties filled by the
 * main constructor and read on every request. Each request runs in a fixed order: one executor
 * call, then logging, then metrics collection.
 */
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.PackageManagersDomain.Extensions;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using MediatR;
using System.Diagnostics.CodeAnalysis;
using System.Threading;

namespace Peldera.SourceResolver.PackageManagersDomain.ExecutionEnvironmentInfo;

[ExcludeFromCodeCoverage]
public abstract class BaseExecutionEnvironmentInfoRequestHandler<T> : IRequestHandler<T> where T : IRequest, IExecutionEnvironmentInfoRequest {
    protected IExecutionEnvironmentInfoCommandExecutor CommandExecutor { get; set; }
    protected IExtendedLogger Logger { get; set; }
    protected IExecutionEnvironmentCollector ExecutionEnvironmentCollector { get; set; }

    protected BaseExecutionEnvironmentInfoRequestHandler(IExecutionEnvironmentInfoCommandExecutor commandExecutor, IExtendedLogger logger, IExecutionEnvironmentCollector executionEnvironmentCollector) {
        CommandExecutor = commandExecutor;
        Logger = logger;
        ExecutionEnvironmentCollector = executionEnvironmentCollector;
    }

    /// <summary>
    /// Leaves CommandExecutor, Logger and ExecutionEnvironmentCollector null, so a subclass using
    /// this constructor must assign all three before any request is handled.
    /// </summary>
    protected BaseExecutionEnvironmentInfoRequestHandler() {
    }

    public virtual async Task Handle(T request, CancellationToken cancellationToken) {
        await GetExecutionEnvironmentInfo(request);
    }

    /// <summary>
    /// Nothing is logged or collected until the executor call completes. If that call throws,
    /// neither the log line nor the metrics are produced.
    /// </summary>
    protected async Task GetExecutionEnvironmentInfo(T request) {
        var executionEnvironmentInfo = await CommandExecutor.GetExecutionEnvironmentInfo(request.ExecutionEnvironment);
        LogExecutionEnvironmentInfo(request.ExecutionEnvironment, executionEnvironmentInfo);
        CollectExecutionEnvironmentMetrics(executionEnvironmentInfo);
    }

    /// <summary>
    /// Passes the same nine fields, in the same order, as the metrics call below.
    /// LoggerExtensions.ExecutionEnvironmentInfo decides which of them produce log lines.
    /// </summary>
    private void LogExecutionEnvironmentInfo(ExecutionEnvironment executionEnvironment, ExecutionEnvironmentInfo executionEnvironmentInfo) {
        Logger.ExecutionEnvironmentInfo(
            executionEnvironment,
            executionEnvironmentInfo.PackageManager,
            executionEnvironmentInfo.PackageManagerVersion,
            executionEnvironmentInfo.AdditionalTool,
            executionEnvironmentInfo.AdditionalToolVersion,
            executionEnvironmentInfo.Language,
            executionEnvironmentInfo.LanguageVersion,
            executionEnvironmentInfo.LanguageVersionDefault,
            executionEnvironmentInfo.LanguageVersionConfiguration,
            executionEnvironmentInfo.LanguageVersionNumber);
    }

    private void CollectExecutionEnvironmentMetrics(ExecutionEnvironmentInfo executionEnvironmentInfo) {
        ExecutionEnvironmentCollector.CollectExecutionEnvironmentMetrics(
                    executionEnvironmentInfo.PackageManager,
                    executionEnvironmentInfo.PackageManagerVersion,
                    executionEnvironmentInfo.AdditionalTool,
                    executionEnvironmentInfo.AdditionalToolVersion,
                    executionEnvironmentInfo.Language,
                    executionEnvironmentInfo.LanguageVersion,
                    executionEnvironmentInfo.LanguageVersionDefault,
                    executionEnvironmentInfo.LanguageVersionConfiguration,
                    executionEnvironmentInfo.LanguageVersionNumber);
    }
}
