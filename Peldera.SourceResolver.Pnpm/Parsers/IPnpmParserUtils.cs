/*
 * Helpers shared by pnpm parsers: build a dependency record, split a lockfile key into name and
 * version, and strip peer suffixes.
 */
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.Pnpm.Parsers;

public interface IPnpmParserUtils
{
	ResolvedDependencyV2 MapToDependency(string name, string parsedVersion, bool isDirect, bool dev, bool isPrivate, string? resolvedUrl);
	(string Name, string Version) ParsePnpmKey(string pnpmKey, float lockfileVersion);
	string TrimPeerDeps(float lockfileVersion, string dPath);
}
