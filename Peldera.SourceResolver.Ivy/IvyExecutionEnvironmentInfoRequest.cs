/*
 * Request naming the execution environment whose information is wanted; it holds only the value
 * given to its constructor.
 */
using System.Diagnostics.CodeAnalysis;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.PackageManagersDomain.ExecutionEnvironmentInfo;

namespace Peldera.SourceResolver.Ivy
{
    [ExcludeFromCodeCoverage]
    public sealed class IvyExecutionEnvironmentInfoRequest : IExecutionEnvironmentInfoRequest
    {
        public ExecutionEnvironment ExecutionEnvironment { get; }
        public IvyExecutionEnvironmentInfoRequest(ExecutionEnvironment executionEnvironment)
        {
            ExecutionEnvironment = executionEnvironment;
        }
    }
}
