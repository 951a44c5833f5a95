/*
 * PipPython environment using image cx-pip-python27-cli:fb1e8be, requesting 280Mi memory and 1370m
 * CPU under a 560Mi limit; without an allocateEnvironment argument the flag is false.
 */
using System.Diagnostics.CodeAnalysis;

namespace Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.Python;

[ExcludeFromCodeCoverage]
public sealed class PipPython27 : ExecutionEnvironment
{
    internal PipPython27() : base(nameof(PipPython27), Infrastructure.DependencyType.PipPython, "cx-pip-python27-cli:fb1e8be")
    {
    }
    protected override string MemoryRequest => "280Mi";
    protected override string MemoryLimit => "560Mi";
    protected override string CpuRequest => "1370m";
}
