/*
 * Parses the text of Gradle's dependencies report into flat rows and converts each row into a
 * resolved dependency. Parse splits the output into lines and cuts it into configuration sections
 * separated by blank lines. It keeps sections that pass the included and excluded scopes, then
 * parses each line into a row with group, artifact, version and indentation depth. Conflict-marked
 * lines, rows with no version and ranged versions are dropped. A version ending in FAILED drops
 * its row and marks the whole result as partial. The class acts as both parser and row: Parse
 * creates new instances with their private properties filled from each line, and
 * ToResolvedDependencyV2 reads them back.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text.RegularExpressions;
using Peldera.Infra;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.TextTreeParser;

namespace Peldera.SourceResolver.Gradle.Models
{
    public sealed class GradleTextTreeRow : IGradleTextTreeRow
    {
        /// <summary>
        /// Matches versions that are ranges rather than fixed pins: a bracketed range such as
        /// [1.0,2.0) or (,1.5], or a trailing-plus dynamic version such as 1.2.+ or a bare +.
        /// </summary>
        private static readonly Regex RangedVersionRegex = new Regex(
            "^(?<openRange>[()\\[\\]])(?<rangeLimits>[^()\\[\\]]+)(?<closeRange>[()\\[\\]])$|^(?<rangeLowerbound>[^+]*)\\+$",
            RegexOptions.Compiled);

        /// <summary>
        /// Tree-drawing characters used in report lines. They are trimmed from both ends of a line
        /// before measuring depth and reading the group id, and the first line that starts with one
        /// of them locates the first section.
        /// </summary>
        private readonly char[] _dependencyCharsPrefix = { '+', '|', '\\' };

        /// <summary>
        /// The character offset where the coordinate starts after the tree prefix; deeper rows get
        /// larger values.
        /// </summary>
        public int Hierarchy { get; set; }

        //we may have virtual project dependencies (project :path/to/project) we need to include them in the result
        private string GroupId { get; set; }
        private string ArtifactId { get; set; }
        private string Version { get; set; }
        private bool Development { get; set; }
        private bool Plugin { get; set; }
        /// <summary>
        /// Set only on project rows, which Parse still returns alongside real dependencies.
        /// </summary>
        public bool ShouldBeIgnored { get; set; }

        public ResolvedDependencyV2 ToResolvedDependencyV2(bool isDirect)
        {
            // The name is group:artifact, and a new Guid is created on every call, so converting
            // the same row twice gives two different ids.
            return new ResolvedDependencyV2(Guid.NewGuid(),
                GroupId + ":" + ArtifactId,
                Version,
                isDirect,
                Development,
                ResolvingModuleType.Gradle,
                Plugin,
                false,
                new ResolvedDependencyAdditionalData
                {
                    ArtifactId = ArtifactId,
                    GroupId = GroupId
                },
                null,
                null,
                false,
                false);
        }

        public DependencyServiceResolutionResult<IGradleTextTreeRow> Parse(string rawOutput, ICollection<string> excludedScopes = null,
            ICollection<string> includedScopes = null, ICollection<string> devDependenciesScopes = null,
            ICollection<string> pluginDependenciesScopes = null)
        {
            // Both a bare "\n" and the platform newline act as separators.
            var gradleRawOutput = rawOutput.Split(new[] { "\n", Environment.NewLine }, StringSplitOptions.None);

            // Whole sections are filtered before individual lines, and each remaining line yields
            // a pair of a partial flag and a possibly null row.
            var dependencyRows = SplitGradleOutputByDependencyConfigurations(gradleRawOutput.ToList(), excludedScopes, includedScopes)
                .Where(deps => !ShouldIgnoreSection(deps.DependencyTextRows))
                .SelectMany(deps => deps.DependencyTextRows
                    .Where(l => !ShouldIgnoreLine(l))
                    .Select(dependencyRow => ParseSingleOutputLine(dependencyRow, deps.Group, devDependenciesScopes, pluginDependenciesScopes)))
                .Aggregate((false, ImmutableList<IGradleTextTreeRow>.Empty),
                    (result, rowResult) =>
                    {
                        (bool resultIsPartial, ImmutableList<IGradleTextTreeRow> textTreeRows) = result;
                        (bool rowIsPartial, IGradleTextTreeRow? textTreeRow) = rowResult;
                        // Null rows are left out, but a failed line's partial flag is still ORed
                        // in, so a single FAILED line makes IsPartialResult true.
                        if (textTreeRow is not null)
                        {
                            textTreeRows = textTreeRows.Add(textTreeRow);
                        }

                        return (resultIsPartial || rowIsPartial, textTreeRows);
                    });


            var (isPartial, rows) = dependencyRows;
            return new DependencyServiceResolutionResult<IGradleTextTreeRow>
            {
                Dependencies = rows,
                IsPartialResult = isPartial
            };
        }

        private static bool ShouldIgnoreLine(string line)
        {
            //when gradle has conflict resolving dependencies he puts a (n) or (c)
            //to signal that this version was not used and the real module is somewhere else in the tree
            return line.Contains("(n)") || line.Contains("(c)");
        }

        //since gradle output series of dependencies trees each having a different configuration, this function
        //splits the output into raw flat output separated by configurations, which later is used for tree creation
        private IEnumerable<GroupDependencies> SplitGradleOutputByDependencyConfigurations(
            IReadOnlyCollection<string> gradleOutput,
            ICollection<string> excludedScopes,
            ICollection<string> includedScopes)
        {
            var result = new List<GroupDependencies>();
            // No output means no sections.
            if (gradleOutput == null || gradleOutput.Count == 0)
            {
                return result;
            }

            // Null scope lists behave as empty ones.
            if (excludedScopes == null)
            {
                excludedScopes = new List<string>();
            }

            if (includedScopes == null)
            {
                includedScopes = new List<string>();
            }

            // Scanning starts one line above the first tree line, which is taken to be the first
            // configuration heading.
            var startIndex = FindStartingIndex(gradleOutput);

            while (startIndex < gradleOutput.Count)
            {
                //For any textual output without a starting character.
                //each "section" is a group (configuration) which holds his dependencies in a tree structure
                //an empty line determines that the previous section is sealed
                var sectionOutput = gradleOutput.Skip(startIndex)
                    .TakeWhile(s => !string.IsNullOrWhiteSpace(s))
                    .ToList();

                // The section is empty when startIndex falls on a blank line; it is then skipped
                // by advancing one line.
                if (sectionOutput.Any())
                {
                    // A heading such as "compileClasspath - Compile classpath for source set
                    // 'main'." yields "compileClasspath".
                    var possibleGroup = ParseConfigurationName(sectionOutput.First());

                    // A non-empty include list takes precedence and the exclude list is then
                    // ignored. For example, includes {compileClasspath} keep only that section,
                    // while with no includes every section not named in the excludes is kept.
                    if ((includedScopes.Count > 0 && includedScopes.Contains(possibleGroup)) //include the dependency configuration
                        || (!includedScopes.Any() && !excludedScopes.Contains(possibleGroup))) //exclude the dependency configuration
                    {
                        result.Add(new GroupDependencies
                        {
                            Group = possibleGroup,
                            DependencyTextRows = sectionOutput.Skip(1).ToList()
                        });
                    }
                }

                // Steps past the section and the blank line that closed it, so the index moves
                // forward by at least one on every pass.
                startIndex += sectionOutput.Count + 1;
            }

            return result;
        }

        private int FindStartingIndex(IReadOnlyCollection<string> gradleOutput)
        {
            var startingIndexes = gradleOutput.Select((line, index) => new { line, index })
                .Where(tuple => _dependencyCharsPrefix.Any(tuple.line.StartsWith))
                .Select(tuple => tuple.index);

            // When no line starts with a tree character the count is returned, and the loop above
            // produces no sections.
            return !startingIndexes.Any() ? gradleOutput.Count : startingIndexes.First() - 1;
        }

        private bool ShouldIgnoreSection(IReadOnlyCollection<string> flatDependencies)
        {
            // Drops sections that are empty, read "No dependencies", or whose first row lacks the
            // "-- " marker.
            return flatDependencies.IsNullOrEmpty() || 
                      flatDependencies.First().Equals("No dependencies") ||
                      GetHierarchyLevel(flatDependencies.First().Trim()) < 0;
        }

        private (bool, IGradleTextTreeRow?) ParseSingleOutputLine(string flatDependencyLine, string dependencyGroup,
            ICollection<string> devDependenciesScopes, ICollection<string> pluginDependenciesScopes)
        {
            ExtractGradleDependencyProperties(flatDependencyLine,
                out string groupId, out string artifactId, out string version,
                out int hierarchyIndex, out bool isPartial);

            // A failed line contributes only its partial flag and no row.
            if (isPartial)
            {
                return (true, null);
            }

            if (pluginDependenciesScopes == null)
            {
                pluginDependenciesScopes = new List<string>();
            }

            var isPlugin = pluginDependenciesScopes.Contains(dependencyGroup);

            // Project rows are returned before the version checks, so they are kept without a real
            // version: the version is fixed at "1" and the row is marked development and ignored.
            if (groupId.EqualsIgnoreCase("project"))
            {
                return (false, new GradleTextTreeRow
                {
                    GroupId = groupId,
                    ArtifactId = artifactId,
                    Version = "1",
                    Hierarchy = hierarchyIndex,
                    Development = true,
                    Plugin = isPlugin,
                    ShouldBeIgnored = true
                });
            }

            // Lines with no version, including those without a recognized tree marker, and ranged
            // versions are dropped without marking the result partial.
            if (version.IsNullOrWhitespace() || IsRangedVersion(version))
            {
                return (false, null);
            }

            if (devDependenciesScopes == null)
            {
                devDependenciesScopes = new List<string>();
            }

            // Any configuration whose name contains "test" or "development", ignoring case, counts
            // as development, for example testRuntimeClasspath, as does any name in the explicit
            // list.
            var isDevelopment = dependencyGroup.Contains("test", StringComparison.InvariantCultureIgnoreCase)
                                || dependencyGroup.Contains("development", StringComparison.InvariantCultureIgnoreCase) ||
                                devDependenciesScopes.Contains(dependencyGroup);


            var row = new GradleTextTreeRow()
            {
                GroupId = groupId,
                ArtifactId = artifactId,
                Version = version,
                Hierarchy = hierarchyIndex,
                Development = isDevelopment,
                Plugin = isPlugin
            };

            return (false, row);
        }

        private void ExtractGradleDependencyProperties(string flatDependencyLine,
            out string groupId, out string artifactId, out string version, out int hierarchyIndex, out bool fail)
        {
            //sample input blueprint: "+--- io.swagger:swagger-annotations:1.5.21 -> 1.6.12"
            var dependencySplitByColon = flatDependencyLine.TrimEnd().Split(':');
            // The prefix offset is measured on the whole line before any splitting.
            hierarchyIndex = GetHierarchyLevel(flatDependencyLine);

            //initialize out variables
            artifactId = string.Empty;
            groupId = string.Empty;
            version = string.Empty;
            fail = false;

            // Without the "-- " marker every out value stays empty, which the caller treats as a
            // missing version.
            if (hierarchyIndex < 0)
            {
                //no recognized pattern
                return;
            }

            // For "+--- io.swagger", trimming gives "--- io.swagger" and Substring(4) leaves
            // "io.swagger". For "|    \--- org.x", trimming gives "    \--- org.x" and
            // Substring(9) leaves "org.x".
            groupId = dependencySplitByColon[0].Trim(_dependencyCharsPrefix).Substring(hierarchyIndex).Trim();

            // With group:artifact:version, the text after the last "->" is the version kept, so
            // "1.5.21 -> 1.6.12" yields 1.6.12.
            if (dependencySplitByColon.Length == 3)
            {
                artifactId = dependencySplitByColon[1].Trim();
                var releaseVersionSplit = dependencySplitByColon[2].Split("->");
                if (releaseVersionSplit.Last()
                    .EndsWith("FAILED", StringComparison.OrdinalIgnoreCase))
                {
                    fail = true;
                    return;
                }

                version = CleanVersion(releaseVersionSplit.Last());
            }
            else if (dependencySplitByColon.Length < 2)
            {
                // With no colon only the group has been read, and the version stays empty.
                return;
            }

            //if two items, the release version is on the second part,
            //but may also contain the original version

            //third or second item can be artifact:originalVersion -> releaseVersion
            //or second item can be released version by itself if a "->" separator was not used in the version
            var versionSplit = dependencySplitByColon[1].Split("->");

            // For example, "+--- org.x:y -> 2.0" gives artifact y and version 2.0.
            if (versionSplit.Length == 2) //if two split parts, the second splitted item is end version
            {
                artifactId = versionSplit[0].Trim();
                if (versionSplit[1].EndsWith("FAILED",
                        StringComparison.OrdinalIgnoreCase))
                {
                    fail = true;
                    return;
                }

                version = CleanVersion(versionSplit[1]);
            }

            //cross project dependencies
            if (dependencySplitByColon.Length == 2 && dependencySplitByColon[0].TrimEnd().EndsWith("project"))
            {
                // "+--- project :core" splits into "+--- project " and "core", giving group
                // project and artifact core.
                artifactId = dependencySplitByColon[1];
            }
        }

        /// <summary>
        /// Strips report markers wherever they appear, so "1.6.12 (*)" becomes "1.6.12".
        /// </summary>
        private static string CleanVersion(string originalVersion)
        {
            return originalVersion.Replace("(n)", "")
                .Replace("(*)", "")
                .Replace("(c)", "")
                .Replace("FAILED", string.Empty)
                .Trim();
        }

        private int GetHierarchyLevel(string flatDependencyLine)
        {
            var stripPrefix = flatDependencyLine.Trim(_dependencyCharsPrefix);
            // For "+--- a:b:1" the trimmed text is "--- a:b:1", the marker is found at 1 and the
            // level is 4. For "|    \--- a:b:1" the level is 9, so each nesting step adds 5.
            var dependencyHierarchySuffix = stripPrefix.IndexOf("-- ", StringComparison.Ordinal);

            if (dependencyHierarchySuffix < 0)
            {
                //index cannot be negative meaning reserved pattern for Gradle input is not present on line input
                return dependencyHierarchySuffix;
            }

            //return true size of the prefix (2 characters for dashes '--' and one padding whitespace ' ' bump '-- ' => 3 chars)
            return dependencyHierarchySuffix + "-- ".Length;
        }

        private static string ParseConfigurationName(string firstLine)
        {
            var configurationSplit = firstLine.IndexOf(" - ", StringComparison.Ordinal);
            // A separator at position 0 is treated as no separator, and the whole line becomes the
            // name.
            if (configurationSplit < 1)
            {
                //this group has no description (something - port of the group)
                return firstLine;
            }

            return firstLine.Substring(0, configurationSplit);
        }

        private bool IsRangedVersion(string version)
        {
            return RangedVersionRegex.Match(version).Success;
        }

        /// <summary>
        /// Holds one configuration's name and its lines after the heading.
        /// </summary>
        private sealed class GroupDependencies
        {
            public string Group { get; set; }
            public IReadOnlyCollection<string> DependencyTextRows { get; set; }
        }
    }
}
