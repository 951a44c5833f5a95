/*
 * Turns SwiftPm output into dependency nodes registered with an IDependencyResolutionService.
 * ResolveReport takes the JSON tree printed by a command, strips progress lines, and walks the
 * tree depth-first, so every child is registered before its parent and then linked to it.
 * ResolveReportLockFile cuts the pins array out of Package.resolved and registers each pin as a
 * flat direct dependency with no children. Both map URLs to names through the same GitHub pattern
 * and rethrow failures as BuildDependenciesHierarchyException.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.RegularExpressions;
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.Exceptions;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using MoreLinq;

namespace Peldera.SourceResolver.SwiftPm.Parser;

public sealed class SwiftPmReportParser : ISwiftPmReportParser
{
    private readonly IExtendedLogger _logger;
    private readonly Regex _githubRegex = new Regex("(?<=https://github.com/)(.*?)(?=\\.git|$)", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// Matches the text between "pins": [ and the first ], which is the list of pin objects without
    /// the enclosing brackets.
    /// </summary>
    private readonly Regex _regexCleanLockFile = new Regex(@"(?<=""pins"":\s*\[)[^]]+(?=\])", RegexOptions.Compiled | RegexOptions.IgnoreCase);
    /// <summary>
    /// Multiline, so ^ matches at each line start; it selects whole lines that begin with a
    /// progress word or with bracketed text such as [3/12], since those lines are not JSON.
    /// </summary>
    private readonly Regex _regexCleanCommandResult = new Regex("^(?=(Fetching|Fetched|Cloning|Resolving|Computing|Computed|Working|Creating|\\[.+\\])).*", RegexOptions.Multiline | RegexOptions.Compiled);
    private readonly JsonSerializerOptions _jsonSerializerOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };
    
    public SwiftPmReportParser(IExtendedLogger logger)
    {
        _logger = logger;
    }

    public void ResolveReport(string swiftReport, IDependencyResolutionService dependencyResolutionService)
    {
        _logger.Debug("Resolve dependencies by Package.swift");
        try
        {
            // Progress lines are blanked but their line breaks remain; the JSON reader accepts the
            // leftover whitespace, and Trim removes it at both ends.
            swiftReport = CleanContentCommand(swiftReport);
            var reportFile = JsonSerializer.Deserialize<SwiftPmReportFile>(swiftReport, _jsonSerializerOptions);
            if (reportFile != null)
            {
                // The top-level Dependencies array must be present, because a null array throws
                // here and ends in the general catch. Only these first-level entries are marked
                // direct, and nested ones keep false.
                reportFile.Dependencies.ForEach(dependency =>
                {
                    dependency.IsDirect = true;
                    BuildTreeHappyFlow(dependency, dependencyResolutionService);
                });
            }
            
            _logger.Debug("Finished resolving dependencies by Package.swift");
        }
        catch (JsonException jsonException)
        {
            _logger.Warning("Could not deserialize swift report correctly. Attempting fallback", jsonException);
            // Logged as a warning, then rethrown wrapped with the JSON reader's message.
            throw new BuildDependenciesHierarchyException(jsonException.Message, ResolvingModuleType.SwiftPm);
        }
        catch (Exception ex)
        {
            throw new BuildDependenciesHierarchyException(ex.Message, ResolvingModuleType.SwiftPm);
        }
    }
    
    public void ResolveReportLockFile(string swiftReport, IDependencyResolutionService dependencyResolutionService)
    {
        _logger.Debug("Resolve dependencies by Package.lock");
        try
        {
            // Rebuilds a JSON array from the extracted pins. When the pattern finds nothing the
            // match value is empty, so this becomes [] and no dependency is added.
            swiftReport = "[" + CleanContentLockFile(swiftReport) + "]";
            var reportFile = JsonSerializer.Deserialize<List<SwiftPmReportLockFile>>(swiftReport, _jsonSerializerOptions);
            reportFile?.ForEach(dependency =>
            {
                dependency.IsDirect = true;
                BuildTreeLockFile(dependency, dependencyResolutionService);
            });
            
            _logger.Debug("Finished resolving dependencies by Package.lock");
        }
        catch (Exception)
        {
            // Every failure, JSON errors included, is reported with this fixed message, and the
            // original exception is not attached.
            throw new BuildDependenciesHierarchyException("Unexpected error resolving dependencies by Package.lock", ResolvingModuleType.SwiftPm);
        }
    }

    private void BuildTreeLockFile(SwiftPmReportLockFile reportFile, IDependencyResolutionService dependencyResolutionService)
    {
        _logger.Debug($"Looking for dependency {reportFile.Package}");

        // Version takes priority over Branch: with a null version and branch main, the node
        // version is main. Revision is not used.
        var dependency = CreateSwiftPm(Guid.NewGuid(), BuildName(reportFile.RepositoryUrl), reportFile.State.Version ?? reportFile.State.Branch, false, reportFile.IsDirect, reportFile.RepositoryUrl);

        dependencyResolutionService.AddDependency(dependency);
    }

    private ResolvedDependencyV2 BuildTreeHappyFlow(SwiftPmReportFile reportFile, IDependencyResolutionService dependencyResolutionService)
    {
        _logger.Debug($"Looking for dependency {reportFile.Name}");

        var dependency = CreateSwiftPm(Guid.NewGuid(), BuildName(reportFile.Url), reportFile.Version, false, reportFile.IsDirect, reportFile.Url);
        var innerDependencyIds = new List<ResolvedDependencyV2>();

        // Depth-first: each child subtree is built and registered before this node, and its name
        // and version are recorded in Children. Each node gets a fresh Guid, so a package reached
        // by two paths becomes two nodes.
        foreach (var innerDependencyFile in reportFile.Dependencies.EmptyIfNull())
        {
            var innerDependency = BuildTreeHappyFlow(innerDependencyFile, dependencyResolutionService);
            dependency.Children.Add(new ChildDependencyId(innerDependency.Id.Name, innerDependency.Id.Version));
            innerDependencyIds.Add(innerDependency);
        }

        // The parent is added only after all its descendants and is then linked to each direct
        // child, so AddChildDependency always sees both ends already registered.
        dependencyResolutionService.AddDependency(dependency);
        innerDependencyIds.ForEach(x => dependencyResolutionService.AddChildDependency(dependency, x));

        return dependency;
    }

    private string BuildName(string reportFileUrl)
    {
        // Slashes become colons, so apple/swift-nio becomes apple:swift-nio; a non-GitHub URL
        // yields an empty match, and the URL itself is returned.
        var resultName = _githubRegex.Match(reportFileUrl).Value.Replace("/", ":");

        if (!string.IsNullOrWhiteSpace(resultName))
        {
            return resultName;
        }

        _logger.Debug($"{reportFileUrl} does not match github regex");
        return reportFileUrl;
    }
    
    private string CleanContentCommand(string content) =>
        _regexCleanCommandResult.Replace(content, string.Empty).Trim();
    
    private string CleanContentLockFile(string content) => 
        _regexCleanLockFile.Match(content).Value;
    
    /// <summary>
    /// Builds a node typed as SwiftPm and stores the source URL in ResolvedUrl; both callers pass
    /// false for isDevelopment.
    /// </summary>
    private static ResolvedDependencyV2 CreateSwiftPm(
        Guid nodeId,
        string name,
        string version,
        bool isDevelopment,
        bool isDirect,
        string resolvedUrl = null) =>
        new(nodeId, name, version, isDirect, isDevelopment,
            ResolvingModuleType.SwiftPm, false, false, new()
            {
                ResolvedUrl = resolvedUrl
            });
}
