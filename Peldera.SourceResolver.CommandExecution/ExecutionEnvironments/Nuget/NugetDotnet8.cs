/*
 * Nuget environment using image cx-nuget-net8-cli:c8ebfa5, requesting 610Mi memory and 570m CPU
 * within a 1520Mi limit; the shared instance passes allocateEnvironment true.
 */
using System.Diagnostics.CodeAnalysis;

namespace Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.Nuget;

[ExcludeFromCodeCoverage]
public sealed class NugetDotnet8: ExecutionEnvironment
{
    internal NugetDotnet8(bool allocateEnvironment = false) :
        base(nameof(NugetDotnet8), Infrastructure.DependencyType.Nuget, "cx-nuget-net8-cli:c8ebfa5", allocateEnvironment)
    {
    }
    protected override string MemoryRequest => "610Mi";
    protected override string MemoryLimit => "1520Mi";
    protected override string CpuRequest => "570m";
}
