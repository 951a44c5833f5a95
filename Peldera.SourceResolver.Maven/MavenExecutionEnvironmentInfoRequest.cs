/*
 * Immutable request carrying only the execution environment whose information should be gathered;
 * the value is fixed in the constructor and exposed read-only.
 */
using System.Diagnostics.CodeAnalysis;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.PackageManagersDomain.ExecutionEnvironmentInfo;

namespace Peldera.SourceResolver.Maven;

[ExcludeFromCodeCoverage]
public sealed class MavenExecutionEnvironmentInfoRequest : IExecutionEnvironmentInfoRequest
{
    public MavenExecutionEnvironmentInfoRequest(ExecutionEnvironment executionEnvironment)
    {
        ExecutionEnvironment = executionEnvironment;
    }

    public ExecutionEnvironment ExecutionEnvironment { get; }
}
