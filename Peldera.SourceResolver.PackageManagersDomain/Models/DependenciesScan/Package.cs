/*
 * Serves as the base name/version value type, with value equality on both fields. Only the name is
 * required. The version may be null or blank, and ToString then prints just the name.
 */
using System;
using Peldera.Infra;

namespace Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

public class Package {
    public string Name { get; }
    public string Version { get; set; }

    public Package(string name, string version) {
        Ensure.NotNullOrWhitespace(nameof(name), name);

        Name = name;
        Version = version;
    }

    public override string ToString() {
        // For example, ("lodash", "4.17.21") prints "lodash:4.17.21", while ("lodash", "") prints
        // "lodash".
        return string.IsNullOrWhiteSpace(Version) ? Name : $"{Name}:{Version}";
    }

    public override bool Equals(object obj) {
        return ReferenceEquals(this, obj) || obj is Package package && Equals(package);
    }

    /// <summary>
    /// Version is settable and part of the hash, so it must not change while the instance is held
    /// in a hash-based collection.
    /// </summary>
    public override int GetHashCode() {
        return HashCode.Combine(Name, Version);
    }

    private bool Equals(Package other) {
        if (other == null) {
            return false;
        }

        if (ReferenceEquals(this, other)) {
            return true;
        }

        return Name == other.Name && Version == other.Version;
    }
}
