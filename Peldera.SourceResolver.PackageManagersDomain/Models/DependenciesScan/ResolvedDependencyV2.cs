/*
 * A resolved dependency node extends ResolvedDependency with a list of child ids. It is built
 * either from a ready id or from a node Guid, name and version. Equality compares the id, the
 * direct and development flags, AdditionalData, the module type, the children as a set and the
 * target frameworks as a set. IsPluginDependency, IsTestDependency, PotentialPrivate and
 * IsNpmVerified take no part in it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

public sealed class ResolvedDependencyV2 : ResolvedDependency {
    /// <summary>
    /// Not written to or read from JSON, so a deserialized node starts with an empty child list.
    /// </summary>
    [JsonIgnore]
    public List<ChildDependencyId> Children { get; set; } = new();

    /// <summary>
    /// Json.NET builds nodes through this constructor, which has no children parameter.
    /// </summary>
    [JsonConstructor]
    public ResolvedDependencyV2(ResolvedDependencyId id,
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
    /// Builds the id from nodeId, name and version and then delegates to the JSON constructor. Only
    /// after that are the children appended; null leaves the list empty.
    /// </summary>
    public ResolvedDependencyV2(Guid nodeId, string name, string version,
        bool isDirect,
        bool isDevelopment,
        ResolvingModuleType resolvingModuleType,
        bool isPluginDependency = false,
        bool isTestDependency = false,
        ResolvedDependencyAdditionalData additionalData = null,
        IEnumerable<ChildDependencyId> children = null,
        IEnumerable<string> targetFrameworks = null,
        bool potentialPrivate = false,
        bool isNpmVerified = false) : this(new ResolvedDependencyId(nodeId, name, version),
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

    public override bool Equals(object obj) {
        if (obj is not ResolvedDependencyV2 other) {
            return false;
        }

        // Each difference uses Except, which ignores order and duplicates, so children [a,b] and
        // [b,a,a] are equal while [a] and [a,b] are not.
        var leftDifferences = Children.Except(other.Children);
        var rightDifferences = other.Children.Except(Children);

        // Null target frameworks on either side are set to an empty set on the object itself, so
        // null and empty compare as equal.
        TargetFrameworks ??= new HashSet<string>();
        other.TargetFrameworks ??= new HashSet<string>();

        return Id.Equals(other.Id)
            && IsDirect == other.IsDirect
            && IsDevelopment == other.IsDevelopment
            && AdditionalData.Equals(other.AdditionalData)
            && ResolvingModuleType == other.ResolvingModuleType
            && leftDifferences.Any() == false
            && rightDifferences.Any() == false
            && TargetFrameworks.SetEquals(other.TargetFrameworks);
    }

    /// <summary>
    /// Hashes only fields that Equals also compares, so equal nodes hash alike; children and target
    /// frameworks are left out.
    /// </summary>
    public override int GetHashCode() {
        return HashCode.Combine(Id, IsDirect, IsDevelopment, ResolvingModuleType, AdditionalData);
    }

    public override string ToString() {
        return Id.ToString();
    }
}
