/*
 * Package identity with a required non-blank name and an optional, settable version; ToString
 * leaves out a blank version, and equality compares both fields, also against subclasses.
 */
using Peldera.Infra;

namespace Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan {
    public class Package  {
        public Package(string name, string version) {
            Ensure.NotNullOrWhitespace(nameof(name), name);
            Name = name;
            Version = version;
        }

        public string Name { get; }
        /// <summary>
        /// Version feeds GetHashCode, so changing it while the package is a set member or
        /// dictionary key breaks lookups.
        /// </summary>
        public string Version { get; set; }

        public override string ToString() {
            return string.IsNullOrWhiteSpace(Version) ? Name : $"{Name}:{Version}";
        }

        public override bool Equals(object obj) {
            if (this == obj) {
                return true;
            } 

            return obj is Package other&& Equals(other);
        }

        public override int GetHashCode() {
            return System.HashCode.Combine(Name, Version);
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
}
