using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;

namespace Peldera.SourceResolver.PackageManagersDomain.ExecutionEnvironmentInfo;

public interface IExecutionEnvironmentInfoRequest
{
    ExecutionEnvironment ExecutionEnvironment { get; }
}
