using Peldera.SourceResolver.Carthage.DTO.Enum;

namespace Peldera.SourceResolver.Carthage.DTO.VersionConstraint;

/// <summary>
/// The version requirement of a Cartfile line; it deconstructs to its kind and its version text as written.
/// </summary>
public record CarthageVersionConstraint(PackageVersionConstraint Kind, string Version)
{
    /// <summary>Whether a release tag's version meets the requirement (pre-releases only when named exactly).</summary>
    public bool IsSatisfiedBy(CarthageVersion version)
    {
        if (Kind == PackageVersionConstraint.Any)
            return !version.IsPreRelease;

        if (!CarthageVersion.TryParse(Version, out var required))
            return false;

        var compared = version.CompareTo(required);
        return Kind switch
        {
            PackageVersionConstraint.AtLeast => compared >= 0 && !version.IsPreRelease,
            PackageVersionConstraint.Compatible => compared >= 0 && !version.IsPreRelease && version.Major == required.Major
                                                   && (required.Major > 0 || version.Minor == required.Minor),
            _ => compared == 0
        };
    }

    public override string ToString() => Kind switch
    {
        PackageVersionConstraint.AtLeast => ">= " + Version,
        PackageVersionConstraint.Compatible => "~> " + Version,
        PackageVersionConstraint.Exactly => "== " + Version,
        _ => Version
    };
}

/// <summary>A Cartfile line without a version: the latest release.</summary>
public sealed record AnyVersion() : CarthageVersionConstraint(PackageVersionConstraint.Any, string.Empty);
