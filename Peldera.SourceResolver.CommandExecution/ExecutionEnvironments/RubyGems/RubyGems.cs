/*
 * RubyGems environment using image cx-ruby-cli:487d973, with a 15Mi memory request, 200Mi limit
 * and 20m CPU request; allocateEnvironment stays false.
 */
using System.Diagnostics.CodeAnalysis;

namespace Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.RubyGems;

[ExcludeFromCodeCoverage]
public sealed class RubyGems : ExecutionEnvironment
{
    internal RubyGems() : base(nameof(RubyGems), Infrastructure.DependencyType.RubyGems, "cx-ruby-cli:487d973")
    {
    }
    protected override string MemoryRequest => "15Mi";
    protected override string MemoryLimit => "200Mi";
    protected override string CpuRequest => "20m";
}
