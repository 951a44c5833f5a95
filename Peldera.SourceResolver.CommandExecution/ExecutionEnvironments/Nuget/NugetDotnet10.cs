/*
 * Defines a NuGet environment on a .NET 10 container image, giving the ExecutionEnvironment base
 * its name, dependency type and image and overriding its resource sizing.
 */
using System.Diagnostics.CodeAnalysis;
using Peldera.SourceResolver.Infrastructure;

namespace Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.Nuget;

[ExcludeFromCodeCoverage]
public sealed class NugetDotnet10 : ExecutionEnvironment
{
    internal NugetDotnet10(bool allocateEnvironment = false)
        : base(
            executionEnvironment: nameof(NugetDotnet10),
            dependencyType: DependencyType.Nuget,
            imageName: "cx-nuget-net10-cli:22c8b37",
            allocateEnvironment: allocateEnvironment)
    {
    }

    protected override string MemoryRequest => "1Gi";
    /// <summary>
    /// The 4Gi limit is four times the 1Gi memory request.
    /// </summary>
    protected override string MemoryLimit => "4Gi";
    protected override string CpuRequest => "570m";
}
