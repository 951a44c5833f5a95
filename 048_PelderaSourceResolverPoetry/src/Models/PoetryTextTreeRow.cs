/*
 * Turns the text of an indented dependency tree into flat rows that carry a name and a nesting
 * depth. Version and development flag are left for the caller to fill in. Parse splits the output
 * into non-empty lines, drops a leading virtualenv-creation line, and sends each line through
 * ParseLine. A line holding any branch prefix becomes a child whose depth comes from the prefix's
 * column, and any other line becomes a root at depth 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.TextTreeParser;

namespace Peldera.SourceResolver.Poetry.Models
{
    public sealed class PoetryTextTreeRow : ITextTreeRow
    {
        /// <summary>
        /// Length of every branch prefix below (three glyphs and a space); it is used both to skip
        /// past the prefix and to turn its column into a depth.
        /// </summary>
        private const int LengthPrefix = 4;

        /// <summary>
        /// ASCII and box-drawing forms of the middle and last branch markers; all four are searched
        /// on every line, so either style of output parses.
        /// </summary>
        private const string PoetryDependencyTreePrefixDependencyV1 = "|-- ";
        private const string PoetryDependencyTreePrefixLastDependencyV1 = "`-- ";
        private const string PoetryDependencyTreePrefixDependencyV2 = "├── ";
        private const string PoetryDependencyTreePrefixLastDependencyV2 = "└── ";
        
        private const string PoetryVirtualEnvCreationMessage = "Creating virtualenv ";

        public bool ShouldBeIgnored { get; set; }
        public int Hierarchy { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
        public bool Development { get; set; }

        /// <summary>
        /// A new Guid is drawn on every call, so converting the same row twice gives two different
        /// identities.
        /// </summary>
        public ResolvedDependencyV2 ToResolvedDependencyV2(bool isDirect)
        {
            return new ResolvedDependencyV2(
                Guid.NewGuid(),
                Name,
                Version,
                isDirect,
                Development,
                ResolvingModuleType.Poetry);
        }

        public static IReadOnlyCollection<PoetryTextTreeRow> Parse(string rawOutput)
        {
            // Blank lines are removed, so empty output yields an empty collection.
            var lines = rawOutput.Split(new [] {"\n", Environment.NewLine}, StringSplitOptions.RemoveEmptyEntries);
            if (lines.Length > 0 && lines[0].StartsWith(PoetryVirtualEnvCreationMessage))
            {
                lines = lines[1..];
            }

            return lines
                .Select(ParseLine)
                .ToList();
        }

        private static PoetryTextTreeRow ParseLine(string outputLine)
        {
            var hierarchyLevel = GetHierarchyLevel(outputLine);
            if (hierarchyLevel != -1)
            {
                return GetChildDependency(outputLine, hierarchyLevel);
            }

            return GetRootDependency(outputLine);
        }
        
        /// <summary>
        /// Returns the column where a branch prefix starts, taking the larger of the first match of
        /// each of the four markers, or -1 when none occurs.
        /// </summary>
        private static int GetHierarchyLevel(string line)
        {
            var dependencyIndexPrefixV1 = Math.Max(line.IndexOf(PoetryDependencyTreePrefixDependencyV1, StringComparison.Ordinal),
                line.IndexOf(PoetryDependencyTreePrefixLastDependencyV1, StringComparison.Ordinal));
            
            var dependencyIndexPrefixV2 = Math.Max(line.IndexOf(PoetryDependencyTreePrefixDependencyV2, StringComparison.Ordinal),
                line.IndexOf(PoetryDependencyTreePrefixLastDependencyV2, StringComparison.Ordinal));
            
            return Math.Max(dependencyIndexPrefixV1, dependencyIndexPrefixV2);
        }

        private static PoetryTextTreeRow GetRootDependency(string outputLine)
        {
            var tokens = outputLine.Split(" ");
            return new PoetryTextTreeRow
            {
                Name = tokens[0],
                Hierarchy = 0
            };
        }

        private static PoetryTextTreeRow GetChildDependency(string outputLine, int hierarchy)
        {
            // Name is the first word after the prefix: for "│   └── idna <3,>=2.5" the prefix
            // starts at column 4, the slice begins at 8 and Name is "idna".
            string[] tokens = outputLine[(hierarchy + LengthPrefix)..].Split(" ");
            return new PoetryTextTreeRow
            {
                Name = tokens[0],
                Hierarchy = hierarchy == 1 ? hierarchy : (hierarchy / LengthPrefix) + 1
            };
        }
    }
}
