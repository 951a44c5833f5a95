/*
 * Immutable value record holding a package manager, a Hash and a FixedPackagesVersions flag.
 */
namespace Peldera.SourceResolver.Infrastructure.DeltaScan;

public readonly record struct PackageManagerFileGroupResult(string PackageManager, string Hash, bool FixedPackagesVersions);
