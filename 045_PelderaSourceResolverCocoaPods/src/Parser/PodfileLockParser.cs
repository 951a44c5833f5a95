/*
 * Turns the text of a Podfile.lock into dependency nodes keyed by a colon-joined name. Lines are
 * first sorted by section. Entries under PODS: become dependency lines, entries under
 * DEPENDENCIES: become the set of directly requested pod names, and reading stops at SPEC REPOS:.
 * The dependency lines are then grouped into pods with their child names. Each pod becomes a
 * ResolvedDependencyV2 with a fresh id, and its children carry the versions locked for them.
 */
using Peldera.Infra;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;

namespace Peldera.SourceResolver.CocoaPods.Parser;

/// <summary>
/// Intermediate record of one pod. The parameterless form has a null Name and serves as the
/// starting point in ProcessDependencyLines before any parent pod is seen.
/// </summary>
internal sealed class PodfileLockDependency
{
    public readonly string Name;
    public readonly string Version;
    public readonly bool IsDirect;
    /// <summary>
    /// A set, so a child listed twice under one pod is kept once.
    /// </summary>
    public readonly ICollection<string> Children = new HashSet<string>();

    public PodfileLockDependency()
    {
    }

    public PodfileLockDependency(string name, string version, bool isDirect)
    {
        Name = name;
        Version = version;
        IsDirect = isDirect;
    }
}

public interface IPodfileLockParser
{
    IDictionary<string, ResolvedDependencyV2> ParsePodfileLock(string fileContent);
}

public sealed class PodfileLockParser : IPodfileLockParser
{
    private const string DirectDepsFirstLine = "DEPENDENCIES:";
    private const string SpecPodsFirstLine = "SPEC REPOS:";
    private const string PodsFirstLine = "PODS:";

    public IDictionary<string, ResolvedDependencyV2> ParsePodfileLock(string fileContent)
    {
        // Splitting on "\r\n" and "\n" keeps Windows line endings from leaving a trailing carriage
        // return, which would stop section headers from matching the switch cases exactly; empty
        // lines are dropped.
        var (allDependenciesLines, allDirectPodsLines) = SeparateFileLines(fileContent.Split(
            new[] { Environment.NewLine, "\r\n", "\n" },
            StringSplitOptions.RemoveEmptyEntries));

        var dependencies = ProcessDependencyLines(allDependenciesLines, allDirectPodsLines);

        return GetResolvedDependenciesV2(dependencies);
    }

    private static (IEnumerable<string> AllDependencies, IEnumerable<string> AllDirectPods)
        SeparateFileLines(string[] fileLines)
    {
        Ensure.NotNullOrEmpty(nameof(fileLines), fileLines);

        var podsSectionFound = false;
        var directDepsSectionFound = false;
        var specReposSectionFound = false;

        var allDependenciesLines = new List<string>();
        var allDirectPodsLines = new HashSet<string>();

        // The flags are never cleared, so once DEPENDENCIES: is seen, every later line counts as a
        // direct pod. Lines before PODS: are discarded.
        foreach (var line in fileLines)
        {
            switch (line)
            {
                case PodsFirstLine:
                {
                    podsSectionFound = true;
                    break;
                }
                case DirectDepsFirstLine:
                {
                    directDepsSectionFound = true;
                    break;
                }
                case SpecPodsFirstLine:
                {
                    specReposSectionFound = true;
                    break;
                }
                default:
                {
                    if (directDepsSectionFound)
                    {
                        allDirectPodsLines.Add(ParseDirectPodLine(line));
                    }
                    else if (podsSectionFound)
                    {
                        allDependenciesLines.Add(line);
                    }

                    break;
                }
            }

            // Checked after the switch, so the SPEC REPOS: header itself ends the scan and no line
            // after it is read.
            if (specReposSectionFound)
            {
                break;
            }
        }

        return (allDependenciesLines, allDirectPodsLines);
    }

    private static IDictionary<string, PodfileLockDependency> ProcessDependencyLines(
        IEnumerable<string> allDependenciesLines,
        IEnumerable<string> allDirectPodsLines)
    {
        var dependencies = new Dictionary<string, PodfileLockDependency>();
        // Holds the pod whose child lines are being collected. It is stored only when the next
        // parent pod starts, or after the loop, so its children are complete by then.
        var previousDependency = new PodfileLockDependency();

        foreach (var line in allDependenciesLines)
        {
            // Two-space entries are pods. Those ending in a colon have child lines below them and
            // become the current parent; the rest are stored at once.
            if (line.StartsWith("  - "))
            {
                var nextDependency = line.EndsWith(":");

                if (!string.IsNullOrEmpty(previousDependency.Name) && nextDependency)
                {
                    dependencies[previousDependency.Name] = previousDependency;
                }

                // For the line "  - Firebase/Core (8.0.0):", the prefix, quotes and colon are
                // removed and the split gives Firebase/Core and (8.0.0). The name becomes
                // Firebase:Core and the version 8.0.0.
                var dependencyData = line.Replace("  - ", string.Empty)
                    .Replace("\"", string.Empty)
                    .TrimEnd(':').Split(" ");
                var name = BuildName(dependencyData[0]);
                var version = dependencyData[1].TrimStart('(').TrimEnd(')');
                // Direct pods are matched on the raw name before BuildName, since
                // ParseDirectPodLine also yields raw names.
                var isDirect = allDirectPodsLines.Contains(dependencyData[0]);

                var dependency = new PodfileLockDependency(name, version, isDirect);

                if (nextDependency)
                {
                    previousDependency = dependency;
                }
                else
                {
                    dependencies[name] = dependency;
                }
            }
            else if (line.StartsWith("    - "))
            {
                var dependencyData = line.Replace("    - ", string.Empty).Replace("\"", string.Empty).Split(" ");
                var childName = BuildName(dependencyData[0]);

                previousDependency.Children.Add(childName);
            }
        }

        // Stores the last parent pod, which no later colon line was left to flush.
        if (!string.IsNullOrEmpty(previousDependency.Name) && !dependencies.ContainsKey(previousDependency.Name))
        {
            dependencies[previousDependency.Name] = previousDependency;
        }

        return dependencies;
    }

    /// <summary>
    /// Subspecs keep both parts and plain pods repeat their name: Firebase/Core gives
    /// Firebase:Core, and Alamofire gives Alamofire:Alamofire.
    /// </summary>
    private static string BuildName(string name)
    {
        return name.Contains("/") ? name.Replace("/", ":") : $"{name}:{name}";
    }

    private static IDictionary<string, ResolvedDependencyV2> GetResolvedDependenciesV2(
        IDictionary<string, PodfileLockDependency> dependencies)
    {
        var resolvedDependencies = new Dictionary<string, ResolvedDependencyV2>();

        foreach (var (_, podDependency) in dependencies)
        {
            // A new GUID is made on every call, so node ids differ between two parses of the same
            // file.
            var resolvedDependency =
                CreateResolvedDependency(Guid.NewGuid(), podDependency.Name, podDependency.Version,
                    podDependency.IsDirect);

            foreach (var childName in podDependency.Children)
            {
                // The child's version is the one locked in the child's own entry, looked up by its
                // built name.
                resolvedDependency.Children.Add(new ChildDependencyId(childName, dependencies[childName].Version));
            }

            resolvedDependencies.Add(podDependency.Name, resolvedDependency);
        }

        return resolvedDependencies;
    }

    private static ResolvedDependencyV2 CreateResolvedDependency(Guid nodeId, string name, string version,
        bool isDirect)
    {
        return new ResolvedDependencyV2(nodeId, name, version, isDirect,
            false, PackageManagersDomain.ResolvingModuleType.CocoaPodsPodspec,
            false, false, null, null, null, false);
    }

    /// <summary>
    /// For the line "  - \"Firebase/Core\" (~&gt; 8.0)", this returns Firebase/Core: the prefix is
    /// removed, the first space-separated token is taken and its quotes are trimmed.
    /// </summary>
    private static string ParseDirectPodLine(string line)
    {
        line = line.Replace("  - ", string.Empty);
        return line.Split(" ")[0].TrimStart('"').TrimEnd('"');
    }
}
