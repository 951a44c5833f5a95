/*
 * Maven environment using image cx-maven-cli:aaadb0d, requesting 165Mi memory and 650m CPU with a
 * 500Mi limit; the shared instance passes allocateEnvironment true.
 */
using System.Diagnostics.CodeAnalysis;

namespace Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.Maven;

[ExcludeFromCodeCoverage]
public sealed class Maven : ExecutionEnvironment
{
    internal Maven(bool allocateEnvironment = false): base(nameof(Maven), Infrastructure.DependencyType.Maven, "cx-maven-cli:aaadb0d", allocateEnvironment)
    {
    }
    protected override string MemoryRequest => "165Mi";
    protected override string MemoryLimit => "500Mi";
    protected override string CpuRequest => "650m";
}
