/*
 * Defines the GoModules environment: image cx-gomodules-cli:64249a9, 200Mi memory request, 3072Mi
 * limit and 500m CPU; the shared instance passes allocateEnvironment true.
 */
using System.Diagnostics.CodeAnalysis;

namespace Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.GoModules;

[ExcludeFromCodeCoverage]
public sealed class GoModules : ExecutionEnvironment
{
    internal GoModules(bool allocateEnvironment = false): base(nameof(GoModules), Infrastructure.DependencyType.GoModules, "cx-gomodules-cli:64249a9", allocateEnvironment)
    {
    }
    protected override string MemoryRequest => "200Mi";
    protected override string MemoryLimit => "3072Mi";
    protected override string CpuRequest => "500m";
}
