/*
 * Turns the text output of Bower's dependency-tree command into rows holding a name, a version and
 * an indentation level. The dependencies and devDependencies header lines and the project's own
 * line are filtered out before the remaining lines are parsed. Each kept line must contain exactly
 * one "#" before any "(", otherwise parsing throws. ShouldBeIgnored is not set by this parser.
 */
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.TextTreeParser;
using Peldera.Infra;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Peldera.SourceResolver.Bower.Services
{
    public sealed class BowerTextTreeRow : ITextTreeRow
    {
        public string Name { get; set; }
        public string Version { get; set; }
        public int Hierarchy { get; set; }
        public bool ShouldBeIgnored { get; set; }

        private const string BowerDependencyTreeOutputPrefix = "+--";
        private const string BowerDependencyTreeOutputIgnore = "-- (dependencies)";
        private const string BowerDevDependencyTreeOutputIgnore = "-- (devDependencies)";

        /// <summary>
        /// Each call generates a new Guid, so converting the same row twice yields different ids.
        /// </summary>
        public ResolvedDependencyV2 ToResolvedDependencyV2(bool isDirect)
        {
            return ResolvedDependencyCreatorV2.CreateBower(Guid.NewGuid(), Name, Version, isDirect);
        }

        public static IReadOnlyCollection<BowerTextTreeRow> ParseBowerDependencyTreeOutput(string projectName,
            string rawOutput)
        {
            // Splits on both "\n" and the platform newline and drops empty lines. ToList forces
            // the lazy filters to run here, so a parse error surfaces during this call.
            var result = rawOutput
                .Split(new[] { "\n", Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
                .Where(x => !x.Contains(BowerDependencyTreeOutputIgnore))
                .Where(x => !x.Contains(BowerDevDependencyTreeOutputIgnore))
                .Where(x => !IsProject(x, projectName))
                .Select(CreateBowerTextTreeRow);

            return result.ToList();
        }

        /// <summary>
        /// Parses the line fully, so a malformed line throws even while it is being filtered.
        /// </summary>
        private static bool IsProject(string bowerOutputLine, string projectName)
        {
            var (name, version) = ParseLine(bowerOutputLine);
            return name == projectName;
        }

        private static BowerTextTreeRow CreateBowerTextTreeRow(string bowerOutputLine)
        {
            var (name, version) = ParseLine(bowerOutputLine);

            return new BowerTextTreeRow
            {
                Name = name,
                Version = version,
                Hierarchy = GetHierarchyLevel(bowerOutputLine)
            };
        }

        /// <summary>
        /// Example: "+-- jquery#3.6.0 (latest)" is cut at "(", trimmed and split on "#", giving
        /// name "jquery" and version "3.6.0". TrimStart removes any run of leading '+' and '-'
        /// characters, not only the exact prefix.
        /// </summary>
        private static (string name, string version) ParseLine(string bowerOutputLine)
        {
            var output = bowerOutputLine.Split('(').First().Trim().Split("#");
            if (output.IsNullOrEmpty() || output.Length != 2)
            {
                throw new Exception(
                    $"Unexpected bower output format. Expected to have a phrase with one #. got: {bowerOutputLine}");
            }

            var name = output[0].TrimStart(BowerDependencyTreeOutputPrefix.ToCharArray()).Trim();
            var version = output[1];

            return (name, version);
        }

        /// <summary>
        /// The level is the column where "+--" starts plus its length: "+-- a#1" gives 3 and "
        /// +-- b#2" gives 7. A line without the prefix gives -1 + 3 = 2.
        /// </summary>
        private static int GetHierarchyLevel(string bowerOutputLine)
        {
            return bowerOutputLine.IndexOf(BowerDependencyTreeOutputPrefix, StringComparison.Ordinal) +
                   BowerDependencyTreeOutputPrefix.Length;
        }
    }
}
