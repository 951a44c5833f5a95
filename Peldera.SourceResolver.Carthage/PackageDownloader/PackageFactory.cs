/*
 * Turns one Cartfile line into a CarthagePackage: a regex splits the line into repository type,
 * URL, an optional constraint operator and an optional version, and extension methods turn these
 * into typed values. A line the pattern rejects yields null.
 */
using System.Text.RegularExpressions;
using Peldera.SourceResolver.Carthage.DTO;
using Peldera.SourceResolver.Carthage.DTO.Enum;
using Peldera.SourceResolver.Carthage.Extensions;

namespace Peldera.SourceResolver.Carthage.PackageDownloader
{
    public static class PackageFactory
    {
        /// <summary>
        /// Trace: `github "owner/repo" ~&gt; 1.2` gives type "github", url "owner/repo" with its
        /// quotes kept, constraint "~&gt;" and version "1.2"; a quoted version also keeps its
        /// quotes.
        /// </summary>
        private static readonly Regex PackageLineMatcher = new Regex(
            @"^(?<type>\w+)\s+(?<url>""[^""]*""|\S+)\s*((?<constraint>\>=|~\>|==)\s*)?(?<version>""[^""]*""|\d+(\.\d+)*([+-]\w+(\.\d+)*)?)?\s*$",
            RegexOptions.Compiled);

        public static CarthagePackage LoadPackage(PackageOrigin origin, string packageSpecLine)
        {
            var packageLineMatch = PackageLineMatcher.Match(packageSpecLine);
            if (!packageLineMatch.Success)
                return null;

            // A group that did not match gives an empty string, so a bare `type url` line passes
            // an empty constraint and an empty version on to the conversion.
            var constraintSign = packageLineMatch.Groups["constraint"].Value;
            var version = packageLineMatch.Groups["version"].Value;
            var repositoryType = packageLineMatch.Groups["type"].Value;
            var url = packageLineMatch.Groups["url"].Value;

            var versionConstraint = constraintSign.ToCarthageVersionConstraint(version);
            var type = repositoryType.ToCarthagePackageRepositoryType();

            return new CarthagePackage(origin, type, url, versionConstraint);
        }
    }
}
