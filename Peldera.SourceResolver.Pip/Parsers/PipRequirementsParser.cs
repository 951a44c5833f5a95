/*
 * Pulls normalized package names out of requirement lines. An "egg=" fragment wins when present.
 * Otherwise the text before ';' is split on ',', '&' and '|' with parentheses removed. A second
 * pass cuts each piece at the first version operator, '@' or '#' and drops empty names. For
 * "Django_Rest>=3.0,<4 ; python_version>'3'" the pieces are "Django_Rest>=3.0" and "<4", and the
 * result is only "django-rest".
 */
#region

using System.Collections.Generic;
using System.Text.RegularExpressions;

#endregion

namespace Peldera.SourceResolver.Pip.Parsers;

public sealed class PipRequirementsParser : IPipRequirementsParser
{
    public IEnumerable<string> ParsePackagesNames(IEnumerable<string> requirementsFileLines) {
        List<string> rawDependenciesName = new();

        foreach (var manifestFileLine in requirementsFileLines)
        {
            if (string.IsNullOrWhiteSpace(manifestFileLine))
                continue;

            Match match = Regex.Match(manifestFileLine, @"[#&]egg=([A-Za-z0-9._\-]+)");

            if (match.Success)
            {
                var eggName = NormalizePackageName(match.Groups[1].Value);
                rawDependenciesName.Add(eggName);
            }
            else
            {
                var valueWithoutMarkers = manifestFileLine.Split(';');

                if (valueWithoutMarkers.Length < 1)
                    continue;

                foreach (var split in valueWithoutMarkers[0].Split(new[] { ',', '&', '|' }))
                {
                    if (string.IsNullOrWhiteSpace(split))
                        continue;

                    rawDependenciesName.Add(split.Replace("(", string.Empty).Trim());
                }
            }
        }

        // Split versions and separate dependencies names
        List<string> resultList = new();

        foreach (var split in rawDependenciesName)
        {
            if (string.IsNullOrWhiteSpace(split))
                continue;

            // Only the text before the first operator character is kept, so "<4" or "# note" gives
            // an empty name and is skipped below.
            string packageName = split.Split(new[] { '=', '>', '<', '~', '!', '@', '#' })[0];

            if (string.IsNullOrWhiteSpace(packageName))
                continue;

            resultList.Add(
                NormalizePackageName(packageName)
            );
        }

        return resultList;
    }

    /// <summary>
    /// Trims, turns underscores into hyphens and lowercases with the invariant culture, so "
    /// Foo_Bar" becomes "foo-bar". The install strategy uses this as well.
    /// </summary>
    public static string NormalizePackageName(string raw)
        => raw
           .Trim()
           .Replace("_", "-")
           .ToLowerInvariant();
}
