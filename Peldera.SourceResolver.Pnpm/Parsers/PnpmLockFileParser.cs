/*
 * Turns a deserialized pnpm lockfile older than version 9 into dependency nodes and parent-child
 * edges on a resolution service. Parse makes one pass over the packages. For each package it
 * derives name and version, finds the specifier, checks whether a root or importer lists it
 * directly, registers the node, indexes it by name@version and queues its dependency, dev and
 * optional entries. A second pass links each queued entry to an indexed node, so entries naming
 * packages absent from the packages section get no edge.
 */
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.Pnpm.Models;
using Peldera.Infra;
using System;
using System.Collections.Generic;

namespace Peldera.SourceResolver.Pnpm.Parsers;

public sealed class PnpmLockFileParser(IPnpmParserUtils parserUtils) : IParsingStrategy
{
    /// <summary>
    /// The resolver uses the first strategy whose check passes; this one accepts lockfile versions
    /// below 9, e.g. 5.4 or 6.0, but not 9.0.
    /// </summary>
    public bool ShouldParse(float lockFileVersion)
    {
        return lockFileVersion < 9;
    }

    public void Parse(IDependencyResolutionService dependencyResolutionService, PnpmLockFile lockFile, float lockFileVersion)
    {
        // Maps "name@version" to its node for the second pass; TryAdd keeps the first node when
        // two package keys yield the same name and version.
        Dictionary<string, ResolvedDependencyV2> result = [];
        // Pending edges as (parent, child name, child version with peer suffix trimmed), resolved
        // after every package is indexed so forward references still link.
        List<(ResolvedDependencyV2, string, string)> childrenNodes = [];
        Dictionary<string, List<string>> dependencyToDirectDependenciesMapping = FindAllDirectDependencies(lockFile);

        foreach (var package in lockFile.Packages)
        {
            bool isLocal = package.Key.Contains("file:");
            string name = package.Value.Name;
            string version = package.Value.Version;

            // With no explicit name on the entry, name and version are parsed from the package key
            // instead.
            if (package.Value.Name.IsNullOrEmpty())
            {
                (name, version) = parserUtils.ParsePnpmKey(package.Key, lockFileVersion);
            }

            string? specifier = FindSpecifier(lockFile, name);
            // The specifier becomes the URI only if it starts with http or the key starts with
            // file:; otherwise the URI is null.
            string? uri = !string.IsNullOrEmpty(specifier) && (specifier.StartsWith("http") || package.Key.StartsWith("file:"))
                ? specifier
                : null;

            bool isDev = package.Value.IsDev;
            // Direct when a root or importer lists this name with a version that, once peer
            // suffixes are trimmed, equals either the parsed version or the whole package key.
            bool isDirect = dependencyToDirectDependenciesMapping.TryGetValue(name, out List<string>? values) &&
                                values.Any(v => !v.IsNullOrEmpty() &&
                                           (parserUtils.TrimPeerDeps(lockFileVersion, v).Equals(version) ||
                                           parserUtils.TrimPeerDeps(lockFileVersion, v).Equals(package.Key)));

            ResolvedDependencyV2 dependencyV2 = parserUtils.MapToDependency(name, version, isDirect, isDev, isLocal, uri);
            dependencyResolutionService.AddDependency(dependencyV2);
            result.TryAdd(name + "@" + version, dependencyV2);

            foreach (var keyValue in package.Value.Dependencies.EmptyIfNull())
            {
                childrenNodes.Add((dependencyV2, keyValue.Key, parserUtils.TrimPeerDeps(lockFileVersion, keyValue.Value)));
            }

            foreach (var keyValue in package.Value.DevDependencies.EmptyIfNull())
            {
                childrenNodes.Add((dependencyV2, keyValue.Key, parserUtils.TrimPeerDeps(lockFileVersion, keyValue.Value)));
            }

            foreach (var keyValue in package.Value.OptionalDependencies.EmptyIfNull())
            {
                childrenNodes.Add((dependencyV2, keyValue.Key, parserUtils.TrimPeerDeps(lockFileVersion, keyValue.Value)));
            }
        }

        // Children whose name@version matches no indexed package are skipped silently.
        foreach (var (fromNode, name, version) in childrenNodes)
        {
            if (result.TryGetValue(name + "@" + version, out ResolvedDependencyV2? toNode))
            {
                dependencyResolutionService.AddChildDependency(fromNode, toNode);
            }
        }
    }

    /// <summary>
    /// Collects per name, case-insensitively, every version from root dependencies and
    /// devDependencies and from each importer's dependencies and devDependencies; a name listed in
    /// several places accumulates all versions.
    /// </summary>
    private static Dictionary<string, List<string>> FindAllDirectDependencies(PnpmLockFile lockFile)
    {
        var result = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        foreach (var (key, value) in lockFile.Dependencies)
        {
            string version = ExtractVersion(value);
            if (!version.IsNullOrEmpty())
            {
                result.TryAdd(key, new List<string>());
                result[key].Add(version);
            }
        }

        foreach (var (key, value) in lockFile.DevDependencies)
        {
            string version = ExtractVersion(value);
            if (!version.IsNullOrEmpty())
            {
                result.TryAdd(key, new List<string>());
                result[key].Add(version);
            }
        }

        var importers = lockFile.Importers.Values;
        foreach (Models.Importer importer in importers)
        {
            foreach (var (key, value) in importer.Dependencies)
            {
                if (!value.Version.IsNullOrEmpty())
                {
                    result.TryAdd(key, new List<string>());
                    result[key].Add(value.Version);
                }
            }

            foreach (var (key, value) in importer.DevDependencies)
            {
                if (!value.Version.IsNullOrEmpty())
                {
                    result.TryAdd(key, new List<string>());
                    result[key].Add(value.Version);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Root entries are either a plain version string or a map with a version key; any other shape,
    /// or a non-string version, yields null, which callers skip.
    /// </summary>
    private static string ExtractVersion(object value)
    {
        if (value is string version)
        {
            return version;
        }

        if (value is Dictionary<object, object> valueAsDict && valueAsDict.TryGetValue("version", out object? versionValue))
        {
            return versionValue as string;
        }

        return null;
    }

    /// <summary>
    /// Search order: root specifiers, which alone decide when present (case-insensitive, null if
    /// absent); then root dependency and devDependency maps; then each importer's specifiers,
    /// dependencies and devDependencies. First hit wins; no hit gives an empty string.
    /// </summary>
    private static string FindSpecifier(PnpmLockFile lockFile, string name)
    {
        if (!lockFile.Specifiers.IsNullOrEmpty())
        {
            return lockFile.Specifiers.FirstOrDefault(s => s.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;
        }

        if (lockFile.Dependencies.TryGetValue(name, out object? value) && value is Dictionary<object, object> valueAsDict && valueAsDict.TryGetValue("specifier", out object? valueSpecifier))
        {
            return valueSpecifier as string;
        }

        if (lockFile.DevDependencies.TryGetValue(name, out object? valueDev) && valueDev is Dictionary<object, object> valueAsDictDev && valueAsDictDev.TryGetValue("specifier", out object? valueDevSpecifier))
        {
            return valueDevSpecifier as string;
        }

        foreach (var importer in lockFile.Importers.Values)
        {
            if (!importer.Specifiers.IsNullOrEmpty() && importer.Specifiers.TryGetValue(name, out string? specifier))
            {
                return specifier;
            }

            if (!importer.Dependencies.IsNullOrEmpty() && importer.Dependencies.TryGetValue(name, out ImporterInfo? importerInfo) && !importerInfo.Specifier.IsNullOrEmpty())
            {
                return importerInfo.Specifier;
            }

            if (!importer.DevDependencies.IsNullOrEmpty() && importer.DevDependencies.TryGetValue(name, out ImporterInfo? importerInfoDev) && !importerInfoDev.Specifier.IsNullOrEmpty())
            {
                return importerInfoDev.Specifier;
            }
        }

        return string.Empty;
    }
}
