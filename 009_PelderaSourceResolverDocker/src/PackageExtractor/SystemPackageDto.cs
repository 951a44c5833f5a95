using System.Collections.Generic;
using Peldera.SourceResolver.PackageManagersDomain.Models.ContainerScan;
using System.Linq;

namespace Peldera.SourceResolver.Docker.PackageExtractor;

public sealed class SystemPackageDto
{
    public string Package { get; }
    public string Version { get; }
    public string Type { get; }

    public SystemPackageDto(string package, string version, string type)
    {
        Package = package;
        Version = version;
        Type = type;
    }

    public override string ToString()
    {
        return $"{Package}@{Version} [{Type}]";
    }

    public static IEnumerable<ContainerPackage> ToPackage(IEnumerable<SystemPackageDto> packages)
    {
        // Select is deferred, so the mapping runs each time the result is enumerated.
        return packages.Select(x => new ContainerPackage(x.Package, x.Version, x.Type));
    }
}
