/*
 * Reads a Gradle lock file directly, without running Gradle, and reports each "group:name:version"
 * line as a production dependency. ResolveDependencies wraps the work in execution-time
 * collection. Resolve configures the shared dependency resolution service with status, file and
 * module type, feeds it each parsed dependency, and returns what EndDependencyResolution yields.
 * An exception downgrades the status to CompleteWithErrors, but the dependencies added before the
 * failure are still returned. GradleQuickResolutionConfiguration exposes the lock-file pattern as
 * its supported files.
 */
using System.IO.Abstractions;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Gradle.Services;
using Peldera.SourceResolver.Infrastructure;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.Models;
using Peldera.SourceResolver.PackageManagersDomain.Models.DependenciesScan;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.Gradle.QuickAnalysisGradle;

public sealed class GradleQuickDependencyResolver : IDependencyResolver
{
    private readonly IFileSystem _fileSystem;
    private readonly IDependencyResolutionService _dependencyResolutionService;
    private readonly IExecutionTimeCollector _executionTimeCollector;
    private readonly IExtendedLogger _logger;

    public GradleQuickDependencyResolver(IFileSystem fileSystem,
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
        string relativeFilePath, ResolveOptions resolveOptions) =>
        _executionTimeCollector
            .CollectExecutionTimeForManifestFileByFlowAsync(
                () => Resolve(resolveOptions, baseDirectory, relativeFilePath), "DependencyResolver",
                relativeFilePath, "Gradle", false);
    
    private async Task<IEnumerable<DependencyResolutionResult>> Resolve(ResolveOptions resolveOptions, string baseDirectory,
        string relativeFilePath)
    {
        // Options of any other type get an empty result, and the shared service is left untouched.
        if (resolveOptions is not GradleQuickResolveOptions)
        {
            _logger.Warning($"{relativeFilePath} should not be resolved by GradleQuickDependencyResolver");
            return Array.Empty<DependencyResolutionResult>();
        }
        
        try
        {
            // The status starts as Complete so that the catch block can downgrade it.
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.Complete);
            _dependencyResolutionService.SetPackageManagerFile(relativeFilePath);
            _dependencyResolutionService.SetResolvingModuleType(ResolvingModuleType.Production);
            var filePath = _fileSystem.Path.Combine(baseDirectory, relativeFilePath);
            // The query is lazy, so reading and parsing happen during the foreach inside the try.
            // "com.google.guava:guava:31.1-jre=compileClasspath" splits into three parts and is
            // kept. Blank lines, '#' lines and "empty=annotationProcessor" do not give exactly
            // three parts and are dropped.
            var dependencies = (await _fileSystem.File.ReadAllLinesAsync(filePath))
                .Select(l => l.Trim())
                .Where(l => !IsComment(l))
                .Select(l => l.Split(':'))
                .Where(dep => dep.Length == 3)
                .Select(MapToDependency);
            foreach (var dependency in dependencies)
            {
                _dependencyResolutionService.AddDependency(dependency);
            }
        }
        catch (Exception e)
        {
            _dependencyResolutionService.SetDependencyResolverStatus(DependencyResolverStatus.CompleteWithErrors);
            _logger.Warning($"Could not resolve file: {relativeFilePath}", e);
        }

        return _dependencyResolutionService.EndDependencyResolution().ToArray();
    }

    private static ResolvedDependencyV2 MapToDependency(string[] dep)
    {
        // Group and name are joined back together, for example "com.google.guava:guava".
        var packageId = string.Join(':', dep[0], dep[1]);
        // The text before '=' is the version, so "31.1-jre=compileClasspath" gives "31.1-jre". A
        // part with no '=' is kept whole.
        var version = dep[2].Split('=')[0];
        // Each call creates a new Guid, so the same coordinates on two lines produce two distinct
        // entries.
        return new ResolvedDependencyV2(Guid.NewGuid(), packageId, version, true, false,
            ResolvingModuleType.Production, false, false, null, null, null, false, false);
    }

    /// <summary>
    /// Only lines whose first non-blank character is '#' count as comments.
    /// </summary>
    private static bool IsComment(string trimmedLine) => trimmedLine.StartsWith('#');
}

public class GradleQuickResolutionConfiguration : IResolutionConfiguration
{
    public ScanFilePattern SupportedFilePatterns => Constants.LockFilePattern;

    public GradleQuickResolutionConfiguration()
    {
    }
}
