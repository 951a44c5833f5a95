/*
 * MediatR request that carries one execution environment; because it is a plain IRequest, its
 * handler returns no value.
 */
using MediatR;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;

namespace Peldera.SourceResolver.PackageManagersDomain.ExecutionEnvironmentInfo;

public interface IExecutionEnvironmentInfoRequest : IRequest
{
    ExecutionEnvironment ExecutionEnvironment { get; }
}
