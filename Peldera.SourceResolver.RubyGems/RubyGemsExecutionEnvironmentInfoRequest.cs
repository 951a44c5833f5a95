/*
 * A MediatR request that only carries the execution environment given at construction.
 * RubyGemsExecutionEnvironmentInfoRequestHandler handles it.
 */
using System.Diagnostics.CodeAnalysis;
using MediatR;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.PackageManagersDomain.ExecutionEnvironmentInfo;

namespace Peldera.SourceResolver.RubyGems;

[ExcludeFromCodeCoverage]
public sealed class RubyGemsExecutionEnvironmentInfoRequest : IRequest, IExecutionEnvironmentInfoRequest
{
    public RubyGemsExecutionEnvironmentInfoRequest(ExecutionEnvironment executionEnvironment)
    {
        ExecutionEnvironment = executionEnvironment;
    }

    /// <summary>
    /// It is set once in the constructor and is read-only afterwards.
    /// </summary>
    public ExecutionEnvironment ExecutionEnvironment { get; }
}
