/*
 * Request object that carries the execution environment whose sbt and Scala version info should be
 * gathered.
 */
using System.Diagnostics.CodeAnalysis;
using MediatR;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.PackageManagersDomain.ExecutionEnvironmentInfo;

namespace Peldera.SourceResolver.Sbt
{
    [ExcludeFromCodeCoverage]
    public sealed class SbtExecutionEnvironmentInfoRequest : IRequest, IExecutionEnvironmentInfoRequest
    {
        public ExecutionEnvironment ExecutionEnvironment { get; }

        public SbtExecutionEnvironmentInfoRequest(ExecutionEnvironment executionEnvironment)
        {
            ExecutionEnvironment = executionEnvironment;
        }
    }
}
