/*
 * Pairs a hash set of file metadata with a flag for fixed package versions; the set reference is
 * fixed, its contents are not.
 */
using System.Collections.Generic;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;

namespace Peldera.SourceResolver.PackageManagersDomain.Models;

public sealed class PackageManagerFileGroup(
	HashSet<FileMetadata> files,
	bool fixedPackagesVersions)
{
	public HashSet<FileMetadata> Files { get; } = files;
	public bool FixedPackagesVersions { get; } = fixedPackagesVersions;
}
