/*
 * Turns a folder of Ivy XML reports into a dependency graph. All reports share two maps keyed
 * "org:name:version", one from key to node and one from key to child keys, so a module seen in
 * several reports becomes a single node. Each non-evicted revision becomes a node and its callers
 * become parent nodes. A revision called by the report's own project is marked direct. Only after
 * every file is read are all nodes passed to the resolution service and their child links added,
 * and any failure is logged and rethrown.
 */
using System.IO.Abstractions;
using System.Xml.Serialization;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.Ivy.Parser;

public sealed class IvyReportFileParser(IExtendedLogger logger, IFileSystem fileSystem) : IIvyReportFileParser
{
    public void ResolveReportFile(IDependencyResolutionService dependencyResolutionService, string ivyReportFilesDir)
    {
        try
        {
            Dictionary<string, ResolvedDependencyV2> resolvedDependencies = new();
            // Every file at the top level of the folder is parsed as a report, with no filtering
            // by name or extension.
            var ivyFiles = fileSystem.Directory.GetFiles(ivyReportFilesDir);
            Dictionary<string, List<string>> children = new();
            foreach (var ivyFile in ivyFiles)
            {
                using var xmlStream = fileSystem.FileStream.New(ivyFile, FileMode.Open);
                XmlSerializer serializer = new(typeof(IvyReportFile));
                // A null result is skipped with a warning; malformed XML makes Deserialize throw
                // instead, which ends the whole run through the outer catch.
                if (serializer.Deserialize(xmlStream) is not IvyReportFile ivyReport)
                {
                    logger.Warning($"Could not parse dependencies from file: {ivyFile}");
                    continue;
                }

                // The info element is required: a report without it throws. Its three values
                // identify callers that are the project itself.
                var projectOrganisation = ivyReport.Info.Organisation!;
                var projectName = ivyReport.Info.Module!;
                var projectRevision = ivyReport.Info.Revision!;
            
                // A missing module list is treated as empty, but the dependencies element itself
                // must be present.
                foreach (var dependency in ivyReport.Dependencies.Modules.EmptyIfNull())
                {
                    ResolveDependency(
                        resolvedDependencies,
                        children,
                        dependency,
                        projectOrganisation,
                        projectRevision,
                        projectName);
                }
            }

            // Each node is added before its child links. Every child key was created by
            // ProcessDependency, so the indexer lookup finds it.
            foreach (var (nodeKey, dependency) in resolvedDependencies)
            {
                dependencyResolutionService.AddDependency(dependency);
                if (!children.TryGetValue(nodeKey, out var list))
                {
                    continue;
                }

                foreach (var child in list)
                {
                    dependencyResolutionService.AddChildDependency(dependency, resolvedDependencies[child]);
                }
            }
        }
        catch (Exception e)
        {
            logger.Warning("Failed to resolve Ivy dependencies due to an unexpected error", e);
            throw;
        }
    }

    private static void ResolveDependency(
        IDictionary<string, ResolvedDependencyV2> resolvedDependencies,
        IDictionary<string, List<string>> children,
        ModuleIvyReport dependency,
        string projectOrganisation,
        string projectRevision,
        string projectName)
    {
        var dependencyOrganisation = dependency.Organisation!;
        var dependencyName = dependency.Name!;

        // Revisions and callers must be present. An evicted revision creates neither a node nor
        // any edges.
        foreach (var revision in dependency.Revisions!)
        {
            var dependencyVersion = revision.Name!;

            if (revision.Evicted is not null)
            {
                continue;
            }

            // A revision is direct if any caller matches the project's organisation, name and
            // revision; such callers add no edge.
            var dependencyIsRoot = false;
            var currentParents = new List<string>();
            var child = new ChildDependencyId(
                GetDependencyName(dependencyOrganisation, dependencyName), dependencyVersion);

            foreach (var parentDependency in revision.Callers!)
            {
                if (ParentIsProjectInfo(
                        parentDependency,
                        projectOrganisation,
                        projectRevision,
                        projectName))
                {
                    dependencyIsRoot = true;
                    continue;
                }

                // Each other caller becomes or updates a parent node keyed by its callerrev and
                // records this revision as a child. The parent's key-level edge is added below,
                // once this node exists.
                var parentKey = ProcessParentDependency(
                    resolvedDependencies,
                    children,
                    parentDependency,
                    child);
                currentParents.Add(parentKey);
            }

            var currentKey = ProcessDependency(
                resolvedDependencies,
                children,
                dependencyOrganisation,
                dependencyVersion,
                dependencyName,
                dependencyIsRoot);

            foreach (string parentDependency in currentParents)
            {
                // The entry exists because ProcessParentDependency created it together with the
                // parent node.
                children[parentDependency].Add(currentKey);
            }
        }
    }

    private static string ProcessParentDependency(
        IDictionary<string, ResolvedDependencyV2> resolvedDependencies,
        IDictionary<string, List<string>> children,
        CallerIvyReport dependency,
        ChildDependencyId child)
    {
        // Example: caller organisation "o", name "a", callerrev "1" gives key "o:a:1", which
        // merges with a listed revision of the same module and version.
        var parentKey = GetModuleKey(dependency.Organisation!, dependency.Name!, dependency.CallerRevision!);
        var nodeId = GetNodeId(resolvedDependencies, parentKey);
        if (resolvedDependencies.TryGetValue(parentKey, out var parentResolvedDependency))
        {
            parentResolvedDependency.Children.Add(child);
        }
        else
        {
            parentResolvedDependency = CreateResolvedDependency(
                nodeId,
                dependency.Organisation!,
                dependency.Name!,
                dependency.CallerRevision!,
                false);
            resolvedDependencies.TryAdd(parentKey, parentResolvedDependency);
            children.TryAdd(parentKey, new List<string>());
            parentResolvedDependency.Children.Add(child);
        }

        return parentKey;
    }

    private static string ProcessDependency(
        IDictionary<string, ResolvedDependencyV2> resolvedDependencies,
        IDictionary<string, List<string>> children,
        string dependencyOrganisation,
        string dependencyVersion,
        string dependencyName,
        bool isDirect)
    {
        var key = GetModuleKey(dependencyOrganisation, dependencyName, dependencyVersion);
        var nodeId = GetNodeId(resolvedDependencies, key);
        if (resolvedDependencies.TryGetValue(key, out var resolvedDependency))
        {
            // Direct status only ever turns on. A node first made as a non-direct caller becomes
            // direct when a later revision entry is called by the project.
            resolvedDependency.IsDirect |= isDirect;
        }
        else
        {
            resolvedDependency = CreateResolvedDependency(
                nodeId,
                dependencyOrganisation,
                dependencyName,
                dependencyVersion,
                isDirect);
            resolvedDependencies.TryAdd(key, resolvedDependency);
            children.TryAdd(key, new List<string>());
        }

        return key;
    }

    private static string GetModuleKey(string org, string name, string ver) => $"{org}:{name}:{ver}";
    private static string GetDependencyName(string org, string name) => $"{org}:{name}";

    private static ResolvedDependencyV2 CreateResolvedDependency(
        Guid nodeId,
        string org,
        string name,
        string ver,
        bool isDirect)
    {
        return CreateIvy(nodeId, org, name, ver, isDirect, false);
    }

    /// <summary>
    /// Returns the existing node's id for a known key and a new Guid otherwise; both callers use it
    /// only when creating a node.
    /// </summary>
    private static Guid GetNodeId(
        IDictionary<string, ResolvedDependencyV2> resolvedDependencies,
        string key)
    {
        resolvedDependencies.TryGetValue(key, out var existing);
        return existing?.Id.NodeId ?? Guid.NewGuid();
    }

    /// <summary>
    /// All three fields are compared ordinally and case-sensitively.
    /// </summary>
    private static bool ParentIsProjectInfo(
        CallerIvyReport parentDependency,
        string projectOrganisation,
        string projectRevision,
        string projectName)
    {
        var parentName = parentDependency.Name!;
        var parentRevision = parentDependency.CallerRevision!;
        var parentOrganisation = parentDependency.Organisation!;
        return projectName.Equals(parentName) &&
            projectRevision.Equals(parentRevision) &&
            projectOrganisation.Equals(parentOrganisation);
    }

    /// <summary>
    /// The node name is "org:name" without the version, which is passed on its own. Development is
    /// always false when called from CreateResolvedDependency.
    /// </summary>
    private static ResolvedDependencyV2 CreateIvy(
        Guid nodeId,
        string organization,
        string name,
        string version,
        bool isDirect,
        bool isDevelopment)
    {
        return new ResolvedDependencyV2(
            nodeId,
            $"{organization}:{name}",
            version,
            isDirect,
            isDevelopment,
            ResolvingModuleType.Ivy,
            false);
    }
}
