/*
 * Npm6 environment under the Npm dependency type with image cx-npm-cli:7939b56, 420Mi memory
 * request, 840Mi limit and 600m CPU; the shared instance leaves allocateEnvironment false.
 */
using System.Diagnostics.CodeAnalysis;

namespace Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.Npm;

[ExcludeFromCodeCoverage]
public sealed class Npm6 : ExecutionEnvironment
{
    internal Npm6(bool allocateEnvironment = false) : base(nameof(Npm6), Infrastructure.DependencyType.Npm, "cx-npm-cli:7939b56", allocateEnvironment)
    {
    }
    protected override string MemoryRequest => "420Mi";
    protected override string MemoryLimit => "840Mi";
    protected override string CpuRequest => "600m";
}
