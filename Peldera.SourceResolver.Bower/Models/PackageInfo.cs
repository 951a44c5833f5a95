/*
 * A Bower package node with its name, version, flags and dependency maps. When Latest is set, the
 * name, version and both dependency maps are read from that node, and recursively from its own
 * Latest. Otherwise they come from this node's own fields. ToResolvedDependencyV2 turns the node
 * into the domain's resolved dependency.
 */
#region

using System;
using System.Collections.Generic;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Newtonsoft.Json;

#endregion

#nullable enable

namespace Peldera.SourceResolver.Bower.Models
{
    public sealed class PackageInfo
    {
        [JsonProperty]
        public string? Name { get; set; }

        [JsonProperty]
        public string? Version { get; set; }

        public bool IsDirect { get; set; }
        public bool IsDevelopment { get; set; }
        public PackageInfo? Latest { get; set; }
        public Dictionary<string, string>? Dependencies { get; set; }
        public Dictionary<string, string>? DevDependencies { get; set; }

        public Dictionary<string, string>? GetDependencies()
        {
            if (Latest != null)
                return Latest.GetDependencies();

            // Reached only without Latest. When Latest is set, its map is returned even if that
            // map is null.
            return Dependencies;
        }

        public Dictionary<string, string>? GetDevDependencies()
        {
            if (Latest != null)
                return Latest.GetDevDependencies();

            return DevDependencies;
        }

        public string? GetName()
        {
            // A Latest without a name falls back to this node's trimmed Name.
            return Latest?.GetName() ?? Name?.Trim();
        }

        public string GetVersion()
        {
            // Worked example: no Latest and Version " 1.2.3 " gives "1.2.3". A null Version gives
            // "latest".
            return Latest?.GetVersion() ?? Version?.Trim() ?? "latest";
        }

        public ResolvedDependencyV2 ToResolvedDependencyV2()
        {
            // Each call creates a new Guid, so two conversions of one node get different node ids.
            return new ResolvedDependencyV2(
                nodeId: Guid.NewGuid(),
                name: GetName(),
                version: GetVersion(),
                isDirect: IsDirect,
                isDevelopment: IsDevelopment,
                resolvingModuleType: ResolvingModuleType.Bower,
                isPluginDependency: false,
                isTestDependency: false
            );
        }
    }
}
