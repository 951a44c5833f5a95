using System.Collections;
using Peldera.SourceResolver.Carthage.DTO.Enum;

namespace Peldera.SourceResolver.Carthage.DTO;

/// <summary>The packages of one Cartfile, Cartfile.resolved or Cartfile.private.</summary>
public sealed class CarthageManifestFile : IEnumerable<CarthagePackage>
{
    private readonly IReadOnlyList<CarthagePackage> _packages;

    public CarthageManifestFile(string fileName, ManifestOrigin manifestOrigin, IReadOnlyList<CarthagePackage> packages)
    {
        FileName = fileName;
        ManifestOrigin = manifestOrigin;
        _packages = packages;
    }

    public string FileName { get; }
    public ManifestOrigin ManifestOrigin { get; }

    public IEnumerator<CarthagePackage> GetEnumerator() => _packages.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
