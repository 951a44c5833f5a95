/*
 * Defines a Poetry environment on the cx-poetry-python314-cli image, passing its name, dependency
 * type and image to the ExecutionEnvironment base and overriding resource sizing.
 */
using System.Diagnostics.CodeAnalysis;
using Peldera.SourceResolver.Infrastructure;

namespace Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.Poetry;

[ExcludeFromCodeCoverage]
public sealed class PoetryPython314 : ExecutionEnvironment
{
    /// <summary>
    /// Takes no parameter, so allocateEnvironment is always false for this environment.
    /// </summary>
    internal PoetryPython314()
        : base(
            executionEnvironment: nameof(PoetryPython314),
            dependencyType: DependencyType.Poetry,
            imageName: "cx-poetry-python314-cli:60bc684",
            allocateEnvironment: false)
    {
    }

    protected override string MemoryRequest => "15Mi";
    protected override string MemoryLimit => "3Gi";
    protected override string CpuRequest => "935m";
}
