/*
 * Wraps the list of parsed packages of one manifest so it can be enumerated directly. Enumeration
 * goes straight to the stored list.
 */
using System.Collections;

namespace Peldera.SourceResolver.Carthage.DTO;

/// <summary>The packages of one Cartfile, Cartfile.resolved or Cartfile.private.</summary>
public sealed class CarthageManifestFile : IEnumerable<CarthagePackage>
{
    private readonly IReadOnlyList<CarthagePackage> _packages;

    public CarthageManifestFile(IReadOnlyList<CarthagePackage> packages)
    {
        _packages = packages;
    }

    public IEnumerator<CarthagePackage> GetEnumerator() => _packages.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
