/*
 * Parses the text output of mvn dependency:tree into rows, one per dependency line, each holding
 * its indent and coordinates. A row turns into a resolved dependency whose development flag comes
 * from its scope. Parse drops the first non-empty line. For each remaining line it finds where the
 * tree prefix ends and splits what follows on colons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.TextTreeParser;

namespace Peldera.SourceResolver.Maven.Models;

public sealed class MavenTextTreeRow : ITextTreeRow
{
    /// <summary>
    /// Both prefixes are three characters, so adding their maximum length always steps exactly past
    /// the prefix.
    /// </summary>
    private static readonly string[] MavenDependencyTreeDependencyOutputPrefix = new[] {"+- ", @"\- "};

    private string ArtifactId { get; set; }

    private string GroupId { get; set; }

    private string Scope { get; set; }

    private string Version { get; set; }

    public int Hierarchy { get; set; }

    public bool ShouldBeIgnored { get; set; }

    public ResolvedDependencyV2 ToResolvedDependencyV2(bool isDirect) =>
        ResolvedDependencyCreatorV2.CreateMaven(
            Guid.NewGuid(), GroupId, ArtifactId, Version, isDirect, MavenResolution.IsDevelopmentScope(Scope));

    public static IReadOnlyCollection<MavenTextTreeRow> Parse(string rawOutput) =>
        rawOutput.Split(new[] { "\n", Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
            .Skip(1)
            .Select(ParseLine)
            .ToList();

    private static MavenTextTreeRow ParseLine(string outputLine)
    {
        var hierarchyLevel = GetHierarchyLevel(outputLine);

        // Expects group:artifact:type:version:scope, or group:artifact:type:classifier:version:scope,
        // so the type (and classifier) are skipped; fewer than five parts throws IndexOutOfRangeException.
        var packageMetadata = outputLine[hierarchyLevel..].Split(":");
        var hasClassifier = packageMetadata.Length > 5;

        return new MavenTextTreeRow()
        {
            GroupId = packageMetadata[0],
            ArtifactId = packageMetadata[1],
            Version = packageMetadata[hasClassifier ? 4 : 3],
            Scope = packageMetadata[hasClassifier ? 5 : 4],
            Hierarchy = hierarchyLevel
        };
    }

    private static int GetHierarchyLevel(string outputLine)
    {
        // Max keeps the later match, and -1 means the prefix is absent. Example: "|  \-
        // org.x:y:jar:1.0:compile" finds "\- " at 3 and "+- " at -1, giving 3 + 3 = 6. The slice
        // then starts at "org.x", so Hierarchy is a character offset rather than a depth count.
        var hierarchyLevel = MavenDependencyTreeDependencyOutputPrefix.Max(outputLine.IndexOf);

        return hierarchyLevel < 0
            ? throw new Exception(
                $"Failed to parse maven raw dependency line. expected to start with one of: {string.Join(",", MavenDependencyTreeDependencyOutputPrefix)}. got: {outputLine}")
            : hierarchyLevel + MavenDependencyTreeDependencyOutputPrefix.Max(f => f.Length);
    }
}
