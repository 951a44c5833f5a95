/*
 * PipPython environment using image cx-pip-python312-cli:fb1e8be, requesting 280Mi memory and
 * 1370m CPU under a 560Mi limit; allocateEnvironment is accepted but the shared instance leaves it
 * false.
 */
using System.Diagnostics.CodeAnalysis;

namespace Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.Python;

[ExcludeFromCodeCoverage]
public sealed class PipPython312 : ExecutionEnvironment
{
    internal PipPython312(bool allocateEnvironment = false) : base(nameof(PipPython312), Infrastructure.DependencyType.PipPython, "cx-pip-python312-cli:fb1e8be", allocateEnvironment)
    {
    }
    protected override string MemoryRequest => "280Mi";
    protected override string MemoryLimit => "560Mi";
    protected override string CpuRequest => "1370m";
}
