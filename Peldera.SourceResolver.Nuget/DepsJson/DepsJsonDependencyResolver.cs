/*
 * Reads a .deps.json file and reports each supported library entry as a NuGet dependency through
 * the shared dependency resolution service. ResolveDependencies wraps Resolve in an execution time
 * measurement tagged with the manifest path and "Nuget". Resolve first sets the status, file and
 * module type on the service, then adds one dependency per parsable library key, and finally calls
 * EndDependencyResolution to collect the results. Any exception while reading or parsing switches
 * the status to InvalidFile, but EndDependencyResolution is still called, so the caller always
 * receives whatever the service returns.
 */
using System.IO.Abstractions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.Json;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.Nuget.DepsJson;

public sealed class DepsJsonDependencyResolver : IDependencyResolver
{
    private readonly IFileSystem _fileSystem;
    private readonly IDependencyResolutionService _dependencyResolutionService;
    private readonly ICustomConverter _customConverter;
    private readonly IExecutionTimeCollector _executionTimeCollector;
    private readonly IExtendedLogger _logger;

    public DepsJsonDependencyResolver(IFileSystem fileSystem, IDependencyResolutionService dependencyResolutionService, ICustomConverter customConverter, IExecutionTimeCollector executionTimeCollector, IExtendedLogger logger)
    {
        _fileSystem = fileSystem;
        _dependencyResolutionService = dependencyResolutionService;
        _customConverter = customConverter;
        _executionTimeCollector = executionTimeCollector;
        _logger = logger;
    }
    
    /// <summary>
    /// The labels "DependencyResolver" and "Nuget" only tag the timing entry, and relativeFilePath
    /// identifies the manifest being measured.
    /// </summary>
    public Task<IEnumerable<DependencyResolutionResult>> ResolveDependencies(string baseDirectory, string relativeFilePath, ResolveOptions resolveOptions)
    {
        return _executionTimeCollector.CollectExecutionTimeForManifestFileByFlowAsync(() =>
        {
            return Resolve(resolveOptions, baseDirectory, relativeFilePath);
        }, "DependencyResolver", relativeFilePath, "Nuget");
    }
    
    private Task<IEnumerable<DependencyResolutionResult>> Resolve(ResolveOptions resolveOptions, string baseDirectory, string relativeFilePath)
    {
        // Only DepsJsonResolveOptions are handled. Any other options, including null, produce an
        // empty result without touching the resolution service.
        if (resolveOptions is not DepsJsonResolveOptions)
        {
            _logger.Warning($"{relativeFilePath} should not be resolved by {nameof(DepsJsonDependencyResolver)}");
            return Enumerable.Empty<DependencyResolutionResult>().ToTask();
        }

        try
        {
            // Status is set to Success up front and is overwritten only by the catch block. The
            // service must be configured before any dependency is added.
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Success);
            _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
            _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.NugetDepsJson);
            
            var absoluteFilePath = _fileSystem.Path.Combine(baseDirectory, relativeFilePath);

            // The stream is disposed when the try block ends, after all libraries have been
            // processed.
            using var fileStream = _fileSystem.File.OpenRead(absoluteFilePath);
            var depsJsonModel = _customConverter.DeserializeFromStream<DepsJsonModel>(fileStream);

            // Keys are expected in the form name/version. For example, "Newtonsoft.Json/13.0.3"
            // gives the name Newtonsoft.Json and the version 13.0.3.
            foreach (var (key, dotnetLibrary) in depsJsonModel.Libraries)
            {
                if (!IsLibraryTypeSupported(dotnetLibrary))
                {
                    _logger.Debug($"Library type {dotnetLibrary} is not supported");
                    continue;
                }
                
                // RemoveEmptyEntries means "a//b" still yields two parts. "name" or "name/" yields
                // one part and is skipped, and any segments after the second are ignored.
                var splitted = key.Split('/', StringSplitOptions.RemoveEmptyEntries);
                if (splitted.Length < 2)
                {
                    _logger.Warning($"Could not parse dependency: {key}");
                    continue;
                }
                
                var packageName = splitted[0];
                var packageVersion = splitted[1];
                
                _dependencyResolutionService.AddDependency(ResolvedDependencyCreator.CreateNuget(packageName, packageVersion, true));
            }
            
        }
        catch (Exception e)
        {
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.InvalidFile);
            _logger.Warning($"Could not resolve file: {relativeFilePath}", e);
        }
        
        return _dependencyResolutionService.EndDependencyResolution().ToArray().ToTask();
    }

    /// <summary>
    /// Package, Project and Reference are accepted. Any other LibraryTypes value is skipped with
    /// only a debug log.
    /// </summary>
    private static bool IsLibraryTypeSupported(DotnetLibrary dotnetLibrary)
        => dotnetLibrary.Type is LibraryTypes.Package or LibraryTypes.Project or LibraryTypes.Reference;
}
