/*
 * Marker options for lockfile resolution: the quick resolver processes a file only when its
 * options are of this type.
 */
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.Gradle.QuickResolution;

public sealed class GradleQuickResolveOptions()
    : ResolveOptions(DependencyType.Dependencies, "GradleQuickDependencyResolver", false);
