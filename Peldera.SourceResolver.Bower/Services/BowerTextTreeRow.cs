/*
 * Parses the text printed by the Bower dependency tree command into rows holding a name, version
 * and depth. Section header rows and the project's own root row are skipped. Each row can then be
 * turned into a V2 resolved dependency with a new node id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.TextTreeParser;
using Peldera.Infra;

namespace Peldera.SourceResolver.Bower.Services;

public sealed class BowerTextTreeRow : ITextTreeRow
{
    private const string BowerDependencyTreeOutputPrefix = "+--";
    private const string BowerDependencyTreeOutputIgnore = "-- (dependencies)";
    private const string BowerDevDependencyTreeOutputIgnore = "-- (devDependencies)";
    
    public string Name { get; set; }
    public string Version { get; set; }
    
    public int Hierarchy { get; set; }
    public bool ShouldBeIgnored { get; set; }
    
    /// <summary>
    /// A new Guid is made per call, so converting the same row twice gives two distinct node ids.
    /// </summary>
    public ResolvedDependencyV2 ToResolvedDependencyV2(bool isDirect) =>
        ResolvedDependencyCreatorV2.CreateBower(Guid.NewGuid(), Name, Version, isDirect);

    /// <summary>
    /// The header filters run before the project filter, so header rows never reach ParseLine,
    /// which throws on lines without exactly one '#'.
    /// </summary>
    public static IReadOnlyCollection<BowerTextTreeRow> ParseBowerDependencyTreeOutput(string projectName, string rawOutput) =>
        rawOutput
            .Split(new[] { "\n", Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
            .Where(row => !row.Contains(BowerDependencyTreeOutputIgnore))
            .Where(row => !row.Contains(BowerDevDependencyTreeOutputIgnore))
            .Where(row => !IsProject(row, projectName))
            .Select(CreateBowerTextTreeRow)
            .ToList();
    
    private static bool IsProject(string bowerOutputLine, string projectName) =>
        ParseLine(bowerOutputLine).name == projectName;

    private static BowerTextTreeRow CreateBowerTextTreeRow(string bowerOutputLine)
    {
        var (dependencyName, version) = ParseLine(bowerOutputLine);
        return new BowerTextTreeRow
        {
            Name = dependencyName, Version = version, Hierarchy = GetHierarchyLevel(bowerOutputLine)
        };
    }
    
    /*
    'bower-dependency-tree -l error' yields something like:
  +-- XXXXX#1.2.3 (2.5.3, 1.8.0, git+http://git-hub/url)
 */

    private static (string name, string version) ParseLine(string bowerOutputLine)
    {
        // Example: "  +-- jquery#1.2.3 (2.5.3)" gives "+-- jquery#1.2.3", split into "+-- jquery"
        // and "1.2.3". TrimStart removes the leading '+' and '-' characters and Trim removes the
        // space, giving "jquery".
        var beforeParentheses = bowerOutputLine.Split('(').First().Trim();
        var splitLine = beforeParentheses.Split("#");
        if (splitLine.IsNullOrEmpty() || splitLine.Length != 2)
        {
            throw new InvalidFileException($"Unexpected bower output format. Expected to have a phrase with one #, instead got: {bowerOutputLine}", ResolvingModuleType.Bower);
        }

        var dependencyName = splitLine[0].TrimStart(BowerDependencyTreeOutputPrefix.ToCharArray()).Trim();
        var version = splitLine[1];
        return (dependencyName, version);
    }

    /// <summary>
    /// Depth is the column just after the "+--" marker; e.g. two leading spaces give 2 + 3 = 5, and
    /// a line without the marker gives -1 + 3 = 2.
    /// </summary>
    private static int GetHierarchyLevel(string bowerOutputLine) =>
        bowerOutputLine.IndexOf(BowerDependencyTreeOutputPrefix, StringComparison.Ordinal) + BowerDependencyTreeOutputPrefix.Length;
}
