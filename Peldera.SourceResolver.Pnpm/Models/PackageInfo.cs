/*
 * Holds one entry of the lockfile's packages map: its dev flag, name, version and dependency maps
 * keyed by package name, each left empty when its key is absent.
 */
using System.Collections.Generic;
using YamlDotNet.Serialization;

namespace Peldera.SourceResolver.Pnpm.Models;
public class PackageInfo {
	[YamlMember(Alias = "dev")]
	public bool IsDev { get; init; }

	[YamlMember(Alias="version")]
	public string Version { get; init; }

	[YamlMember(Alias="name")]
	public string Name { get; init; }

	[YamlMember(Alias="dependencies")]
	public Dictionary<string, string> Dependencies { get; init; } = new();

	[YamlMember(Alias="devDependencies")]
	public Dictionary<string, string> DevDependencies { get; init; } = new();

	[YamlMember(Alias="optionalDependencies")]
	public Dictionary<string, string> OptionalDependencies { get; init; } = new();
}
