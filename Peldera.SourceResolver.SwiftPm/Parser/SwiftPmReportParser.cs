/*
 * Turns SwiftPM output into dependency nodes and registers them with a resolution service. One
 * path strips progress lines from command output, deserializes the report tree and walks it
 * depth-first. It marks top-level entries as direct and links each parent to its children. The
 * other path reads a lock file and registers every pin flat, as a direct dependency with no
 * children. Names come from repository URLs, and failures are rethrown as a hierarchy-building
 * exception for SwiftPm.
 */
using System.Text.RegularExpressions;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using MoreLinq.Extensions;
using System;
using System.Collections.Generic;
using System.Text.Json;
using Peldera.SourceResolver.SwiftPm.Parser.LockFile;

namespace Peldera.SourceResolver.SwiftPm.Parser;

public sealed class SwiftPmReportParser : ISwiftPmReportParser
{
    private readonly IExtendedLogger _logger;
    /// <summary>
    /// Captures the path after the host of an http(s) or git URL and stops before a trailing .git.
    /// A host followed by owner/repo.git yields owner/repo, and the git@host:owner/repo form
    /// matches through the colon branch.
    /// </summary>
    private readonly Regex _repositoryRegex = new(@"(?:https?|git)[:@][\/]*(?:[^\/:]+)[:\/](?<dependency>.*?)(?=\.git|$)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Matches lines that begin with a progress word or a bracketed prefix. The lookahead only
    /// anchors the match, and .* consumes the rest of the line so the line can be blanked.
    /// </summary>
    private readonly Regex _regexCleanCommandResult = new("^(?=(Fetching|Fetched|Cloning|Resolving|Computing|Computed|Working|Creating|\\[.+\\])).*", RegexOptions.Multiline | RegexOptions.Compiled);
    private readonly JsonSerializerOptions _jsonSerializerOptions = new() { PropertyNameCaseInsensitive = true };

    public SwiftPmReportParser(IExtendedLogger logger)
    {
        _logger = logger;
    }

    public void ResolveReport(string swiftReport, IDependencyResolutionService dependencyResolutionService)
    {
        _logger.Debug("Resolve dependencies by Package.swift");
        try
        {
            // Progress lines would make the JSON invalid. Removed lines leave blank lines behind,
            // and Trim drops the whitespace at either end.
            swiftReport = CleanContentCommand(swiftReport);
            var reportFile = JsonSerializer.Deserialize<SwiftPmReportFile>(swiftReport, _jsonSerializerOptions);
            if (reportFile != null)
            {
                reportFile.Dependencies.ForEach(dependency =>
                {
                    // Only root-level entries are marked direct here; nested entries keep whatever
                    // value the report gave them.
                    dependency.IsDirect = true;
                    BuildTreeHappyFlow(dependency, dependencyResolutionService);
                });
            }

            _logger.Debug("Finished resolving dependencies by Package.swift");
        }
        catch (JsonException ex)
        {
            _logger.Warning("Could not deserialize swift report correctly. Attempting fallback", ex);
            // A throw from this catch is not caught by the general handler below, so only this
            // path logs the warning.
            throw new BuildDependenciesHierarchyException(ex.Message, ResolvingModuleType.SwiftPm);
        }
        catch (Exception e)
        {
            throw new BuildDependenciesHierarchyException(e.Message, ResolvingModuleType.SwiftPm);
        }
    }

    public void ResolveReportLockFile(string swiftReport, IDependencyResolutionService dependencyResolutionService)
    {
        _logger.Debug("Resolve dependencies by Package.resolved");
        try
        {
            // The converter attached to ReportLockFile picks the pin version. After that, pins of
            // every version are handled alike through the shared interface.
            var lockFile = Newtonsoft.Json.JsonConvert.DeserializeObject<ReportLockFile>(swiftReport);
            // A null lock file or null pin list throws here and is reported with the fixed message
            // below.
            foreach (var dependency in lockFile.Pins)
            {
                dependency.IsDirect = true;
                BuildTreeLockFile(dependency, dependencyResolutionService);
            }
        }
        catch (Exception)
        {
            throw new BuildDependenciesHierarchyException("Unexpected error resolving dependencies by Package.resolved", ResolvingModuleType.SwiftPm);
        }

        _logger.Debug("Finished resolving dependencies by Package.resolved");
    }

    private void BuildTreeLockFile(IReportLockFilePin dependency, IDependencyResolutionService dependencyResolutionService)
    {
        _logger.Debug($"Looking for dependency {dependency.Package}");
        // Lock-file pins carry no dependency edges, so each becomes a childless node. The package
        // field is only logged; the name comes from the URL.
        var element = CreateSwiftPm(Guid.NewGuid(), BuildName(dependency.RepositoryUrl), BuildVersion(dependency), false, dependency.IsDirect, dependency.RepositoryUrl);
        dependencyResolutionService.AddDependency(element);
    }

    /// <summary>
    /// Post-order: each child subtree is registered before its parent, and parent-child links are
    /// added only after the parent itself has been added.
    /// </summary>
    private ResolvedDependencyV2 BuildTreeHappyFlow(SwiftPmReportFile reportFile, IDependencyResolutionService dependencyResolutionService)
    {
        _logger.Debug($"Looking for dependency {reportFile.Name}");
        var element = CreateSwiftPm(Guid.NewGuid(), BuildName(reportFile.Url), reportFile.Version, false, reportFile.IsDirect, reportFile.Url);
        var childrenElements = new List<ResolvedDependencyV2>();

        // EmptyIfNull lets leaf entries without a dependencies array end the recursion.
        foreach (var dependencyReportFile in reportFile.Dependencies.EmptyIfNull())
        {
            var child = BuildTreeHappyFlow(dependencyReportFile, dependencyResolutionService);
            // The parent also records each child by name and version, next to the object links
            // added below.
            element.Children.Add(new ChildDependencyId(child.Id.Name, child.Id.Version));
            childrenElements.Add(child);
        }

        dependencyResolutionService.AddDependency(element);
        childrenElements.ForEach(x => dependencyResolutionService.AddChildDependency(element, x));
        return element;
    }

    private string BuildName(string reportFileUrl)
    {
        var match = _repositoryRegex.Match(reportFileUrl);
        // When the pattern fails, the raw URL is used unchanged as the name.
        if (!match.Success)
        {
            _logger.Debug($"{reportFileUrl} does not match repository expression");
            return reportFileUrl;
        }

        // Slashes in the captured path become colons, so owner/repo becomes owner:repo.
        return match.Groups["dependency"].Value.Replace('/', ':');
    }

    private static string BuildVersion(IReportLockFilePin dependency)
    {
        // Prefers a released version, then a branch name, and uses latest when neither is set.
        return dependency.State.Version ?? dependency.State.Branch ?? "latest";
    }

    private string CleanContentCommand(string content)
    {
        return _regexCleanCommandResult.Replace(content, string.Empty).Trim();
    }

    private static ResolvedDependencyV2 CreateSwiftPm(Guid nodeId, string name, string version, bool isDevelopment, bool isDirect, string resolvedUrl = null)
    {
        // Every SwiftPm node is created as non-development and non-plugin, and the source URL is
        // kept in its additional data.
        return new ResolvedDependencyV2(nodeId: nodeId, name: name, version: version, isDirect: isDirect, isDevelopment: isDevelopment, ResolvingModuleType.SwiftPm, isPluginDependency: false, false,
            additionalData: new ResolvedDependencyAdditionalData { ResolvedUrl = resolvedUrl });
    }
}
