/*
 * Resolves a legacy packages.config manifest into direct NuGet dependencies without running any
 * tooling. It deserializes the XML, turns each entry into a ResolvedDependencyV2 tagged with its
 * normalized target framework, and merges entries sharing a name and version. The shared
 * dependency resolution service holds the state: it is reset and configured first, receives the
 * dependencies, and its EndDependencyResolution output is the result. The run is wrapped in an
 * execution-time measurement keyed by the manifest path.
 */
using System.IO.Abstractions;
using System.Xml.Serialization;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.Nuget.Models;
using Peldera.SourceResolver.Nuget.TargetFramework;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.Logging.Abstractions.Interfaces;

namespace Peldera.SourceResolver.Nuget;

public sealed class NugetLegacyDependencyResolver : IDependencyResolver
{
    private readonly IDependencyResolutionService _dependencyResolutionService;
    private readonly ITargetFrameworkProvider _targetFrameworkProvider;
    private readonly IExtendedLogger _logger;
    private readonly IExecutionTimeCollector _executionTimeCollector;
    private readonly IFileSystem _fileSystem;

    public NugetLegacyDependencyResolver(IDependencyResolutionService dependencyResolutionService,
        ITargetFrameworkProvider targetFrameworkProvider,
        IExtendedLogger logger,
        IExecutionTimeCollector executionTimeCollector, 
        IFileSystem fileSystem)
    {
        _dependencyResolutionService = dependencyResolutionService;
        _targetFrameworkProvider = targetFrameworkProvider;
        _executionTimeCollector = executionTimeCollector;
        _logger = logger;
        _fileSystem = fileSystem;
    }

    /// <summary>
    /// Times the whole resolution under the "DependencyResolver" flow with the manifest path and
    /// "Nuget" as labels. resolveOptions is not used, because a legacy manifest needs no config or
    /// environment.
    /// </summary>
    public Task<IEnumerable<DependencyResolutionResult>> ResolveDependencies(string baseDirectory, string relativeFilePath,
        ResolveOptions resolveOptions)
    {
        return _executionTimeCollector.CollectExecutionTimeForManifestFileByFlowAsync(
            () => Resolve(baseDirectory, relativeFilePath), "DependencyResolver", relativeFilePath, "Nuget", true);        
    }

    private Task<IEnumerable<DependencyResolutionResult>> Resolve(string baseDirectory, string relativeFilePath)
    {
        // Reset clears state left in the service by an earlier file before this file's path and
        // module type are recorded.
        _dependencyResolutionService.ResetDependencyResolution();
        _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
        _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.Nuget);
        // Status starts as Fail and becomes Success only after every dependency is added, so an
        // exception at any point leaves Fail in place.
        _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Fail);

        try
        {
            var fullPath =  _fileSystem.Path.Combine(baseDirectory, relativeFilePath);
            // Each package becomes a direct dependency whose target-framework set holds only its
            // own normalized framework; duplicates across frameworks are merged in the next step.
            var resolvedDependencies = GetDirectDependenciesFromFile(fullPath)
                .Select(p => new ResolvedDependencyV2(Guid.NewGuid(), p.Name, p.Version, true, p.IsDevelopment,
                    ResolvingModuleType.Nuget, false, false, null, null,
                    new HashSet<string> { _targetFrameworkProvider.UniformedLegacyTargetFramework(p.TargetFramework).ToString() }))
                .ToList();

            foreach (var x in ResolveDependenciesWithMultipleTargetFrameworksV2(resolvedDependencies))
            {
                _dependencyResolutionService.AddDependency(x);
            }

            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Success);
        }
        catch (Exception ex)
        {
            // Any failure, including a missing file, bad XML or an empty packages list, is logged
            // and reported through the status and message rather than thrown, and the caller still
            // gets whatever EndDependencyResolution returns.
            _logger.Warning($"NugetLegacyDependencyResolver failed.", ex, new { relativeFilePath });
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Fail);
            _dependencyResolutionService.SetMessage($"NugetLegacyDependencyResolver failed - {ex.Message}");
        }

        return _dependencyResolutionService.EndDependencyResolution().ToArray().ToTask();
    }
    
    private List<NugetLegacyPackage> GetDirectDependenciesFromFile(string fullFilePath)
    {
        // FileMode.Open throws if the file does not exist; the stream is disposed when the method
        // returns, after deserialization has finished.
        using var fileStream = _fileSystem.FileStream.New(fullFilePath, FileMode.Open);
        var xmlSerializer = new XmlSerializer(typeof(NugetLegacyPackages));
        var nugetLegacyPackages = (NugetLegacyPackages?)xmlSerializer.Deserialize(fileStream);

        // A null result or a document without a packages list is treated as invalid content; the
        // thrown exception is caught in Resolve.
        if (nugetLegacyPackages?.Packages == null)
        {
            throw new Exception("Unexpected content in nuget legacy manifest file");
        }

        return nugetLegacyPackages.Packages;
    }
    
    /// <summary>
    /// Merges dependencies that share a name and version, keeping the first occurrence and adding
    /// the later ones' target frameworks to it. For example, Foo 1.0 for net45 and Foo 1.0 for
    /// net472 give one Foo dependency carrying both frameworks.
    /// </summary>
    private static IEnumerable<ResolvedDependencyV2> ResolveDependenciesWithMultipleTargetFrameworksV2(IEnumerable<ResolvedDependencyV2> resolvedDependencies)
    {
        var dependencyDictionary = new Dictionary<string, ResolvedDependencyV2>();

        foreach (var dependency in resolvedDependencies)
        {
            // The key is name and version only, so the same package at two versions stays as two
            // entries.
            var dependencyKey = $"{dependency.Id.Name}:{dependency.Id.Version}";
            if (dependencyDictionary.TryGetValue(dependencyKey, out var existingDependency))
            {
                // Merge Tfms with existing dependency
                foreach (var tfm in dependency.TargetFrameworks)
                {
                    // This changes the framework collection of the object already stored, so the
                    // merge lives in the returned dependency, not in a copy.
                    existingDependency.TargetFrameworks.Add(tfm);
                }
            }
            else
            {
                // If the dependency doesn't exist, add it to the dictionary
                dependencyDictionary[dependencyKey] = dependency;
            }
        }

        // Return the values from the dictionary as an enumerable
        return dependencyDictionary.Values.ToList();
    }
}
