/*
 * Keeps build arguments from Dockerfiles and env-style settings files, keyed by relative file
 * path, and works out which values apply to a given manifest. CollectArguments picks two
 * collectors by key from an Autofac index and adds their per-file results into one dictionary that
 * lasts across calls. GetBuildArguments keeps only files in the manifest's directory or one of its
 * ancestors and orders them with SettingsPathComparer. It then merges them so that the first file
 * listing a key supplies its value.
 */
using Autofac.Features.Indexed;

namespace Peldera.SourceResolver.Docker.BuildArguments;

public sealed class BuildArguments : IBuildArguments
{
    /// <summary>
    /// Maps a relative settings-file path to its argument name/value pairs; only CollectArguments
    /// writes to it, and nothing clears it.
    /// </summary>
    private readonly IDictionary<string, IDictionary<string, string>> _setOfArguments;
    private readonly IIndex<string, IBuildArgumentsCollector> _buildArgumentsCollectors;

    public BuildArguments(IIndex<string, IBuildArgumentsCollector> buildArgumentsCollectors)
    {
        _setOfArguments = new Dictionary<string, IDictionary<string, string>>();
        _buildArgumentsCollectors = buildArgumentsCollectors;
    }

    public bool IsInitialized()
    {
        return _setOfArguments.Count > 0;
    }
    
    public IDictionary<string, IDictionary<string, string>> CollectArguments(string baseFolder, IEnumerable<string> settingsFiles)
    {
        // A null settingsFiles skips both collectors; an empty filtered list still calls the
        // collector.
        var dockerfiles = settingsFiles?.Where(Constants.ContainerScanFilePattern.IsMatchingAnyPattern).ToList();
        if (dockerfiles != null)
        {
            // Dictionary.Add throws on a path already stored, so each file path may come in only
            // once across all calls and both filters.
            _buildArgumentsCollectors["BuildArgumentsCollectorDockerfile"].CollectArguments(baseFolder, dockerfiles)
                .ToList()
                .ForEach(_setOfArguments.Add);
        }

        // Env files are matched on the file name alone, while Dockerfiles are matched on the whole
        // relative path.
        var envFiles = settingsFiles?.Where(relativePath => Constants.BuildArgumentConfigurationFilePattern.IsMatchingAnyPattern(Path.GetFileName(relativePath))).ToList();
        if (envFiles != null)
        {
            _buildArgumentsCollectors["BuildArgumentsCollectorEnv"].CollectArguments(baseFolder, envFiles)
                .ToList()
                .ForEach(_setOfArguments.Add);
        }
        
        return _setOfArguments;
    }

    public IDictionary<string, string> GetBuildArguments(string relativeManifestPath)
    {
        return MergeArgumentsByPriority(FilterAndSortFilesByRelevance(relativeManifestPath));
        
    }
    /// <summary>
    /// Returns the part before the last separator, e.g. "a/b/Dockerfile" gives "a/b"; a path with
    /// no separator gives the empty string, which stands for the root.
    /// </summary>
    private static string GetDirectory(string path)
    {
        return !path.Contains(Path.DirectorySeparatorChar) ? string.Empty : path.Substring(0, path.LastIndexOf(Path.DirectorySeparatorChar));
    }

    private IEnumerable<string> FilterAndSortFilesByRelevance(string relativeManifestPath)
    {
        var directories = GetDirectoriesList(relativeManifestPath);
        // Keeps only files lying directly in one of those directories, not in sibling or child
        // folders.
        var allFilesFromListDirectories = _setOfArguments.Keys.Where(argument => directories.Any(directory => directory == GetDirectory(argument))).ToList();
        var sortedFiles = new SortedSet<string>(new SettingsPathComparer());
       
        foreach (var filePath in allFilesFromListDirectories)
        {
            sortedFiles.Add(filePath);
        }

        return sortedFiles;
    }
    
    /// <summary>
    /// Walks from the manifest's directory up to the root: for "a/b/x" it yields "a/b", "a", then
    /// "".
    /// </summary>
    private static IEnumerable<string> GetDirectoriesList(string relativeManifestPath)
    {
        var directory = GetDirectory(relativeManifestPath);
        while (directory != string.Empty)
        {
            yield return directory;
            directory = GetDirectory(directory);
        }

        yield return string.Empty;
    }
    private IDictionary<string, string> MergeArgumentsByPriority(IEnumerable<string> sortedFilesRelativePath)
    {
        // Grouping keeps the sorted file order within each key, so First takes the value from the
        // highest-ranked file.
        return (from path in sortedFilesRelativePath 
                from kvp in _setOfArguments[path] 
                group kvp by kvp.Key
            into g
            select g)
            .ToDictionary(g => g.Key, g => g.First().Value);
    }

    /// <summary>
    /// Ranks settings files: every other name comes before a Dockerfile, the build-args env file
    /// comes before .env, and files with the same name are ranked by directory.
    /// </summary>
    private sealed class SettingsPathComparer : IComparer<string>
    {
        public int Compare(string? x, string? y)
        {
            if (x == null)
            {
                return -1;
            }

            if (y == null)
            {
                return 1;
            }

            var fileNameX = Path.GetFileName(x);
            var fileNameY = Path.GetFileName(y);

            // A Dockerfile always ranks after a file with another name, so its ARG defaults give
            // way to env-file values.
            if (fileNameX != fileNameY && (fileNameX == "Dockerfile" || fileNameY == "Dockerfile"))
            {
                return fileNameX == "Dockerfile" ? 1 : -1;
            }
            
            var directoryX = GetDirectory(x);
            var directoryY = GetDirectory(y);

            switch (fileNameX)
            {
                case ".env" when
                    (fileNameY == "Dockerfile"):
                    return -1;
                case ".env" when
                     (fileNameY == ".env_cxsca-container-build-args"):
                    return 1;
                // Puts .env_cxsca-container-build-args ahead of .env whichever side it is on.
                case ".env_cxsca-container-build-args" when
                    (fileNameY == ".env"):
                    return -1;
            }

            // Same names compare directories in reverse ordinal order; the kept files lie on one
            // ancestor chain, so "a/b/.env" comes before "a/.env" and the nearer file wins.
            var sorts = fileNameY == fileNameX ? (-string.Compare(directoryX, directoryY, StringComparison.Ordinal)) : string.Compare(fileNameX, fileNameY, StringComparison.Ordinal);
            
            return sorts;
        }
    }
}
