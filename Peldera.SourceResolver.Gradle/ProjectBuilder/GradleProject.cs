/*
 * Immutable result that pairs the modules chosen for scanning with those left out; Empty holds two
 * empty sequences.
 */
using Peldera.SourceResolver.Gradle.Models;

namespace Peldera.SourceResolver.Gradle.ProjectBuilder;

public sealed record GradleProject(IEnumerable<GradleModule> IncludedModules, IEnumerable<GradleModule> ExcludedModules)
{
    public static GradleProject Empty() => new GradleProject(Array.Empty<GradleModule>(), Array.Empty<GradleModule>());
}
