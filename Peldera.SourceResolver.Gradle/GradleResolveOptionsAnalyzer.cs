/*
 * Turns a list of scanned relative paths into a Gradle dependency resolution configuration. Build
 * scripts, plus settings scripts in folders that have no build script, become candidates. A loop
 * picks one candidate at a time, asks the ordered project builders for its modules, records the
 * result under that path, and removes the candidate and its module manifests from the list. Module
 * manifests go to the ignore list. The candidate files and the shared settings and wrapper files
 * are stored before the configuration is returned.
 */
using Peldera.Infra;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SourceResolver.CommandExecution.ExecutionEnvironments;
using Peldera.SourceResolver.Gradle.ProjectBuilder;
using Peldera.SourceResolver.Gradle.Models;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.ScanConfiguration;
using Peldera.SourceResolver.Infrastructure.FeatureFlags;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;
using Peldera.SourceResolver.PackageManagersDomain.StoreManifestFiles;
using System.IO.Abstractions;

namespace Peldera.SourceResolver.Gradle;

public sealed class GradleResolveOptionsAnalyzer : IResolveOptionsAnalyzer
{
    private readonly IExtendedLogger _logger;
    private readonly IEnumerable<IProjectBuilder> _projectBuilders;
    private readonly IExecutionTimeCollector _executionTimeCollector;
    private readonly IStoreManifestFiles _storeManifestFiles;
    private readonly IFileSystem _fileSystem;
    private readonly GradleExecutionEnvironmentAnalyzer _executionEnvironmentAnalyzer;
    private readonly GradleWrapperUtil _util;
    private readonly IScanArguments _scanArguments;
    private readonly IFeatureFlags _featureFlags;

    public GradleResolveOptionsAnalyzer(
        IExtendedLogger logger,
        IEnumerable<IProjectBuilder> projectBuilder,
        IExecutionTimeCollector executionTimeCollector,
        IStoreManifestFiles storeManifestFiles,
        IFileSystem fileSystem,
        IScanArgumentsProvider scanArgumentsProvider,
        IFeatureFlagsProvider featureFlagsProvider)
    {
        _logger = logger;
        // Builders are sorted by Order here. GetGradleResolveConfigurationForSingleFile tries them
        // in this order and stops at the first one that yields a project.
        _projectBuilders = projectBuilder.OrderBy(x => x.Order);
        _executionTimeCollector = executionTimeCollector;
        _storeManifestFiles = storeManifestFiles;
        _fileSystem = fileSystem;
        _executionEnvironmentAnalyzer = new GradleExecutionEnvironmentAnalyzer(
            _fileSystem,
            _logger,
            featureFlagsProvider,
            scanArgumentsProvider
        );
        _util = new GradleWrapperUtil(_fileSystem);
        _scanArguments = scanArgumentsProvider.GetScanArguments();
        _featureFlags = featureFlagsProvider.GetFeatureFlags();
    }

    public bool IsQuickAnalyzer => false;

    public async Task<DependencyResolutionConfiguration> GenerateResolveOptions(IEnumerable<string> relativeFilePaths, string baseDirectory)
    {
        var labels = new Dictionary<string, string>
        {
            { "PackageManager", "Gradle" },
        };
        // The whole analysis runs inside the collector, so its duration is recorded as
        // "ResolveOptionsAnalyzerPM" with the Gradle label.
        return await _executionTimeCollector.CollectExecutionTimeForPackageManagerAsync(
            async () => await GenerateResolveOptionsAnalyzer(relativeFilePaths, baseDirectory),
            "ResolveOptionsAnalyzerPM",
            labels
        );

    }

    private async Task<DependencyResolutionConfiguration> GenerateResolveOptionsAnalyzer(
        IEnumerable<string> relativeFilePaths, string baseDirectory)
    {
        DependencyResolutionConfiguration dependencyResolutionConfiguration = new();
        // File names match case-insensitively, so "Build.Gradle" also counts as a build script.
        var buildGradleFilesRelativePaths = relativeFilePaths.Where(x =>
            "build.gradle".Equals(_fileSystem.Path.GetFileName(x), StringComparison.OrdinalIgnoreCase) ||
            "build.gradle.kts".Equals(_fileSystem.Path.GetFileName(x), StringComparison.OrdinalIgnoreCase)).ToList();
        var settingsWithNoBuildGradleFiles = relativeFilePaths.Where(s => "settings.gradle".Equals(_fileSystem.Path.GetFileName(s), StringComparison.OrdinalIgnoreCase) ||
                                                                     "settings.gradle.kts".Equals(_fileSystem.Path.GetFileName(s), StringComparison.OrdinalIgnoreCase)).ToList();
        // Drops settings files whose directory already holds a build script. For example,
        // "app/settings.gradle" goes when "app/build.gradle" is listed, but
        // "lib/settings.gradle.kts" stays when lib has none. The directory comparison is
        // case-sensitive.
        settingsWithNoBuildGradleFiles = settingsWithNoBuildGradleFiles.Where(settingsGradleFilesRelativePath =>
        {
            var directory = _fileSystem.Path.GetDirectoryName(settingsGradleFilesRelativePath) ?? string.Empty;
            return !buildGradleFilesRelativePaths.Any(s => _fileSystem.Path.GetDirectoryName(s)?.Equals(directory) ?? false);
        }).ToList();
        // Settings files that survive become candidates themselves, so folders without a build
        // script are still resolved.
        buildGradleFilesRelativePaths.AddRange(settingsWithNoBuildGradleFiles.Select(settingsWithNoBuildGradleFile => _fileSystem.Path.Combine(_fileSystem.Path.GetDirectoryName(settingsWithNoBuildGradleFile) ?? string.Empty, _fileSystem.Path.GetFileName(settingsWithNoBuildGradleFile))));

        // This copy is taken before the loop removes entries, so every candidate is stored at the
        // end even if it failed or was absorbed as a module.
        IEnumerable<string> filesToResolve = new List<string>();
        filesToResolve = filesToResolve.Concat(buildGradleFilesRelativePaths).ToList();
        ExecutionEnvironment targetExecutionEnvironment;
        // With partial results, the first Gradle JDK environment found by the analyzer is used. If
        // there is none, the fallback is JDK 21 when language versions are enabled and JDK 11
        // otherwise. Without partial results, Default is used.
        if (_scanArguments.ShouldResolvePartialResults)
        {
            ExecutionEnvironment defaultExecutionEnvironment = _featureFlags.LanguageVersionsEnable ? ExecutionEnvironment.GradleJdk21 : ExecutionEnvironment.GradleJdk11;
            var analyzedExecutionEnvironments = await _executionEnvironmentAnalyzer
                .GetExecutionEnvironment(relativeFilePaths, baseDirectory);
            targetExecutionEnvironment = analyzedExecutionEnvironments.FirstOrDefault(IsGradleEnvironment)
                                         ?? defaultExecutionEnvironment;
        }
        else
        {
            targetExecutionEnvironment = ExecutionEnvironment.Default;
        }
        while (buildGradleFilesRelativePaths.Any())
        {
            // Candidates in a folder that holds a settings file sort first, then shorter paths.
            // For example, with "build.gradle" (12 chars, no root settings) and "a/build.gradle"
            // (14 chars, beside "a/settings.gradle"), "a/build.gradle" is picked first.
            var mainGradle = buildGradleFilesRelativePaths.OrderByDescending(f => SettingsFileExist(f, relativeFilePaths)).ThenBy(s => s.Length)
                .FirstOrDefault() ?? string.Empty;
            GradleResolveOptions? resolveOptions = null;

            try
            {
                _logger.Debug($"Found main gradle: {mainGradle}");
                resolveOptions =
                    await GetGradleResolveConfigurationForSingleFile(relativeFilePaths, mainGradle, baseDirectory,
                    targetExecutionEnvironment);

                // Both included and not-included module manifests count as owned by this main
                // project.
                var modules = resolveOptions.Modules
                    .Select(m => m.ManifestFile).Concat(resolveOptions.NotIncludedModules.Select(m => m.ManifestFile));

                // Module manifests are ignored as standalone files because they are resolved
                // through the main project.
                dependencyResolutionConfiguration.IgnoreFiles.AddRange(modules);

                _logger.Info($"Modules found: {string.Join(", ", resolveOptions.Modules)}");
                resolveOptions.Modules.ForEach(mod => _logger.Info($"Module {mod.Name} included!"));
                resolveOptions.NotIncludedModules.ForEach(mod => _logger.Info($"Module {mod.Name} excluded!"));

                // Adding or replacing keeps a single entry per main path.
                if (!dependencyResolutionConfiguration.FileResolveConfigurations.ContainsKey(mainGradle))
                {
                    dependencyResolutionConfiguration.FileResolveConfigurations.Add(mainGradle, resolveOptions);
                }
                else
                {
                    dependencyResolutionConfiguration.FileResolveConfigurations[mainGradle] = resolveOptions;
                    _logger.Debug($"Replaced resolveOptions for {mainGradle}");
                }

                // With no include or ignore module filters, the main script and its module
                // manifests leave the list, and the loop goes on with the remaining projects.
                // Removal needs an exact string match on ManifestFile. If either filter is set,
                // the loop ends after the first successful main project.
                if (_scanArguments.GradleModulesToInclude.IsNullOrEmpty() && _scanArguments.GradleModulesToIgnore.IsNullOrEmpty())
                {
                    buildGradleFilesRelativePaths.Remove(mainGradle);
                    foreach (var module in modules)
                    {
                        buildGradleFilesRelativePaths.Remove(module);
                    }
                }
                else
                {
                    break;
                }
            }
            catch (Exception ex)
            {

                // Removing the main script keeps the loop from repeating the same failure.
                // resolveOptions is null when the resolution call itself threw, so modules are
                // dropped only when a later step failed.
                buildGradleFilesRelativePaths.Remove(mainGradle);
                _logger.Warning($"Fail to add {mainGradle} to resolution", ex);
                resolveOptions?.Modules.ForEach(m =>
                {
                    _logger.Warning($"Fail to add module: {m.Name} to resolution", ex);
                    buildGradleFilesRelativePaths.Remove(m.ManifestFile);
                });
            }
        }

        // Storing necessary files.
        ScanFilePattern globalFilePattern = new("settings.gradle", "settings.gradle.kts", "gradle.properties",
            "gradle-wrapper.jar", "gradle-wrapper.properties", "gradlew", "gradlew.bat");
        // Stores the snapshot of candidates together with any files matching the shared settings,
        // properties and wrapper names.
        await _storeManifestFiles.Store(baseDirectory, _scanArguments, filesToResolve, globalFilePattern);
        return dependencyResolutionConfiguration;
    }

    /// <summary>
    /// Only these four Gradle JDK environments qualify when choosing the target environment from
    /// the analyzed list.
    /// </summary>
    private bool IsGradleEnvironment(ExecutionEnvironment executionEnvironment)
    {
        return executionEnvironment == ExecutionEnvironment.GradleJdk8 ||
               executionEnvironment == ExecutionEnvironment.GradleJdk11 ||
               executionEnvironment == ExecutionEnvironment.GradleJdk17 ||
               executionEnvironment == ExecutionEnvironment.GradleJdk21;
    }

    /// <summary>
    /// True when the given files contain a settings script in the same directory as relativePath.
    /// </summary>
    private bool SettingsFileExist(string relativePath, IEnumerable<string> files)
    {
        string directory = _fileSystem.Path.GetDirectoryName(relativePath) ?? string.Empty;
        return GetSettingsGradleFiles(files, directory).Any();
    }

    /// <summary>
    /// The wrapper is checked in the absolute directory under projectDirectory. Settings files are
    /// looked up by relative path, and settingsFile is null when none is found. If no builder
    /// returns a project, both module lists are empty, but options are still built.
    /// </summary>
    private async Task<GradleResolveOptions> GetGradleResolveConfigurationForSingleFile(IEnumerable<string> files, string gradleBuild, string projectDirectory, ExecutionEnvironment targetExecutionEnvironment)
    {
        var directory = _fileSystem.Path.GetDirectoryName(_fileSystem.Path.Combine(projectDirectory, gradleBuild));
        var useGradleWrapper = _util.WrapperExists(directory);
        var basePath = _fileSystem.Path.GetDirectoryName(gradleBuild) ?? string.Empty;
        var settingsFile = GetSettingsGradleFiles(files, basePath).FirstOrDefault();

        Maybe<GradleProject> maybeModulesProject = Maybe<GradleProject>.None;
        foreach (var builder in _projectBuilders)
        {
            maybeModulesProject = await builder.GetProjectModules(projectDirectory, basePath, settingsFile, targetExecutionEnvironment, useGradleWrapper);
            if (maybeModulesProject.HasValue)
                break;
        }

        IEnumerable<GradleModule> includedModules = maybeModulesProject.Map(project => project.IncludedModules).ValueOrDefault(new List<GradleModule>());
        IEnumerable<GradleModule> excludedModules = maybeModulesProject.Map(project => project.ExcludedModules).ValueOrDefault(new List<GradleModule>());

        var gradleResolveOptions = new GradleResolveOptions(
                                            useGradleWrapper,
                                            gradleBuild,
                                            includedModules,
                                            excludedModules,
                                            targetExecutionEnvironment);

        return gradleResolveOptions;
    }

    private IEnumerable<string> GetSettingsGradleFiles(IEnumerable<string> files, string basePath)
    {
        // This is an exact string comparison against Path.Combine output, so separators and case
        // must match the listed paths. An empty basePath matches the root "settings.gradle".
        return files.Where(s => s == _fileSystem.Path.Combine(basePath, "settings.gradle") || s == _fileSystem.Path.Combine(basePath, "settings.gradle.kts"));
    }
}
