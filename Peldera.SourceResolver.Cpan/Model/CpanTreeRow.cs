using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.TextTreeParser;
using System.Text.RegularExpressions;

namespace Peldera.SourceResolver.Cpan.Model;

public sealed class CpanTreeRow : ITextTreeRow
{
    private static readonly Regex Number = new(@"\d+", RegexOptions.Compiled);
    private static readonly char[] PackageNameSeparators = { '-', '_' };

    public bool ShouldBeIgnored { get; set; }
    public int Hierarchy { get; set; }
    public required string Name { get; init; }
    public required string Version { get; init; }
    public required bool IsDevelopment { get; init; }

    public ResolvedDependencyV2 ToResolvedDependencyV2(bool isDirect) =>
        new(
            Guid.NewGuid(),
            Name,
            Version,
            isDirect,
            IsDevelopment,
            ResolvingModuleType.Cpan,
            false,
            false
        );

    public static IReadOnlyCollection<CpanTreeRow> Parse(string rawOutput)
    {
        return rawOutput.Split(["\r\n", "\n", Environment.NewLine], StringSplitOptions.RemoveEmptyEntries)
            .Select(ParseLine)
            .ToList();
    }

    private static CpanTreeRow ParseLine(string outputLine)
    {
        var hierarchyLevel = GetHierarchyLevel(outputLine);
        return GetDependency(outputLine, hierarchyLevel);
    }

    private static int GetHierarchyLevel(string outputLine) =>
        outputLine.TakeWhile(char.IsWhiteSpace).Count();

    private static CpanTreeRow GetDependency(string outputLine, int hierarchy)
    {
        var dependencyHierarchyAndVersion = outputLine[hierarchy..^0];
        var dependencyAndVersion = dependencyHierarchyAndVersion.Split(" ")[1];
        var probableVersion = StrategyBasedOnLastSectionContainingNumbers(dependencyAndVersion);
        var indexOfVersion = dependencyAndVersion.IndexOf(probableVersion, StringComparison.InvariantCulture);
        indexOfVersion = indexOfVersion < 1 ? dependencyAndVersion.Length - 2 : indexOfVersion - 1;
        var nameOfPackage = dependencyAndVersion[1..indexOfVersion];
        return new CpanTreeRow
        {
            Name = nameOfPackage,
            Version = probableVersion,
            Hierarchy = hierarchy,
            IsDevelopment = false,
        };
    }

    // There are dependencies which have the form (Something::Details)
    // where Something::Details doesn't contain any numbers, so we cannot use simple strategies like
    // splitting the string at the first point we find a number
    // We should use a strategy based on getting the last section out of "Something::Details" which contains a number
    private static string StrategyBasedOnLastSectionContainingNumbers(ReadOnlySpan<char> spannedVersion)
    {
        var version = spannedVersion.TrimStart('(').TrimEnd(')');
        var versionSections = version.ToString().Split(PackageNameSeparators, StringSplitOptions.RemoveEmptyEntries);

        // Inverse them so we can easily iterate them from the end of the array towards the beginning
        foreach (var section in versionSections.Reverse())
        {
            if (!Number.IsMatch(section))
            {
                continue;
            }

            return section;
        }

        return string.Empty;
    }
}
