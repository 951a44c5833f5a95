/*
 * Pnpm resolve options with an optional sibling package.json path, routed to the resolver by name.
 */
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.Pnpm;

public sealed class PnpmResolveOptions(
    string? packageJsonPath = null)
    : ResolveOptions(DependencyType.Pnpm, nameof(PnpmDependencyResolver))
{
    public string? PackageJsonPath { get; } = packageJsonPath;
}
