/*
 * Parses text dependency-tree output into rows, one row per non-empty line. Where a line contains
 * "- ", its index sets the hierarchy. A line without that prefix is a root in "name==version"
 * form, and a root without "==" is marked to be ignored. For a child line, the text after the
 * prefix is split on spaces, so "  - click [required: >=8, installed: 8.1.7]" gives hierarchy 2,
 * name "click" and version "8.1.7".
 */
#region

using System;
using System.Collections.Generic;
using System.Linq;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.TextTreeParser;

#endregion

namespace Peldera.SourceResolver.Pip.Parsers;

public sealed class PipTreeRow : ITextTreeRow
{
    private const string PipDependencyTreeDependencyOutputPrefix = "- ";

    public int Hierarchy { get; set; }

    public required string Name { get; init; }

    public required string Version { get; init; }

    public bool IsDevelopment { get; set; }

    public bool ShouldBeIgnored { get; set; }

    public ResolvedDependencyV2 ToResolvedDependencyV2(bool isDirect) => new(
        Guid.NewGuid(),
        Name,
        Version,
        isDirect,
        IsDevelopment,
        ResolvingModuleType.Python
    );

    /// <summary>
    /// Splits on both "\n" and the platform newline and drops empty entries.
    /// </summary>
    public static IReadOnlyCollection<PipTreeRow> Parse(string rawOutput) => rawOutput
                                                                             .Split(
                                                                                  new[] { "\n", Environment.NewLine },
                                                                                  StringSplitOptions.RemoveEmptyEntries
                                                                              )
                                                                             .Select(ParseLine)
                                                                             .ToList();

    private static PipTreeRow ParseLine(string outputLine) {
        var hierarchy = GetHierarchyLevel(outputLine);

        return hierarchy != 0
                   ? GetChildDependency(outputLine, hierarchy)
                   : GetRootDependency(outputLine);
    }

    /// <summary>
    /// IndexOf returns -1 when there is no prefix, and Max clamps that to 0. A line starting with
    /// "- " at column 0 also gets 0 and is parsed as a root.
    /// </summary>
    private static int GetHierarchyLevel(string outputLine)
        => Math.Max(outputLine.IndexOf(PipDependencyTreeDependencyOutputPrefix, StringComparison.Ordinal), 0);

    private static PipTreeRow GetRootDependency(string outputLine) {
        var packageData = outputLine.Split("==");

        return new PipTreeRow
               {
                   Name = packageData[0], Version = packageData.Length > 1 ? packageData[1] : null, Hierarchy = 0,
                   ShouldBeIgnored = packageData.Length < 2
               };
    }

    private static PipTreeRow GetChildDependency(string outputLine, int hierarchy) {
        // The first token is the name, and the last token, without its trailing ']', is the
        // version.
        var packageData = outputLine[(hierarchy + PipDependencyTreeDependencyOutputPrefix.Length)..].Split(" ");

        var packageName = packageData[0];
        var packageVersion = packageData[^1];

        return new PipTreeRow
               {
                   Name = packageName.Trim(), Version = packageVersion.TrimEnd(']'), Hierarchy = hierarchy
               };
    }
}
