/*
 * Describes the Composer environment; its memory limit of 200Mi is about five times its 39Mi
 * request, with a 170m CPU request.
 */
using System.Diagnostics.CodeAnalysis;
using Peldera.SourceResolver.Infrastructure;

namespace Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.Composer;

[ExcludeFromCodeCoverage]
public sealed class Composer : ExecutionEnvironment
{
    internal Composer()
        : base(nameof(Composer), DependencyType.Composer, "cx-composer-cli:2fab15c")
    {
    }

    protected override string MemoryRequest => "39Mi";
    protected override string MemoryLimit => "200Mi";
    protected override string CpuRequest => "170m";
}
