/*
 * SwiftPm environment using image cx-swiftpm-cli:84726e5 and the same figures as Cpan: a 125Mi
 * memory request, a 200Mi limit and an 880m CPU request.
 */
using System.Diagnostics.CodeAnalysis;

namespace Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.SwiftPm;

[ExcludeFromCodeCoverage]
public sealed class SwiftPm : ExecutionEnvironment
{
    internal SwiftPm() : base(nameof(SwiftPm), Infrastructure.DependencyType.SwiftPm, "cx-swiftpm-cli:84726e5")
    {
    }
    protected override string MemoryRequest => "125Mi";
    protected override string MemoryLimit => "200Mi";
    protected override string CpuRequest => "880m";
}
