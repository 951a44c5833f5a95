/*
 * Turns the text printed by a Poetry tree listing into flat rows, each holding a package name and
 * a nesting depth, and converts a row into the domain's resolved-dependency record. Static Parse
 * splits the text into lines and drops the status lines. A line with a branch prefix goes to the
 * child path and any other line to the root path. Version and Development are left unset here, for
 * a caller to fill in.
 */
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.TextTreeParser;

namespace Peldera.SourceResolver.Poetry.Models;

public sealed class PoetryTextTreeRow : ITextTreeRow
{
    /// <summary>
    /// Width of each branch prefix below; it is both the number of characters skipped to reach the
    /// name and the column step per nesting level.
    /// </summary>
    private const int LengthPrefix = 4;

    /// <summary>
    /// Two prefix styles are recognised, an ASCII one and a box-drawing one, each with a variant
    /// for the last child under a parent.
    /// </summary>
    private const string PoetryDependencyTreePrefixDependencyV1 = "|-- ";
    private const string PoetryDependencyTreePrefixLastDependencyV1 = "`-- ";
    private const string PoetryDependencyTreePrefixDependencyV2 = "├── ";
    private const string PoetryDependencyTreePrefixLastDependencyV2 = "└── ";

    public bool ShouldBeIgnored { get; set; }
    public int Hierarchy { get; set; }
    public string Name { get; set; }
    public string Version { get; set; }
    public bool Development { get; set; }

    /// <summary>
    /// Each call creates a new Guid, so converting the same row twice yields two distinct
    /// identities.
    /// </summary>
    public ResolvedDependencyV2 ToResolvedDependencyV2(bool isDirect) =>
        new(
            Guid.NewGuid(),
            Name,
            Version,
            isDirect,
            Development,
            ResolvingModuleType.PoetryFile);

    /// <summary>
    /// The split removes blank lines, and the result keeps the output's line order.
    /// </summary>
    public static IReadOnlyCollection<PoetryTextTreeRow> Parse(string rawOutput) =>
        rawOutput.Split(
                new[] { "\n", Environment.NewLine },
                StringSplitOptions.RemoveEmptyEntries
                )
            .Where(ShouldIncludeLine)
            .Select(ParseLine)
            .ToList();

    private static PoetryTextTreeRow ParseLine(string outputLine)
    {
        var hierarchyLevel = GetHierarchyLevel(outputLine);

        // -1 means no branch prefix was found, so the line is treated as a top-level package.
        if (hierarchyLevel != -1)
        {
            return GetChildDependency(outputLine, hierarchyLevel);
        }

        return GetRootDependency(outputLine);
    }

    /// <summary>
    /// Returns the column of whichever prefix starts latest, or -1 when none occurs; IndexOf finds
    /// only the first occurrence of each prefix.
    /// </summary>
    private static int GetHierarchyLevel(in string line)
    {
        var indexV1 = Math.Max(
            line.IndexOf(PoetryDependencyTreePrefixDependencyV1, StringComparison.Ordinal),
            line.IndexOf(PoetryDependencyTreePrefixLastDependencyV1, StringComparison.Ordinal));
        var indexV2 = Math.Max(
            line.IndexOf(PoetryDependencyTreePrefixDependencyV2, StringComparison.Ordinal),
            line.IndexOf(PoetryDependencyTreePrefixLastDependencyV2, StringComparison.Ordinal));
        return Math.Max(indexV1, indexV2);
    }

    private static PoetryTextTreeRow GetRootDependency(in string outputLine)
    {
        // The name is the text before the first space, so a line of "requests" followed by its
        // version and description gives "requests"; the rest of the line is ignored.
        var splitDependency = outputLine.Split(" ");
        var dependencyPackage = splitDependency[0];
        return new PoetryTextTreeRow { Name = dependencyPackage, Hierarchy = 0 };
    }

    private static PoetryTextTreeRow GetChildDependency(in string outputLine, in int hierarchy)
    {
        // Skips past the prefix and takes the text up to the next space as the name. Depth is
        // column / 4 + 1 in integer division: a prefix at column 0 gives 1, at column 4 gives 2,
        // at column 8 gives 3, and a prefix at column 1 maps to 1 through the explicit check.
        var splitDependency = outputLine[(hierarchy + LengthPrefix)..(outputLine.Length)].Split(" ");
        var dependencyPackage = splitDependency[0];
        return new PoetryTextTreeRow
        {
            Name = dependencyPackage,
            Hierarchy = hierarchy == 1 ? hierarchy : hierarchy / LengthPrefix + 1
        };
    }

    /// <summary>
    /// Drops lines that start with either status prefix from Constants, so they are not parsed as
    /// root packages.
    /// </summary>
    private static bool ShouldIncludeLine(string line) =>
        !line.StartsWith(Constants.PoetryVirtualEnvCreationMessage) && !line.StartsWith(Constants.PythonUsing);
}
