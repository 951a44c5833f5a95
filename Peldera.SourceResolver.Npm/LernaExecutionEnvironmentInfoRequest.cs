/*
 * Holds one ExecutionEnvironment as a Lerna request for IExecutionEnvironmentInfoRequest, set once
 * in the constructor and exposed read-only.
 */
using System.Diagnostics.CodeAnalysis;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.PackageManagersDomain.ExecutionEnvironmentInfo;

namespace Peldera.SourceResolver.Npm;

[ExcludeFromCodeCoverage]
public sealed class
    LernaExecutionEnvironmentInfoRequest : IExecutionEnvironmentInfoRequest
{
    public LernaExecutionEnvironmentInfoRequest(ExecutionEnvironment executionEnvironment) =>
        ExecutionEnvironment = executionEnvironment;

    /// <summary>
    /// Get-only, so the environment cannot change after construction.
    /// </summary>
    public ExecutionEnvironment ExecutionEnvironment { get; }
}
