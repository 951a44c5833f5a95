/*
 * Turns a manifest file into a flat list of NuGet dependencies by reading its library map, without
 * resolving a dependency graph. ResolveDependencies times Resolve. Resolve checks the options type
 * and sets the shared resolution service's status, file and module type. It then deserializes the
 * file and adds one direct dependency for each supported library whose key splits into a name and
 * a version. Any exception changes the status to Failure, and the service's collected results are
 * returned whether or not parsing succeeded.
 */
using System.IO.Abstractions;
using System.Text.Json;
using System.Text.Json.Serialization;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.Json;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.Nuget.QuickResolution;

public sealed class NugetQuickDependencyResolver : IDependencyResolver
{
    private readonly IFileSystem _fileSystem;
    private readonly IDependencyResolutionService _dependencyResolutionService;
    private readonly ICustomConverter _customConverter;
    private readonly IExecutionTimeCollector _executionTimeCollector;
    private readonly IExtendedLogger _logger;

    public NugetQuickDependencyResolver(IFileSystem fileSystem,
        IDependencyResolutionService dependencyResolutionService,
        ICustomConverter customConverter,
        IExecutionTimeCollector executionTimeCollector,
        IExtendedLogger logger)
    {
        _fileSystem = fileSystem;
        _dependencyResolutionService = dependencyResolutionService;
        _customConverter = customConverter;
        _executionTimeCollector = executionTimeCollector;
        _logger = logger;
    }

    /// <summary>
    /// The timing is recorded under the flow label "DependencyResolver", keyed by file path and
    /// "Nuget". Resolve does its work synchronously and only returns an already completed task.
    /// </summary>
    public Task<IEnumerable<DependencyResolutionResult>> ResolveDependencies(string baseDirectory,
        string relativeFilePath, ResolveOptions resolveOptions)
    {
        return _executionTimeCollector
            .CollectExecutionTimeForManifestFileByFlowAsync(() => Resolve(resolveOptions, baseDirectory, relativeFilePath),
                "DependencyResolver", relativeFilePath, "Nuget");
    }

    private Task<IEnumerable<DependencyResolutionResult>> Resolve(ResolveOptions resolveOptions, string baseDirectory, string relativeFilePath)
    {
        // Any other options type returns an empty result before the resolution service is touched.
        if (resolveOptions is not NugetQuickResolveOptions)
        {
            _logger.Warning($"{relativeFilePath} should not be resolved by NugetQuickDependencyResolver");
            return Enumerable.Empty<DependencyResolutionResult>().ToTask();
        }

        try
        {
            // Success is set before parsing so the catch block can downgrade it. The setters, the
            // AddDependency calls in the loop and EndDependencyResolution below form one sequence
            // on the same service.
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Success);
            _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
            _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.Nuget);

            var path = _fileSystem.Path.Combine(baseDirectory, relativeFilePath);
            // The stream is disposed when the try block exits, including when an exception is
            // thrown.
            using var stream = _fileSystem.File.OpenRead(path);
            var model = _customConverter.DeserializeFromStream<DepsJsonModel>(stream);

            // If Libraries comes back null, this throws, and the catch turns that into a Failure
            // status.
            foreach (var (dependencyNameVersion, library) in model.Libraries)
            {
                // Any type other than package, project or reference is skipped. The comparison is
                // exact, so "Package" would also be skipped.
                if (!IsLibraryTypeSupported(library))
                {
                    _logger.Debug($"Library type {library} is not supported");
                    continue;
                }

                // Keys are expected as "name/version": "Foo/1.2.3" gives name "Foo" and version
                // "1.2.3". With RemoveEmptyEntries, "Foo//1.2.3" still gives two parts, while
                // "Foo" or "/1.2.3" gives one part and is skipped. Any parts after the second are
                // ignored.
                var dependencyNameVersionArray = dependencyNameVersion.Split('/', StringSplitOptions.RemoveEmptyEntries);
                if (dependencyNameVersionArray.Length < 2)
                {
                    _logger.Warning("Could not parse dependency: " + dependencyNameVersion);
                    continue;
                }

                var dependencyName = dependencyNameVersionArray[0];
                var version = dependencyNameVersionArray[1];

                // Every entry is added as direct because no parent links are read from the file.
                // Repeated name and version pairs are passed on as they are.
                _dependencyResolutionService.AddDependency(ResolvedDependencyCreator.CreateNuget(dependencyName, version, isDirect: true));
            }

        }
        catch (Exception e)
        {
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Failure);
            _logger.Warning("Could not resolve file: " + relativeFilePath, e);
        }

        // This is reached after both success and failure, so dependencies added before an
        // exception are returned along with the Failure status.
        return _dependencyResolutionService.EndDependencyResolution().ToArray().ToTask();
    }

    private static bool IsLibraryTypeSupported(DotnetLibrary dotnetLibrary)
    {
        return dotnetLibrary.Type == LibraryTypes.Package || dotnetLibrary.Type == LibraryTypes.Project || dotnetLibrary.Type == LibraryTypes.Reference;
    }
}

/// <summary>
/// Only the library map and each library's type are modelled; anything else in the file is ignored
/// on deserialization.
/// </summary>
readonly record struct DepsJsonModel(Dictionary<string, DotnetLibrary> Libraries);
readonly record struct DotnetLibrary(string Type);

/// <summary>
/// These values are compared exactly, using ordinal string equality, with each library's type
/// field.
/// </summary>
static class LibraryTypes
{
    internal static string Package => "package";

    internal static string Project => "project";

    internal static string Reference => "reference";
}
