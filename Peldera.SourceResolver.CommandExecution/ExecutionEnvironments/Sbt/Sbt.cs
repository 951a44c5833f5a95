/*
 * Sbt environment using image cx-sbt-cli:e366804, requesting 570Mi memory and 1650m CPU under a
 * 1000Mi limit, with allocation left off.
 */
using System.Diagnostics.CodeAnalysis;

namespace Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.Sbt;

[ExcludeFromCodeCoverage]
public sealed class Sbt : ExecutionEnvironment
{
    internal Sbt() : base(nameof(Sbt), Infrastructure.DependencyType.Sbt, "cx-sbt-cli:e366804")
    {
    }
    protected override string MemoryRequest => "570Mi";
    protected override string MemoryLimit => "1000Mi";
    protected override string CpuRequest => "1650m";
}
