/*
 * Resolves a Gradle lockfile into dependencies by reading its text, without running Gradle.
 * ResolveDependencies wraps Resolve in an execution-time measurement. Resolve rejects options that
 * are not GradleQuickResolveOptions. Otherwise it drives the shared dependency-resolution service:
 * it sets the status, file and module type, adds each parsed line as a dependency, and calls
 * EndDependencyResolution to collect the results. A read or parse exception sets the status to
 * Fail, but the method still returns whatever the service ends with.
 */
using System.IO.Abstractions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;

namespace Peldera.SourceResolver.Gradle.QuickResolution;

public sealed class GradleQuickDependencyResolver : IDependencyResolver
{
    private readonly IFileSystem _fileSystem;
    private readonly IDependencyResolutionService _dependencyResolutionService;
    private readonly IExecutionTimeCollector _executionTimeCollector;
    private readonly IExtendedLogger _logger;

    public GradleQuickDependencyResolver(
        IFileSystem fileSystem,
        IDependencyResolutionService dependencyResolutionService,
        IExecutionTimeCollector executionTimeCollector,
        IExtendedLogger logger)
    {
        _fileSystem = fileSystem;
        _dependencyResolutionService = dependencyResolutionService;
        _executionTimeCollector = executionTimeCollector;
        _logger = logger;
    }

    public Task<IEnumerable<DependencyResolutionResult>> ResolveDependencies(string baseDirectory,
        string relativeFilePath,
        ResolveOptions resolveOptions) =>
        _executionTimeCollector.CollectExecutionTimeForManifestFileByFlowAsync(() =>
            {
                return this.Resolve(resolveOptions, baseDirectory, relativeFilePath);
            },
            "DependencyResolver",
            relativeFilePath,
            "Gradle"
        );

    private async Task<IEnumerable<DependencyResolutionResult>> Resolve(ResolveOptions resolveOptions,
        string baseDirectory,
        string relativeFilePath)
    {
        // Returns an empty result without touching the service, so nothing is recorded for a file
        // with mismatched options.
        if (resolveOptions is not GradleQuickResolveOptions)
        {
            this._logger.Warning($"{relativeFilePath} should not be resolved by GradleQuickDependencyResolver");
            return [];
        }

        try
        {
            // Status starts as Success and is changed only by the catch block below. The file is
            // set before reading, so it is already recorded if the read throws.
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Success);
            _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
            _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.DirectScan);
            var path = _fileSystem.Path.Combine(baseDirectory, relativeFilePath);
            var lines = await _fileSystem.File.ReadAllLinesAsync(path);
            // Each trimmed line that is not a comment is split on ':' and kept only if it has
            // exactly three parts. For example, 'com.google.guava:guava:31.1-jre=compileClasspath'
            // gives group, artifact and 'version=configurations'. Blank lines and lines such as
            // 'empty=annotationProcessor' have one part and are skipped.
            foreach (var dependency in lines
                         .Select(l => l.Trim())
                         .Where(l => !IsComment(l))
                         .Select(l => l.Split(':'))
                         .Where(dep => dep.Length == 3)
                         .Select(MapToDependency))
            {
                _dependencyResolutionService.AddDependency(dependency);
            }
        }
        catch (Exception ex)
        {
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Fail);
            this._logger.Warning($"Could not resolve file: {relativeFilePath}", ex);
        }
        
        // Reached on both the success and the failure path; ToArray builds the result sequence
        // before returning.
        return _dependencyResolutionService.EndDependencyResolution().ToArray();
    }

    private static ResolvedDependencyV2 MapToDependency(string[] dep)
    {
        // The name is group:artifact, for example 'com.google.guava:guava'.
        var name = string.Join(":", [dep[0], dep[1]]);
        // Drops the configuration list after '=', so '31.1-jre=compileClasspath,runtimeClasspath'
        // gives '31.1-jre'. A part without '=' is used whole as the version.
        var version = dep[2].Split('=')[0];

        // Each call creates a new random id, so the same line gets a different id on every run.
        // Every entry is flagged as development and not indirect.
        return new ResolvedDependencyV2(id: Guid.NewGuid(),
            name: name,
            version: version,
            isDevelopment: true,
            isIndirect: false,
            resolvingModuleType: ResolvingModuleType.DirectScan);
    }

    /// <summary>
    /// Only a leading '#' counts. The line is already trimmed, so indented comments are caught as
    /// well.
    /// </summary>
    private static bool IsComment(string trimmedLine) => trimmedLine.StartsWith('#');
}
