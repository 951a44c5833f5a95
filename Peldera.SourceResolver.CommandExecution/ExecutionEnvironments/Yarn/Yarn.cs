/*
 * Yarn environment using image cx-yarn-cli:a8ce155, requesting 850Mi memory and 1130m CPU under a
 * 1700Mi limit; allocation stays off.
 */
using System.Diagnostics.CodeAnalysis;

namespace Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.Yarn;

[ExcludeFromCodeCoverage]
public sealed class Yarn : ExecutionEnvironment
{
    internal Yarn() : base(nameof(Yarn), Infrastructure.DependencyType.Yarn, "cx-yarn-cli:a8ce155")
    {
    }
    protected override string MemoryRequest => "850Mi";
    protected override string MemoryLimit => "1700Mi";
    protected override string CpuRequest => "1130m";
}
