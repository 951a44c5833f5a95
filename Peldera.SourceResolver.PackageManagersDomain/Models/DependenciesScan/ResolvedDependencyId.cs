/*
 * Extends Package with a node GUID that distinguishes separate occurrences of the same name and
 * version. Equality and hashing include the node id. ToString shows only "name:version", so
 * distinct nodes can print the same.
 */
using System;
using Peldera.Infra;
using Newtonsoft.Json;

namespace Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

public sealed class ResolvedDependencyId : Package {
    public Guid NodeId { get; }

    [JsonConstructor]
    public ResolvedDependencyId(string name, string version, Guid nodeId = default) : base(name, version) {
        // An empty or omitted node id is replaced by a fresh random GUID. Two ids built from ("a",
        // "1") without a node id are therefore not equal.
        NodeId = nodeId != Guid.Empty ? nodeId : Guid.NewGuid();
    }

    /// <summary>
    /// Keeps the given node id as is, including Guid.Empty, unlike the constructor above.
    /// </summary>
    public ResolvedDependencyId(Guid nodeId, string name, string version) : base(name, version) {
        Ensure.NotNull(nameof(nodeId), nodeId);

        NodeId = nodeId;
    }

    public bool Equals(ResolvedDependencyId other) {
        return Name.Equals(other.Name) && string.Equals(Version, other.Version) && NodeId.Equals(other.NodeId);
    }

    public override bool Equals(object obj) {
        return ReferenceEquals(this, obj) || obj is ResolvedDependencyId other && Equals(other);
    }

    public override int GetHashCode() {
        return HashCode.Combine(NodeId, Name, Version);
    }

    public override string ToString() {
        return $"{Name}:{Version}";
    }
}
