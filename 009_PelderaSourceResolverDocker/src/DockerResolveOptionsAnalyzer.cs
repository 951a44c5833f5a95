/*
 * Turns the scan's file list and arguments into at most one Docker resolution entry.
 * GenerateResolveOptions times the work, and GenerateResolveOptionsAnalyzer decides what to
 * produce. It returns nothing when container scanning is off and an image-based entry when the
 * scan names images. Otherwise it builds a file-based entry from the matching Dockerfiles and
 * build-argument files.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.Docker;

public sealed class DockerResolveOptionsAnalyzer : IResolveOptionsAnalyzer
{
    private readonly IExtendedLogger _logger;
    private readonly IExecutionTimeCollector _executionTimeCollector;

    public DockerResolveOptionsAnalyzer(IExtendedLogger logger, IExecutionTimeCollector executionTimeCollector)
    {
        _logger = logger;
        _executionTimeCollector = executionTimeCollector;
    }

    public async Task<DependencyResolutionConfiguration> GenerateResolveOptions(
        IEnumerable<string> relativeFilePaths, string baseDirectory, IScanArguments scanArguments)
    {
        return await _executionTimeCollector.CollectExecutionTimeForPackageManagerAsync(
            () => GenerateResolveOptionsAnalyzer(relativeFilePaths, scanArguments),
            nameof(ResolveOptionsAnalyzer), ResolvingModuleType.ResolveOptionAnalyzer.ToString());
    }
    
    private Task<DependencyResolutionConfiguration> GenerateResolveOptionsAnalyzer(
        IEnumerable<string> relativeFilePaths, IScanArguments scanArguments) 
    {
        var result = new DependencyResolutionConfiguration();

        if (!scanArguments.EnableContainerScan)
        {
            return result.ToTask();
        }
      
        try
        {
            // Named images take precedence: Dockerfiles in the tree are then not examined, and one
            // entry keyed by the first image carries all the images.
            if (scanArguments.ContainersImages?.Count > 0)
            {
                result.FileResolveConfigurations.Add(scanArguments.ContainersImages.First(), new DockerResolveOptions(scanArguments.ContainersImages));
            }
            else
            {
                // Both queries are deferred Where calls, so they run again over relativeFilePaths
                // each time Any, First, AddRange or a later consumer enumerates them.
                var dockerfiles = GetManifests(relativeFilePaths);

                var envFiles = GetBuildArgumentsConfigurationFiles(relativeFilePaths);
                if (envFiles.Any())
                {
                    // Build-argument files are added to IgnoreFiles even when no Dockerfile is
                    // found.
                    result.IgnoreFiles.AddRange(envFiles);
                }
                
                if (dockerfiles.Any())
                {
                    var resolveOptions = new DockerResolveOptions(dockerfiles, envFiles);
                    // A single entry keyed by the first Dockerfile holds every Dockerfile and
                    // build-argument file, so they are resolved together.
                    result.FileResolveConfigurations.Add(dockerfiles.First(), resolveOptions);
                }
            }
        }
        catch (Exception ex)
        {
            // A failure is logged as a warning, and the configuration collected so far is still
            // returned.
            _logger.Warning("Fail to generate resolve options for container scan.", ex);
        }

        return result.ToTask();
    }
    
    private static IEnumerable<string> GetManifests(IEnumerable<string> relativeFilePaths)
    {
        return relativeFilePaths.Where(filePath => Constants.ContainerScanFilePattern.IsMatchingAnyPattern(filePath));
    }

    private static IEnumerable<string> GetBuildArgumentsConfigurationFiles(IEnumerable<string> relativeFilePaths)
    {
        return relativeFilePaths.Where(filePath => Constants.BuildArgumentConfigurationFilePattern.IsMatchingAnyPattern(filePath));
    }
}
