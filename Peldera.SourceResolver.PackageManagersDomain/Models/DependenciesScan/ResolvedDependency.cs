/*
 * Serves as the abstract base for one resolved dependency node. It bundles an identifier with
 * flags (direct, development, plugin, test, potential private, npm verified), the resolving module
 * type, extra artifact data and target frameworks. Equality, hashing and ToString all delegate to
 * Id, so two dependencies are the same node exactly when their identifiers match.
 */
using System;
using System.Collections.Generic;
using Peldera.Infra;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

public abstract class ResolvedDependency {
    public ResolvedDependencyId Id { get; set; }
    public bool IsDirect { get; set; }
    public bool IsDevelopment { get; set; }

    [JsonConverter(typeof(DeclaredEnumNameConverter))]
    public ResolvingModuleType ResolvingModuleType { get; set; }

    public ResolvedDependencyAdditionalData AdditionalData { get; set; } = new();
    public bool IsPluginDependency { get; set; }
    public bool IsTestDependency { get; set; }
    public bool PotentialPrivate { get; set; }
    public HashSet<string> TargetFrameworks { get; set; } = new();
    public bool IsNpmVerified { get; set; }

    [JsonConstructor]
    protected ResolvedDependency(ResolvedDependencyId id,
        bool isDirect,
        bool isDevelopment,
        ResolvingModuleType resolvingModuleType,
        bool isPluginDependency,
        bool isTestDependency,
        ResolvedDependencyAdditionalData additionalData = null,
        IEnumerable<string> targetFrameworks = null,
        bool potentialPrivate = false,
        bool isNpmVerified = false) {
        // Id is required because Equals, GetHashCode and ToString all dereference it.
        Ensure.NotNull(nameof(id), id);

        Id = id;
        IsDirect = isDirect;
        IsDevelopment = isDevelopment;
        ResolvingModuleType = resolvingModuleType;
        // A null argument keeps the empty ResolvedDependencyAdditionalData from the initializer,
        // so AdditionalData starts non-null.
        AdditionalData = additionalData ?? AdditionalData;
        IsPluginDependency = isPluginDependency;
        IsTestDependency = isTestDependency;
        PotentialPrivate = potentialPrivate;
        IsNpmVerified = isNpmVerified;

        // Frameworks are copied into the existing set, so duplicates collapse. For example,
        // ["net6.0", "net6.0", "net8.0"] leaves two entries. A null or empty input leaves the set
        // empty.
        if (!targetFrameworks.IsNullOrEmpty()) {
            foreach (string targetFramework in targetFrameworks) {
                TargetFrameworks.Add(targetFramework);
            }
        }
    }

    /// <summary>
    /// Only Id is compared. When Id is a ResolvedDependencyId, its NodeId also takes part, so same
    /// name and version with different node ids are not equal.
    /// </summary>
    public override bool Equals(object obj) {
        return obj is ResolvedDependency resolvedDependency && Id.Equals(resolvedDependency.Id);
    }

    public override int GetHashCode() {
        return Id.GetHashCode();
    }

    public override string ToString() {
        return Id.ToString();
    }
}

/// <summary>
/// Null-valued properties are left out of the JSON for this object.
/// </summary>
[JsonObject(ItemNullValueHandling = NullValueHandling.Ignore)]
public sealed class ResolvedDependencyAdditionalData {
    public string ArtifactId { get; set; }
    public string GroupId { get; set; }
    public string ResolvedUrl { get; set; }

    /// <summary>
    /// Two instances are equal when all three strings match ordinally, with two nulls counting as
    /// equal.
    /// </summary>
    public override bool Equals(object obj) {
        return ReferenceEquals(this, obj) || (obj is ResolvedDependencyAdditionalData resolvedDependencyAdditionalData &&
                                              ResolvedUrl == resolvedDependencyAdditionalData.ResolvedUrl &&
                                              ArtifactId == resolvedDependencyAdditionalData.ArtifactId &&
                                              GroupId == resolvedDependencyAdditionalData.GroupId);
    }

    public override int GetHashCode() {
        return HashCode.Combine(ArtifactId, GroupId, ResolvedUrl);
    }
}
