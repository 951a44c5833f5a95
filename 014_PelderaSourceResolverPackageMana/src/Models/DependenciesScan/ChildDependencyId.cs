/*
 * Immutable name and version pair; both must be non-blank, and two instances are equal when both
 * strings match ordinally and case-sensitively.
 */
using Peldera.Infra;

namespace Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan {
    public sealed class ChildDependencyId  {
        public ChildDependencyId(string name, string version) {
            Ensure.NotNullOrWhitespace(nameof(name), name);
            Ensure.NotNullOrWhitespace(nameof(version), version);
            Name = name;
            Version = version;
        }

        public string Name { get; }
        public string Version { get; }

        public override bool Equals(object obj) { 
            if (obj is not ChildDependencyId package) return false;

            return Name.Equals(package.Name)
                   && Version.Equals(package.Version);
        }

        /// <summary>
        /// Hashes the same two fields that Equals compares, so equal ids collide as dictionary keys
        /// or set members.
        /// </summary>
        public override int GetHashCode() { return System.HashCode.Combine(Name, Version); }

        public override string ToString() { return $"{Name}:{Version}"; }
    }
}
