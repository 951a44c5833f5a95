/*
 * Gradle environment using image cx-gradle-jdk21-cli:d3d40f1 with 1040Mi memory, 2032Mi limit and
 * 3200m CPU; it accepts allocateEnvironment, but the shared instance omits it, leaving false.
 */
using System.Diagnostics.CodeAnalysis;

namespace Peldera.SourceResolver.CommandExecution.ExecutionEnvironments.Gradle;

[ExcludeFromCodeCoverage]
public sealed class GradleJdk21 : ExecutionEnvironment
{
    internal GradleJdk21(bool allocateEnvironment = false): base(nameof(GradleJdk21), Infrastructure.DependencyType.Gradle, "cx-gradle-jdk21-cli:d3d40f1", allocateEnvironment)
    {
    }
    protected override string MemoryRequest => "1040Mi";
    protected override string MemoryLimit => "2032Mi";
    protected override string CpuRequest => "3200m";
}
