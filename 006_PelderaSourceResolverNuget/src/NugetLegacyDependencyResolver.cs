/*
 * Resolves a legacy packages.config file without any external tool: the XML is deserialized into a
 * package list, and each package becomes a dependency tagged with its legacy-standardized
 * framework. Repeats of the same name and version are merged into one entry whose framework set is
 * unioned. The merged entries are added to the shared resolution service with no child links, and
 * the result is read back from it. Both entry points run the same path, ignore the options, and
 * take the tree form from the scan arguments read at construction.
 */
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.Diagnostics;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.Nuget.NugetTargetFramework;
using Peldera.SourceResolver.Nuget.Models;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace Peldera.SourceResolver.Nuget;

public sealed class NugetLegacyDependencyResolver : IDependencyResolver
{
    private readonly INugetTargetFrameworkStandardizer _nugetTargetFrameworkStandardizer;
    private readonly IDependencyResolutionService _dependencyResolutionService;
    private readonly IScanArguments _scanArguments;
    private readonly IExtendedLogger _logger;

    public NugetLegacyDependencyResolver(IDependencyResolutionService dependencyResolutionService,
        INugetTargetFrameworkStandardizer nugetTargetFrameworkStandardizer,
        IScanArgumentsProvider scanArgumentsProvider,
        IExtendedLogger logger
    )
    {
        _nugetTargetFrameworkStandardizer = nugetTargetFrameworkStandardizer;
        _dependencyResolutionService = dependencyResolutionService;
        // Scan arguments are fetched once here; their ShouldUseNewTreeStructure decides the result
        // form for every call on this instance.
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _logger = logger;
    }

    public Task<IEnumerable<DependencyResolutionResult>> ResolveDependencies(
        string baseDirectory,
        string relativeFilePath,
        ResolveOptions resolveOptions,
        IScanMetadataCollectionScope scope)
    {
        return Resolve(scope, baseDirectory, relativeFilePath);
    }

    public Task<IEnumerable<DependencyResolutionResult>> ResolveDependenciesNewTree(IScanMetadataCollectionScope scope,
        ResolveOptions resolveOptions, string baseDirectory,
        string relativeFilePath)
    {
        // Calling the new-tree entry point does not by itself pick the new tree here;
        // ShouldUseNewTreeStructure decides.
        return Resolve(scope, baseDirectory, relativeFilePath);
    }

    private Task<IEnumerable<DependencyResolutionResult>> Resolve(IScanMetadataCollectionScope scope,
        string baseDirectory,
        string relativeFilePath)
    {
        using IScanMetadataCollectionScope internalScope = scope.StartNewScope(nameof(NugetLegacyDependencyResolver));

        _dependencyResolutionService.ResetDependencyResolution();
        _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
        _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.NugetProject);
        // Status starts as Failed and becomes Resolving only after every package has been added,
        // so an exception at any step leaves Failed.
        _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Failed);

        try
        {
            var fullFilePath = Path.Combine(baseDirectory, relativeFilePath);
            // Each package maps to a ResolvedDependencyV2 with a new Guid, its development flag
            // and one legacy-standardized framework; the ToList makes the file read and mapping
            // run inside this try.
            foreach (ResolvedDependencyV2 resolvedDependency in
                     ResolveDependenciesWithMultipleTargetFrameworksV2(GetDirectDependenciesFromFile(internalScope, fullFilePath)
                         .Select(s => new ResolvedDependencyV2(Guid.NewGuid(), s.Name, s.Version, true, s.IsDevelopment,
                             ResolvingModuleType.NugetProject, false, false, null, null,
                             new HashSet<string> {_nugetTargetFrameworkStandardizer.GetLegacyStandard(s.TargetFramework)})).ToList()))
            {
                // Each package is added on its own; no child links are made.
                _dependencyResolutionService.AddDependency(resolvedDependency);
            }

            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Resolving);
        }
        catch (Exception e)
        {
            _logger.Error("NugetLegacyDependencyResolver failed.", e, new {FilePath = relativeFilePath});
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Failed);
            _dependencyResolutionService.SetMessage($"NugetLegacyDependencyResolver failed - {e.Message}");
        }

        IEnumerable<DependencyResolutionResult> resolvedDependencies = EndDependencyResolution(_scanArguments.ShouldUseNewTreeStructure);

        // All work above runs synchronously before the task is returned.
        return resolvedDependencies.ToTask();
    }

    private IEnumerable<DependencyResolutionResult> EndDependencyResolution(bool useNewTree)
    {
        return (useNewTree
            ? _dependencyResolutionService.EndDependencyResolution()
            : _dependencyResolutionService.EndDependencyResolutionOldTree()).ToArray();
    }

    private static IEnumerable<NugetLegacyPackage> GetDirectDependenciesFromFile(
        IScanMetadataCollectionScope internalScope, string fullFilePath)
    {
        // A missing or unreadable file throws here and is caught in Resolve, ending as Failed with
        // the exception's message.
        using var stream = new FileStream(fullFilePath, FileMode.Open, FileAccess.Read);
        var serializer = new XmlSerializer(typeof(NugetLegacyPackages));
        var result = (NugetLegacyPackages) serializer.Deserialize(stream);
        // A document that deserializes without a package list is recorded in diagnostics and
        // turned into an exception, which Resolve reports as Failed.
        if (result?.Packages == null)
        {
            internalScope.AddDiagnosticStringValue("fileContent", "Unexpected file content");
            throw new Exception("Unexpected content in nuget legacy manifest file");
        }

        return result.Packages;
    }

    /// <summary>
    /// Merges entries by name and version. For example, Foo 1.0.0 listed once for each of two
    /// frameworks yields one Foo 1.0.0 entry whose framework set holds both standardized values;
    /// the first entry's Guid and flags are kept.
    /// </summary>
    private static IEnumerable<ResolvedDependencyV2> ResolveDependenciesWithMultipleTargetFrameworksV2(
        IEnumerable<ResolvedDependencyV2> resolvedDependencies)
    {
        var resolvedDependenciesDistinctByVersion =
            new Dictionary<string, ResolvedDependencyV2>();

        foreach (ResolvedDependencyV2 resolvedDependency in resolvedDependencies)
        {
            var key = $"{resolvedDependency.Id.Name}:{resolvedDependency.Id.Version}";

            if (!resolvedDependenciesDistinctByVersion.TryGetValue(key, out ResolvedDependencyV2 existingDependency))
            {
                resolvedDependenciesDistinctByVersion[key] = resolvedDependency;
                continue;
            }

            foreach (var targetFramework in resolvedDependency.TargetFrameworks)
            {
                existingDependency.TargetFrameworks.Add(targetFramework);
            }
        }

        return resolvedDependenciesDistinctByVersion.Values.ToList();
    }
}
