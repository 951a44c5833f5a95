/*
 * Gradle environment using image cx-gradle-jdk8-cli:d3d40f1 with 1040Mi memory request, 2032Mi
 * limit and 3200m CPU; it takes no allocateEnvironment argument, so the flag stays false.
 */
using System.Diagnostics.CodeAnalysis;

namespace Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.Gradle;

[ExcludeFromCodeCoverage]
public sealed class GradleJdk8 : ExecutionEnvironment
{
    internal GradleJdk8(): base(nameof(GradleJdk8), Infrastructure.DependencyType.Gradle, "cx-gradle-jdk8-cli:d3d40f1")
    {
    }
    protected override string MemoryRequest => "1040Mi";
    protected override string MemoryLimit => "2032Mi";
    protected override string CpuRequest => "3200m";
}
