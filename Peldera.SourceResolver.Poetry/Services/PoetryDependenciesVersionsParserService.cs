/*
 * Builds a name-to-version map from a flat package listing with one package per line, after
 * dropping status lines; lines with fewer than two fields are skipped.
 */
using System;
using System.Text.RegularExpressions;

namespace Peldera.SourceResolver.Poetry.Services;

public sealed class PoetryDependenciesVersionsParserService : IPoetryDependenciesVersionsParserService
{
    public IDictionary<string, string> ParseDependenciesVersions(string dependencies)
    {
        var result = new Dictionary<string, string>();

        var dependenciesLines = dependencies
            .Split(["\r\n", "\n", Environment.NewLine], StringSplitOptions.RemoveEmptyEntries)
            .Where(ShouldIncludeLine);

        foreach (var line in dependenciesLines)
        {
            // Runs of whitespace collapse to a single space, so column padding disappears and a
            // padded line splits into name, version and description fields.
            var parts = Regex.Replace(line, @"\s+", " ")
                .Split(' ');

            if (parts.Length >= 2)
            {
                var packageName = parts[0];
                var version = parts[1];

                // A "(!)" marker in the version column moves the version to the third field.
                if (version == "(!)")
                {
                    version = parts[2];
                }

                // Add throws on a repeated package name instead of overwriting the earlier entry.
                result.Add(packageName, version);
            }
        }

        return result;
    }

    private bool ShouldIncludeLine(string line) =>
        !line.StartsWith(Constants.PoetryVirtualEnvCreationMessage) && !line.StartsWith(Constants.PythonUsing);
}
