/*
 * Root model of a pnpm lockfile read from YAML. LockfileVersion stays a string, though the parsing
 * interfaces take the version as a float. Packages and snapshots are keyed by lockfile package
 * keys, and the untyped dependency maps accept any value shape.
 */
using System.Collections.Generic;
using YamlDotNet.Serialization;

namespace Peldera.SourceResolver.Pnpm.Models;
public sealed class PnpmLockFile {
	[YamlMember(Alias="lockfileVersion")]
	public string LockfileVersion { get; init; }

	[YamlMember(Alias="packages")]
	public Dictionary<string, PackageInfo> Packages { get; init; } = new();

	[YamlMember(Alias="specifiers")]
	public Dictionary<string, string> Specifiers { get; init; } = new();

	[YamlMember(Alias="dependencies")]
	public Dictionary<string, object> Dependencies { get; init; } = new();

	[YamlMember(Alias="devDependencies")]
	public Dictionary<string, object> DevDependencies { get; init; } = new();

	[YamlMember(Alias="importers")]
	public Dictionary<string, Importer> Importers { get; init; } = new();

	[YamlMember(Alias="snapshots")]
	public Dictionary<string, SnapshotInfo> Snapshots { get; init; } = new();
}
