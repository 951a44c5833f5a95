/*
 * Gradle environment using image cx-gradle-jdk11-cli:d3d40f1, requesting 1040Mi memory and 3200m
 * CPU under a 2032Mi limit; its shared instance passes allocateEnvironment true.
 */
using System.Diagnostics.CodeAnalysis;

namespace Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.Gradle;

[ExcludeFromCodeCoverage]
public sealed class GradleJdk11 : ExecutionEnvironment
{
    internal GradleJdk11(bool allocateEnvironment = false): base(nameof(GradleJdk11), Infrastructure.DependencyType.Gradle, "cx-gradle-jdk11-cli:d3d40f1", allocateEnvironment)
    {
    }
    protected override string MemoryRequest => "1040Mi";
    protected override string MemoryLimit => "2032Mi";
    protected override string CpuRequest => "3200m";
}
