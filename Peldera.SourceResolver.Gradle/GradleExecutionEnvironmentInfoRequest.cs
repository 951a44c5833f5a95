/*
 * Carries the execution environment that an info request is about; the value is set once in the
 * constructor and exposed read-only, so an instance cannot be pointed at another environment.
 */
using System.Diagnostics.CodeAnalysis;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.PackageManagersDomain.ExecutionEnvironmentInfo;

namespace Peldera.SourceResolver.Gradle;
[ExcludeFromCodeCoverage]
public sealed class GradleExecutionEnvironmentInfoRequest : IExecutionEnvironmentInfoRequest
{
    public ExecutionEnvironment ExecutionEnvironment { get; }

    public GradleExecutionEnvironmentInfoRequest(ExecutionEnvironment executionEnvironment)
    {
        ExecutionEnvironment = executionEnvironment;
    }
}
