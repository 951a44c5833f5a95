/*
 * The Python 3.14 pip execution environment. It names the environment after its class, binds it to
 * the PipPython dependency type and a container image, and overrides the base resource request and
 * limit strings.
 */
using System.Diagnostics.CodeAnalysis;
using Peldera.SourceResolver.Infrastructure;

namespace Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.Python;

[ExcludeFromCodeCoverage]
public sealed class PipPython314 : ExecutionEnvironment
{
    internal PipPython314(bool allocateEnvironment = false)
        : base(
            executionEnvironment: nameof(PipPython314),
            dependencyType: DependencyType.PipPython,
            imageName: "cx-pip-python314-cli:f4ae202",
            allocateEnvironment: allocateEnvironment)
    {
    }

    protected override string MemoryRequest => "280Mi";
    protected override string MemoryLimit => "3Gi";
    protected override string CpuRequest => "1370m";
}
