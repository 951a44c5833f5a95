/*
 * Extends the resolved dependency with a list of child identifiers, forming the edges of the
 * dependency graph. Callers can supply either a prebuilt ResolvedDependencyId or a name and
 * version, optionally with a node GUID. Both shorter forms chain into the id-based constructor and
 * then append any children. AddChild keeps the list free of repeats by node identity. Equality
 * compares the id, the child set and the target frameworks.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

public sealed class ResolvedDependencyV1 : ResolvedDependency {
    public List<ResolvedDependencyId> Children { get; set; } = new();

    [JsonConstructor]
    public ResolvedDependencyV1(ResolvedDependencyId id,
        bool isDirect,
        bool isDevelopment,
        ResolvingModuleType resolvingModuleType,
        bool isPluginDependency,
        bool isTestDependency,
        ResolvedDependencyAdditionalData additionalData = null,
        IEnumerable<string> targetFrameworks = null,
        bool potentialPrivate = false,
        bool isNpmVerified = false) : base(id,
        isDirect,
        isDevelopment,
        resolvingModuleType,
        isPluginDependency,
        isTestDependency,
        additionalData,
        targetFrameworks,
        potentialPrivate,
        isNpmVerified) { }

    /// <summary>
    /// Builds the id through the (name, version) constructor, so every call gets a new random node
    /// id.
    /// </summary>
    public ResolvedDependencyV1(string name, string version,
        bool isDirect,
        bool isDevelopment,
        ResolvingModuleType resolvingModuleType,
        bool isPluginDependency,
        bool isTestDependency,
        ResolvedDependencyAdditionalData additionalData = null,
        IEnumerable<ResolvedDependencyId> children = null,
        IEnumerable<string> targetFrameworks = null,
        bool potentialPrivate = false,
        bool isNpmVerified = false) : this(new ResolvedDependencyId(name, version),
        isDirect,
        isDevelopment,
        resolvingModuleType,
        isPluginDependency,
        isTestDependency,
        additionalData,
        targetFrameworks,
        potentialPrivate,
        isNpmVerified) {
        if (children != null) {
            Children.AddRange(children);
        }
    }

    /// <summary>
    /// Keeps the given node id. Plugin and test flags are always false on this path.
    /// </summary>
    public ResolvedDependencyV1(Guid nodeId,
        string name,
        string version,
        bool isDirect,
        bool isDevelopment,
        ResolvingModuleType resolvingModuleType,
        ResolvedDependencyAdditionalData additionalData = null,
        IEnumerable<ResolvedDependencyId> children = null,
        IEnumerable<string> targetFrameworks = null,
        bool potentialPrivate = false,
        bool isNpmVerified = false) : this(new ResolvedDependencyId(nodeId, name, version),
        isDirect,
        isDevelopment,
        resolvingModuleType,
        false,
        false,
        additionalData,
        targetFrameworks,
        potentialPrivate,
        isNpmVerified) {
        if (children != null) {
            Children.AddRange(children);
        }
    }

    /// <summary>
    /// Containment uses ResolvedDependencyId equality, so a child with the same name and version
    /// but a different NodeId is still added.
    /// </summary>
    public void AddChild(ResolvedDependencyId resolvedDependencyId) {
        if (!Children.Contains(resolvedDependencyId)) {
            Children.Add(resolvedDependencyId);
        }
    }

    /// <summary>
    /// Children are compared by count plus membership, ignoring order. For example, [A, A] and [A,
    /// B] have equal counts and every element of the first is in the second, so they compare equal.
    /// </summary>
    public override bool Equals(object obj) {
        if (obj is not ResolvedDependencyV1 other) {
            return false;
        }

        return Id.Equals(other.Id)
        && Children.Count == other.Children.Count
        && Children.TrueForAll(i => other.Children.Contains(i))
        && TargetFrameworks.Count == other.TargetFrameworks.Count
        && TargetFrameworks.SetEquals(other.TargetFrameworks);
    }

    /// <summary>
    /// Equal instances have equal ids and equal child counts, so they always hash alike, as Equals
    /// requires.
    /// </summary>
    public override int GetHashCode() {
        return Id.GetHashCode() ^ Children.Count;
    }

    public override string ToString() {
        return Id.ToString();
    }
}
