/*
 * Immutable request that holds a single execution environment, set once in the constructor. The
 * Bower info handler's generic base class is typed on this request.
 */
using System.Diagnostics.CodeAnalysis;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.PackageManagersDomain.ExecutionEnvironmentInfo;


namespace Peldera.SourceResolver.Bower
{
    [ExcludeFromCodeCoverage]
    public sealed class BowerExecutionEnvironmentInfoRequest : IExecutionEnvironmentInfoRequest
    {
        public ExecutionEnvironment ExecutionEnvironment { get; }

        public BowerExecutionEnvironmentInfoRequest(ExecutionEnvironment executionEnvironment)
        {
            ExecutionEnvironment = executionEnvironment;
        }
    }
}
