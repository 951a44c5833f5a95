/*
 * Options tagged with the Gradle dependency type and the quick resolver's name; that resolver
 * accepts only this type.
 */
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.Gradle.QuickAnalysisGradle;

public sealed class GradleQuickResolveOptions : ResolveOptions
{
    public GradleQuickResolveOptions() : base(DependencyType.Gradle, "GradleQuickDependencyResolver", false)
    {
    }
}
