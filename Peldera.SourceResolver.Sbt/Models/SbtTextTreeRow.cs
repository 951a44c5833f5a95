/*
 * Parses an sbt dependency graph in dot format into flat rows with nesting levels, and converts
 * rows into resolved dependencies. Parse collects each quoted edge into a map of graph nodes keyed
 * by their text. Nodes never seen as an edge target become roots. It then walks depth-first from
 * the roots' children, so top-level rows get level 0. Evicted nodes produce no row, but their
 * children are still walked at the evicted node's level.
 */
using System.Text.RegularExpressions;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.TextTreeParser;

namespace Peldera.SourceResolver.Sbt.Models;

public sealed class SbtTextTreeRow : ITextTreeRow
{
    public SbtTextTreeRow(string organization, string name, string version, bool development, int hierarchy)
    {
        Name = name;
        Version = version;
        Hierarchy = hierarchy;
        Development = development;
        Organization = organization;
    }

    private SbtTextTreeRow()
    {
    }

    private string Organization { get; set; }
    private string Name { get; set; }
    private string Version { get; set; }
    private bool Development { get; set; }
    public int Hierarchy { get; set; }

    public bool ShouldBeIgnored { get; set; }

    public ResolvedDependencyV2 ToResolvedDependencyV2(bool isDirect)
    {
        // The name passed on is "organization:name", and each call creates a new identifier.
        return new ResolvedDependencyV2(Guid.NewGuid(), Organization + ":" + Name, Version, isDirect, Development,
            ResolvingModuleType.Sbt);
    }

    /// <summary>
    /// Matches one quoted edge line ending in a newline, capturing source, target and optional
    /// bracketed attributes; lines without a quoted arrow produce no match and are ignored.
    /// </summary>
    private const string DiscardUnnecessaryLinesRegex = "\\s+\"(?<source>.*)\"\\s+->\\s+\"(?<target>.*)\"(\\s+(?<evicted>\\[.*\\]))*\\n";

    public static DependencyServiceResolutionResult<SbtTextTreeRow> Parse(string rawOutput)
    {
        var allDependencies = new Dictionary<string, SbtDependency>();
        ParseFileOutputToObjects(allDependencies, rawOutput);
        // Roots are nodes seen as a source but never as a target; their own text produces no row,
        // only their descendants do.
        var direct = allDependencies.Where(x => x.Value.IsDirect);
        var dependencies = BuildSbtTextTree(allDependencies, direct.SelectMany(x => x.Value.Children));
        
        return new DependencyServiceResolutionResult<SbtTextTreeRow>
        {
            Dependencies = dependencies,
            IsPartialResult = false
        };
    }

    private static void ParseFileOutputToObjects(
        IDictionary<string, SbtDependency> allDependencies,
        string rawOutput)
    {
        var matches = Regex.Matches(rawOutput, DiscardUnnecessaryLinesRegex);
        // Identical edge lines are handled only once.
        var distinctMatches = matches.DistinctBy(p => p.Value);
        foreach (var match in distinctMatches)
        {
            // The evicted group shows dependencies that if were used this project wont compile.
            // Details: https://www.scala-sbt.org/0.13/docs/Dependency-Management.html#Conflict+management
            var source = match.Groups["source"].Value;
            var target = match.Groups["target"].Value;
            var evictedAttribute = match.Groups["evicted"].Value;
            // Self-edges are skipped, so a node never becomes its own child.
            if (source == target)
            {
                continue;
            }

            var root = GetNode(allDependencies, source) ?? CreateNode(allDependencies, source, true);
            // The flag is reassigned for every edge this node is the source of, so the last such
            // edge decides it.
            root.Evicted = !string.IsNullOrEmpty(evictedAttribute);

            var child = GetNode(allDependencies, target) ?? CreateNode(allDependencies, target, false);
            // A node created as a root earlier loses that status once it appears as a target.
            child.IsDirect = false;
            root.Children.Add(child);
        }
    }

    private static IReadOnlyCollection<SbtTextTreeRow> BuildSbtTextTree(
        IDictionary<string, SbtDependency> allDependencies,
        IEnumerable<SbtDependency> dependencies,
        int parentHierarchy = -1)
    {
        var result = new List<SbtTextTreeRow>();
        foreach (var dependency in dependencies)
        {
            var node = GetNode(allDependencies, dependency.Text);
            if (node is null)
            {
                // Children all come from the map, so this fires only when a node is missing;
                // GetDependencies in SbtService turns it into an empty result.
                throw new BuildDependenciesHierarchyException($"The dependency: {dependency.Text} was not found!", ResolvingModuleType.Sbt);
            }
            
            // Example: under parentHierarchy -1 a non-evicted child gets level 0 and its children
            // level 1; an evicted child emits nothing and its children get level 0.
            var hierarchy = parentHierarchy;
            if (!node.Evicted)
            {
                hierarchy++;
                result.Add(CreateSbtTextTreeRow(dependency.Text, hierarchy));
            }
            result.AddRange(BuildSbtTextTree(allDependencies, node.Children, hierarchy));
        }
                
        return result;
    }
    
    private static SbtDependency? GetNode(IDictionary<string, SbtDependency> map, string dependency)
    {
        if (!map.TryGetValue(dependency, out SbtDependency? node)) 
        { 
            return null; 
        } 
        
        return node;
    }
    
    private static SbtDependency CreateNode(IDictionary<string, SbtDependency> map, string dependency, bool isDirect)
    {
        var node = new SbtDependency(dependency, isDirect);
        // Only called after GetNode found nothing, so the key is new here.
        map.TryAdd(dependency, node);
        
        return node;
    }

    private static SbtTextTreeRow CreateSbtTextTreeRow(string dependency, int hierarchy)
    {
        // Splits "organization:name:version", e.g. "org.example:lib:1.0" into org.example, lib and
        // 1.0; missing parts become empty strings and extra parts are ignored.
        var parts = dependency.Split(":");
        return new SbtTextTreeRow
        {
            Hierarchy = hierarchy,
            Name = parts.ElementAtOrDefault(1)?.Trim() ?? string.Empty,
            Version = parts.ElementAtOrDefault(2)?.Trim() ?? string.Empty,
            Organization = parts.ElementAtOrDefault(0)?.Trim() ?? string.Empty
        };
    }

    public bool Compare(SbtTextTreeRow? obj)
    {
        // Equality ignores Hierarchy and Development, so a test row matches its compile
        // counterpart at any level.
        return obj != null && Name == obj.Name && Organization == obj.Organization && Version == obj.Version;
    }

    public void SetAsDevDependency() => Development = true;
    
    /// <summary>
    /// A graph node used only while parsing; Text is the dot node label and also the dictionary
    /// key.
    /// </summary>
    internal sealed class SbtDependency
    {
        public SbtDependency(string name, bool isDirect)
        {
            Text = name;
            Evicted = false;
            IsDirect = isDirect;
            Children = new List<SbtDependency>();
        }

        public string Text { get; }
        public bool Evicted { get; set; }
        public bool IsDirect { get; set; }
        public List<SbtDependency> Children { get; }

        public override string ToString()
        {
            return Text;
        }
    }
}
