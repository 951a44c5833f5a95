/*
 * Turns the text output of "mvn dependency:tree" into rows, one per line after the root project
 * line. Each row records as its Hierarchy the column where the tree prefix ends. It also holds the
 * parsed coordinates and scope, and whether the potential-private map names it.
 * ToResolvedDependencyV2 converts a row into a Maven dependency.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.TextTreeParser;

namespace Peldera.SourceResolver.Maven.Models;

public sealed class MavenTextTreeRow : ITextTreeRow
{
    // Strings that can prefix dependency output, where each string represents a level in the dependency tree
    private static readonly string[] MavenDependencyTreeDependencyOutputPrefix = { "+- ", "\\- " };

    // Captures the group, artifact, version and scope (and optionally the omitted for conflict version) segments from a maven dependency, if exists
    private static readonly Regex DependencyRegex = new(
        @"(?<GroupId>[^(\s:]+):(?<ArtifactId>[^(\s:]+)(:[^(\s:]+)+:(?<Version>[^(\s:]+):(?<Scope>\S+)(?<Conflict>.*?omitted for conflict with (?<Version>[^(\s:)]+))?",
        RegexOptions.Compiled);

    private string ArtifactId { get; set; }
    private string GroupId { get; set; }
    private string Scope { get; set; }
    private string Version { get; set; }

    public int Hierarchy { get; set; }

    public bool ShouldBeIgnored { get; set; }

    public bool PotentialPrivate { get; set; }

    public ResolvedDependencyV2 ToResolvedDependencyV2(bool isDirect)
    {
        return ResolvedDependencyCreatorV2.CreateMaven(Guid.NewGuid(), GroupId, ArtifactId, Version, isDirect,
            MavenResolution.IsDevelopmentScope(Scope), PotentialPrivate);
    }

    public static IReadOnlyCollection<MavenTextTreeRow> Parse(Dictionary<string, string> potentialPrivate,
        string rawOutput)
    {
        // Splits on both \n and the platform newline and drops empty entries, so empty output
        // yields an empty list.
        return rawOutput.Split(new[] { "\n", Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
            .Skip(1) // skip the first line that contains project's information (no dependency)
            .Select(outputLine => ParseLine(potentialPrivate, outputLine))
            .ToList();
    }

    private static int GetHierarchyLevel(string outputLine)
    {
        // Takes the later of the two prefix positions plus the prefix length 3. For "|  +-
        // g:a:jar:1.0:compile", "+- " is at 3, so the level is 6. A line with neither prefix
        // throws.
        var calculatedOutputPrefix = MavenDependencyTreeDependencyOutputPrefix.Max(outputLine.IndexOf);
        if (calculatedOutputPrefix < 0)
        {
            throw new Exception(
                $"Failed to parse maven raw dependency line. expected to start with one of: {string.Join(",", MavenDependencyTreeDependencyOutputPrefix)}. got: {outputLine}");
        }

        return calculatedOutputPrefix + MavenDependencyTreeDependencyOutputPrefix.Max(s => s.Length);
    }

    private static MavenTextTreeRow ParseLine(IReadOnlyDictionary<string, string> potentialPrivate, string outputLine)
    {
        var hierarchyLevel = GetHierarchyLevel(outputLine);
        // .NET keeps the last capture of a repeated group name, so when conflict text is present
        // Version is the winning one. A line ending in (g:a:jar:1.0:compile - omitted for conflict
        // with 2.0) yields 2.0. A line that doesn't match gives empty fields, not an error.
        var match = DependencyRegex.Match(outputLine);
        var key = match.Groups["GroupId"].Value + ":" + match.Groups["ArtifactId"].Value;
        // An empty stored version flags every version of group:artifact; otherwise the parsed
        // Version must equal it.
        var isPotentialPrivate = potentialPrivate.TryGetValue(key, out var version) &&
                                 (version == string.Empty || version == match.Groups["Version"].Value);
        return new MavenTextTreeRow
        {
            GroupId = match.Groups["GroupId"].Value,
            ArtifactId = match.Groups["ArtifactId"].Value,
            Version = match.Groups["Version"].Value,
            Scope = match.Groups["Scope"].Value,
            Hierarchy = hierarchyLevel,
            PotentialPrivate = isPotentialPrivate
        };
    }
}
