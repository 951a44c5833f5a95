/*
 * Builds per-file pip resolve options for every requirements file in a scan, and for every file
 * those requirements pull in through '-r' lines, directly or transitively. Each such file gets a
 * PipResolveOptions entry. Its Python version list comes from the user's project path mapping:
 * first an exact entry for the file's directory, then the nearest wildcard entry found walking up
 * toward the root, and otherwise the default Python 3 then Python 2 order. Mapping keys use '/'
 * separators, '.' for the root and a trailing '*' for wildcards.
 */
using Peldera.SourceResolver.Infrastructure.FileSystem;
using Peldera.SourceResolver.Infrastructure.ScanArgumentsConfiguration;
using Peldera.SourceResolver.Infrastructure.Utils;
using Peldera.SourceResolver.PackageManagersDomain.DependencyResolution;
using Peldera.SourceResolver.PackageManagersDomain.NewTreeBuilder;

namespace Peldera.SourceResolver.Pip;

internal sealed class PipResolveOptionsAnalyzer : IResolveOptionsAnalyzer
{
    public const string RootConfigProjectPath = ".";
    public const string ProjectPathConfigWildCard = "*";
    private const char ProjectPathConfigSeparator = '/';
    private const string PipRecursiveFileOption = "-r";

    private readonly IFileSystem _fileSystem;

    public PipResolveOptionsAnalyzer(IFileSystem fileSystem)
    {
        _fileSystem = fileSystem;
    }

    public Task<DependencyResolutionConfiguration> GenerateResolveOptions(
        IEnumerable<string> relativeFilePaths,
        string baseDirectory,
        IScanArguments scanArguments)
    {
        var dependencyResolutionConfiguration = new DependencyResolutionConfiguration();
        var referencedFileCollection = new List<string>();

        // This is a deferred query, so the Contains call below runs the pattern filter again over
        // relativeFilePaths.
        var files = relativeFilePaths.Where(p => PipResolutionConfiguration.PipRequirementsScanPattern.IsMatchingAnyPattern(p));
        foreach (var requirementsFile in files)
        {
            AddToDependencyResolutionConfiguration(requirementsFile, scanArguments, dependencyResolutionConfiguration);
            referencedFileCollection.AddRange(CheckForReferencedFiles(requirementsFile, baseDirectory));
        }

        // Duplicates are removed, and files already configured in the first loop are dropped, so
        // each referenced file is added only once.
        referencedFileCollection = referencedFileCollection.Distinct().Where(f => !files.Contains(f)).ToList();

        foreach (var referencedFile in referencedFileCollection)
        {
            AddToDependencyResolutionConfiguration(referencedFile, scanArguments, dependencyResolutionConfiguration);
        }

        return dependencyResolutionConfiguration.ToTask();
    }

    private static bool FindWildCardConfig(string configProjectPath,
        IReadOnlyDictionary<string, PythonVersion> projectRelativePathsToPythonVersionsMapping,
        out PythonVersion configuredValue)
    {
        // The -1 value only satisfies the out parameter; callers read it only when the method
        // returns true.
        configuredValue = (PythonVersion)(-1);
        while (configProjectPath != RootConfigProjectPath)
        {
            if (projectRelativePathsToPythonVersionsMapping.TryGetValue(configProjectPath + ProjectPathConfigSeparator + ProjectPathConfigWildCard, out var value))
            {
                configuredValue = value;
                return true;
            }

            configProjectPath = GetParentDirectoryNameInConfig(configProjectPath);
        }

        if (configProjectPath == RootConfigProjectPath &&
            projectRelativePathsToPythonVersionsMapping.TryGetValue(ProjectPathConfigWildCard, out var rootConfigPythonVersion))
        {
            configuredValue = rootConfigPythonVersion;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Returns everything before the last '/', using "." when that is empty. For example,
    /// "a/b/requirements.txt" gives "a/b", while "requirements.txt" and "/x" both give ".".
    /// </summary>
    private static string GetParentDirectoryNameInConfig(string path)
    {
        var indexOfLastSeparator = path.LastIndexOf(ProjectPathConfigSeparator);
        var parentDirectory = indexOfLastSeparator < 0 ? string.Empty : path.Substring(0, indexOfLastSeparator);
        
        if (string.IsNullOrEmpty(parentDirectory))
        {
            parentDirectory = RootConfigProjectPath;
        }

        return parentDirectory;
    }

    private static void AddToDependencyResolutionConfiguration(
        string path,
        IScanArguments scanArguments,
        DependencyResolutionConfiguration config)
    {
        var defaultVersionsByPriority = PipResolveOptions.DefaultVersionsByPriority;

        string parentDirectory = GetParentDirectoryNameInConfig(path);

        IEnumerable<PythonVersion> versionsByPriority;
        if (!scanArguments.ProjectRelativePathsToPythonVersionsMapping.TryGetValue(parentDirectory, out var userConfiguredPythonVersion) &&
            !FindWildCardConfig(parentDirectory, scanArguments.ProjectRelativePathsToPythonVersionsMapping, out userConfiguredPythonVersion))
        {
            versionsByPriority = defaultVersionsByPriority;
        }
        else
        {
            // A configured version replaces the whole fallback list, so only that one version is
            // tried.
            versionsByPriority = new[] { userConfiguredPythonVersion };
        }

        config.FileResolveConfigurations.Add(path, new PipResolveOptions() { VersionsByPriority = versionsByPriority });
    }
    
    /// <summary>
    /// Reads the file and follows every line whose first space-separated word is exactly "-r" and
    /// that has a second word. The referenced path is taken relative to the referencing file's
    /// directory. For example, "sub/requirements.txt" containing "-r base.txt" yields
    /// "sub/base.txt", and a root file yields "./base.txt". One collection is shared through the
    /// recursion and returned with every path found.
    /// </summary>
    private ICollection<string> CheckForReferencedFiles(string relativeFilePath, string baseDirectory, ICollection<string>? referencedFileCollection = null)
    {
        var collection = referencedFileCollection ?? new List<string>();

        var fullFilePath = Path.Combine(baseDirectory, relativeFilePath);
        // Both line ending styles are split on, and empty lines are dropped.
        var lines = _fileSystem.ReadFile(fullFilePath).Split(
            new[] { "\r\n", "\n", Environment.NewLine },
            StringSplitOptions.RemoveEmptyEntries
        ).ToList();
        
        foreach (var line in lines)
        {
            var words = line.Split(new[] { " " }, StringSplitOptions.RemoveEmptyEntries);
            
            if (words.Length > 1 && words[0].Equals(PipRecursiveFileOption))
            {
                var path = GetParentDirectoryNameInConfig(relativeFilePath) + ProjectPathConfigSeparator + words[1];
                // Skipping paths already collected stops the recursion when files reference each
                // other in a cycle.
                if (collection.Contains(path))
                {
                    continue;
                }

                collection.Add(path);
                collection = CheckForReferencedFiles(path, baseDirectory, collection);
            }
        }
        
        return collection;
    }
}
