/*
 * Carries the Poetry execution environment whose details are to be looked up; the request only
 * stores the value given to its constructor.
 */
using System.Diagnostics.CodeAnalysis;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.PackageManagersDomain.ExecutionEnvironmentInfo;

namespace Peldera.SourceResolver.Poetry;

[ExcludeFromCodeCoverage]
public sealed class PoetryExecutionEnvironmentInfoRequest : IExecutionEnvironmentInfoRequest
{
    public ExecutionEnvironment ExecutionEnvironment { get; }
    public PoetryExecutionEnvironmentInfoRequest(ExecutionEnvironment executionEnvironment)
    {
        ExecutionEnvironment = executionEnvironment;
    }
}
