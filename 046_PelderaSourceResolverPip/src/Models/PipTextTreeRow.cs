/*
 * Parses text dependency-tree output into rows, one per non-empty line. An unindented
 * "name==version" line becomes a root row, and a line containing "- " becomes a child whose
 * Hierarchy is the column where "- " starts. Name and Version are private, so a row's data leaves
 * only through ToResolvedDependencyV2.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.TextTreeParser;

namespace Peldera.SourceResolver.Pip.Models;

public sealed class PipTextTreeRow : ITextTreeRow
{
    private const string PipDependencyTreeDependencyOutputPrefix = "- ";

    public int Hierarchy { get; set; }
    private string Name { get; init; }
    private string Version { get; init; }
    public bool IsDevelopment { get; set; }
    public bool ShouldBeIgnored { get; set; }

    public ResolvedDependencyV2 ToResolvedDependencyV2(bool isDirect)
    {
        // Each call creates a fresh Guid, so converting one row twice yields two distinct
        // identities.
        return new ResolvedDependencyV2(Guid.NewGuid(), Name, Version, isDirect, IsDevelopment,
            ResolvingModuleType.Pip);
    }

    public static IReadOnlyCollection<PipTextTreeRow> Parse(string rawOutput)
    {
        return rawOutput
            .Split(new[] { "\n", Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
            .Select(ParseLine)
            .ToList();
    }

    private static PipTextTreeRow ParseLine(string outputLine)
    {
        var hierarchy = GetHierarchyLevel(outputLine);
        if (hierarchy != 0)
        {
            return GetChildDependency(outputLine, hierarchy);
        }

        return GetRootDependency(outputLine);
    }

    private static int GetHierarchyLevel(string outputLine)
    {
        // The prefix's column is the depth; both an absent prefix (-1) and column 0 give 0, so
        // such a line is parsed as a root.
        var index = outputLine.IndexOf(PipDependencyTreeDependencyOutputPrefix, StringComparison.Ordinal);

        return Math.Max(index, 0);
    }

    private static PipTextTreeRow GetRootDependency(string outputLine)
    {
        // Expects exactly name==version, for example "requests==2.31.0"; a line without == leaves
        // one component, and indexing [1] throws.
        var dependencyComponents = outputLine.Split("==");

        return new PipTextTreeRow
        {
            Name = dependencyComponents[0],
            Version = dependencyComponents[1],
            Hierarchy = 0
        };
    }

    private static PipTextTreeRow GetChildDependency(string outputLine, int hierarchy)
    {
        // Example: "  - urllib3 [required: >=1.21, installed: 1.26.18]" has hierarchy 2. The text
        // after "- " is split on spaces, the first token is the name, and the last token,
        // "1.26.18]", loses its bracket to give the version.
        var dependencyComponentsWithPrefixSpaces = outputLine
            .Substring(hierarchy + PipDependencyTreeDependencyOutputPrefix.Length)
            .Split(" ");

        return new PipTextTreeRow
        {
            Name = dependencyComponentsWithPrefixSpaces[0].Trim(),
            Version = dependencyComponentsWithPrefixSpaces[^1].TrimEnd(']'),
            Hierarchy = hierarchy
        };
    }
}
