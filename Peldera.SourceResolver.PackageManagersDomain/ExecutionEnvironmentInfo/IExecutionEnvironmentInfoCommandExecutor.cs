/*
 * Asynchronously produces an ExecutionEnvironmentInfo for a single given execution environment on
 * each call.
 */
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;

namespace Peldera.SourceResolver.PackageManagersDomain.ExecutionEnvironmentInfo;

public interface IExecutionEnvironmentInfoCommandExecutor
{
    Task<ExecutionEnvironmentInfo> GetExecutionEnvironmentInfo(ExecutionEnvironment executionEnvironment);
}
