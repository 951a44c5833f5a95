/*
 * Defines the Ivy environment: image cx-ivy-cli:406201d, 15Mi memory request, 200Mi limit and 200m
 * CPU, with allocateEnvironment left false.
 */
using System.Diagnostics.CodeAnalysis;

namespace Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.Ivy;

[ExcludeFromCodeCoverage]
public sealed class Ivy : ExecutionEnvironment
{
    internal Ivy() : base(nameof(Ivy), Infrastructure.DependencyType.Ivy, "cx-ivy-cli:406201d")
    {
    }
    protected override string MemoryRequest => "15Mi";
    protected override string MemoryLimit => "200Mi";
    protected override string CpuRequest => "200m";
}
