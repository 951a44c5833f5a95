/*
 * Turns Podfile.lock text into resolved dependencies keyed by "pod:subspec" names. The text is
 * split into non-empty lines. The PODS section gives pod lines and the DEPENDENCIES section gives
 * direct pod names. The PODS lines become intermediate pods with version, directness and child
 * names. Each is then converted to a ResolvedDependencyV2 with a new node id, linked only to
 * children found in the same file. Children that cannot be found are logged.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.Infra;

namespace Peldera.SourceResolver.CocoaPods.Parser;

public sealed class PodfileLockParser : IPodfileLockParser
{
    private const string DirectDepsFirstLine = "DEPENDENCIES:";
    private const string SpecPodsFirstLine = "SPEC REPOS:";
    private const string PodsFirstLine = "PODS:";
    private readonly IExtendedLogger _logger;

    public PodfileLockParser(IExtendedLogger logger)
    {
        _logger = logger;
    }
        
    public IDictionary<string, ResolvedDependencyV2> ParsePodfileLock(string fileContent)
    {
        // Lines are split on the platform newline, CRLF and LF, and empty lines are dropped.
        var (dependenciesLines, directPodsLines) = SeparateFileLines(fileContent.Split(new string[] { Environment.NewLine, "\r\n", "\n" },
            StringSplitOptions.RemoveEmptyEntries));
            
        var allDependencies = ProcessDependencyLines(dependenciesLines,directPodsLines);
            
        return GetResolvedDependenciesV2(allDependencies);
    }

    /// <summary>
    /// Section headers must match the whole line exactly. "PODS:" starts recording, "DEPENDENCIES:"
    /// switches to collecting direct pod names, and "SPEC REPOS:" ends the scan. Lines before PODS
    /// are ignored. Direct collection is checked first, so once DEPENDENCIES starts no further pod
    /// lines are recorded. Ensure rejects an input with no lines.
    /// </summary>
    private static (IEnumerable<string>, IEnumerable<string>) SeparateFileLines(string[] fileLines)
    {
        Ensure.NotNullOrEmpty(nameof(fileLines), fileLines);

        bool record = false;
        bool isDirectPod = false;
        bool finished = false;
        List<string> lines = new List<string>();
        HashSet<string> directPods = new HashSet<string>();
        foreach (var line in fileLines)
        {
            switch (line)
            {
                case PodsFirstLine:
                    record = true;
                    break;
                
                case DirectDepsFirstLine:
                    isDirectPod = true;
                    break;
                
                case SpecPodsFirstLine:
                    finished = true;
                    break;
                
                default:
                {
                    if (isDirectPod)
                    {
                        directPods.Add(ParseDirectPodLine(line));
                        break;
                    }
                    if (record)
                    {
                        lines.Add(line);
                    }
                    break;
                }
            }

            if (finished)
            {
                break;
            }
        }

        return (lines, directPods);
    }

    /// <summary>
    /// A top-level "  - " line ending in a colon opens a pod with children, which stay pending in
    /// lastDependency. The pending pod is stored when the next such pod appears, or at the end.
    /// Other top-level pods are stored at once. "    - " lines add children to the pending pod. For
    /// example, "  - AFNetworking (4.0.1):" followed by "    - AFNetworking/NSURLSession (= 4.0.1)"
    /// gives key "AFNetworking:AFNetworking", version "4.0.1", and child
    /// "AFNetworking:NSURLSession".
    /// </summary>
    private static IDictionary<string, PodfileLockDependency> ProcessDependencyLines(IEnumerable<string> allDependenciesLines, IEnumerable<string> allDirectPodsLines)
    {
        Dictionary<string, PodfileLockDependency> allDependencies = new ();
        PodfileLockDependency lastDependency = new();
        foreach (var line in allDependenciesLines)
        {
            if (line.StartsWith("  - "))
            {
                bool endedWithColon = line.EndsWith(":");

                // Stores the previous pod with children before the new one replaces it; the
                // placeholder has no name and is skipped.
                if (!string.IsNullOrEmpty(lastDependency.Name) && endedWithColon)
                {
                    allDependencies[lastDependency.Name!] = lastDependency;
                }

                var splitLineFormat = line
                    .Replace("  - ", string.Empty)
                    .Replace("\"", string.Empty)
                    .TrimEnd(':')
                    .Split(" ");
                var name = BuildName(splitLineFormat[0]);
                // The second token loses its parentheses, so "(4.0.1)" becomes "4.0.1". A pod line
                // with no space throws an index error.
                var version = splitLineFormat[1].TrimStart('(').TrimEnd(')');

                // Directness compares the raw token, before "pod:subspec" building, with the names
                // taken from DEPENDENCIES.
                var dependency = new PodfileLockDependency(name, version, allDirectPodsLines.Contains(splitLineFormat[0]));

                if (endedWithColon)
                {
                    lastDependency = dependency;
                }
                else
                {
                    allDependencies[name] = dependency;
                }
            }
            else if (line.StartsWith("    - "))
            {
                var name = BuildName(line
                    .Replace("    - ", string.Empty)
                    .Replace("\"", string.Empty)
                    .Split(" ")[0]);

                lastDependency.Children.Add(name);
            }
        }

        // The last pending pod is only added if its name is not already a key.
        if (!string.IsNullOrEmpty(lastDependency.Name))
        {
            allDependencies.TryAdd(lastDependency.Name!, lastDependency);
        }
        return allDependencies;
    }

    /// <summary>
    /// Joins pod and subspec with a colon. "Firebase" becomes "Firebase:Firebase", and
    /// "Firebase/Core" becomes "Firebase:Core".
    /// </summary>
    private static string BuildName(string name)
    {
        return !name.Contains("/") ? name + ":" + name : name.Replace("/", ":");
    }
    
    /// <summary>
    /// Each pod gets a new Guid. Child links carry the child's name and version only when the child
    /// is a key in the same map.
    /// </summary>
    private IDictionary<string, ResolvedDependencyV2> GetResolvedDependenciesV2(IDictionary<string, PodfileLockDependency> dependencies)
    {
        var resolvedDependencies = new Dictionary<string, ResolvedDependencyV2>();

        foreach (var (_, dependency) in dependencies)
        {
            var resolvedDependency = CreateResolvedDependency(Guid.NewGuid(), dependency.Name, dependency.Version, dependency.IsDirect);

            foreach (var dependencyChild in dependency.Children)
            {
                if (dependencies.TryGetValue(dependencyChild, out PodfileLockDependency childDependency))
                {
                    resolvedDependency.Children.Add(new ChildDependencyId(dependencyChild, childDependency.Version));
                }
                else
                {
                    _logger.Warning($"The dependency {dependencyChild} was not found in the lock file.");
                }
            }
            resolvedDependencies.Add(dependency.Name, resolvedDependency);
        }
        return resolvedDependencies;
    }
    
    /// <summary>
    /// Every pod is marked not development, not plugin and not test.
    /// </summary>
    private static ResolvedDependencyV2 CreateResolvedDependency(Guid nodeId, string name, string version, bool isDirect)
    {
        return new ResolvedDependencyV2(
                nodeId: nodeId,
                name: name,
                version: version,
                isDirect: isDirect,
                isDevelopment: false,
                resolvingModuleType: ResolvingModuleType.CocoaPodsDependencyResolver,
                isPluginDependency: false,
                isTestDependency: false);
    }
    
    /// <summary>
    /// Takes the pod name before the first space and trims quotes, so "  - Alamofire (~&gt; 5.0)"
    /// gives "Alamofire".
    /// </summary>
    private static string ParseDirectPodLine(string line)
    {
        line = line.Replace("  - ", string.Empty);
        return line.Split(" ")[0].TrimStart('"').TrimEnd('"');
    }
}
