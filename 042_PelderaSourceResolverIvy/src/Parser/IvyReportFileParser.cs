/*
 * Turns a folder of Ivy XML reports into a dependency tree. Each report is deserialized and every
 * non-evicted module revision becomes a node keyed org:name:version, shared across all reports;
 * callers matching the report's own project mark a node as direct, and other callers become parent
 * nodes that record the child. After all files are read, every node is added to the resolution
 * service and then linked to its children by key. Any exception is logged as a warning and
 * rethrown.
 */
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.Ivy.Parser;

using System.Xml.Serialization;

public sealed class IvyReportFileParser : IIvyReportFileParser
{
    private readonly IExtendedLogger _logger;

    public IvyReportFileParser(IExtendedLogger logger)
    {
        _logger = logger;
    }

    public void ResolveReportFileNewTree(IDependencyResolutionService dependencyResolutionService, string ivyReportFilesDir)
    {
        try
        {
            // Node map and a parallel child-key map; every key added to one is added to the other,
            // which is why later lookups by key succeed.
            var resolvedDependencies = new Dictionary<string, ResolvedDependencyV2>();
            // Takes every file in the folder, whatever its extension, without descending into
            // subfolders.
            var files = Directory.GetFiles(ivyReportFilesDir);
            var children = new Dictionary<string, List<string>>();
            foreach (var reportFile in files)
            {
                using var reader = new FileStream(reportFile, FileMode.Open);
                var serializer = new XmlSerializer(typeof(IvyReportFile));
                var result = (IvyReportFile)serializer.Deserialize(reader)!;
                if (result is null)
                {
                    continue;
                }

                // A report without an info or dependencies element throws here and ends the whole
                // resolution through the catch below.
                var projectOrganisation = result.Info!.Organisation!;
                var projectModule = result.Info.Module!;
                var projectRevision = result.Info.Revision!;
                foreach (var dependency in result.Dependencies!.Modules.EmptyIfNull())
                {
                    ResolveDependency(resolvedDependencies, children, dependency, projectOrganisation, projectRevision, projectModule);
                }
            }

            // All nodes are added before any edge, so the edges are wired only in this second
            // pass; resolvedDependencies[child] cannot miss because child keys come from
            // ProcessDependency.
            foreach (var (key, resolvedDependency) in resolvedDependencies)
            {
                dependencyResolutionService.AddDependency(resolvedDependency);
                if (children.TryGetValue(key, out var childs))
                {
                    foreach (var child in childs)
                    {
                        dependencyResolutionService.AddChildDependency(resolvedDependency, resolvedDependencies[child]);
                    }
                }
            }
        }
        catch (Exception e)
        {
            _logger.Warning("Failed to resolve Ivy dependencies due to an unexpected error", e);
            throw;
        }
    }

    /// <summary>
    /// Handles one module entry: each revision is its own node, and its callers decide whether it
    /// is direct and which parents list it as a child.
    /// </summary>
    private static void ResolveDependency(IDictionary<string, ResolvedDependencyV2> resolvedDependencies,
                                          IDictionary<string, List<string>> children,
                                          ModuleIvyReport dependency,
                                          string projectOrganisation,
                                          string projectRevision,
                                          string projectName)
    {
        var depOrg = dependency.Organisation!;
        var depName = dependency.Name!;

        foreach (var revision in dependency.Revisions!)
        {
            var depVersion = revision.Name!;
            // Any value of the evicted attribute, even an empty one, skips the revision.
            if (revision.Evicted is not null)
            {
                continue;
            }

            var isRootDependency = false;
            var parentsIds = new List<string>();
            var dependencyId = new ChildDependencyId(GetDependencyName(depOrg, depName), depVersion);
            // Example: in a report for project acme:app:1.0, a caller acme/app/1.0 only marks the
            // revision as direct, while a caller org.x/lib/2.0 creates or reuses node
            // "org.x:lib:2.0" and records this revision under it.
            foreach (var parentDependency in revision.Callers!)
            {
                if (ParentIsProjectInfo(parentDependency, projectOrganisation, projectRevision, projectName))
                {
                    isRootDependency = true;
                    continue;
                }

                var parentKey = ProcessParentDependency(resolvedDependencies, children, parentDependency, dependencyId);
                parentsIds.Add(parentKey);
            }

            // The node is created after its parents, so the child-key lists can be filled only
            // once its key is known.
            var dependencyKey = ProcessDependency(resolvedDependencies, children, depOrg, depVersion, depName, isRootDependency);
            foreach (var parentId in parentsIds)
            {
                children[parentId].Add(dependencyKey);
            }
        }
    }

    /// <summary>
    /// Parent nodes are created as non-direct; if the same key later appears as a module,
    /// ProcessDependency keeps this node and only ORs in directness.
    /// </summary>
    private static string ProcessParentDependency(IDictionary<string, ResolvedDependencyV2> resolvedDependencies,
                                                  IDictionary<string, List<string>> children,
                                                  CallerIvyReport dependency, ChildDependencyId child)
    {
        var depOrg = dependency.Organisation!;
        var depName = dependency.Name!;
        var depVersion = dependency.CallerRevision!;

        var key = GetModuleKey(depOrg, depName, depVersion);
        // Computed before the existence check but used only when the key is new, so in that case
        // it is a fresh Guid.
        var nodeId = GetNodeId(resolvedDependencies, key);
        if (resolvedDependencies.TryGetValue(key, out var resDependency))
        {
            resDependency.Children.Add(child);

            return key;
        }

        resDependency = CreateResolvedDependency(nodeId, depOrg, depName, depVersion, false);
        resolvedDependencies.TryAdd(key, resDependency);
        children.TryAdd(key, new List<string>());

        resDependency.Children.Add(child);

        return key;
    }

    private static string ProcessDependency(IDictionary<string, ResolvedDependencyV2> resolvedDependencies,
                                            IDictionary<string, List<string>> children,
                                            string dependencyOrganisation,
                                            string dependencyVersion,
                                            string dependencyName,
                                            bool isDirect)
    {
        var key = GetModuleKey(dependencyOrganisation, dependencyName, dependencyVersion);
        var nodeId = GetNodeId(resolvedDependencies, key);
        if (resolvedDependencies.TryGetValue(key, out var dependency))
        {
            // Once direct in any report, a node stays direct.
            dependency.IsDirect |= isDirect;
            return key;
        }

        dependency = CreateResolvedDependency(nodeId, dependencyOrganisation, dependencyName, dependencyVersion,
                                              isDirect);
        resolvedDependencies.TryAdd(key, dependency);
        children.TryAdd(key, new List<string>());
        return key;
    }

    /// <summary>
    /// For org "org.x", name "lib", version "2.0" the key is "org.x:lib:2.0"; GetDependencyName
    /// gives "org.x:lib", the name form also stored on nodes.
    /// </summary>
    private static string GetModuleKey(string org, string name, string ver) => $"{org}:{name}:{ver}";
    private static string GetDependencyName(string org, string name) => org + ":" + name;

    private static ResolvedDependencyV2 CreateResolvedDependency(Guid nodeId, string org, string name, string ver, bool isDirect)
        => CreateIvy(nodeId, org, name, ver, isDirect);

    private static Guid GetNodeId(IDictionary<string, ResolvedDependencyV2> resolvedDependencies, string key)
    {
        resolvedDependencies.TryGetValue(key, out var child);

        return child?.Id.NodeId ?? Guid.NewGuid();
    }

    private static bool ParentIsProjectInfo(CallerIvyReport parentDependency, string projectOrganisation, string projectRevision, string projectName)
    {
        var name = parentDependency.Name!;
        var revision = parentDependency.CallerRevision!;
        var org = parentDependency.Organisation!;
        // Name, revision and organisation must all match exactly, using ordinal, case-sensitive
        // comparison.
        return projectName.Equals(name) && projectRevision.Equals(revision) && projectOrganisation.Equals(org);
    }

    /// <summary>
    /// Purl and CPE storage are turned off, and no caller here passes isDevelopment, so it stays
    /// false.
    /// </summary>
    private static ResolvedDependencyV2 CreateIvy(Guid id, string organization, string name, string version, bool isDirect, bool isDevelopment = false)
    {
        return new ResolvedDependencyV2(
            id,
            organization + ":" + name,
            version,
            isDirect,
            isDevelopment: isDevelopment,
            ResolvingModuleType.Ivy,
            storePurl: false,
            storeCpe: false);
    }
}
