/*
 * Reads a legacy packages.config XML manifest and turns each listed package into a direct
 * dependency tagged with a standardized target framework. Entries that share a name and version
 * are merged before they are handed to the shared dependency resolution service. Both public entry
 * points run the same private Resolve inside a logging span and an execution-time measurement, and
 * differ only in the span label. Resolve drives the service in a fixed order: reset, describe the
 * file, add dependencies, then end resolution in the tree form chosen by the scan arguments. A
 * parse failure is logged and recorded as a message, and resolution is still ended so a result is
 * always returned.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Nuget.Models;
using Peldera.SourceResolver.Nuget.NugetTargetFramework;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using System.Xml.Serialization;
using Peldera.SourceResolver.Infrastructure.Utils;

namespace Peldera.SourceResolver.Nuget;

/// <summary>
/// Nuget dotnet 'packages.config' legacy parser
/// </summary>
public sealed class NugetLegacyDependencyResolver : IDependencyResolver
{
    private readonly INugetTargetFrameworkStandardizer _nugetTargetFrameworkStandardizer;
    private readonly IDependencyResolutionService _dependencyResolutionService;
    private readonly IScanArguments _scanArguments;
    private readonly IExtendedLogger _logger;
    private readonly IExecutionTimeCollector _executionTimeCollector;

    public NugetLegacyDependencyResolver(IDependencyResolutionService dependencyResolutionService, INugetTargetFrameworkStandardizer nugetTargetFrameworkStandardizer,
        IScanArgumentsProvider scanArgumentsProvider, IExtendedLogger logger, IExecutionTimeCollector executionTimeCollector)
    {
        _nugetTargetFrameworkStandardizer = nugetTargetFrameworkStandardizer;
        _dependencyResolutionService = dependencyResolutionService;
        // Scan arguments are read once here, and every later Resolve call uses them to choose
        // between the old and new tree output.
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _logger = logger;
        _executionTimeCollector = executionTimeCollector;
    }

    /// <summary>
    /// Resolving dependency tree for nuget
    /// This function parse packages.config and create table for it
    /// </summary>
    public async Task<IEnumerable<DependencyResolutionResult>> ResolveDependencies(string baseDirectory, string relativeFilePath, ResolveOptions resolveOptions,
        IScanMetadataCollectionScope scope)
    {
        // The resolve options are not passed on; the span is named after the relative path, and
        // the timing is recorded under the LegacyCentralManagement module type.
        return await _logger.CaptureSpanAsync($"File: {relativeFilePath}", () =>
        {
            return _executionTimeCollector.CollectExecutionTimeForManifestFileByFlowAsync(() => { return Resolve(scope, baseDirectory, relativeFilePath); }, "DependencyResolver",
                relativeFilePath, ResolvingModuleType.LegacyCentralManagement.ToString(), true);
        }, $"NugetLegacyDependencyResolver: old tree");
    }

    /// <summary>
    /// Apart from the span label this matches ResolveDependencies; whether a new tree is produced
    /// depends on ShouldUseNewTreeStructure, not on which entry point was called.
    /// </summary>
    public async Task<IEnumerable<DependencyResolutionResult>> ResolveDependenciesNewTree(IScanMetadataCollectionScope scope, ResolveOptions resolveOptions, string baseDirectory, string relativeFilePath)
    {
        return await _logger.CaptureSpanAsync($"File: {relativeFilePath}", () =>
        {
            return _executionTimeCollector.CollectExecutionTimeForManifestFileByFlowAsync(() => { return Resolve(scope, baseDirectory, relativeFilePath); }, "DependencyResolver",
                relativeFilePath, ResolvingModuleType.LegacyCentralManagement.ToString(), true);
        }, $"NugetLegacyDependencyResolver: new tree");
    }

    private Task<IEnumerable<DependencyResolutionResult>> Resolve(IScanMetadataCollectionScope scope, string baseDirectory, string relativeFilePath)
    {
        // The scope is disposed when Resolve returns, which is after EndDependencyResolution has
        // built its array, so all work for this file runs inside it.
        using var internalScope = scope.StartNewScope("NugetLegacyDependencyResolver");

        // The service keeps state across these calls, so the order matters: reset, set file,
        // module type and initial status, add dependencies, and end only after that.
        _dependencyResolutionService.ResetDependencyResolution();
        _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
        _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.LegacyCentralManagement);
        // The status starts at DirectDependenciesFound and is raised to ResolutionSucceeded only
        // after every merged dependency has been added.
        _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.DirectDependenciesFound);

        // First, add all the direct dependencies
        try
        {
            var fullFilePath = Path.Combine(baseDirectory, relativeFilePath);
            // The file is read and parsed here. The Select is lazy and runs at the ToList below,
            // so errors from parsing and from the standardizer both land in the catch. Each
            // package becomes a direct node with a fresh Guid and a one-element framework set.
            var directDependencies = GetDirectDependenciesFromFile(internalScope, fullFilePath)
                .Select(s => new ResolvedDependencyV2(
                    Guid.NewGuid(),
                    s.Name,
                    s.Version,
                    true,
                    s.IsDevelopment,
                    ResolvingModuleType.LegacyCentralManagement,
                    false,
                    false,
                    null,
                    null,
                    new HashSet<string>() { _nugetTargetFrameworkStandardizer.GetLegacyStandard(s.TargetFramework) }));

            // Duplicates are merged before adding, so the service receives one node per name and
            // version.
            var depsWithMultipleTFs = ResolveDependenciesWithMultipleTargetFrameworksV2(directDependencies.ToList());
            foreach (var resolvedDependency in depsWithMultipleTFs)
            {
                _dependencyResolutionService.AddDependency(resolvedDependency);
            }

            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.ResolutionSucceeded);
        }
        catch (Exception ex)
        {
            // On failure the status goes back to the initial value and the exception text is
            // stored as the message; execution then falls through to end resolution normally.
            _logger.Warning("NugetLegacyDependencyResolver failed.", ex, (object)new { relativeFilePath });
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.DirectDependenciesFound);
            _dependencyResolutionService.SetMessage("NugetLegacyDependencyResolver failed - " + ex.Message);
        }

        // Then, end the dependency resolution which will insert the direct packages into the tree
        return EndDependencyResolution(_scanArguments.ShouldUseNewTreeStructure).ToTask();
    }

    private IEnumerable<DependencyResolutionResult> EndDependencyResolution(bool useNewTree)
    {
        // Both end methods receive null for both arguments, and ToArray materializes the result
        // while the internal scope is still open.
        return (useNewTree ? _dependencyResolutionService.EndDependencyResolution(null, null) : _dependencyResolutionService.EndDependencyResolutionOldTree(null, null)).ToArray();
    }

    private static IEnumerable<NugetLegacyPackage> GetDirectDependenciesFromFile(IScanMetadataCollectionScope internalScope, string fullFilePath)
    {
        // The file is opened read-only but still lets other readers share it. A missing file or
        // malformed XML throws from the framework calls and is caught by Resolve.
        using (var fs = new FileStream(fullFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            var xs = new XmlSerializer(typeof(NugetLegacyPackages));
            // A null result or a null package list records a diagnostic on the scope and throws,
            // so an empty manifest without a package list counts as a failure.
            if (xs.Deserialize(fs) is not NugetLegacyPackages packages || packages.Packages is null)
            {
                internalScope.AddDiagnosticStringValue("fileContent", "Unexpected file content");
                throw new Exception("Unexpected content in nuget legacy manifest file");
            }

            return packages.Packages;
        }
    }

    /// <summary>
    /// Reducing duplications whereas amasing target frameworks for each dependency along the way
    /// </summary>
    /// <param name="resolvedDependencies">Collection with all resolved dependencies read from <code>packages.config</code></param>
    /// <returns>The collection with no duplications, with merged target frameworks for each dependency instead.</returns>
    private static IEnumerable<ResolvedDependencyV2> ResolveDependenciesWithMultipleTargetFrameworksV2(IEnumerable<ResolvedDependencyV2> resolvedDependencies)
    {
        // The key is "name:version", compared case-sensitively. For example, Foo.Bar 1.0.0 listed
        // for net45 and again for net472 becomes one entry whose set holds both frameworks,
        // whereas "Foo.Bar" and "foo.bar" stay separate.
        var resultDict = new Dictionary<string, ResolvedDependencyV2>();
        foreach (var resolvedDependency in resolvedDependencies)
        {
            var key = $"{resolvedDependency.Id.Name}:{resolvedDependency.Id.Version}";
            // The first occurrence is kept, including its Guid and development flag; later
            // duplicates only add their frameworks to its set.
            if (resultDict.TryGetValue(key, out var deps))
            {
                foreach (var resolvedDependencyTargetFramework in resolvedDependency.TargetFrameworks)
                {
                    deps.TargetFrameworks.Add(resolvedDependencyTargetFramework);
                }

                continue;
            }

            resultDict[key] = resolvedDependency;
        }

        return resultDict.Values.ToList();
    }
}
