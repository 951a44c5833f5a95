/*
 * Defines the Cpan execution environment: Cpan dependency type, image cx-cpan-cli:4d82aa7,
 * requesting 125Mi memory and 880m CPU with a 200Mi memory limit.
 */
using System.Diagnostics.CodeAnalysis;

namespace Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.Cpan;

[ExcludeFromCodeCoverage]
public sealed class Cpan : ExecutionEnvironment
{
    internal Cpan() : base(nameof(Cpan), Infrastructure.DependencyType.Cpan, "cx-cpan-cli:4d82aa7")
    {
    }
    protected override string MemoryRequest => "125Mi";
    protected override string MemoryLimit => "200Mi";
    protected override string CpuRequest => "880m";
}
