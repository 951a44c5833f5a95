using System.Diagnostics.CodeAnalysis;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.PackageManagersDomain.ExecutionEnvironmentInfo;

namespace Peldera.SourceResolver.RubyGems;

[ExcludeFromCodeCoverage]
public sealed class RubyGemsExecutionEnvironmentInfoRequest : IExecutionEnvironmentInfoRequest
{
    public RubyGemsExecutionEnvironmentInfoRequest(ExecutionEnvironment executionEnvironment)
    {
        ExecutionEnvironment = executionEnvironment;
    }

    public ExecutionEnvironment ExecutionEnvironment { get; }
}
