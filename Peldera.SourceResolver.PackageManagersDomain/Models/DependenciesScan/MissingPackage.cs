/*
 * Marks a package as missing and records whether it is a development dependency. IsDev does not
 * take part in Package equality.
 */
namespace Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

public sealed class MissingPackage : Package {
    public bool IsDev { get; }

    public MissingPackage(string name, string version, bool isDev) : base(name, version) {
        IsDev = isDev;
    }
}
