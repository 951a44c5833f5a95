/*
 * Poetry environment using image cx-poetry-python311-cli:5163b82, requesting 15Mi memory and 935m
 * CPU with a 200Mi limit; without an allocateEnvironment argument the flag is false.
 */
using System.Diagnostics.CodeAnalysis;

namespace Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.Poetry;

[ExcludeFromCodeCoverage]
public sealed class PoetryPython311: ExecutionEnvironment
{
    internal PoetryPython311() : base(nameof(PoetryPython311), Infrastructure.DependencyType.Poetry, "cx-poetry-python311-cli:5163b82")
    {
    }
    protected override string MemoryRequest => "15Mi";
    protected override string MemoryLimit => "200Mi";
    protected override string CpuRequest => "935m";
}
