/*
 * Turns pnpm lockfile keys into package names and versions, and builds npm dependency records.
 * ParsePnpmKey applies TrimRegistry, SeparateScope, SeparateName and TrimPeerDeps in that order.
 * Below version 6, `/` separates name from version and `_` starts peers; from 6 on these are `@`
 * and `(`.
 */
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using System;

namespace Peldera.SourceResolver.Pnpm.Parsers;

public sealed class PnpmParserUtils : IPnpmParserUtils
{
	/// <summary>
	/// Every call makes a new Guid id; additional data with the resolved URL is attached only when
	/// the URL is non-empty.
	/// </summary>
	public ResolvedDependencyV2 MapToDependency(string name, string parsedVersion, bool isDirect, bool dev, bool isPrivate = false, string? resolvedUrl = null) =>
		new(
			Guid.NewGuid(),
			name,
			parsedVersion,
			isDirect,
			dev,
			ResolvingModuleType.Npm,
			false,
			false,
			string.IsNullOrEmpty(resolvedUrl) ? null : new ResolvedDependencyAdditionalData { ResolvedUrl = resolvedUrl },
			null,
			null,
			isPrivate,
			false
			);

	public (string Name, string Version) ParsePnpmKey(string pnpmKey, float lockfileVersion)
	{
		var dPath = TrimRegistry(pnpmKey, lockfileVersion);

		var (scope, pkgPath) = SeparateScope(dPath);
		dPath = pkgPath;

		var (name, version) = SeparateName(lockfileVersion, dPath);
		dPath = version;

		if (scope != "")
		{
			name = scope + "/" + name;
		}

		return (name, TrimPeerDeps(lockfileVersion, dPath));
	}

	public string TrimPeerDeps(float lockfileVersion, string dPath)
	{
		// v6: peers are separated with _
		// v9: removed the leading slash from keys and switched to using `(` to distinguish peers
		string peerChar = lockfileVersion < 6 ? "_" : "(";
		return dPath.Split(peerChar)[0];
	}

	private string TrimRegistry(string pnpmKey, float lockfileVersion)
	{
		// Drop everything up to the first `/`, e.g. get "example/1.0.0" from "/example/1.0.0"
		var trimmedPath = pnpmKey;
		if (lockfileVersion < 9)
		{
			// Note: lockfile v9 removed the leading `/`
			var parts = pnpmKey.Split("/", 2);
			if(parts.Length == 2)
			{
				trimmedPath = parts[1];
			}
		}

		return trimmedPath;
	}

	private (string Name, string Version) SeparateName(float lockfileVersion, string dPath)
	{
		var sep = lockfileVersion < 6 ? "/" : "@";

		var versionParts = dPath.Split(sep);
		var name = versionParts[0];
		dPath = versionParts[1];
		return (name, dPath);
	}

	private (string scope, string path) SeparateScope(string dPath)
	{
		var scope = "";
		if (dPath.StartsWith("@"))
		{
			var scopeParts = dPath.Split("/", 2);
			scope = scopeParts[0];
			dPath = scopeParts[1];
		}
		return (scope, dPath);
	}
}
