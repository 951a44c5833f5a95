/*
 * Describes the CocoaPods environment with its image tag string and resource strings; unlike Bower
 * and Composer, it forwards an allocateEnvironment flag, false by default.
 */
using System.Diagnostics.CodeAnalysis;
using Peldera.SourceResolver.Infrastructure;

namespace Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.CocoaPods;

[ExcludeFromCodeCoverage]
public sealed class CocoaPods : ExecutionEnvironment
{
    internal CocoaPods(bool allocateEnvironment = false)
        : base(nameof(CocoaPods), DependencyType.CocoaPods, "cx-cocoapods-cli:fc315a3", allocateEnvironment)
    {
    }

    protected override string MemoryRequest => "15Mi";
    protected override string MemoryLimit => "30Mi";
    protected override string CpuRequest => "20m";
}
