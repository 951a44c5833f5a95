/*
 * Defines a Gradle environment on a JDK 25 container image, passing its name, dependency type and
 * image to the ExecutionEnvironment base and overriding its resource sizing.
 */
using System.Diagnostics.CodeAnalysis;
using Peldera.SourceResolver.Infrastructure;

namespace Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.Gradle;

[ExcludeFromCodeCoverage]
public sealed class GradleJdk25 : ExecutionEnvironment
{
    /// <summary>
    /// Only code in this assembly can construct it, and allocateEnvironment defaults to false.
    /// </summary>
    internal GradleJdk25(bool allocateEnvironment = false)
        : base(
            executionEnvironment: nameof(GradleJdk25),
            dependencyType: DependencyType.Gradle,
            imageName: "cx-gradle-jdk25-cli:5d72c4a",
            allocateEnvironment: allocateEnvironment)
    {
    }

    protected override string MemoryRequest => "1040Mi";
    protected override string MemoryLimit => "3Gi";
    protected override string CpuRequest => "3200m";
}
