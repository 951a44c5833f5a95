/*
 * Turns the scanned manifest files into per-file resolution configurations, but only when the scan
 * arguments ask for local dependency resolution. The file paths are handed to the configuration
 * manager with the scan arguments and project path. Each returned path and option set becomes a
 * ManifestResolvingConfiguration, flagged when the path matches an exclude pattern. The public
 * method wraps this in an APM span, and a warning is logged if the result ends up empty.
 */
using System.Collections.Immutable;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.Logging.Apm.Extensions;
using Peldera.SourceResolver.Infrastructure.ProjectContextConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanMetadata;
using Peldera.SourceResolver.PackageManagersDomain.Models;

namespace Peldera.SourceResolver.DependenciesResolution;

public sealed class ResolutionConfigurationGenerator : IResolutionConfigurationGenerator
{
    private readonly IDependencyResolutionConfigurationManager _configurationManager;
    private readonly IProjectContext _context;
    private readonly IExtendedLogger _logger;

    public ResolutionConfigurationGenerator(IDependencyResolutionConfigurationManager configurationManager, IProjectContextProvider projectContextProvider, IExtendedLogger logger)
    {
        _context = projectContextProvider.GetProjectContext();
        _configurationManager = configurationManager;
        _logger = logger;
    }

    public Task<IEnumerable<ManifestResolvingConfiguration>> GetConfigurationsForManifestFiles(IEnumerable<FileMetadata> files) =>
        _logger.CaptureSpanAsync("ResolutionConfigurationGenerator", ()=> ConstructConfigurationsForManifestFiles(files));

    private async Task<IEnumerable<ManifestResolvingConfiguration>> ConstructConfigurationsForManifestFiles(IEnumerable<FileMetadata> files)
    {
        // Project path and scan arguments come from the context captured at construction, not from
        // the files.
        var (projectPath, scanArguments) = _context;
        // With local resolution off, an empty list is returned without calling the manager or
        // logging the warning.
        if (!scanArguments.ShouldResolveDependenciesLocally)
        {
            return new List<ManifestResolvingConfiguration>();
        }

        // Only relative paths are passed; the manager decides which files get configurations and
        // with which options.
        var configurations = await _configurationManager.GenerateDependencyResolutionConfiguration(
            files.Select(f => f.RelativePath).ToImmutableList(),
            scanArguments,
            projectPath);

        var resolutionConfigurations = new List<ManifestResolvingConfiguration>();

        foreach (var (relativePath, resolveOptions) in configurations.FileResolveConfigurations)
        {
            // Excluded paths stay in the list, marked by the third argument rather than dropped;
            // when ExcludePatterns is null nothing is marked.
            var config = new ManifestResolvingConfiguration(relativePath, resolveOptions, scanArguments.ExcludePatterns?.IsMatchingAnyPattern(relativePath) ?? false);
            resolutionConfigurations.Add(config);
        }

        // Reached only when local resolution is on but the manager returned no file
        // configurations.
        if (resolutionConfigurations.Count == 0)
        {
            _logger.Warning("No manifest files were found to scan!");
        }

        return resolutionConfigurations;
    }
}
