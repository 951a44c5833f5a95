/*
 * Splits dependency tree text into flat rows, one per non-blank line. Each row gets a name, an
 * optional version and an indentation level, and can then be converted into a ResolvedDependencyV2
 * tagged with the Pip module type.
 */
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.TextTreeParser;

namespace Peldera.SourceResolver.Pip.Models;

public sealed class PipTextTreeRow : ITextTreeRow
{
    private const string PipDependencyTreeDependencyOutputPrefix = "- ";

    public int Hierarchy { get; set; }
    public string Name { get; set; }
    public string? Version { get; set; }
    public bool ShouldBeIgnored { get; set; }

    public ResolvedDependencyV2 ToResolvedDependencyV2(bool isDirect)
    {
        return new ResolvedDependencyV2(Guid.NewGuid(), Name, Version, isDirect, false, ResolvingModuleType.Pip, false, false, null, null, null, false);
    }

    public static IReadOnlyCollection<PipTextTreeRow> Parse(string rawOutput)
    {
        return rawOutput
            .Split(new[] {"\n", Environment.NewLine}, StringSplitOptions.RemoveEmptyEntries)
            .Select(ParseLine)
            .ToList();
    }

    private static PipTextTreeRow ParseLine(string outputLine)
    {
        var hierarchy = GetHierarchyLevel(outputLine);
        if (hierarchy == 0)
            return GetRootDependency(outputLine);

        return GetChildDependency(outputLine, hierarchy);
    }

    private static int GetHierarchyLevel(string outputLine)
    {
        // The level is the character index of the first "- ", so it counts indentation columns,
        // not tree depth.
        var index = outputLine.IndexOf(PipDependencyTreeDependencyOutputPrefix, StringComparison.Ordinal);

        // Temporary implementation, to handle unparsable lines like: WARN: not supported in current OS
        return Math.Max(index, 0);
    }

    private static PipTextTreeRow GetRootDependency(string outputLine)
    {
        // Example: "requests==2.31.0" gives name "requests", version "2.31.0" and ShouldBeIgnored
        // false. A line without "==" keeps its whole text as the name, has no version and is
        // flagged to be ignored.
        var packageInfo = outputLine.Split("==");

        return new PipTextTreeRow
        {
            Name = packageInfo[0],
            Version = packageInfo.Length > 1 ? packageInfo[1] : null,
            Hierarchy = 0,
            ShouldBeIgnored = packageInfo.Length < 2
        };
    }

    private static PipTextTreeRow GetChildDependency(string outputLine, int hierarchy)
    {
        // Example: "  - urllib3 [required: >=1.21, installed: 1.26.18]" has level 2. The text from
        // index 4 is split on spaces: the first token is the name, and the last token, minus "]",
        // is the version "1.26.18".
        var packageInfo = outputLine[(hierarchy + PipDependencyTreeDependencyOutputPrefix.Length)..].Split(" ");

        return new PipTextTreeRow
        {
            Name = packageInfo[0].Trim(),
            Version = packageInfo[^1].TrimEnd(']'),
            Hierarchy = hierarchy
        };
    }
}
