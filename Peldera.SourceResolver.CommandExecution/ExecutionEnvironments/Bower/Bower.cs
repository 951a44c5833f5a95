/*
 * Describes the Bower environment by name, dependency type and image tag string, with memory
 * request 34Mi, limit 66Mi and CPU request 194m.
 */
using System.Diagnostics.CodeAnalysis;
using Peldera.SourceResolver.Infrastructure;

namespace Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.Bower;

[ExcludeFromCodeCoverage]
public sealed class Bower : ExecutionEnvironment
{
    /// <summary>
    /// Internal, so only code in this assembly can create it.
    /// </summary>
    internal Bower()
        : base(nameof(Bower), DependencyType.Bower, "cx-bower-cli:5295836")
    {
    }

    protected override string MemoryRequest => "34Mi";
    protected override string MemoryLimit => "66Mi";
    protected override string CpuRequest => "194m";
}
