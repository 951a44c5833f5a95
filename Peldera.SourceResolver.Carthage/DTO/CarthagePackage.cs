/*
 * One parsed Cartfile entry. ToString rebuilds the line as a lowercase origin keyword, the URL and
 * the requirement.
 */
using Peldera.SourceResolver.Carthage.DTO.Enum;
using Peldera.SourceResolver.Carthage.DTO.VersionConstraint;

namespace Peldera.SourceResolver.Carthage.DTO;

/// <summary>One line of a Cartfile: origin keyword, URL (as written, quotes included) and version requirement.</summary>
public sealed class CarthagePackage
{
    public CarthagePackage(PackageOrigin origin, PackageRepositoryType repositoryType, string url,
        CarthageVersionConstraint versionConstraint)
    {
        Origin = origin;
        RepositoryType = repositoryType;
        Url = url;
        VersionConstraint = versionConstraint;
    }

    public PackageOrigin Origin { get; }
    public PackageRepositoryType RepositoryType { get; }
    public string Url { get; }
    public CarthageVersionConstraint VersionConstraint { get; }

    /// <summary>
    /// Worked example: a Github package "owner/repo" with "~&gt; 1.2" gives "github "owner/repo"
    /// ~&gt; 1.2". TrimEnd drops the trailing space that an AnyVersion's empty text leaves.
    /// </summary>
    public override string ToString() => $"{RepositoryType.ToString().ToLowerInvariant()} {Url} {VersionConstraint}".TrimEnd();
}
