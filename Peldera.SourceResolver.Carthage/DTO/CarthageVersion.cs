/*
 * Parses and orders Carthage release versions. TryParse strips quotes and whitespace, and it
 * rejects any text the pattern refuses. CompareTo ranks by numbers first, then places pre-releases
 * below releases.
 */
using System.Text.RegularExpressions;

namespace Peldera.SourceResolver.Carthage.DTO;

/// <summary>
/// A semantic version as Carthage reads release tags ("v1.2", "1.2.3-beta"). It keeps the number of components written,
/// without the "v" and the build metadata, so that ToString gives back keys such as "1.0" of a binary project's version list.
/// </summary>
public sealed class CarthageVersion : IComparable<CarthageVersion>
{
    /// <summary>
    /// Accepts an optional v, one to three numeric parts, an optional pre-release and build
    /// metadata. The build metadata is matched but discarded.
    /// </summary>
    private static readonly Regex VersionMatcher = new(
        @"^[vV]?(?<numbers>\d+(\.\d+){0,2})(-(?<pre>[0-9A-Za-z.-]+))?(\+[0-9A-Za-z.-]+)?$", RegexOptions.Compiled);

    private readonly int[] _numbers;
    private readonly string _text;

    public CarthageVersion(int[] numbers, string preRelease)
    {
        _numbers = numbers;
        PreRelease = preRelease;
        // Worked example: "v1.2+build" keeps numbers [1,2] and text "1.2".
        _text = string.Join('.', numbers) + (preRelease.Length > 0 ? "-" + preRelease : "");
    }

    public int Major => _numbers[0];
    public int Minor => _numbers.Length > 1 ? _numbers[1] : 0;
    public int Patch => _numbers.Length > 2 ? _numbers[2] : 0;
    public string PreRelease { get; }
    public bool IsPreRelease => PreRelease.Length > 0;

    public static CarthageVersion Parse(string version) =>
        TryParse(version, out var parsed) ? parsed : throw new FormatException($"'{version}' is not a version");

    public static bool TryParse(string version, out CarthageVersion parsed)
    {
        var match = VersionMatcher.Match((version ?? string.Empty).Trim().Trim('"'));
        parsed = null;
        // The int.TryParse check rejects parts too large for an int, such as "99999999999", so
        // Parse below cannot throw.
        if (!match.Success || !match.Groups["numbers"].Value.Split('.').All(n => int.TryParse(n, out _)))
            return false;

        parsed = new CarthageVersion(match.Groups["numbers"].Value.Split('.').Select(int.Parse).ToArray(), match.Groups["pre"].Value);
        return true;
    }

    public int CompareTo(CarthageVersion other)
    {
        if (other is null)
            return 1;

        // Missing parts count as 0, so "1.2" and "1.2.0" tie on numbers.
        var compared = (Major, Minor, Patch).CompareTo((other.Major, other.Minor, other.Patch));
        if (compared != 0 || IsPreRelease == other.IsPreRelease)
            return compared != 0 ? compared : string.CompareOrdinal(PreRelease, other.PreRelease);

        // With equal numbers, a pre-release ranks below the release, so 1.0.0-rc < 1.0.0.
        return IsPreRelease ? -1 : 1;
    }

    public override string ToString() => _text;
}
