/*
 * Identifies a child dependency by a required, non-blank name and version. Equality and hash code
 * both use exactly those two values, compared ordinally and case-sensitively. ToString renders the
 * pair as "name:version".
 */
using System;
using Peldera.Infra;

namespace Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

public sealed class ChildDependencyId {
    public string Name { get; }
    public string Version { get; }

    public ChildDependencyId(string name, string version) {
        Ensure.NotNullOrWhitespace(nameof(name), name);
        Ensure.NotNullOrWhitespace(nameof(version), version);
        Name = name;
        Version = version;
    }

    public override bool Equals(object obj) {
        if (obj is not ChildDependencyId other) {
            return false;
        }

        return Name.Equals(other.Name) && string.Equals(Version, other.Version);
    }

    public override int GetHashCode() {
        return HashCode.Combine(Name, Version);
    }

    public override string ToString() {
        return $"{Name}:{Version}";
    }
}
