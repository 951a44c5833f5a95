/*
 * Builds a per-file resolution configuration for the pip manifests found in a scan. Each
 * requirements-style file, plus every file it pulls in through "-r" lines, gets options for the
 * requirements resolver. Each setuptools manifest gets options for the setuptools resolver,
 * possibly flagged as not to be resolved. Requirements files are handled before setuptools files,
 * and both write into one DependencyResolutionConfiguration keyed by relative path. The Python
 * versions for every entry come from the scan arguments' directory-to-version map, with the
 * default order used when nothing matches.
 */
using System.Diagnostics.CodeAnalysis;
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.MetricsCollectors;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.PackageManagersDomain;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.Pip;

[SuppressMessage("Minor Code Smell", "S1118:Utility classes should not have public constructors", Justification = "Autofac constructor")]
internal sealed class PipResolveOptionsAnalyzer : IResolveOptionsAnalyzer
{
    /// <summary>
    /// Name used in the version map and in parent lookups for files at the scan root.
    /// </summary>
    public const string RootConfigProjectPath = ".";
    public const string ProjectPathConfigWildCard = "*";

    /// <summary>
    /// Config paths always use forward slashes, whatever the host platform's separator.
    /// </summary>
    private const char ProjectPathConfigSeparator = '/';
    /// <summary>
    /// Only a line whose first space-separated token is exactly "-r" counts as a file reference.
    /// </summary>
    private const string PipRecursiveFileOption = "-r";

    private readonly IFileSystem _fileSystem;
    private readonly IExecutionTimeCollector _executionTimeCollector;

    public PipResolveOptionsAnalyzer(
        IFileSystem fileSystem,
        IExecutionTimeCollector executionTimeCollector)
    {
        _fileSystem = fileSystem;
        _executionTimeCollector = executionTimeCollector;
    }

    public async Task<DependencyResolutionConfiguration> GenerateResolveOptions(
        IEnumerable<string> relativeFilePaths,
        string baseDirectory,
        IScanArguments scanArguments)
    {
        // Timing is recorded under the label "ResolveOptionsAnalyzer" with the Direct module type.
        return await _executionTimeCollector.CollectExecutionTimeForPackageManagerAsync(() =>
            GenerateResolveOptionsAnalyzer(relativeFilePaths, baseDirectory, scanArguments),
            "ResolveOptionsAnalyzer",
            PackageManagersDomain.ResolvingModuleType.Direct.ToString());
    }

    private async Task<DependencyResolutionConfiguration> GenerateResolveOptionsAnalyzer(
        IEnumerable<string> relativeFilePaths,
        string baseDirectory,
        IScanArguments scanArguments)
    {
        var config = new DependencyResolutionConfiguration();
        await GenerateRequirementsResolveOptions(config, relativeFilePaths, scanArguments, baseDirectory);
        await GenerateSetupToolsResolveOptions(config, relativeFilePaths, scanArguments, baseDirectory);
        return config;
    }

    private async Task GenerateRequirementsResolveOptions(
        DependencyResolutionConfiguration config,
        IEnumerable<string> relativeFilePaths,
        IScanArguments scanArguments,
        string baseDirectory)
    {
        // Deferred query over the input paths; it is enumerated again by the Contains check below.
        var matchingFiles = relativeFilePaths
            .Where(p => PipResolutionConfiguration.PipRequirementsScanPattern.IsMatchingAnyPattern(p));

        var referencedFiles = new List<string>();
        foreach (var relativeFilePath in matchingFiles)
        {
            AddToDependencyResolutionConfiguration(relativeFilePath, false, scanArguments, config);
            // References are collected from every matched file before any of them are added, so
            // that shared references are handled once.
            referencedFiles.AddRange(await CheckForReferencedFiles(relativeFilePath, baseDirectory));
        }

        // Keeps only referenced files that are not already configured as matched files. For
        // example, if requirements.txt has "-r base.txt" and base.txt was not matched, base.txt is
        // added here with the requirements resolver.
        var missingReferencedFiles = referencedFiles
            .Distinct()
            .Where(f => !matchingFiles.Contains(f))
            .ToList();
        
        foreach (var relativeFilePath in missingReferencedFiles)
        {
            AddToDependencyResolutionConfiguration(relativeFilePath, false, scanArguments, config);
        }
    }

    private async Task GenerateSetupToolsResolveOptions(
        DependencyResolutionConfiguration config,
        IEnumerable<string> relativeFilePaths,
        IScanArguments scanArguments,
        string baseDirectory)
    {
        var matchingFiles = relativeFilePaths
            .Where(p => PipResolutionConfiguration.PipSetupToolsScanPattern.IsMatchingAnyPattern(p));

        foreach (var relativeFilePath in matchingFiles)
        {
            // Stays false for pyproject.toml, so a non-Poetry pyproject.toml is always resolved.
            var shouldBeIgnored = false;

            if (relativeFilePath.EndsWith(PipResolutionConfiguration.PyProjectTomlFile, StringComparison.InvariantCultureIgnoreCase))
            {
                var path = Path.Combine(baseDirectory, relativeFilePath);
                var fileContent = await _fileSystem.ReadFileAsync(path);
                // A pyproject.toml with any line that starts with "[tool.poetry]" after trimming
                // gets no entry at all.
                if (!string.IsNullOrEmpty(fileContent.Split(new[] { "\r\n", "\n", Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).ToList()
                        .FirstOrDefault(s => s.Trim().StartsWith("[tool.poetry]"))))
                {
                    continue;
                }
            }
            else if (relativeFilePath.EndsWith(PipResolutionConfiguration.SetupPyFile, StringComparison.InvariantCultureIgnoreCase))
            {
                // Swaps the file name in the path. For example, "app/setup.py" is flagged when
                // "app/pyproject.toml" is among the matched files, even if that pyproject.toml was
                // skipped as a Poetry project.
                shouldBeIgnored = matchingFiles.Contains(relativeFilePath.Replace(PipResolutionConfiguration.SetupPyFile, PipResolutionConfiguration.PyProjectTomlFile));
            }
            else if (relativeFilePath.EndsWith(PipResolutionConfiguration.SetupCfgFile, StringComparison.InvariantCultureIgnoreCase))
            {
                // setup.cfg is always added, but always flagged as not to be resolved.
                shouldBeIgnored = true;
            }

            AddToDependencyResolutionConfiguration(relativeFilePath, shouldBeIgnored, scanArguments, config, nameof(PipSetupToolsDependencyResolver));
        }
    }

    private static bool FindWildCardConfig(
        string configProjectPath,
        IReadOnlyDictionary<string, PythonVersion> projectRelativePathsToPythonVersionsMapping,
        out PythonVersion configuredValue)
    {
        configuredValue = (PythonVersion) (-1);

        // The loop ends because each step shortens the path until GetParentDirectoryNameInConfig
        // yields ".".
        while (configProjectPath != RootConfigProjectPath)
        {
            if (projectRelativePathsToPythonVersionsMapping.TryGetValue(configProjectPath + ProjectPathConfigSeparator +
                                                                        ProjectPathConfigWildCard, out var value1))
            {
                configuredValue = value1;
                return true;
            }

            configProjectPath = GetParentDirectoryNameInConfig(configProjectPath);
        }

        if (configProjectPath == RootConfigProjectPath &&
            projectRelativePathsToPythonVersionsMapping.TryGetValue(ProjectPathConfigWildCard, out var value2))
        {
            configuredValue = value2;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Cuts the path at the last slash and maps an empty result to ".". So "a/b/requirements.txt"
    /// gives "a/b", while "requirements.txt" and "/x" both give ".".
    /// </summary>
    private static string GetParentDirectoryNameInConfig(string path)
    {
        int lastSlashIndex = path.LastIndexOf(ProjectPathConfigSeparator);
        var parentDirectoryName = lastSlashIndex < 0 ? string.Empty : path[..lastSlashIndex];

        if (string.IsNullOrEmpty(parentDirectoryName))
        {
            parentDirectoryName = RootConfigProjectPath;
        }

        return parentDirectoryName;
    }

    private static void AddToDependencyResolutionConfiguration(string path, bool shouldBeIgnored, IScanArguments scanArguments, DependencyResolutionConfiguration config, string dependencyResolver = nameof(PipRequirementsDependencyResolver))
    {
        var pythonVersions = GetConfiguredPythonVersions(path, scanArguments);
        // Every call creates a new options object, and the chosen version list replaces the
        // default.
        config.FileResolveConfigurations.Add(path,
            new PipResolveOptions(dependencyResolver, shouldBeIgnored) { VersionsByPriority = pythonVersions });
    }
    
    private static IEnumerable<PythonVersion> GetConfiguredPythonVersions(string path, IScanArguments scanArguments)
    {
        var pythonVersions = PipResolveOptions.DefaultVersionsByPriority;
        var parentDirectoryNameInConfig = GetParentDirectoryNameInConfig(path);

        if (scanArguments.ProjectRelativePathsToPythonVersionsMapping.TryGetValue(parentDirectoryNameInConfig, out var configValue) ||
            FindWildCardConfig(parentDirectoryNameInConfig, scanArguments.ProjectRelativePathsToPythonVersionsMapping,
                out configValue))
        {
            // A configured version becomes the only one to try, so no fallback version is used for
            // that file.
            return new[] { configValue };
        }

        // Nothing matched, so the shared default order applies: Version3X, then Version2X.
        return pythonVersions;
    }

    /// <summary>
    /// Recursively follows "-r" lines and returns every referenced path found, but not the starting
    /// file. The same collection is threaded through the recursion so that each path is read once.
    /// </summary>
    private async Task<ICollection<string>> CheckForReferencedFiles(string relativeFilePath, string baseDirectory, ICollection<string>? referencedFileCollection = null)
    {
        ICollection<string> referencedFiles = referencedFileCollection ?? new List<string>();
        var path = Path.Combine(baseDirectory, relativeFilePath);
        // Reads the file through the injected file system, so a referenced file that does not
        // exist fails here.
        var requirementFileContent = (await _fileSystem.ReadFileAsync(path))
            .Split(new[] { "\r\n", "\n", Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries)
            .ToList();
        
        foreach (string requirementFileLine in requirementFileContent)
        {
            var fileReference = requirementFileLine.Split(
                new[]
                {
                    " "
                },
                StringSplitOptions.RemoveEmptyEntries);

            // Needs at least one token after "-r"; any tokens after the second are ignored.
            if (fileReference.Length > 1 && PipRecursiveFileOption.Equals(fileReference[0]))
            {
                // A reference is taken relative to the referencing file's directory by plain
                // string joining, without normalization. For example, "-r base.txt" inside
                // "svc/requirements.txt" gives "svc/base.txt".
                var parentDirectory = GetParentDirectoryNameInConfig(relativeFilePath);
                var relativeReferencedFilePath = parentDirectory == RootConfigProjectPath
                    ? fileReference[1]
                    : parentDirectory + "/" + fileReference[1];

                // Skipping paths already seen stops reference cycles. For example, in a→b→a, b
                // reads "-r a", adds a and reads it once, then finds b already present and stops.
                if (referencedFiles.Contains(relativeReferencedFilePath))
                {
                    continue;
                }

                referencedFiles.Add(relativeReferencedFilePath);
                // The recursive call adds to the same collection and returns it, so this
                // reassignment keeps the same object.
                referencedFiles = await CheckForReferencedFiles(relativeReferencedFilePath, baseDirectory, referencedFiles);
            }
        }

        return referencedFiles;
    }
}
