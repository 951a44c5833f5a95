/*
 * A MediatR request that carries one execution environment to
 * PipExecutionEnvironmentInfoRequestHandler.
 */
using System.Diagnostics.CodeAnalysis;
using Peldera.SourceResolver.PackageManagersDomain.ExecutionEnvironmentInfo;
using MediatR;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;

namespace Peldera.SourceResolver.Pip;

[ExcludeFromCodeCoverage]
public sealed class PipExecutionEnvironmentInfoRequest : IRequest, IExecutionEnvironmentInfoRequest
{
    /// <summary>
    /// Set once in the constructor; the handler passes it to the executor factory.
    /// </summary>
    public ExecutionEnvironment ExecutionEnvironment { get; }

    public PipExecutionEnvironmentInfoRequest(ExecutionEnvironment executionEnvironment)
    {
        ExecutionEnvironment = executionEnvironment;
    }
}
