/*
 * Turns one Cartfile-style line into a CarthagePackage: a single regex splits the line into
 * repository type, URL, optional constraint sign and optional version, and extension converters
 * map those strings to the package's enum and constraint types.
 */
using System.Text.RegularExpressions;
using Peldera.SourceResolver.Carthage.DTO;
using Peldera.SourceResolver.Carthage.DTO.Enum;
using Peldera.SourceResolver.Carthage.DTO.VersionConstraint;
using Peldera.SourceResolver.Carthage.Extensions;

namespace Peldera.SourceResolver.Carthage.PackageDownloader;

public static class PackageFactory
{
    /// <summary>
    /// Groups: type is one word; url is either a quoted string with its quotes kept or any run of
    /// non-spaces; constraint is one of &gt;=, ~&gt; or ==; version is quoted or dotted digits with
    /// an optional +/- suffix. For example, github "owner/repo" ~&gt; 1.2 gives type github, url
    /// "owner/repo" with quotes, constraint ~&gt; and version 1.2.
    /// </summary>
    private static readonly Regex PackageLineMatcher
        = new Regex(
            @"^(?<type>\w+)\s+(?<url>""[^""]*""|\S+)\s*((?<constraint>\>=|~\>|==)\s*)?(?<version>""[^""]*""|\d+(\.\d+)*([+-]\w+(\.\d+)*)?)?\s*$",
            RegexOptions.Compiled);

    public static CarthagePackage LoadPackage(PackageOrigin origin, string packageSpecLine)
    {
        // Success is not checked. On a line that does not match, every group's Value is an empty
        // string, and those empty strings go to the converters.
        var matches = PackageLineMatcher.Match(packageSpecLine);
        var constraintSign = matches.Groups["constraint"].Value;
        var constraintVersion = matches.Groups["version"].Value;
        var repoType = matches.Groups["type"].Value;
        var url = matches.Groups["url"].Value;
        var versionConstraint = constraintSign.ToCarthageVersionConstraint(constraintVersion);
        var repoTypePackage = repoType.ToCarthagePackageRepositoryType();

        return new CarthagePackage(origin, repoTypePackage, url, versionConstraint);
    }
}
