using Peldera.Infra;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.Pnpm.Models;
using System.Collections.Generic;
using System.Linq;

namespace Peldera.SourceResolver.Pnpm.Parsers;

public sealed class PnpmLockFileV9Parser : IParsingStrategy
{
	private readonly IPnpmParserUtils _parserUtils;

	public bool ShouldParse(float lockFileVersion) => lockFileVersion >= 9;

	public PnpmLockFileV9Parser(IPnpmParserUtils parserUtils)
	{
		_parserUtils = parserUtils;
	}
	public void Parse(IDependencyResolutionService dependencyResolutionService, PnpmLockFile lockFile, float lockFileVersion)
	{
		var importerDev = new Dictionary<string, List<string>>();
		var importerProd = new Dictionary<string, List<string>>();
		foreach (var importerKvp in lockFile.Importers)
		{
			foreach (var (name, dep) in importerKvp.Value.Dependencies) // Prod dependencies
			{
				if (!dep.Version.IsNullOrEmpty())
				{
					importerProd.TryAdd(name, new List<string>());
					importerProd[name].Add(dep.Version);
				}
			}
			foreach (var (name, dep) in importerKvp.Value.DevDependencies) // Dev dependencies
			{
				if (!dep.Version.IsNullOrEmpty())
				{
					importerDev.TryAdd(name, new List<string>());
					importerDev[name].Add(dep.Version);
				}
			}
		}

		var snapshotNodes = new Dictionary<string, ResolvedDependencyV2>();

		// Pass 1: create one node per snapshot, set its direct and dev flags, and register it with
		// the graph. Parent/child edges are established in Pass 2 once every node exists, because a
		// child's snapshot can appear before its parent's snapshot in the iteration order.
		foreach (var snapshot in lockFile.Snapshots)
		{
			var (name, snapshotVersion) = _parserUtils.ParsePnpmKey(snapshot.Key, lockFileVersion);

			// A remote or file: resolution is recorded in the package's additional data.
			var resolvedUrl = snapshotVersion.StartsWith("http") || snapshotVersion.StartsWith("file:") ? snapshotVersion : null;

			// Match the snapshot to its packages:{} entry to recover the package's own version.
			var packageKey = name + "@" + snapshotVersion;
			var version = snapshotVersion;
			if (lockFile.Packages.TryGetValue(packageKey, out var packageInfo))
			{
				version = !packageInfo.Version.IsNullOrEmpty() ? packageInfo.Version : snapshotVersion;
			}
			// A version declared in any importer's devDependencies makes the package a direct dev
			// package; a version declared in any importer's dependencies makes it a direct prod package.
			bool isDev = false;
			bool isDirect = false;
			// An importer version matches the snapshot when it equals the snapshot version once its
			// peer-dependency suffix is removed.
			bool MatchesSnapshot(string v) => _parserUtils.TrimPeerDeps(lockFileVersion, v).Equals(snapshotVersion);
			if (importerDev.TryGetValue(name, out var devList) && devList.Any(MatchesSnapshot))
			{
				isDev = true;
				isDirect = true;
			}
			if (importerProd.TryGetValue(name, out var prodList) && prodList.Any(MatchesSnapshot))
			{
				isDev = false;
				isDirect = true;
			}

			// A file: package is marked private.
			var isPrivate = version.StartsWith("file:");

			var dep = _parserUtils.MapToDependency(name, version, isDirect, isDev, isPrivate, resolvedUrl);
			dependencyResolutionService.AddDependency(dep);

			// Index every node by name and resolved version so child references can find it.
			snapshotNodes[name + "@" + version] = dep;
		}

		// Pass 2: resolve each snapshot's child references and attach the edges.
		// Children are mapped by their resolved version after removing the
		// peer-dependency suffix.
		var snapshotByKey = new Dictionary<string, SnapshotInfo>();
		foreach (var snapshot in lockFile.Snapshots)
		{
			var (name, snapshotVersion) = _parserUtils.ParsePnpmKey(snapshot.Key, lockFileVersion);
			var packageKey = name + "@" + snapshotVersion;
			var version = snapshotVersion;
			if (lockFile.Packages.TryGetValue(packageKey, out var packageInfo))
			{
				version = !packageInfo.Version.IsNullOrEmpty() ? packageInfo.Version : snapshotVersion;
			}

			if (!snapshotNodes.TryGetValue(name + "@" + version, out var node))
			{
				continue;
			}

			// Record this snapshot for the dev-status propagation below.
			snapshotByKey[name + "@" + version] = snapshot.Value;
			if (!snapshot.Value.Dependencies.IsNullOrEmpty())
			{
				AddChildRelationships(lockFile.Packages, node, lockFileVersion, snapshot.Value.Dependencies, snapshotNodes, dependencyResolutionService);
			}
			if (!snapshot.Value.OptionalDependencies.IsNullOrEmpty())
			{
				AddChildRelationships(lockFile.Packages, node, lockFileVersion, snapshot.Value.OptionalDependencies, snapshotNodes, dependencyResolutionService);
			}
		}

		PropagateNonDevStatus(lockFile.Packages, snapshotByKey, snapshotNodes, lockFileVersion, dependencyResolutionService);
	}

	// Transitive dev-status propagation.
	// Starting from the direct non-dev packages, walks every snapshot's declared dependency closure
	// and marks every package reached that way as non-development. It only ever flips dev packages
	// to prod: a package reached on the prod path stays prod, and a package reachable only from dev
	// packages is left dev.
	private void PropagateNonDevStatus(
		Dictionary<string, PackageInfo> packages,
		Dictionary<string, SnapshotInfo> snapshotByKey,
		Dictionary<string, ResolvedDependencyV2> snapshotNodes,
		float lockfileVersion,
		IDependencyResolutionService dependencyResolutionService)
	{
		// Seed: every direct non-dev package. Collected before `MarkDependencyAsNonDev` flips
		// any flags, so the seed set is the pre-flip non-development direct roots.
		var queue = new Queue<ResolvedDependencyV2>(snapshotNodes.Values.Where(node => node.IsDirect && !node.IsDevelopment));
		var visited = new HashSet<string>();

		while (queue.Count != 0)
		{
			var node = queue.Dequeue();
			var nodeKey = $"{node.Id.Name}@{node.Id.Version}";
			if (!visited.Add(nodeKey))
			{
				continue; // Already expanded -- cycle / shared-subgraph guard.
			}
			if (!snapshotByKey.TryGetValue(nodeKey, out var snapshot))
			{
				continue; // Not a realized snapshot.
			}

			// Every declared dependency of this snapshot is reachable from a non-dev parent, so it
			// is reclassified as non-development. The walk continues through these edges so the
			// whole subtree is reclassified rather than just its immediate children.
			foreach (var (depName, depRef) in snapshot.Dependencies.EmptyIfNull()
				.Concat(snapshot.OptionalDependencies))
			{
				var childVersion = _parserUtils.TrimPeerDeps(lockfileVersion, depRef);
				if (packages.TryGetValue($"{depName}@{childVersion}", out var packageInfo))
				{
					childVersion = !packageInfo.Version.IsNullOrEmpty() ? packageInfo.Version : childVersion;
				}

				if (snapshotNodes.TryGetValue($"{depName}@{childVersion}", out var childNode))
				{
					// Only act on a genuine transition. Packages already prod are
					// still enqueued below so the walk continues along their subtree.
					if (childNode.IsDevelopment)
					{
						dependencyResolutionService.MarkDependencyAsNonDev(depName, childVersion);
						childNode.IsDevelopment = false;
					}
					queue.Enqueue(childNode); // Expand the subtree from this package either way.
				}
			}
		}
	}

	private void AddChildRelationships(
		Dictionary<string, PackageInfo> packages,
		ResolvedDependencyV2 parentNode,
		float lockFileVersion,
		Dictionary<string, string> deps,
		Dictionary<string, ResolvedDependencyV2> snapshotNodes,
		IDependencyResolutionService dependencyResolutionService)
	{
		foreach (var (childName, dependency) in deps)
		{
			// Resolve the child snapshot key. The reference may carry a peer-dependency
			// suffix; strip it to get the plain version and, where packages:{} records a
			// matching entry, prefer its version as the node key.
			var trimmedDependency = _parserUtils.TrimPeerDeps(lockFileVersion, dependency);
			var dependencyKey = $"{childName}@{trimmedDependency}";
			var childVersion = trimmedDependency;
			if (packages.TryGetValue(dependencyKey, out var childPkg))
			{
				childVersion = !childPkg.Version.IsNullOrEmpty() ? childPkg.Version : trimmedDependency;
			}
			if (snapshotNodes.TryGetValue($"{childName}@{childVersion}", out var childNode))
			{
				dependencyResolutionService.AddChildDependency(parentNode, childNode);
			}
		}
	}
}
