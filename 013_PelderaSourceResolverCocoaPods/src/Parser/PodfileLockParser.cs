/*
 * Parses Podfile.lock text into ResolvedDependencyV2 nodes keyed by pod name. The text is split
 * into non-empty lines. SeparateFileLines collects the lines after PODS: as pod entries and the
 * lines after DEPENDENCIES: as direct pod names, stopping at SPEC REPOS:. ProcessDependencyLines
 * reads two-space pod entries and their four-space child entries into PodfileLockDependency
 * records, naming each pod through BuildName. GetResolvedDependenciesV2 then turns each record
 * into a node with a fresh Guid and child ids that carry each child's version.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.Infra;

namespace Peldera.SourceResolver.CocoaPods.Parser
{
    public sealed class PodfileLockParser : IPodfileLockParser
    {
        private const string DirectDepsFirstLine = "DEPENDENCIES:";
        private const string SpecPodsFirstLine = "SPEC REPOS:";
        private const string PodsFirstLine = "PODS:";

        public IDictionary<string, ResolvedDependencyV2> ParsePodfileLock(string fileContent)
        {
            // CRLF is listed before LF so that a Windows line break yields one split with no stray
            // carriage return, and RemoveEmptyEntries drops blank lines.
            var (dependenciesLines, allDirectPodsLines) = SeparateFileLines(fileContent.Split(new[] { "\r\n", "\n", Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries));
            var dependencies = ProcessDependencyLines(dependenciesLines, allDirectPodsLines);
            return GetResolvedDependenciesV2(dependencies);
        }

        private static (IEnumerable<string> allDependenciesLines, IEnumerable<string> allDirectPodsLines) SeparateFileLines(string[] fileLines)
        {
            Ensure.NotNullOrEmpty(nameof(fileLines), fileLines);
            // The three flags only ever switch on, so each header opens a section that lasts until
            // a later header takes over or the scan stops.
            var hasDependeciesRange = false;
            var hasDirectDependeciesRange = false;
            var hasSpecDependeciesRange = false;
            var allDependenciesLines = new List<string>();
            var allDirectPodsLines = new HashSet<string>();

            foreach (var line in fileLines)
            {
                // Headers match only as whole lines, with no surrounding whitespace. Once
                // DEPENDENCIES: is seen, every later line goes to the direct set, because that
                // check comes before the pods one. SPEC REPOS: ends the scan.
                switch (line)
                {
                    case PodsFirstLine:
                        hasDependeciesRange = true;
                        continue;
                    case DirectDepsFirstLine:
                        hasDirectDependeciesRange = true;
                        continue;
                    case SpecPodsFirstLine:
                        hasSpecDependeciesRange = true;
                        break;
                }

                if (hasSpecDependeciesRange)
                {
                    break;
                }

                if (hasDirectDependeciesRange)
                {
                    // Example: "  - Alamofire (~> 5.0)" adds Alamofire.
                    allDirectPodsLines.Add(ParseDirectPodLine(line));
                    continue;
                }

                if (hasDependeciesRange)
                {
                    allDependenciesLines.Add(line);
                }
            }

            return (allDependenciesLines, allDirectPodsLines);
        }

        private static IDictionary<string, PodfileLockDependency> ProcessDependencyLines(IEnumerable<string> allDependenciesLines, IEnumerable<string> allDirectPodsLines)
        {
            var podInfosDic = new Dictionary<string, PodfileLockDependency>();
            var lastListDependency = new PodfileLockDependency();

            foreach (var dependencyLine in allDependenciesLines)
            {
                // A two-space item is a pod with its resolved version. A trailing colon means
                // four-space child items follow it.
                if (dependencyLine.StartsWith("  - "))
                {
                    var hasChildrenLines = dependencyLine.EndsWith(":");

                    // A pending parent is stored only when the next pod that itself has children
                    // starts, or after the loop.
                    if (!string.IsNullOrEmpty(lastListDependency.Name) && hasChildrenLines)
                    {
                        podInfosDic[lastListDependency.Name] = lastListDependency;
                    }

                    // Example: "  - Firebase/Core (6.0.0):" becomes ["Firebase/Core", "(6.0.0)"],
                    // giving the name Firebase:Core and the version 6.0.0.
                    var lineParts = dependencyLine.Replace("  - ", string.Empty).Replace("\"", string.Empty).TrimEnd(':').Split(" ");
                    var childName = BuildName(lineParts[0]);
                    // lineParts[1] must exist. A pod line with no version after a space throws
                    // IndexOutOfRangeException, which the resolver records as AnalyzerFailed.
                    var childUserVersion = lineParts[1].TrimStart('(').TrimEnd(')');

                    // The direct lookup uses the raw slash form, which is the form
                    // ParseDirectPodLine keeps.
                    var dependency = new PodfileLockDependency(childName, childUserVersion, allDirectPodsLines.Contains(lineParts[0]));

                    if (hasChildrenLines)
                    {
                        lastListDependency = dependency;
                    }          
                    else
                    {
                        podInfosDic[childName] = dependency;
                    }
                }
                else if (dependencyLine.StartsWith("    - "))
                {
                    // Example: "    - Alamofire (= 5.0)" adds Alamofire:Alamofire. The version
                    // here is ignored, and it is taken later from the child's own entry.
                    var lineParts = dependencyLine.Replace("    - ", string.Empty).Replace("\"", string.Empty).Split(" ");
                    var childName = BuildName(lineParts[0]);
                    lastListDependency.Children.Add(childName);
                }
            }

            // Commits the last pending parent unless an entry with that name was already stored.
            if (!string.IsNullOrEmpty(lastListDependency.Name) && !podInfosDic.ContainsKey(lastListDependency.Name))
            {
                podInfosDic[lastListDependency.Name] = lastListDependency;
            }

            return podInfosDic;
        }

        private static string BuildName(string name)
        {
            // Examples: "Firebase/Core" gives Firebase:Core, "A/B/C" gives A:B:C, and "Alamofire"
            // gives Alamofire:Alamofire.
            return name.Contains("/") ? name.Replace("/", ":") : $"{name}:{name}";
        }
    
        private static IDictionary<string, ResolvedDependencyV2> GetResolvedDependenciesV2(IDictionary<string, PodfileLockDependency> dependencies)
        {
            var result = new Dictionary<string, ResolvedDependencyV2>();

            foreach (var (_, podfileLockDependency) in dependencies)
            {
                // Each node gets a new Guid, so ids differ between two parses of the same file.
                var resolvedDependency = CreateResolvedDependency(Guid.NewGuid(), podfileLockDependency.Name, podfileLockDependency.Version, podfileLockDependency.IsDirect);

                // Add children dependencies
                foreach (var podChild in podfileLockDependency.Children)
                {
                    // A child's version comes from its own entry, and a child name with no entry
                    // throws KeyNotFoundException.
                    resolvedDependency.Children.Add(new ChildDependencyId(podChild, dependencies[podChild].Version));
                }

                result.Add(podfileLockDependency.Name, resolvedDependency);
            }

            return result;
        }

        private static ResolvedDependencyV2 CreateResolvedDependency(Guid nodeId, string name, string version, bool isDirect)
        {
            // Passes the name, version and direct flag, and the remaining arguments are the same
            // for every CocoaPods node.
            return new ResolvedDependencyV2(nodeId, name, version, isDirect, false,
                ResolvingModuleType.CocoaPods, false, false, null, null, null, false, false);
        }

        private static string ParseDirectPodLine(string line)
        {
            // Only the quotes at the ends of the first token are trimmed; for example, "  -
            // \"Firebase/Core\"" gives Firebase/Core.
            line = line.Replace("  - ", string.Empty);
            return line.Split(" ")[0].TrimStart('"').TrimEnd('"');
        }
    }
}
