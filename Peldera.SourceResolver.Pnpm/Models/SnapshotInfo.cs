/*
 * Holds a snapshot's dependency and optional-dependency maps from package name to version
 * reference, each empty when absent.
 */
using System.Collections.Generic;
using YamlDotNet.Serialization;

namespace Peldera.SourceResolver.Pnpm.Models;
public class SnapshotInfo {
	[YamlMember(Alias = "dependencies")]
	public Dictionary<string, string> Dependencies { get; init; } = new();

	[YamlMember(Alias = "optionalDependencies")]
	public Dictionary<string, string> OptionalDependencies { get; init; } = new();

}
